/*
 * Holds eighteen values in one sealed, immutable record that is compared by value.
 */
namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Every value must be passed by position, and only the two counts and two weights cannot be null.
/// </summary>
public sealed record TransporteNfe(
  string? NumModFrete, long? CodTransportadora, string? NumCpfCnpj, string? NumIe,
  string? DesNome, string? DesEndereco, long? CodCidade, string? DesCidade,
  string? DesUf, string? DesPlaca, string? DesUfVeiculo, string? NumRntc,
  int QtdVolume, int NumVolume, string? DesEspecie, string? DesMarca,
  double ValPesoBruto, double ValPesoLiquido);
