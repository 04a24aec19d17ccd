namespace Pdv.Nucleo.Venda;

// Resultado de uma leitura da balança: ou um peso válido (3 casas) ou um motivo para não ter peso.
// NaoPesa: nem peso nem erro.
public sealed record ResultadoPesagem(decimal? Quantidade, string Erro)
{
    /// <summary>
    /// Both fields are null, so callers must treat a null error without a quantity as "no
    /// weighing", not as a failure.
    /// </summary>
    public static readonly ResultadoPesagem NaoPesa = new(null, null);

    public static ResultadoPesagem Peso(decimal quantidade) => new(quantidade, null);

    public static ResultadoPesagem Falha(string motivo) => new(null, motivo);
}
