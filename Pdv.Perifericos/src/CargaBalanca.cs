/*
 * Turns product rows into scale load files: Converter validates the rows and picks the current
 * price, then GerarConteudos lays out fixed-width text records per scale model, and GravarArquivos
 * writes them to a folder in code page 1252. Each record is built by chaining the padding helpers,
 * which pad short values and cut long ones to exact widths. Converter needs no order with the
 * others, but the file content only makes sense after its checks have run.
 */
using System.Globalization;
using System.Text;

namespace Pdv.Perifericos;

/// <summary>
/// Raw input row; the string fields are trimmed and checked by Converter before use.
/// </summary>
public sealed record LinhaBalanca(
    string CodEan,
    string Descricao,
    string Unidade,
    int ValidadeDias,
    decimal ValVenda,
    decimal ValVendaPromocao,
    DateTime? InicioPromocao,
    DateTime? FimPromocao);

/// <summary>
/// Validated product ready for layout; Valor is already the promotional or the regular price.
/// </summary>
public sealed record ProdutoBalanca(
    int Codigo,
    string Descricao,
    bool Pesado,
    decimal Valor,
    int ValidadeDias);

public static class CargaBalanca
{
    /// <summary>
    /// Gives a comma decimal separator, so 12.5 formatted with "000000.00" becomes "000012,50".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Code page 1252, used by GravarArquivos, is not available on .NET Core until this provider is
    /// registered; a static constructor runs before any member of the class is used.
    /// </summary>
    static CargaBalanca()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Match is exact and case-sensitive after trimming; any other name, such as "toledo", returns
    /// null.
    /// </summary>
    public static ModeloBalanca? ModeloPorNome(string marca) => marca.Trim() switch
    {
        "Filizola" => ModeloBalanca.Filizola,
        "Toledo" => ModeloBalanca.Toledo,
        "Urano" => ModeloBalanca.Urano,
        "Urano S" => ModeloBalanca.UranoS,
        "Toledo MGV5" => ModeloBalanca.ToledoMgv5,
        "Toledo MGV6" => ModeloBalanca.ToledoMgv6,
        "Urano URF32" => ModeloBalanca.UranoUrf32,
        "Ramuza" => ModeloBalanca.Ramuza,
        "Toledo MGV5 v1" => ModeloBalanca.ToledoMgv5V1,
        _ => null
    };

    /// <summary>
    /// Each rejected row adds one error, from the first check it fails, and is left out of
    /// Produtos, so the two counts add up to the number of input rows.
    /// </summary>
    public static (List<ProdutoBalanca> Produtos, List<string> Erros) Converter(
        IEnumerable<LinhaBalanca> linhas,
        bool validarPreco,
        DateTime hoje)
    {
        var produtos = new List<ProdutoBalanca>();
        var erros = new List<string>();

        foreach (var linha in linhas)
        {
            var ean = linha.CodEan.Trim();
            // The code must fit an int, so a 13-digit EAN such as 7891234567890 fails TryParse and
            // is rejected even though it is all digits.
            if (ean.Length == 0 || !ean.All(char.IsAsciiDigit) || !int.TryParse(ean, out var codigo))
            {
                erros.Add("Erro CargaBalanca: Código EAN inválido");
                continue;
            }

            var descricao = linha.Descricao.Trim();
            if (descricao.Length == 0)
            {
                erros.Add("Erro CargaBalanca: Descrição do produto inválida");
                continue;
            }

            var unidade = linha.Unidade.Trim();
            if (unidade.Length == 0)
            {
                erros.Add("Erro CargaBalanca: Unidade do produto inválida");
                continue;
            }

            // When validarPreco is false, a zero or negative price passes through unchanged.
            if (validarPreco && linha.ValVenda <= 0)
            {
                erros.Add("Erro CargaBalanca: Preço de venda inválido");
                continue;
            }

            // A missing start date counts as MinValue, so it is always already open; a missing end
            // date also counts as MinValue, so the promotion never applies. Example: a promo price
            // of 9.90 running from yesterday to today gives a Valor of 9.90.
            var promo = linha.ValVendaPromocao > 0
                     && (linha.InicioPromocao ?? DateTime.MinValue).Date <= hoje.Date
                     && (linha.FimPromocao ?? DateTime.MinValue) >= hoje.Date;

            produtos.Add(new ProdutoBalanca(
                codigo,
                linha.Descricao,
                unidade != "UN",
                promo ? linha.ValVendaPromocao : linha.ValVenda,
                linha.ValidadeDias));
        }

        return (produtos, erros);
    }

    /// <summary>
    /// A model without a case below yields an empty dictionary.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GerarConteudos(
        ModeloBalanca modelo,
        IReadOnlyList<ProdutoBalanca> produtos)
    {
        var arquivos = new Dictionary<string, string>();

        switch (modelo)
        {
            case ModeloBalanca.Filizola:
                arquivos["CADTXT.TXT"] = Arquivo(produtos.Select(p =>
                    LFill(p.Codigo, 6)
                    + (p.Pesado ? "P" : "U")
                    + RFill(p.Descricao, 22)
                    + LFill(p.Valor, 7)
                    + LFill(p.ValidadeDias, 3)));
                // Every product goes into the "GERAL" sector, with a 1-based position as its order
                // number.
                arquivos["SETORTXT.TXT"] = Arquivo(produtos.Select((p, i) =>
                    RFill("GERAL", 12)
                    + LFill(p.Codigo, 6)
                    + LFill(i + 1, 4)
                    + LFill(0, 3)));
                break;

            case ModeloBalanca.Toledo:
                arquivos["TXITENS.TXT"] = Arquivo(produtos.Select(p =>
                    LFill(1, 2)
                    + LFill(3, 2)
                    + TipoToledo(p)
                    + LFill(p.Codigo, 6)
                    + LFill(p.Valor, 6)
                    + LFill(p.ValidadeDias, 3)
                    + RFill(p.Descricao, 50)
                    + RFill("", 250)));
                break;

            case ModeloBalanca.ToledoMgv5:
            case ModeloBalanca.ToledoMgv6:
                arquivos["ITENSMGV.TXT"] = Arquivo(produtos.Select(p =>
                    LFill(1, 2)
                    + TipoToledo(p)
                    + LFill(p.Codigo, 6)
                    + LFill(p.Valor, 6)
                    + LFill(p.ValidadeDias, 3)
                    + RFill(p.Descricao, 50)
                    + LFill(0, 6)
                    + LFill(0, 4)
                    + LFill(0, 6)
                    + "11"
                    + LFill(0, 4)
                    + new string('0', 12)
                    + new string('0', 11)
                    + "0"
                    + LFill(0, 4)
                    + LFill(0, 4)
                    + LFill(0, 4)
                    + LFill(0, 4)
                    + LFill(0, 4)
                    + LFill(0, 4)
                    + new string('0', 12)));
                // The file always holds a single "GERAL" department line, whatever the product
                // list.
                arquivos["DEPTO.TXT"] = Arquivo(new[]
                {
                    LFill(1, 2) + RFill("GERAL", 40)
                });
                break;

            case ModeloBalanca.ToledoMgv5V1:
                arquivos["ITENSMGV.TXT"] = Arquivo(produtos.Select(p =>
                    LFill(1, 2)
                    + TipoToledo(p)
                    + LFill(p.Codigo, 6)
                    + LFill(p.Valor, 6)
                    + LFill(p.ValidadeDias, 3)
                    + RFill(p.Descricao, 50)
                    + LFill(p.Codigo, 6)
                    + LFill(0, 3)
                    + LFill(0, 4)
                    + "11"
                    + LFill(0, 4)
                    + new string('0', 12)
                    + new string('0', 11)
                    + "0"
                    + LFill(0, 2)));
                break;

            case ModeloBalanca.Urano:
                arquivos["PRODUTOS.TXT"] = Arquivo(produtos.Select(p =>
                {
                    // The leading line feed and STX are part of l, so they are counted in the
                    // checksum.
                    var l = "\n\u0002"
                          + LFill(p.Codigo, 5)
                          + (p.Pesado ? "P" : "U")
                          + RFill(p.Descricao, 20)
                          + p.Valor.ToString("000000.00", PtBr)
                          + LFill(p.ValidadeDias, 4)
                          + "D";
                    // Checksum is the sum of char codes, written as uppercase hex with at least
                    // four digits; a sum above 0xFFFF takes more.
                    return l + Soma(l).ToString("X4") + "\u0003";
                }));
                break;

            case ModeloBalanca.UranoS:
                arquivos["PRODUTOS.TXT"] = Arquivo(produtos.Select(p =>
                {
                    // Uses the invariant culture, so the price has a dot, such as "000012.50",
                    // unlike the plain Urano layout.
                    var d = LFill(p.Codigo, 6)
                          + (p.Pesado ? "P" : "U")
                          + RFill(p.Descricao, 30)
                          + p.Valor.ToString("000000.00", CultureInfo.InvariantCulture)
                          + LFill(p.ValidadeDias, 4)
                          + "D0000"
                          + new string(' ', 28);
                    // Only the data part d is summed here (the DLE/STX prefix is left out), and
                    // the hex is lowercase.
                    return "\u0010\u0002" + d + Soma(d).ToString("x4") + "\u0003";
                }));
                break;

            case ModeloBalanca.UranoUrf32:
                arquivos["PRODUTOS.TXT"] = Arquivo(produtos.Select(p =>
                    LFill(p.Codigo.ToString(), 6, ' ')
                    + "*"
                    + (p.Pesado ? "0" : "6")
                    + RFill(p.Descricao, 20)
                    + ValorUrf32(p.Valor)
                    + LFill(p.ValidadeDias.ToString(), 5, ' ')
                    + "D"));
                // The code is padded to 5 characters here, not 6 as in PRODUTOS.TXT.
                arquivos["INFORMACOESNUTRICIONAIS.TXT"] = Arquivo(produtos.Select(p =>
                    LFill(p.Codigo.ToString(), 5, ' ')
                    + LFill(0, 6)
                    + LFill(0, 5)
                    + LFill(0, 6)
                    + LFill(0, 6)
                    + LFill(0, 6)
                    + LFill(0, 6)
                    + LFill(0, 6)
                    + LFill(0, 6)
                    + LFill(0, 5)));
                break;

            case ModeloBalanca.Ramuza:
                // Records carry a 1-based sequence number, followed by eight numbered nutrient
                // blocks and four blocks with index 00.
                arquivos["RAMUZA_ORIGINAL.TXT"] = Arquivo(produtos.Select((p, i) =>
                    LFill(i + 1, 4)
                    + "A0"
                    + LFill(p.Codigo, 6)
                    + LFill(p.Valor, 6)
                    + (p.Pesado ? "0" : "1")
                    + LFill(p.ValidadeDias, 3)
                    + new string('0', 13)
                    + LFill(0, 5)
                    + LFill(3, 2)
                    + NutriRamuza(1)
                    + NutriRamuza(2)
                    + NutriRamuza(3)
                    + NutriRamuza(4)
                    + NutriRamuza(5)
                    + NutriRamuza(6)
                    + NutriRamuza(7)
                    + NutriRamuza(8)
                    + NutriRamuza(0)
                    + NutriRamuza(0)
                    + NutriRamuza(0)
                    + NutriRamuza(0)
                    + "##"
                    + RFill(p.Descricao, 24)
                    + "####"));
                break;
        }

        return arquivos;
    }

    public static IReadOnlyList<string> GravarArquivos(
        ModeloBalanca modelo,
        IReadOnlyList<ProdutoBalanca> produtos,
        string pasta)
    {
        // Does nothing if the folder already exists; WriteAllText below replaces files that share
        // a name.
        Directory.CreateDirectory(pasta);
        var codificacao = Encoding.GetEncoding(1252);
        var gravados = new List<string>();
        // Paths are returned in the dictionary's enumeration order.
        foreach (var (nome, conteudo) in GerarConteudos(modelo, produtos))
        {
            var caminho = Path.Combine(pasta, nome);
            File.WriteAllText(caminho, conteudo, codificacao);
            gravados.Add(caminho);
        }
        return gravados;
    }

    /// <summary>
    /// Pads to the right, or keeps only the first tamanho characters, so the output is always
    /// exactly tamanho long.
    /// </summary>
    private static string RFill(string s, int tamanho, char c = ' ')
        => s.Length <= tamanho ? s.PadRight(tamanho, c) : s[..tamanho];

    /// <summary>
    /// On overflow it keeps the leftmost characters: "1234567" at width 6 becomes "123456".
    /// </summary>
    private static string LFill(string s, int tamanho, char c = '0')
        => s.Length <= tamanho ? s.PadLeft(tamanho, c) : s[..tamanho];

    private static string LFill(int valor, int tamanho)
        => LFill(valor.ToString(CultureInfo.InvariantCulture), tamanho);

    /// <summary>
    /// Writes the value in cents, with fractions of a cent cut off: 12.345 becomes 1234, which is
    /// "001234" at width 6.
    /// </summary>
    private static string LFill(decimal valor, int tamanho)
        => LFill(((long)decimal.Truncate(valor * 100)).ToString(CultureInfo.InvariantCulture), tamanho);

    private static string TipoToledo(ProdutoBalanca p) => p.Pesado ? "0" : "1";

    /// <summary>
    /// Public so the checksum can be computed outside the generator; the result has no upper bound.
    /// </summary>
    public static int Soma(string s) => s.Sum(static c => (int)c);

    /// <summary>
    /// Always 10 characters: a two-digit index followed by eight zeros.
    /// </summary>
    private static string NutriRamuza(int indice)
        => LFill(indice, 2) + LFill(0, 5) + LFill(0, 3);

    /// <summary>
    /// Group dots become commas too: 1234.56 gives "1.234,56", then "1,234,56", padded to "
    /// 1,234,56".
    /// </summary>
    private static string ValorUrf32(decimal valor)
        => LFill(valor.ToString("#,##0.00", PtBr).Replace('.', ','), 9, ' ');

    /// <summary>
    /// Each line, including the last, ends in CRLF; an empty sequence gives an empty string.
    /// </summary>
    private static string Arquivo(IEnumerable<string> linhas)
        => string.Concat(linhas.Select(l => l + "\r\n"));
}
