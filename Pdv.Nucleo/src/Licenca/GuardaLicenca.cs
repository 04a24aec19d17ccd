namespace Pdv.Nucleo.Licenca;

public static class GuardaLicenca
{
    /// Sete dias ou mais sem validar online trava o sistema até resolver a licença.
    public const int MaxDiasOffline = 7;

    private const string MotivoAdulterado = "Dados de licenca inconsistentes. Conecte a internet para validar a licenca.";
    private const string MotivoRelogio = "Relogio do sistema inconsistente. Conecte a internet para validar a licenca.";

    /// <summary>
    /// Decide se o sistema abre. Validação online agora libera sem mexer nos
    /// marcadores. Adulteração bloqueia. Sem marcadores ainda, libera e grava
    /// hoje nos dois marcos. Com marcadores, hoje antes da Marca-d'Água
    /// bloqueia por relógio; senão a Marca-d'Água avança até hoje e os dias
    /// desde a última validação online decidem: MaxDiasOffline ou mais bloqueia.
    /// </summary>
    public static ResultadoLicenca Decidir(bool validouOnlineAgora, DateOnly hoje, MarcadoresLicenca marcadores)
    {
        // Checked before tampering, so an online success opens even with bad markers, and it
        // returns no markers to write.
        if (validouOnlineAgora)
            return ResultadoLicenca.Libera();

        if (marcadores.Adulterado)
            return ResultadoLicenca.Bloqueia(MotivoAdulterado, adulterado: true);

        if (!marcadores.Existe)
            return ResultadoLicenca.Libera(new MarcadoresLicenca(true, false, hoje, hoje));

        // A clock earlier than the latest recorded day is reported as tampering.
        if (hoje < marcadores.MarcaDagua)
            return ResultadoLicenca.Bloqueia(MotivoRelogio, adulterado: true);

        // Always hoje here, because hoje before MarcaDagua has already returned.
        var marcaDagua = hoje > marcadores.MarcaDagua ? hoje : marcadores.MarcaDagua;
        // Counts calendar days. Last online on day N and hoje on day N+7 gives 7 and blocks, while
        // N+6 opens.
        var diasOffline = hoje.DayNumber - marcadores.UltimaValidacaoOnline.DayNumber;

        if (diasOffline >= MaxDiasOffline)
        {
            return ResultadoLicenca.Bloqueia(
                $"Sistema sem comunicacao com o servidor ha {diasOffline} dias. "
                + "Conecte a internet para validar a licenca.",
                adulterado: false,
                diasOffline: diasOffline);
        }

        // DiasOffline is reported even when opening. Only the watermark moves, and last-online
        // stays as read.
        return new ResultadoLicenca(
            true,
            "",
            diasOffline,
            false,
            new MarcadoresLicenca(true, false, marcadores.UltimaValidacaoOnline, marcaDagua));
    }
}
