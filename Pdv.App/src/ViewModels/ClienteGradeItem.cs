/*
 * Wraps a local-database person row as a read-only row of the client list, turning its fields into
 * display text for the type, the document and the city.
 */
using Pdv.Dados.Repositorios;

namespace Pdv.App.ViewModels;

/// <summary>Uma linha da lista de clientes, sobre a pessoa do banco local.</summary>
public sealed record ClienteGradeItem(PessoaLinha Pessoa)
{
    public long Codigo => Pessoa.CodInterno;
    public string Nome => Pessoa.Nome;
    public string Fantasia => Pessoa.Fantasia;
    public bool TemFantasia => !string.IsNullOrWhiteSpace(Pessoa.Fantasia);
    /// <summary>
    /// Only "J", after trimming and in any case, gives JURÍDICA; any other value, empty included,
    /// shows FÍSICA.
    /// </summary>
    public string Tipo => Pessoa.TpoPessoa.Trim().Equals("J", StringComparison.OrdinalIgnoreCase) ? "JURÍDICA" : "FÍSICA";
    public string Documento => Pessoa.Cpf;
    /// <summary>
    /// With no UF the city is shown alone, without a slash.
    /// </summary>
    public string CidadeUf => Pessoa.Uf.Length > 0 ? $"{Pessoa.Cidade}/{Pessoa.Uf}" : Pessoa.Cidade;
}
