/*
 * Internal outcome set with more members than the public outcome enum; it has no JSON converter
 * attribute.
 */
namespace Pdv.Fiscal.Nfe;

internal enum DesfechoSefazNfe
{
    Autorizada,
    Denegada,
    ConsultarChave,
    NumeroUsadoOutraChave,
    NumeroInutilizado,
    LoteRecebido,
    EmProcessamento,
    NaoConsta,
    Cancelada,
    Rejeitada,
    ServicoParalisado,
    ConsumoIndevido,
    Indeterminada
}
