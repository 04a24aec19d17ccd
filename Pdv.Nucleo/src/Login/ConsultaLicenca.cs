/*
 * Acesso is true when Texto begins with "Acesso Liberado", ignoring case, for example "ACESSO
 * LIBERADO ate...".
 */
namespace Pdv.Nucleo.Login;

public sealed record ConsultaLicenca(
    decimal CodRegistro,
    string Texto,
    DateTime? HoraUltimoAcesso)
{
    public bool Acesso => Texto.StartsWith("Acesso Liberado", StringComparison.OrdinalIgnoreCase);
}
