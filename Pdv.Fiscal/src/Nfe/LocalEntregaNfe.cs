/*
 * Sealed record of a delivery place's name, document number and address, set through object
 * initializers and compared by value.
 */
namespace Pdv.Fiscal.Nfe
{
    public sealed record LocalEntregaNfe
    {
        public string DesNome { get; init; } = "";
        public string NumCpfCnpj { get; init; } = "";
        public string NumCep { get; init; } = "";
        public string DesEndereco { get; init; } = "";
        public string NumEndereco { get; init; } = "";
        public string DesComplemento { get; init; } = "";
        public string DesBairro { get; init; } = "";
        /// <summary>
        /// Both city codes stay null when unset, while every string defaults to empty.
        /// </summary>
        public long? CodCidade { get; init; }
        public int? CodIbge { get; init; }
        public string DesCidade { get; init; } = "";
        public string Uf { get; init; } = "";
    }
}
