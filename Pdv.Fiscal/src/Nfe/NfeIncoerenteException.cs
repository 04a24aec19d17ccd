using System;

namespace Pdv.Fiscal.Nfe;

/// <summary>A NF-e não pôde ser montada; leva a recusa que explica o motivo.</summary>
public sealed class NfeIncoerenteException : InvalidOperationException
{
    /// <summary>
    /// A null recusa throws before Mensagem is read, so Recusa is never null.
    /// </summary>
    public NfeIncoerenteException(RecusaNfe recusa)
        : base((recusa ?? throw new ArgumentNullException(nameof(recusa))).Mensagem)
    {
        Recusa = recusa;
    }

    public RecusaNfe Recusa { get; }
}
