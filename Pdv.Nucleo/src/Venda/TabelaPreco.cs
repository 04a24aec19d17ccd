namespace Pdv.Nucleo.Venda;

/// <summary>
/// Regra pura da tabela de preco do produto no PDV.
/// TabelaPreco = 2 usa VAL_VENDA_2; qualquer outro valor usa VAL_VENDA_1.
/// </summary>
public static class TabelaPreco
{
    public static decimal Bruto(decimal valVenda1, decimal valVenda2, int tabela)
        => RoundAbnt.Arredondar(tabela == 2 ? valVenda2 : valVenda1, 2);
}
