/*
 * Immutable total for one form, with its read-only list of MotivoValor entries.
 */
using System.Collections.Generic;

namespace Pdv.Perifericos
{
    public sealed record MovimentoFechamento( string Forma,
                                               decimal Total,
                                               IReadOnlyList<MotivoValor> Motivos);
}
