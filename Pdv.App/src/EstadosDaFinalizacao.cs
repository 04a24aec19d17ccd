/*
 * Declares the finalization's outcome, focus and mode enums. No member has an explicit value, so
 * numbering follows declaration order.
 */
namespace Pdv.App;

internal enum DesfechoRetomadaNfe
{
    Concluida,
    Desistiu,
    Denegada,
    Pendente,
}

public enum DesfechoTelaNfe
{
    Voltou,
    Autorizada,
    Denegada,
    Indeterminada,
    AutorizadaSemGravacao,
    TrocouCliente,
}

/// <summary>
/// Chosen by TefDaFinalizacao.DestinoDoRateio: Nada when no rateio applied or no leaving
/// transaction carries one, Manter while another grid transaction stays, otherwise Desfazer.
/// </summary>
public enum DestinoRateioDaForma
{
    Nada,
    Manter,
    Desfazer,
}

internal enum FocoPreCondicaoNfe
{
    Atual,
    Cliente,
    Forma,
}

internal enum ModoFinalizacao
{
    NaoFiscal,
    Nfce,
    Nfe,
}

internal enum SituacaoNfeNoBoot
{
    Autorizada,
    Denegada,
    AutorizadaSoNoJournal,
    DenegadaSoNoJournal,
    Conciliar,
    Retomar,
    SoAbandonadas,
    SemReserva,
    Incompleto,
}
