/*
 * Immutable record holding a product's sale data: codes, three prices plus optional promotion
 * dates, cost, tax and fuel codes and attributes, with stock, section code and section name
 * defaulting to zero or empty.
 */
namespace Pdv.Nucleo.Venda;

public sealed record ProdutoParaVenda(
    long CodPlu,
    long CodPai,
    string CodInterno,
    string CodEan,
    string Descricao,
    string Unidade,
    decimal ValVenda,
    decimal ValVendaDois,
    decimal ValVendaPromocao,
    DateTime? InicioPromocao,
    DateTime? FimPromocao,
    decimal ValCusto,
    bool FlgKit,
    bool FlgEnviaBalanca,
    bool FlgDialogDescricao,
    string TpoRegistro,
    long CodImposto,
    long CodNcm,
    string Ncm,
    long CodCest,
    string Cest,
    bool FlgDerivadoCombustivel,
    long CodTabelaAnp,
    string DesTamanho,
    string DesCor,
    string DesMarca,
    decimal QtdEstoqueAtual = 0,
    long CodSecao = 0,
    string DesSecao = ""
)
{
    /// <summary>
    /// True only when Unidade, after trimming and ignoring case, equals KG; for example " kg "
    /// matches, while "KGS" does not.
    /// </summary>
    public bool EhPesado =>
        Unidade.Trim().Equals("KG", StringComparison.OrdinalIgnoreCase);
}
