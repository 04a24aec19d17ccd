/*
 * Runs the NF-e path end to end against a test ERP. It builds a sale from a cart and computes the
 * fiscal draft from the ERP's context. It reserves a number, gets the note authorized, writes the
 * completed record to the outbox and stores the matching sale locally. A single
 * ServicoEnvioPendentes round must then send the sale and register the note, leave the outbox
 * empty and make the key findable in the ERP.
 */
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;
using Pdv.Tests.Fiscal;
using Xunit;

namespace Pdv.Tests.Sync;

/// <summary>
/// A NF-e do contexto do ERP, autorizada pelo substituto da SEFAZ e guardada no outbox, sobe ao ERP
/// na rodada do envio, depois da venda que lhe dá o id.
/// </summary>
// The SEFAZ stand-in is the "Sefaz" collection's (SefazDeTeste points EnderecosSefaz at it).
[Collection("Sefaz")]
public sealed class NfeErpTeste
{
    [Fact]
    public async Task NfeDoOutboxERegistradaNoErpDepoisDaVenda()
    {
        await using var erp = await ErpDeTeste.IniciarAsync();
        await erp.CarregarTudoAsync();
        var fabrica = erp.Banco.Fabrica;
        // A fresh temp folder on each run means the outbox starts empty, so the final Listar check
        // sees only what this test wrote.
        var pastas = new PastasNfe(Directory.CreateTempSubdirectory("pdv-nfe-").FullName);
        var servico = new ServicoNfe(erp.Api);

        var (itens, dinheiro) = await EnvioPendentesTeste.CarrinhoAsync(erp, "7891000000014", 1);
        var contexto = (await servico.ContextoAsync(new PedidoContextoNfe(2, [1], ["10063021"], "SP"))).Valor!;
        var venda = (await new VendaNfeDoCarrinho(fabrica, 1, 1).MontarAsync(itens, [dinheiro], "", 1))!.Venda;
        var rascunho = MotorFiscalNfe.Calcular(contexto, venda, EscolhasNfePadrao.Montar(contexto, venda));
        // The draft must carry no refusals before a number is reserved and the note is emitted.
        Assert.Empty(rascunho.Recusas);
        var numeracao = (await servico.ReservarAsync()).Valor!;
        var certificado = (await new ConfiguracaoFiscalRepositorio(fabrica, 1, 1, 1).CarregarCertificadoAsync())!.Abrir();
        var autorizada = await new EmissorNfe(certificado, pastas).EmitirAsync(
            new PedidoEmissaoNfe(rascunho, numeracao, 2, "PDV-TESTE", null), (_, _) => Task.CompletedTask);
        Assert.Equal(DesfechoNfe.Autorizada, autorizada.Desfecho);
        // Montar builds the record from the draft and the authorization attempt, and Completar
        // fills in the authorization result; the outbox stores this completed record.
        var registro = MontadorRegistroNfe.Completar(MontadorRegistroNfe.Montar(rascunho, autorizada.Tentativa), autorizada);
        await OutboxRegistroNfe.GravarAutorizadaAsync(pastas, 1, 1, 1, registro, DateTimeOffset.Now);
        // The sale carries the same number, series, key and protocol as the record, so the sending
        // round can tie the note to it. Each fiscal item keeps the draft's sequence, with an empty
        // string when the CFOP or CST is null.
        await EnvioPendentesTeste.GravarVendaAsync(erp, "7891000000014", 1, new DadosNfeVenda(
            registro.NumNF, (int)registro.NumSerie, registro.Chave, registro.Protocolo, 1, 2, 1,
            [.. rascunho.Itens.Select(i => new ItemFiscalNfeVenda(i.Seq, i.NumCfop ?? "", i.NumCst ?? "", "49", 0m, 0m, "49", 0m, 0m, 0m, 0m))]));

        // pastasNfe points the sender at the same outbox folder the record was written to.
        var resumo = await new ServicoEnvioPendentes(erp.Api, fabrica, 1, 1, 1, pastasNfe: pastas).EnviarAsync();

        // Expected result: one sale sent, one note registered and no failures.
        Assert.Equal((1, 1, 0), (resumo.VendasEnviadas, resumo.NfesRegistradas, resumo.Falhas));
        Assert.Empty(OutboxRegistroNfe.Listar(pastas, 1, 1));
        Assert.True((await servico.ConsultarChaveAsync(registro.Chave)).Valor!.Encontrada);
    }
}
