/*
 * Sends documents from the register to the ERP and reads them back. An estimate saved locally is
 * sent, listed and fetched again with its item. An installment downloaded from the ERP is settled
 * at the register and sent back the way the settlement flow does it. Each test starts its own ERP
 * and database through ErpDeTeste.
 */
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;
using Xunit;

namespace Pdv.Tests.Sync;

[Collection(nameof(ErpDeTeste))]
public sealed class DocumentosErpTeste
{
    [Fact]
    public async Task OrcamentoGravadoSobeEVoltaDoErpComOsItens()
    {
        await using var erp = await ErpDeTeste.IniciarAsync();
        await erp.CarregarTudoAsync();
        var fabrica = erp.Banco.Fabrica;
        // Three units at 9.99 give the 29.97 total checked after the round trip.
        var item = new ItemOrcamento(4, "4", "7891000000045", "REFRIGERANTE COLA 2L", "UN", null, 3, 9.99m, 0m, 0m, 0m, 6m,
            1, 4, "22021000", 1, "0300700", false);
        await new OrcamentoRepositorio(fabrica, 1, 1, 1, 1).GravarAsync(
            new OrcamentoParaGravar(2, null, "ENTREGAR SABADO", "", DateTime.Today.AddDays(10), [item]));

        var servico = new ServicoOrcamento(erp.Api, fabrica, 1, 1, 1);
        // One estimate is sent, and BaixarCapasAsync for person 2 then finds exactly that header,
        // whose ERP code is used to fetch the full estimate.
        Assert.Equal(1, (await servico.EnviarAsync()).Enviados);

        var capa = Assert.Single(await servico.BaixarCapasAsync(2, null));
        var lido = await servico.BuscarAsync(capa.CodVendaErp);
        Assert.EndsWith("ENTREGAR SABADO", lido.Observacao);
        Assert.Equal(29.97m, lido.ValTotal);
        Assert.Equal((4L, 3m), (Assert.Single(lido.Itens).CodPlu, lido.Itens[0].Qtd));
    }

    /// <summary>A parcela importada do ERP, quitada no caixa e enviada como o recebimento faz.</summary>
    [Fact]
    public async Task ParcelaQuitadaNoCaixaChegaQuitadaAoErp()
    {
        await using var erp = await ErpDeTeste.IniciarAsync();
        var fabrica = erp.Banco.Fabrica;
        var servico = new ServicoRecebimento(erp.Api);
        var repo = new RecebimentoRepositorio(fabrica, 1, 1, 1, 1);
        // The local snapshot of person 2's open titles is replaced, and the lowest installment
        // number is chosen to be settled.
        await repo.SubstituirSnapshotAsync(await servico.BaixarTitulosAsync(2));
        var parcela = (await repo.TitulosAbertosAsync(null, null, false)).OrderBy(t => t.NumParcela).First();

        await repo.GravarQuitacaoAsync(new QuitacaoCaixa(await repo.ProximoLoteAsync(), DateTime.Now, 1, "DINHEIRO", 60m, 0m, 2,
            "MARIA DA SILVA", [new ParteQuitada(parcela.Id, parcela.IdTituloCapa, parcela.NumParcela, parcela.DtaVencimento, 60m, 0m, 0m, 60m, 60m)]));
        // A pending settlement is marked as sent only when the ERP accepts it, so a failed send
        // stays pending for the next round.
        foreach (var p in await repo.PendentesDeEnvioAsync())
            if (await servico.EnviarQuitacaoAsync(new QuitacaoParaEnvio(p.Id, p.CodFinanceiroTituloItem, p.CodFinanceiroTituloCapa, p.NumParcela,
                    p.ValRecebido, p.ValJuros, p.ValDesconto, p.DtaPagamento, p.CodFormaPagamento, p.DesObservacao,
                    p.FlgRecebimentoEstornado, p.DtaCadastro, 1, 1, p.CodUsuarioCadastro, p.CodUsuarioAlteracao)))
                await repo.MarcarQuitacaoEnviadaAsync(p.Id);

        Assert.Equal(0, await repo.QuitacoesNaoEnviadasAsync());
        var noErp = await servico.BaixarTitulosAsync(2);
        // Only the settled installment becomes quitado. Because Single finds exactly one other
        // title that stays open, the ERP holds exactly two titles for this person.
        Assert.True(noErp.Single(t => t.Id == parcela.Id).FlgQuitado);
        Assert.False(noErp.Single(t => t.Id != parcela.Id).FlgQuitado);
    }
}
