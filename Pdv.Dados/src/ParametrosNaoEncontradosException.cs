namespace Pdv.Dados.Repositorios;

/// <summary>
/// A loja ou o terminal não existe na tabela de parâmetros.
/// </summary>
public sealed class ParametrosNaoEncontradosException : System.Exception
{
    /// <summary>
    /// The name of the table with no matching row.
    /// </summary>
    public string Tabela { get; }

    public ParametrosNaoEncontradosException(string tabela, int codEmpresa, int codLoja, int? numPdv)
        : base($"Nenhum registro em {tabela} para a empresa {codEmpresa}, loja {codLoja}" + (numPdv is null ? "." : $", PDV {numPdv}."))
    {
        Tabela = tabela;
    }
}

/// <summary>
/// Mais de um registro para a mesma chave — o PDV não tem como escolher um.
/// </summary>
public sealed class ParametrosAmbiguosException : System.Exception
{
    /// <summary>
    /// The name of the table that held the duplicates.
    /// </summary>
    public string Tabela { get; }
    /// <summary>
    /// The id of each repeated row, or "?" where the row had no id.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Ids { get; }

    public ParametrosAmbiguosException(string tabela, int codEmpresa, int codLoja, int? numPdv, System.Collections.Generic.IReadOnlyList<string> ids)
        : base($"Mais de um registro em {tabela} para a empresa {codEmpresa}, loja {codLoja}" + (numPdv is null ? "" : $", PDV {numPdv}") + $" (ids {string.Join(", ", ids)}).")
    {
        Tabela = tabela;
        Ids = ids;
    }
}
