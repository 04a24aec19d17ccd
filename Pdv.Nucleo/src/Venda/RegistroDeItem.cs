using System.Globalization;

namespace Pdv.Nucleo.Venda;

/// <summary>Regras da inclusao de um item: preco minimo e estoque.</summary>
public static class RegistroDeItem
{
    public const string MsgAbaixoDoMinimo = "Não permitido vender abaixo do valor de venda!";
    public const string MsgEstoqueInsuficiente = "Estoque Insuficiente para vender esse produto! Estoque Atual: ";

    public static ChecagemRegistro PrecoNaoAbaixoDoMinimo(decimal preco, ProdutoParaVenda produto, DateTime agora) =>
        preco < PrecificacaoItem.MenorPrecoPermitido(produto, agora)
            ? ChecagemRegistro.Recusa(MsgAbaixoDoMinimo)
            : ChecagemRegistro.Ok;

    /// <summary>A quantidade ja soma o que esta nas outras linhas do mesmo produto.</summary>
    public static ChecagemRegistro EstoqueSuficiente(decimal quantidade, decimal estoqueAtual) =>
        quantidade > estoqueAtual
            ? ChecagemRegistro.Recusa(MsgEstoqueInsuficiente + estoqueAtual.ToString("#,##0.###", CultureInfo.GetCultureInfo("pt-BR")))
            : ChecagemRegistro.Ok;
}
