namespace Pdv.Nucleo.Venda;

// Consulta paginada da tabela de preços de produtos.
public sealed record ConsultaTabelaProduto(
    string Filtro = "", int Pagina = 1, int TamanhoPagina = ConsultaTabelaProduto.TamanhoPadrao)
{
    /// <summary>
    /// Used when no page size is given; the maximum is never enforced here.
    /// </summary>
    public const int TamanhoPadrao = 50;
    public const int TamanhoMaximo = 100;
}
