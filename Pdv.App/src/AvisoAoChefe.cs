using System;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>Envia ao gerente da loja o aviso de extorno em segundo plano. O aviso nunca segura o cupom
/// nem a abertura do caixa: qualquer falha no envio fica dentro da tarefa.</summary>
internal static class AvisoAoChefe
{
    public static void Disparar(FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa,
        string tpoRegistro, string obs, decimal valor, long numCupom = 0, int codFiscal = 0)
    {
        // Antes de qualquer custo: com a opcao desligada nao deve haver nenhum acesso ao banco,
        // so este teste na memoria.
        if (!NotificacaoAuditoria.Avisa(tpoRegistro))
            return;

        var auditoria = new AuditoriaAvisada(tpoRegistro, numCaixa, numCupom, obs, valor, codFiscal);
        // The discard makes this fire-and-forget, so the sale path never waits. No exception
        // escapes unobserved because NotificarAsync catches everything except
        // OutOfMemoryException.
        _ = System.Threading.Tasks.Task.Run(() => NotificarAsync(fabrica, usuario, auditoria));
    }

    /// <summary>Um aviso de cada vez.</summary>
    private static readonly System.Threading.SemaphoreSlim Fila = new(1, 1);

    private static async System.Threading.Tasks.Task NotificarAsync(
        FabricaConexao fabrica, UsuarioLocal usuario, AuditoriaAvisada auditoria)
    {
        // Alerts go out one at a time. A burst of reversals waits here instead of hitting the
        // database and the send in parallel.
        await Fila.WaitAsync().ConfigureAwait(false);
        try
        {
            // Both configs are read again for every alert, so a setting changed on the PC applies
            // to the next alert without a restart.
            var maquina = await new ConfigMaquinaRepositorio(fabrica).LerAsync().ConfigureAwait(false);
            var config = Dados.Configuracao.ConfiguracaoPdv.CarregarProcurandoAcima();

            await NotificacaoAuditoria.NotificarAsync(
                fabrica, config.WhatsAppIxbemex, maquina.TpoEnvioWhatsapp,
                usuario.CodEmpresa, usuario.CodLoja, usuario.Id, auditoria).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // So nao deixa a falha virar tarefa solta.
        }
        finally
        {
            // This is in finally so that a failed send never blocks the alerts queued behind it.
            Fila.Release();
        }
    }
}
