using System.Collections.Generic;
using System.Linq;

namespace Pdv.Nucleo.Venda;

// Monta a exibição completa de uma venda/orçamento do caixa a partir do resumo, do cliente
// e das linhas das tabelas de venda (itens e pagamentos). Puro.
public sealed record DetalheVendaCaixa(
    // tb_venda_balcao
    VendaCaixaResumo Resumo,

    // Cliente da venda
    long CodCliente,
    string NomeCliente,
    string FantasiaCliente,
    string TipoPessoaCliente,
    string DocumentoCliente,
    string RgCliente,
    string EnderecoCliente,
    string NumeroEnderecoCliente,
    string ComplementoCliente,
    string BairroCliente,
    string CepCliente,
    string CidadeCliente,
    string UfCliente,
    string TelefoneCliente,
    string CelularCliente,

    // Valores de recebimento
    decimal TotalPago,
    decimal Troco,

    // NFC-e
    long NumNfce,
    string ChaveNfce,
    string ProtocoloNfce,
    string StatusNfce,
    bool Contingencia,

    // Anotação
    string ObservacaoInterna,

    // Itens e pagamentos
    IReadOnlyList<VendaCaixaItem> Itens,
    IReadOnlyList<VendaCaixaPagamento> Pagamentos,

    // Vendedor que fechou a venda no servidor (FK cad_vendedor). 0 quando a consulta não o traz.
    long CodVendedor = 0)
{
    // Venda fiscal: NFC-e (modelo 65)
    public bool Fiscal => Resumo.Tipo is TipoVendaCaixa.Nfce;

    // Soma do desconto por item (QTD_VEND × DESC_ITEM)
    public decimal DescontoItens =>
        Itens.Sum(item => ItemVenda.DescontoDaLinha(item.Quantidade, item.DescontoUnitario));

    /// <summary>
    /// Combines the sale-level discount with the per-item discounts, so an item discount is never
    /// counted only in the item lines. Example: sale discount 5.00 plus item discounts 3.00 gives
    /// 8.00.
    /// </summary>
    public decimal DescontoTotal => Resumo.Desconto + DescontoItens;

    /// <summary>
    /// Rebuilds the value before discounts by adding the total discount back to the final total and
    /// taking the surcharge out. Example: total 92.00, discount 8.00, surcharge 2.00 gives 98.00.
    /// </summary>
    public decimal ValorBruto => Resumo.Total + DescontoTotal - Resumo.Acrescimo;
}
