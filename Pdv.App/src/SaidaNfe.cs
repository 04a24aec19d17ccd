namespace Pdv.App;

/// <summary>
/// O que a TelaNfe devolve à finalização: a recusa da pré-condição (sem tela) ou o resultado da tela, com o journal
/// fiscal que a emissão deixou, mesmo quando não autorizou.
/// </summary>
internal sealed record SaidaNfe(ResultadoTelaNfe? Resultado, RecusaPreCondicaoNfe? Recusa, JornalVendaFiscal? Jornal,
    string? ErroAoConcluirJornal = null);
