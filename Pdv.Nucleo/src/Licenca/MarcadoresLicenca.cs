namespace Pdv.Nucleo.Licenca;

/// <summary>
/// Os dois marcos de controle já consolidados: a última vez que o servidor
/// respondeu ok e a maior data em que o sistema já rodou. Adulterado indica
/// que alguma fonte não decifrou ou não trouxe data válida.
/// </summary>
public readonly record struct MarcadoresLicenca(bool Existe, bool Adulterado, DateOnly UltimaValidacaoOnline, DateOnly MarcaDagua);
