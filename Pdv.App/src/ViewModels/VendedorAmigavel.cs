namespace Pdv.App.ViewModels;

using Pdv.Dados.Repositorios;
using Pdv.Nucleo;

/// <summary>Wrapper que dá o nome no ToString e as iniciais do vendedor.</summary>
public sealed record VendedorAmigavel(VendedorLinha Vendedor)
{
    /// <summary>Iniciais do nome: primeira letra da 1ª e da última palavra.</summary>
    public string Iniciais
    {
        get
        {
            // RemoveEmptyEntries drops doubled or edge spaces, so every part has at least one
            // character and [..1] cannot throw.
            string[] partes = Vendedor.Nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 0) return "?";
            if (partes.Length == 1) return partes[0][..1].ToUpperInvariant();
            // "ana maria souza" gives "AS"; middle words are ignored.
            return $"{partes[0][..1]}{partes[^1][..1]}".ToUpperInvariant();
        }
    }

    public override string ToString() => Vendedor.Nome;
}
