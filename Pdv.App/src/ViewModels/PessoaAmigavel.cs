using Pdv.Dados.Repositorios;

namespace Pdv.App.ViewModels;

/// <summary>
/// Uma pessoa do cadastro, pronta para o campo-pesquisa (AutoCompleteBox): o ToString
/// dá o nome (o que aparece no campo e na lista) e os chips são o card de identidade.
/// </summary>
public sealed record PessoaAmigavel(PessoaLinha Pessoa)
{
    public string Nome => Pessoa.Nome;

    /// <summary>
    /// Rebuilt on every read, since the record has no cache; bind it once per row rather than in a
    /// loop.
    /// </summary>
    public IReadOnlyList<ChipInfo> Chips => ChipsDeCliente.Montar(
        Pessoa.Nome, Pessoa.CodInterno, Pessoa.Cpf, Pessoa.Fantasia,
        Pessoa.Endereco, Pessoa.Complemento, Pessoa.Bairro, Pessoa.Cep,
        Pessoa.Cidade, Pessoa.Uf, Pessoa.Observacao,
        0, "", "");    // pessoa não tem limite de crédito nem contato aqui — chips de venda a prazo ficam de fora

    /// <summary>
    /// AutoCompleteBox uses this text for both the field and its filtering, so it has to stay just
    /// the name.
    /// </summary>
    public override string ToString() => Pessoa.Nome;
}
