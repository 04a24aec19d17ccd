/*
 * Decides from an EstadoDependenciasVendaTrocaErp's flags whether it is released, checking the
 * comprovante branch first and the haver branch otherwise.
 */
namespace Pdv.Sync.Api;

public static class PoliticaDependenciasVendaTrocaErp
{
    public static bool Liberada(EstadoDependenciasVendaTrocaErp estado)
    {
        if (estado.TemComprovante)
        {
            if (!estado.ComprovanteEnviado)
                return false;

            // A sent comprovante that isn't a sangria, or has no local link, needs no movimento.
            if (!estado.ComprovanteSangria || !estado.PossuiVinculoLocal)
                return true;

            return estado.TemMovimento && estado.MovimentoEnviado;
        }

        if (!estado.PossuiVinculoLocal)
            return true;

        return estado.TemHaver && estado.HaverEnviado;
    }
}
