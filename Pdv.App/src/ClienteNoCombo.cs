using Pdv.App.ViewModels;

namespace Pdv.App;

/// <summary>
/// Regras da busca de cliente no campo com lista de sugestões: quando a busca feita ficou para trás e se a
/// lista mostra o cliente escolhido.
/// </summary>
public static class ClienteNoCombo
{
    /// <summary>Verdadeiro quando os dois são o mesmo cliente (ambos não nulos, mesmo <c>CodPessoa</c>).</summary>
    public static bool MesmoCliente(ClienteAmigavel? a, ClienteAmigavel? b)
        => a != null && b != null && a.Cliente.CodPessoa == b.Cliente.CodPessoa;

    /// <summary>Diz se a busca feita já não vale: sem cliente escolhido, nunca; com o texto do campo diferente do
    /// buscado, sempre; com o texto buscado igual ao nome do escolhido, quando a lista não está aberta sem ele.</summary>
    public static bool BuscaVencida(string textoBuscado, string? textoNoCampo, ClienteAmigavel? escolhido, bool listaAbertaSemOEscolhido)
    {
        if (escolhido == null)
        {
            return false;
        }
        // A null field text compares as "", so an empty search against an empty field is not
        // stale.
        if (textoBuscado != (textoNoCampo ?? ""))
        {
            return true;
        }
        // The field still matches the search, but the text is not the chosen customer's name, so
        // the search is kept.
        if (textoBuscado != escolhido.Nome)
        {
            return false;
        }
        // The text equals the chosen name. The search counts as stale unless the list is open and
        // missing that customer.
        return !listaAbertaSemOEscolhido;
    }

    /// <summary>Verdadeiro quando a lista contém o cliente escolhido.</summary>
    public static bool ListaMostra(System.Collections.IEnumerable? itens, ClienteAmigavel? escolhido)
    {
        if (itens == null)
        {
            return false;
        }
        foreach (var item in itens)
        {
            // Items of other types are skipped. Matching uses CodPessoa only, so a different
            // object for the same person still counts.
            if (item is ClienteAmigavel a && MesmoCliente(a, escolhido))
            {
                return true;
            }
        }
        return false;
    }
}
