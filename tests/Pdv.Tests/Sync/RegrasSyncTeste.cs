/*
 * Checks two sync guards. CircuitoSincronizacao decides, from the time and two flags, whether a
 * sync is blocked and why, and it applies a cooldown after a communication failure.
 * TravaOutboxTenant allows only one outbox run at a time for the same pair of ids, while a
 * different second id runs freely.
 */
using Pdv.Sync.Api;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Sync;

public sealed class RegrasSyncTeste
{
    [Fact]
    public void CircuitoSeguraPelaTelaAteOLimiteEPeloCooldownSempre()
    {
        var agora = new DateTime(2025, 3, 10, 14, 0, 0);
        var circuito = new CircuitoSincronizacao(cooldownMinutos: 10, limiteBloqueiosConsecutivos: 2);

        Assert.Equal(MotivoBloqueio.VendaEmAndamento, circuito.Avaliar(agora, true, false));
        Assert.Equal(MotivoBloqueio.ForaDaTelaPrincipal, circuito.Avaliar(agora, false, false));
        Assert.Equal(MotivoBloqueio.Nenhum, circuito.Avaliar(agora, true, true));

        circuito.RegistrarFalhaDeComunicacao(agora);
        // With a 10-minute cooldown, a failure at 14:00 still blocks at 14:09, and at exactly
        // 14:10 the circuit reports Liberado.
        Assert.Equal(MotivoBloqueio.EmCooldown, circuito.Avaliar(agora.AddMinutes(9), false, true));
        Assert.Equal(MotivoBloqueio.Liberado, circuito.Avaliar(agora.AddMinutes(10), false, true));
    }

    [Fact]
    public async Task OutboxDaLojaSoRodaUmEnvioPorVez()
    {
        using var banco = new BancoDeTeste();
        var segurando = new TaskCompletionSource();
        var soltar = new TaskCompletionSource<bool>();
        var primeiro = TravaOutboxTenant.ExecutarAsync(banco.Fabrica, 1, 1, async () =>
        {
            segurando.SetResult();
            return await soltar.Task;
        }, false);
        // Waiting here guarantees that the first run holds the lock before the competing calls
        // below are made.
        await segurando.Task;

        // With the same ids and the lock still held, the call returns false.
        Assert.False(await TravaOutboxTenant.ExecutarAsync(banco.Fabrica, 1, 1, () => Task.FromResult(true), false));
        Assert.True(await TravaOutboxTenant.ExecutarAsync(banco.Fabrica, 1, 2, () => Task.FromResult(true), false));
        soltar.SetResult(true);
        Assert.True(await primeiro);
        // After the release, TentarExecutarAsync runs its work and passes the string result
        // through.
        Assert.Equal("livre", await TravaOutboxTenant.TentarExecutarAsync(banco.Fabrica, 1, 1, () => Task.FromResult<string?>("livre")));
    }
}
