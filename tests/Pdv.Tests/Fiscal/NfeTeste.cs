/*
 * Issues an NF-e end to end against the in-process SEFAZ stub while the network loses the first
 * authorization reply. A cart of two items paid in cash is turned into a sale, calculated and
 * validated with no refusals. It is then signed with the fixture's certificate and sent through
 * RedeComAtraso. Contexto also supplies the ERP-side fiscal context that RegrasFiscaisTeste
 * reuses, with the tax regime, the CST/CSOSN and the customer CPF as parameters.
 */
using System.Net.Http.Headers;
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Fiscal;

[Collection("Sefaz")]
public sealed class NfeTeste(SefazDeTeste sefaz)
{
    /// <summary>O contexto que o ERP manda para a loja de <see cref="SefazDeTeste"/>: uma regra com o CST/CSOSN dado.</summary>
    internal static ContextoFiscalNfe Contexto(int tpoRegime, long cst, string cpfCliente = "52998224725") => new(
        new CertificadoErpNfe { CodCertificado = 1, NumSerie = 1, TpAmb = 2, TpoCertificado = "A1", TpoCodigoProd = "1" },
        new LojaErpNfe { TpoRegime = tpoRegime, Uf = "SP", CodIbge = 3550308, Cnpj = SefazDeTeste.Cnpj, Ie = "111222333444", FlgModuloSatNfceNfe = true },
        [new NaturezaOperacaoNfe { CodNatureza = 1, IdInterno = 1, DesNatureza = "VENDA DE MERCADORIA", TpoOperacao = "S" }],
        new ClienteErpNfe
        {
            CodCliente = 7, DesNome = "MARIA DA SILVA", TpoPessoa = "F", NumCpf = cpfCliente, DesEndereco = "RUA AUGUSTA",
            NumEndereco = "50", DesBairro = "CONSOLACAO", NumCep = "01305000", CodCidade = 1, CodIbge = 3550308,
            DesCidade = "SAO PAULO", Uf = "SP", DesEmail = "maria@exemplo.com.br"
        },
        new RegrasFiscaisNfe
        {
            Impostos = [new ImpostoCapaNfe { Id = 1 }],
            ImpostoItens = [new ImpostoItemNfe
            {
                // The CST/CSOSN passed in is the only tax code that varies between callers; PIS
                // and COFINS stay fixed at 49 and IPI at 53.
                Id = 1, ImpostoCapa = 1, FlgPadrao = true, CodCfopDentro = 1, CodIcmsSituacaoTributaria = cst,
                TpoCalculoIcms = 0, TpoCalculoIcmsSt = -1, CodIpiSituacaoTributaria = 53,
                CodPisSituacaoTributaria = 49, CodCofinsSituacaoTributaria = 49
            }],
            IcmsUf = [new IcmsUfNfe { Id = 1, ImpostoItem = 1, Uf = "SP", AliqInterna = 18, AliqInterestadual = 12 }]
        },
        new Dictionary<long, string> { [1] = "5102" },
        new IbptNfe { Uf = "SP" });

    [Fact]
    public async Task NFe_do_carrinho_calculada_emitida_e_conciliada_depois_de_perder_a_resposta()
    {
        using var banco = new BancoDeTeste();
        // Seeds the store, the products, the certificate and register 4, which is also the
        // register used to build the sale.
        sefaz.Semear(banco, numCaixa: 4);
        // The payment of 21.25 in cash matches the cart total of 2 × 8.50 + 4.25.
        var venda = (await new VendaNfeDoCarrinho(banco.Fabrica, 1, 1)
            .MontarAsync(SefazDeTeste.Itens(), SefazDeTeste.Dinheiro(21.25m), null, numCaixa: 4))!.Venda;
        var contexto = Contexto(tpoRegime: 1, cst: 102);
        var escolhas = EscolhasNfePadrao.Montar(contexto, venda);
        var rascunho = MotorFiscalNfe.Calcular(contexto, venda, escolhas);
        Assert.Empty(ValidadorNfe.Validar(contexto, venda, escolhas, rascunho, tpAmbLocal: 2));

        using var certificado = sefaz.Certificado();
        var rede = new RedeComAtraso();
        // A new folder under the temp path for each run, so saved XML files from earlier runs are
        // never found.
        var pastas = new PastasNfe(Path.Combine(Path.GetTempPath(), "pdv-nfe-" + Guid.NewGuid().ToString("N")));
        var emissor = new EmissorNfe(certificado, pastas, rede, () => DateTimeOffset.Now, Task.Delay);
        // The callback receives two arguments and does nothing, so the result is judged only by
        // what EmitirAsync returns.
        var resultado = await emissor.EmitirAsync(
            new PedidoEmissaoNfe(rascunho, new NumeracaoNfe(1, 4, 1), 2, "PDV-TESTE", null), (_, _) => Task.CompletedTask);

        Assert.True(resultado.Desfecho == DesfechoNfe.Autorizada, resultado.Mensagem);
        // The reply carrying cStat 204 shows that a resend reached SEFAZ after the withheld copy
        // had already been delivered.
        Assert.Contains(rede.Respostas, r => r.Contains("<cStat>204</cStat>"));
        Assert.Contains("<ICMSSN102>", resultado.NfeProc);
        Assert.True(File.Exists(resultado.Caminho));
        // A record built from the draft and the attempt, then completed with the result, must
        // match the final nfeProc with no differences.
        Assert.Empty(ConferenciaRegistroNfe.Conferir(
            MontadorRegistroNfe.Completar(MontadorRegistroNfe.Montar(rascunho, resultado.Tentativa), resultado), resultado.NfeProc));
    }

    /// <summary>
    /// A rede que entrega atrasada a primeira transmissão: o PDV fica sem a resposta, a consulta ainda não acha a nota
    /// e a primeira cópia chega à SEFAZ logo antes do reenvio.
    /// </summary>
    private sealed class RedeComAtraso() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Holds the body of the first authorization request. It stays null until that request
        /// arrives, and it is never cleared afterwards.
        /// </summary>
        private string? _retida;
        /// <summary>
        /// Only the replies returned to the caller are collected; the replay of the withheld copy
        /// is disposed unread.
        /// </summary>
        public List<string> Respostas { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
        {
            // The body and content type are read first because every forward goes out as a new
            // request built from them.
            var corpo = await pedido.Content!.ReadAsStringAsync(ct);
            var tipo = pedido.Content.Headers.ContentType;
            if (corpo.Contains("<enviNFe"))
            {
                // The first authorization request is kept and fails as a network error, so the
                // emitter gets no reply. Requests that are not authorizations, such as status
                // queries, pass straight through. A query made at this point therefore cannot find
                // the note.
                if (_retida is null)
                {
                    _retida = corpo;
                    throw new HttpRequestException("A resposta da SEFAZ se perdeu.");
                }
                (await Enviar(pedido.RequestUri!, _retida, tipo, ct)).Dispose();
            }
            var resposta = await Enviar(pedido.RequestUri!, corpo, tipo, ct);
            Respostas.Add(await resposta.Content.ReadAsStringAsync(ct));
            return resposta;
        }

        private Task<HttpResponseMessage> Enviar(Uri endereco, string corpo, MediaTypeHeaderValue? tipo, CancellationToken ct)
        {
            // A fresh POST with the given body and the original content type, so the withheld body
            // can be sent again after its own request has failed.
            var conteudo = new StringContent(corpo);
            conteudo.Headers.ContentType = tipo;
            return base.SendAsync(new HttpRequestMessage(HttpMethod.Post, endereco) { Content = conteudo }, ct);
        }
    }
}
