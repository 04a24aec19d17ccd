using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>
/// Os orçamentos, pré-vendas e consignados selecionados numa grade viram <b>uma</b> venda,
/// não vários.
/// </summary>
public static class LoteDeFaturamento
{
    /// <summary>Vendedor e cliente vêm do primeiro documento.</summary>
    public static long Vendedor(IReadOnlyList<DocumentoParaFaturar> docs)
    {
        ArgumentNullException.ThrowIfNull(docs);
        // An empty list yields 0 rather than throwing, so callers must treat 0 as "no seller".
        return docs.Count == 0 ? 0 : docs[0].CodVendedor;
    }

    /// <summary>
    /// Same rule as the seller: taken from the first document, 0 when the list is empty.
    /// </summary>
    public static long Cliente(IReadOnlyList<DocumentoParaFaturar> docs)
    {
        ArgumentNullException.ThrowIfNull(docs);
        return docs.Count == 0 ? 0 : docs[0].CodCliente;
    }

    /// <summary>
    /// As anotações vão todas, na ordem da grade; as vazias ficam de fora.
    /// </summary>
    public static string Observacao(IReadOnlyList<DocumentoParaFaturar> docs)
    {
        ArgumentNullException.ThrowIfNull(docs);
        // Two spaces separate the notes; a note that is only whitespace is dropped after trimming,
        // so it leaves no extra separator.
        return string.Join("  ",
            docs.Select(d => d.Observacao.Trim()).Where(o => o.Length > 0));
    }

    /// <summary>
    /// Herda as formas de pagamento do único selecionado. Com vários, o lote
    /// volta sem formas.
    /// </summary>
    public static IReadOnlyList<PagamentoOrcamento> Formas(IReadOnlyList<DocumentoParaFaturar> docs)
    {
        ArgumentNullException.ThrowIfNull(docs);
        // Any count other than one, including zero, returns an empty list, so a merged sale never
        // mixes payment forms from several documents.
        return docs.Count == 1 ? docs[0].Formas : Array.Empty<PagamentoOrcamento>();
    }

    /// <summary>
    /// Verdadeiro quando algum documento além do primeiro traz cliente informado
    /// diferente do primeiro; documentos sem cliente não contam.
    /// </summary>
    public static bool ClientesDivergem(IReadOnlyList<DocumentoParaFaturar> docs)
    {
        ArgumentNullException.ThrowIfNull(docs);
        if (docs.Count < 2) return false;
        var primeiro = docs[0].CodCliente;
        // A later document with CodCliente 0 or negative is treated as having no customer and
        // never counts as a mismatch, even if the first document has none either.
        return docs.Skip(1).Any(d => d.CodCliente > 0 && d.CodCliente != primeiro);
    }

    /// <summary>
    /// A mensagem que diz o que entrou e o que ficou de fora.
    /// </summary>
    /// <param name="tipo">"O" = orçamento, "P" = pré-venda, "C" = consignado.</param>
    public static string DescartadosNaImportacao(int aproveitados, IReadOnlyList<string> descartados, string tipo = "O")
    {
        ArgumentNullException.ThrowIfNull(descartados);
        // The singular word is used whatever the count, relying on "(s)"; e.g. 3 with tipo "C"
        // gives "3 consignado(s)".
        return $"{aproveitados} {Palavra(tipo, 1)}(s) vão para a venda. " +
            $"{descartados.Count} ficaram de fora:\n• " + string.Join("\n• ", descartados);
    }

    /// <summary>Resumo do carregamento, com o plural certo.</summary>
    public static string ResumoCarregado(int documentos, int entraram, int itens, int semCadastro, string tipo = "O")
    {
        var palavra = Palavra(tipo, documentos);
        var participio = Participio(tipo, documentos);
        // When every document loaded the count is shown once; otherwise as "entraram de
        // documentos", e.g. "2 de 3 pré-vendas carregadas".
        var intro = entraram == documentos
            ? $"{documentos} {palavra} {participio} para faturar: {itens} item(ns) no cupom."
            : $"{entraram} de {documentos} {palavra} {participio} para faturar: {itens} item(ns) no cupom.";
        if (semCadastro > 0)
            intro += $" {semCadastro} item(ns) sem cadastro ativo ficaram de fora.";
        return intro + " Confira os itens e finalize (F2).";
    }

    /// <summary>Avisa que os documentos têm clientes diferentes e para quem a venda sairá.</summary>
    public static string AvisoClientesDiferentes(string nomeDoPrimeiro, string tipo = "O")
        => $"{(tipo == "P" ? "As " : "Os ")}{Palavra(tipo, 2)} selecionad{Vogal(tipo)}s têm clientes "
            + $"diferentes; a venda sairá para "
            + (string.IsNullOrWhiteSpace(nomeDoPrimeiro)
                ? $"o cliente d{Artigo(tipo)} primeir{Vogal(tipo)} {Palavra(tipo, 1)}"
                : nomeDoPrimeiro.Trim())
            + ".";

    /// <summary>
    /// The word follows the count, but the "selecionad…s" ending stays plural even when quantos is
    /// 1.
    /// </summary>
    public static string PerguntaDoLote(int quantos, string tipo = "O")
        => $"Faturar {quantos} {Palavra(tipo, quantos)} selecionad{Vogal(tipo)}s? "
            + $"Os itens vão para a venda e a tela {Preposicao(tipo)} será fechada.";

    /// <summary>
    /// Aviso quando o lote funde mais de um documento e algum deles trazia forma de
    /// pagamento: o lote não herda nenhuma, o operador escolhe na venda.
    /// </summary>
    public static string AvisoFormasDoLote(IReadOnlyList<DocumentoParaFaturar> docs, string tipo = "O")
    {
        ArgumentNullException.ThrowIfNull(docs);
        // Returns an empty string, not null, when nothing was lost: a single document keeps its
        // forms, and a batch with no forms has nothing to warn about.
        if (docs.Count <= 1 || !docs.Any(d => d.Formas.Count > 0)) return "";
        return "As formas de pagamento " + PreposicaoPlural(tipo) + " não foram herdadas; informe o pagamento na finalização (F2).";
    }

    /// <summary>
    /// Any tipo other than "P" or "C", including null, falls back to orçamento.
    /// </summary>
    private static string Palavra(string tipo, int quantos) => tipo switch
    {
        "P" => quantos == 1 ? "pré-venda" : "pré-vendas",
        "C" => quantos == 1 ? "consignado" : "consignados",
        _ => quantos == 1 ? "orçamento" : "orçamentos",
    };

    /// <summary>Particípio concordando com o gênero e o número do documento.</summary>
    private static string Participio(string tipo, int quantos) => tipo == "P"
        ? (quantos == 1 ? "carregada" : "carregadas")
        : (quantos == 1 ? "carregado" : "carregados");

    /// <summary>
    /// Gender is feminine only for "P"; every other tipo takes the masculine form.
    /// </summary>
    private static string Vogal(string tipo) => tipo == "P" ? "a" : "o";
    private static string Artigo(string tipo) => tipo == "P" ? "a" : "o";
    private static string Preposicao(string tipo) => (tipo == "P" ? "da " : "do ") + Palavra(tipo, 1);

    private static string PreposicaoPlural(string tipo) => (tipo == "P" ? "das " : "dos ") + Palavra(tipo, 2);
}
