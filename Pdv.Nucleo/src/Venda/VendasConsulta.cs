namespace Pdv.Nucleo.Venda;

/// <summary>
/// Filtros e paginação da consulta rápida de vendas do caixa.
/// </summary>
public sealed record ConsultaVendasCaixa(
    DateTime Inicio, DateTime Fim, string? Termo,
    SituacaoVendaCaixa Situacao, EnvioVendaCaixa Envio, TipoVendaCaixa Tipo,
    int Pagina, int TamanhoPagina);

/// <summary>Resumo de uma venda (cabeçalho), uma linha da consulta rápida.</summary>
public sealed record VendaCaixaResumo(
    long CodVenda, long CodVendaErp, long NumCupom, long NumDocumento,
    DateTime DataVenda, int NumCaixa, TipoVendaCaixa Tipo,
    string? Cliente, string? DocumentoCliente,
    decimal Subtotal, decimal Desconto, decimal Acrescimo, decimal Total,
    bool Cancelada, bool Enviada,
    string? Operador, string? Vendedor, string? Observacao,
    decimal QtdItens, long NumNfe = 0, int SerieNfe = 0, DateTime? DataCadastro = null);

/// <summary>Uma página de vendas mais os totais do período.</summary>
public sealed record PaginaVendasCaixa(
    IReadOnlyList<VendaCaixaResumo> Itens,
    int TotalResultados, decimal TotalAtivas, int QtdPendentes, DateTime? UltimaAbertura);
