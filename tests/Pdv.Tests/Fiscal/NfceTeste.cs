/*
 * Exercises NFC-e emission end to end against the SEFAZ test fixture shared through the xUnit
 * collection. Each integration test seeds its own BancoDeTeste for a different caixa and builds
 * the same two-item cash sale of 21.25 through VendaAsync. It then checks authorization,
 * contingency retransmission or cancellation through the XML files and the tb_pdv and tb_venda
 * rows they leave. The last two tests need no database: one checks the rejection log line, and the
 * other checks that a signature over another element does not verify for the NFC-e key.
 */
using Dapper;
using Pdv.Fiscal;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Fiscal;

[Collection("Sefaz")]
public sealed class NfceTeste(SefazDeTeste sefaz)
{
    /// <summary>
    /// Shared sale builder: the cart sale for empresa 1, loja 1 is assembled from the fixture's
    /// items with a 21.25 cash payment and the EAN kept, so every emission test starts from the
    /// same sale.
    /// </summary>
    private static async Task<VendaFiscal> VendaAsync(BancoDeTeste banco) =>
        await new VendaFiscalDoCarrinho(banco.Fabrica, 1, 1, removerEan: false)
            .MontarAsync(SefazDeTeste.Itens(), SefazDeTeste.Dinheiro(21.25m), null, 0m, null);

    [Fact]
    public async Task Venda_de_dois_itens_sai_autorizada_com_o_nfeProc_guardado_e_o_QR_Code()
    {
        using var banco = new BancoDeTeste();
        sefaz.Semear(banco, numCaixa: 1);

        var resultado = await new EmissorNfce(banco.Fabrica, 1, 1, 1).EmitirAsync(await VendaAsync(banco), "PDV-TESTE");

        // The error and reason text become the assertion message, so a failed authorization shows
        // why it was refused.
        Assert.True(resultado.Autorizada, resultado.Erro + resultado.Motivo);
        Assert.Equal(100, resultado.CStat);
        // The authorized nfeProc is read back from the authorized folder by its access key, which
        // shows the protocol was merged into the stored XML.
        var nfeProc = File.ReadAllText(Path.Combine(EmissorNfce.PastaAutorizadas, resultado.Chave + "-nfe.xml"));
        Assert.Contains("<nProt>" + resultado.Protocolo + "</nProt>", nfeProc);
        // Splitting on the det opening tag yields one more piece than there are occurrences, so
        // three pieces mean two items.
        Assert.Equal(2, nfeProc.Split("<det nItem=").Length - 1);
        Assert.Contains("<qrCode>" + EnderecosSefaz.EnderecoLocal + "/nfce/qrcode?p=" + resultado.Chave + "|2|2|", nfeProc);
        using var conexao = banco.Fabrica.Abrir();
        // The NFC-e number counter of PDV 1 is read straight from the database after the emission.
        Assert.Equal(2, conexao.ExecuteScalar<long>("select num_ultimo_cupom_nfce from tb_pdv where num_pdv = 1"));
    }

    [Fact]
    public async Task Sem_SEFAZ_a_venda_sai_em_contingencia_e_a_retransmissao_a_autoriza()
    {
        using var banco = new BancoDeTeste();
        sefaz.Semear(banco, numCaixa: 2);

        var offline = await new EmissorNfce(banco.Fabrica, 1, 1, 2)
            .EmitirAsync(await VendaAsync(banco), "PDV-TESTE", forcarContingencia: true, justificativa: "SEFAZ fora do ar");
        Assert.True(offline.Contingencia, offline.Erro);
        // The emission type is read back from the key itself and must match the tpEmis written in
        // the XML.
        Assert.Equal(CanalEmissao.Offline, ChaveAcesso.ExtrairTipoEmissao(offline.Chave));
        Assert.Contains("<tpEmis>9</tpEmis>", offline.Xml);
        // A contingency sale row holding the offline key is what the retransmission round
        // regularizes; afterwards its flag is cleared and its NFC-e status becomes 100.
        banco.Executar("""
            insert into tb_venda (cod_venda, cod_empresa, cod_loja, dta_venda, flg_contigencia, des_chave_nfce)
            values (1, 1, 1, now(), true, @chave)
            """, new { chave = offline.Chave });

        var rodada = await new RetransmissorContingencia(banco.Fabrica, 1, 1).RetransmitirAsync();

        Assert.Equal(1, rodada.Regularizadas);
        using var conexao = banco.Fabrica.Abrir();
        var (contingencia, status) = conexao.QueryFirst<(bool, string)>("select flg_contigencia, des_status_nfce from tb_venda");
        Assert.False(contingencia);
        Assert.Equal("100", status);
    }

    [Fact]
    public async Task NFCe_autorizada_e_cancelada_guarda_o_procEventoNFe()
    {
        using var banco = new BancoDeTeste();
        sefaz.Semear(banco, numCaixa: 3);
        var autorizada = await new EmissorNfce(banco.Fabrica, 1, 1, 3).EmitirAsync(await VendaAsync(banco), "PDV-TESTE");
        Assert.True(autorizada.Autorizada, autorizada.Erro + autorizada.Motivo);

        var cancelador = new CanceladorNfce(banco.Fabrica, 1, 1, 3);
        var cancelamento = await cancelador.CancelarAsync(autorizada.Chave, autorizada.Protocolo, DateTimeOffset.Now);

        Assert.True(cancelamento.Cancelada, cancelamento.Motivo);
        Assert.Equal(135, cancelamento.CStat);
        Assert.Contains("<procEventoNFe", File.ReadAllText(cancelamento.CaminhoXml));
        // Cancelling the same key a second time must not report success.
        var repetido = await cancelador.CancelarAsync(autorizada.Chave, autorizada.Protocolo, DateTimeOffset.Now);
        Assert.False(repetido.Cancelada);
    }

    [Fact]
    public void NFCe_rejeitada_vai_para_o_log_com_o_cStat_e_o_motivo()
    {
        var pasta = Directory.CreateTempSubdirectory("pdv-rejeitadas-").FullName;
        // Only cStat 539 and its reason matter here; the log goes to a fresh temp folder under the
        // file name the class exposes.
        RegistroRecusaNfce.Registrar(new ResultadoEmissao(false, false, "", 7, 1, "", 539, "Duplicidade de NF-e", ""), 1, pasta);
        Assert.Contains("NAO AUTORIZADA: 539 - Duplicidade de NF-e", File.ReadAllText(Path.Combine(pasta, RegistroRecusaNfce.NomeLog)));
    }

    [Fact]
    public void Assinatura_de_outro_elemento_nao_vale_para_a_chave_da_NFCe()
    {
        var chave = new string('1', 44);
        var xml = $"""<NFe xmlns="http://www.portalfiscal.inf.br/nfe"><infNFe Id="NFe{chave}"><vNF>21.25</vNF></infNFe><evento><infEvento Id="ID1"/></evento></NFe>""";
        using var certificado = sefaz.Certificado();
        // The same document signed as an NFC-e verifies for its key, while the event signature
        // must not verify for that key.
        Assert.True(AssinadorNfce.VerificarParaChave(AssinadorNfce.Assinar(xml, certificado), chave));
        Assert.False(AssinadorNfce.VerificarParaChave(AssinadorNfce.AssinarEvento(xml, certificado), chave));
    }
}
