namespace Pdv.Sync.Api;

/// <summary>
/// Situacao de uma NFe consultada na API externa de NFe.
///
/// Estado <c>Encontrada=false</c> == NFe NAO existe no ERP para o cupom.
/// Estado <c>Encontrada=true</c> carrega os campos da NFe encontrada; ela e
/// considerada cancelada quando o <c>StatusNota</c> vale CANCELADO ou CANCELADA.
/// </summary>
public sealed record SituacaoNfeErp(
    bool Encontrada,
    long? CodNfe,
    string StatusNota,
    bool? FlgCancelado,
    long? NumNF,
    long? NumSerie,
    int QtdRegistros)
{
    /// <summary>
    /// Null status counts as empty; trimming and invariant upper-casing make " cancelada " match. A
    /// status of CANCELADO when Encontrada is false still yields false.
    /// </summary>
    public bool Cancelada =>
        Encontrada && ((StatusNota ?? "").Trim().ToUpperInvariant() is "CANCELADO" or "CANCELADA");
}
