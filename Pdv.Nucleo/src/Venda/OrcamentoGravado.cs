namespace Pdv.Nucleo.Venda;

/// <summary>
/// Resultado da gravacao de uma proposta. Edicao distingue o caso de
/// "proposta de um orcamento da primeira vez" do caso de "reedicao de um
/// orcamento ja existente".
/// </summary>
public sealed record OrcamentoGravado(long CodOrcamento, long NumOrcamento, bool Edicao);
