/*
 * Sorts and searches payment forms by their display text and gives each form an icon.
 * FiltroDaForma works on any class through ToString, which FormaAmigavel overrides to return the
 * form's description. Ordenar puts names that start with the typed text first. Primeira picks the
 * first match in that order, and Reordenar applies the order to a bound collection in place.
 */
using Pdv.Dados.Repositorios;
using Avalonia.Media;

namespace Pdv.App.ViewModels;

/// <summary>Ordenação e filtro das formas por nome.</summary>
public static class FiltroDaForma
{
    private static readonly StringComparer PorNome =
        StringComparer.Create(new System.Globalization.CultureInfo("pt-BR"), false);

    public static List<T> Ordenar<T>(IEnumerable<T> formas, string? texto) where T : class
    {
        var t = texto ?? "";
        // With empty text every name passes StartsWith, so the result is plain pt-BR name order,
        // and that order is case-sensitive because PorNome is built that way.
        return formas
            .OrderBy(f => Nome(f).StartsWith(t, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
            .ThenBy(Nome, PorNome)
            .ToList();
    }

    public static T? Primeira<T>(IEnumerable<T> formas, string? texto) where T : class
    {
        // Null or empty text selects nothing instead of the first form.
        if (string.IsNullOrEmpty(texto))
            return null;
        return Ordenar(formas, texto).FirstOrDefault(f => Nome(f).Contains(texto, StringComparison.CurrentCultureIgnoreCase));
    }

    // Mantém os mesmos itens, só muda a ordem.
    public static void Reordenar<T>(System.Collections.ObjectModel.ObservableCollection<T> formas, string? texto)
        where T : class
    {
        var ordenado = Ordenar(formas, texto);
        for (var i = 0; i < ordenado.Count; i++)
        {
            // Moves the wanted item up from further down the list. For example, [B, A, C] sorted
            // to [A, B, C] finds A at 1, removes it and inserts it at 0.
            if (!ReferenceEquals(formas[i], ordenado[i]))
            {
                var de = i + 1;
                while (!ReferenceEquals(formas[de], ordenado[i])) de++;
                formas.RemoveAt(de);
                formas.Insert(i, ordenado[i]);
            }
        }
    }

    private static string Nome<T>(T forma) where T : class => forma.ToString() ?? "";
}

// Forma de pagamento com ícone por tipo/uso.
public sealed record FormaAmigavel(FormaPagamento Forma)
{
    private static readonly Geometry Pix = Geometry.Parse("M13 2 4 14h6l-1 8 9-12h-6l1-8Z");
    private static readonly Geometry Cartao = Geometry.Parse("M2 6h20v12H2Z M2 10h20 M6 15h4");
    private static readonly Geometry Troca = Geometry.Parse("M4 8h14 M18 8l-3.5-3.5 M20 16H6 M6 16l3.5 3.5");
    private static readonly Geometry Dinheiro = Geometry.Parse("M2 7h20v10H2Z M12 9.5a2.5 2.5 0 1 0 0 5 2.5 2.5 0 0 0 0-5Z");
    private static readonly Geometry Prazo = Geometry.Parse("M3 5h18v16H3Z M3 9h18 M8 3v4 M16 3v4");

    public Geometry IconeGeometria
    {
        get
        {
            // PIX é o ícone mais específico — vem primeiro.
            if (Forma.ChavePix.Trim().Length > 0) return Pix;
            if (Forma.FlgObrigaInformarTaxaCartao || Forma.TpoForma == 2) return Cartao;
            if (Forma.TpoForma == 8) return Troca;
            return Forma.TpoForma is 0 or 3 ? Dinheiro : Prazo;
        }
    }

    public override string ToString() => Forma.DesForma;
}
