/*
 * Runs the TEF administrative function (ADM) from the cashier, outside any sale. The flow first
 * refuses to start while a coupon is open, then loads and converts the TEF configuration for the
 * company, store and register and stops if TEF is disabled or cloud-based. It then builds a
 * TefDaFinalizacao and, when PayGo transactions are open or raise warnings, shows the register's
 * pending-TEF check first. After registering fiscal protection and running the ADM, it prints a
 * deferred receipt. Every message reaches the operator through the avisar callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Tef;

namespace Pdv.App;

/// <summary>Executa o ADM TEF fora de uma venda.</summary>
public static class AdmTef
{
    public const string Operacao = "TEF ADM";
    public const string FraseVendaEmAndamento =
        "Existe uma venda em andamento. Finalize ou cancele a venda antes de usar o TEF ADM.";

    public static async Task ExecutarAsync(
        Window dona,
        FabricaConexao fabrica,
        UsuarioLocal usuario,
        int numCaixa,
        bool cupomEmAndamento,
        Func<string, Task> avisar)
    {
        // With a sale open the operator is only warned; not even the configuration is read.
        if (cupomEmAndamento)
        {
            await avisar(FraseVendaEmAndamento);
            return;
        }

        try
        {
            ConfiguracaoTef config;
            // Configuration failures get their own message and return here, so they are not
            // written to LogTef the way the outer catch does.
            try
            {
                var carregados = await new ConfiguracaoTefRepositorio(
                        fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa)
                    .CarregarAsync();
                config = TefDaFinalizacao.Converter(carregados, numCaixa, usuario.Email);
                Pdv.Tef.SiTef.GatilhoCanalCliSiTef.MarcarSeSiTef(config);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                await avisar("Não foi possível ler a configuração do TEF: " + ex.Message);
                return;
            }

            if (!config.PossuiTef)
            {
                await avisar("TEF não habilitado!");
                return;
            }

            // Cloud TEF does not run the ADM from here; the operator gets a provider-specific
            // message instead.
            if (config.UsaTefNuvem)
            {
                await avisar(TefDaFinalizacao.FraseAdmNaNuvem(config.Provedor));
                return;
            }

            // One LogTef instance is handed both to the factory-built client and to
            // TefDaFinalizacao, so both write to the same log.
            var log = new LogTef();
            var jornal = new JornalTef();
            var tef = new TefDaFinalizacao(
                config,
                FabricaTef.Criar(config, log),
                jornal,
                new TelaTef(dona)
                {
                    Contexto = ContextoTelaTef.DoCaixa(
                        fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa),
                },
                new TefVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja),
                log, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);

            var (abertas, avisosPayGo) = await tef.PayGoAbertasComAvisosAsync();
            // Either open transactions or warnings alone are enough to show the pending check
            // before the ADM runs.
            if (abertas.Count > 0 || avisosPayGo.Count > 0)
                await PendenciasTefDoCaixa.ConferirAsync(
                    dona, fabrica, usuario, numCaixa, true, false);

            // The pending fiscal transactions are handed to DefinirProtecaoFiscal before
            // AdministrativoAsync, so the ADM run already has them.
            var (pendentes, avisosComprovantes) = await JornalVendaFiscal.TransacoesTefPendentesAsync(null);
            tef.DefinirProtecaoFiscal(pendentes, avisosComprovantes);

            var resultado = await tef.AdministrativoAsync();
            // A receipt is printed only when the ADM was approved, printing was deferred and a
            // transaction came back. Print errors are collected through erros.Add and shown in one
            // message, separated by blank lines.
            if (resultado.Aprovada && resultado.ImprimirDepois &&
                resultado.Transacao is { } transacao)
            {
                var erros = new List<string>();
                await ImpressaoComprovanteTef.ImprimirAdministrativoAsync(
                    dona, fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa,
                    transacao, erros.Add);
                if (erros.Count > 0) await avisar(string.Join("\n\n", erros));
            }
            // An Aviso made only of whitespace is not shown.
            if (resultado.Aviso.Trim().Length > 0) await avisar(resultado.Aviso.Trim());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            new LogTef().Registrar(null, "ADM falhou: " + ex.GetType().Name + ": " + ex.Message);
            await avisar("Falha no TEF ADM: " + ex.Message);
        }
    }
}
