/*
 * The three outcomes of a logo download: downloaded, absent or failed.
 */
namespace Pdv.Nucleo.Marca;

public enum StatusDownloadLogo
{
    Baixado,
    Ausente,
    Falhou
}
