/*
 * Severity levels; Nenhum is zero, so a default value means no level.
 */
namespace Pdv.Fiscal.Nfe;

public enum NivelRegistroNfe
{
    Nenhum,

    Informativo,

    Atencao,

    Critico,
    Vencido,

    Intervencao,

    VendaSemId,

    VendaSemIdEsgotada,

    Denegada,

    AInutilizar
}
