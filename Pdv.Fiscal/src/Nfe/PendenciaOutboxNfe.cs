using System;
using System.Collections.Generic;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Uma pendência do outbox de NFC-e como a tela a exibe: a chave do documento, série e número,
/// se a numeração está a inutilizar, o nível, há quanto tempo espera e o texto mostrado.
/// </summary>
public sealed record PendenciaOutboxNfe(string Chave, int Serie, long NumNF, bool AInutilizar,
    NivelRegistroNfe Nivel, TimeSpan Idade, string Texto)
{
    /// <summary>Indica se o nível da pendência pede o estilo de erro.</summary>
    public bool Erro => OutboxRegistroNfe.EstiloErro(Nivel);
}

/// <summary>
/// Resumo das NFC-e presas no outbox: a quantidade, a pendência mais antiga, o nível, o texto do
/// aviso e a lista detalhada das pendências. <see cref="SemPendencia"/> é a instância compartilhada
/// devolvida quando não há nada pendente.
/// </summary>
public sealed record ResumoOutboxNfe(int Quantidade, PendenciaOutboxNfe? MaisAntiga,
    NivelRegistroNfe Nivel, string Texto, IReadOnlyList<PendenciaOutboxNfe> Pendencias)
{
    /// <summary>Há pelo menos uma pendência.</summary>
    public bool TemPendencia => Quantidade > 0;

    /// <summary>Indica se o nível do resumo pede o estilo de erro.</summary>
    public bool Erro => OutboxRegistroNfe.EstiloErro(Nivel);

    /// <summary>
    /// A single instance built once and returned by every read: Quantidade is 0, so TemPendencia is
    /// false, and MaisAntiga is null. Pendencias is an empty list rather than null, so callers can
    /// iterate it without a check, and Texto is empty, so there is no warning to show.
    /// </summary>
    public static ResumoOutboxNfe SemPendencia { get; } =
        new(0, null, NivelRegistroNfe.Nenhum, "", Array.Empty<PendenciaOutboxNfe>());
}
