using System;

namespace Pdv.Tef.PayGo
{
    /// <summary>
    /// A captura pediu algo que não pôde ser atendido.
    /// </summary>
    internal sealed class PgWebCapturaException : Exception
    {
        public PgWebCapturaException(string mensagem) : base(mensagem)
        {
        }
    }
}
