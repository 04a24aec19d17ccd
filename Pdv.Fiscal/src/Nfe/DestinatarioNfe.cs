/*
 * Sealed record of a customer's identity, tax, contact and address fields, set only through object
 * initializers and compared by value.
 */
namespace Pdv.Fiscal.Nfe
{
    public sealed record DestinatarioNfe
    {
        public long CodCliente { get; init; }
        public string DesNome { get; init; } = "";
        public string TpoPessoa { get; init; } = "";
        public string NumCpf { get; init; } = "";
        public string NumRg { get; init; } = "";
        /// <summary>
        /// Defaults to "9" and FlgConsumidorFinal to true when not set.
        /// </summary>
        public string TpoInscricaoEstadual { get; init; } = "9";
        public bool FlgConsumidorFinal { get; init; } = true;
        /// <summary>
        /// Unlike most strings here, this one has no initializer and stays null when unset, as do
        /// NumFone and NumCelular.
        /// </summary>
        public string NumInscricaoSuframa { get; init; }
        public string CodPais { get; init; } = "";
        public string DesEndereco { get; init; } = "";
        public string NumEndereco { get; init; } = "";
        public string DesComplemento { get; init; } = "";
        public string DesBairro { get; init; } = "";
        public string NumCep { get; init; } = "";
        /// <summary>
        /// CodCidade and CodIbge are nullable, so a missing city code is null rather than zero.
        /// </summary>
        public long? CodCidade { get; init; }
        public int? CodIbge { get; init; }
        public string DesCidade { get; init; } = "";
        public string Uf { get; init; } = "";
        public string DesEmail { get; init; } = "";
        public bool FlgOrgaoPublico { get; init; }
        public string NumFone { get; init; }
        public string NumCelular { get; init; }
    }
}
