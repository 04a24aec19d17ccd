/*
 * Holds one recipient customer's registration data as an immutable record, set through object
 * initializers or with-expressions; two instances compare equal when every property matches.
 */
namespace Pdv.Fiscal.Nfe;

/// <summary>Cadastro do destinatário da NF-e.</summary>
public sealed record ClienteErpNfe
{
    public long CodCliente { get; init; }
    public string DesNome { get; init; } = "";
    public string TpoPessoa { get; init; } = "";
    public string NumCpf { get; init; } = "";
    public string NumRg { get; init; } = "";
    /// <summary>
    /// Defaults to the text "9" rather than empty, so a customer built without this property still
    /// carries that value.
    /// </summary>
    public string TpoInscricaoEstadual { get; init; } = "9";
    /// <summary>
    /// Starts true, as does FlgAtivo; the other flags start false.
    /// </summary>
    public bool FlgConsumidorFinal { get; init; } = true;
    public string DesEndereco { get; init; } = "";
    public string NumEndereco { get; init; } = "";
    public string DesComplemento { get; init; } = "";
    public string DesBairro { get; init; } = "";
    public string NumCep { get; init; } = "";
    /// <summary>
    /// Nullable, unlike the string fields, so a missing city or IBGE code stays null instead of
    /// empty.
    /// </summary>
    public long? CodCidade { get; init; }
    public int? CodIbge { get; init; }
    public string DesCidade { get; init; } = "";
    public string Uf { get; init; } = "";
    public string DesEmail { get; init; } = "";
    public string NumInscricaoSuframa { get; init; } = "";
    public string CodPais { get; init; } = "";
    public bool FlgOrgaoPublico { get; init; }
    public bool FlgEstrangeiro { get; init; }
    public bool FlgAtivo { get; init; } = true;
    public bool FlgBloqueado { get; init; }
    public string NumFone { get; init; } = "";
    public string NumCelular { get; init; } = "";
}
