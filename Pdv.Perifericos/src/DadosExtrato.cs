/*
 * Carries one customer's statement: the customer, the titles, a new-module flag and the issue
 * time. Each total is summed again from the titles on every read, so an empty list gives zero.
 */
namespace Pdv.Perifericos;

/// <summary>Todos os dados do extrato financeiro do cliente.</summary>
public sealed record DadosExtrato(
    ClienteDoExtrato Cliente,
    IReadOnlyList<TituloDoExtrato> Titulos,
    bool FinanceiroNovo,
    DateTime Emissao)
{
    public decimal TotalBruto => Titulos.Sum(t => t.Bruto);
    public decimal TotalAcrescimo => Titulos.Sum(t => t.Acrescimo);
    public decimal TotalDesconto => Titulos.Sum(t => t.Desconto);
    public decimal TotalLiquido => Titulos.Sum(t => t.Liquido);
}
