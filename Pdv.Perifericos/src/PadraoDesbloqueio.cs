using System.Text.RegularExpressions;

namespace Pdv.Perifericos;

/// <summary>Senha em forma de padrão de desbloqueio na grade 3×3 (pontos 1–9 separados por hífen).</summary>
public static class PadraoDesbloqueio
{
    // Dois ou mais pontos de 1 a 9 separados por hífen.
    private static readonly Regex Formato = new("^[1-9](-[1-9])+$", RegexOptions.CultureInvariant);

    public static IReadOnlyList<int>? Ler(string? senha)
    {
        // Null becomes empty, which fails the format check and returns null.
        var texto = senha?.Trim() ?? "";
        if (!Formato.IsMatch(texto)) return null;
        // The format guarantees each piece is a single digit from 1 to 9.
        var pontos = texto.Split('-').Select(p => p[0] - '0').ToArray();
        // Ponto repetido torna o padrão inválido.
        return pontos.Distinct().Count() != pontos.Length ? null : pontos;
    }

    public static bool EhPadrao(string? senha) => Ler(senha) is not null;

    public static string Formatar(IEnumerable<int> pontos) => string.Join("-", pontos);

    /// <summary>Posição (a partir de 1) do ponto no padrão; 0 = fora do traçado.</summary>
    public static int Ordem(IReadOnlyList<int> padrao, int ponto)
    {
        for (var i = 0; i < padrao.Count; i++)
            if (padrao[i] == ponto) return i + 1;
        return 0;
    }

    public static (int linha, int coluna) Posicao(int ponto) => ((ponto - 1) / 3, (ponto - 1) % 3);

    /// <summary>Ponto da grade passado por cima numa ligação entre dois centros; null = ligação livre.</summary>
    public static int? PontoDoMeio(int a, int b)
    {
        var (linhaA, colunaA) = Posicao(a);
        var (linhaB, colunaB) = Posicao(b);
        // There is only a point in the middle when both the row sums and the column sums are even.
        // For 1→9 the middle is 5, for 1→3 it is 2, and 1→6 has none.
        if ((linhaA + linhaB) % 2 != 0 || (colunaA + colunaB) % 2 != 0) return null;
        var meio = (linhaA + linhaB) / 2 * 3 + (colunaA + colunaB) / 2 + 1;
        // A link from a point to itself produces the point itself, and it is not treated as a
        // middle point.
        return meio != a && meio != b ? meio : null;
    }

    /// <summary>Acrescenta o ponto ao padrão, antes passando pelo ponto do meio quando a ligação o atravessa sem ele (grade 3×3). Ponto inválido ou já usado devolve o padrão sem mudança.</summary>
    public static IReadOnlyList<int> Acrescentar(IReadOnlyList<int> padrao, int ponto)
    {
        if (ponto is < 1 or > 9 || padrao.Contains(ponto)) return padrao;
        var desenho = padrao.ToList();
        // An already used middle point does not go back into the pattern, since the pattern has no
        // repeats.
        if (desenho.Count > 0 && PontoDoMeio(desenho[^1], ponto) is { } meio && !desenho.Contains(meio))
            desenho.Add(meio);
        desenho.Add(ponto);
        return desenho;
    }
}
