using System;

namespace Pdv.Tef.PayGo
{
    /// <summary>
    /// A PGWebLib não pôde ser carregada (ausente, bloqueada ou de arquitetura errada).
    /// </summary>
    /// <remarks>
    /// Substitui a DllNotFoundException crua do loader de nativo do .NET por uma exceção
    /// própria, que o PDV pode tratar.
    /// </remarks>
    public sealed class PgWebLibIndisponivelException : Exception
    {
        /// <summary>
        /// The message is meant to be shown to the PDV operator, since it replaces the loader's own
        /// exception.
        /// </summary>
        public PgWebLibIndisponivelException(string mensagem) : base(mensagem)
        {
        }

        public PgWebLibIndisponivelException(string mensagem, Exception interna) : base(mensagem, interna)
        {
        }
    }
}
