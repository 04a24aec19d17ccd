using Pdv.Nucleo.Venda;

namespace Pdv.Fiscal;

public sealed record ResultadoEmissao(
    bool Autorizada,
    bool Contingencia,
    string Chave,
    long NNf,
    int Serie,
    string Protocolo,
    int CStat,
    string Motivo,
    string Xml,
    string Erro = "")
{
    /// <summary>1 = produção, 2 = homologação.</summary>
    public int TpAmb { get; init; }

    /// <summary>
    /// PIS/COFINS tributados (valor + CST) de cada item da venda. Vazio por padrão.
    /// </summary>
    public IReadOnlyList<PisCofinsDoItem> PisCofinsDosItens { get; init; } = Array.Empty<PisCofinsDoItem>();

    /// <summary>
    /// Builds a failed result that is neither authorized nor pending, with empty text, zero numbers
    /// and only the error filled in.
    /// </summary>
    public static ResultadoEmissao Falha(string erro)
        => new(false, false, "", 0, 0, "", 0, "", "", erro);
}
