namespace Pdv.App.ViewModels;

using Pdv.Dados.Repositorios;

/// Wrapper que mostra a cidade como Nome/UF no texto.
public sealed record CidadeAmigavel(CidadeLinha Cidade)
{
    /// <summary>
    /// An empty UF yields just the name, with no trailing slash, e.g. "Recife" instead of
    /// "Recife/".
    /// </summary>
    public override string ToString() =>
        Cidade.Uf.Length > 0 ? $"{Cidade.Nome}/{Cidade.Uf}" : Cidade.Nome;
}
