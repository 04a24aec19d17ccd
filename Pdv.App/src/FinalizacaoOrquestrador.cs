/*
 * Runs the closing screen of a sale at a point-of-sale register. AbrirAsync builds a
 * SessaoFinalizacao that holds all the state of one opening, and the session wires the window's
 * events to its handlers. Payments build up in PagamentosVenda, the cart totals change through
 * fidelity, price-table, discount and form-rate changes, and Recalcular copies the result into the
 * view model. Finalizing saves the sale in one of three ways: non-fiscal, NFC-e through
 * GravarVendaAsync with a fiscal journal, or NF-e through NfeOrquestrador. ConcluirVendaAsync then
 * confirms TEF, posts Haver, cashback and audit, prints and closes the window. An unresolved
 * fiscal outcome sets a block that stops TEF changes and transmission and calls bloquearVenda.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Pdv.Dados.Conexao;
using Pdv.Dados.Configuracao;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Repositorios;
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos;
using Pdv.Sync.Api;
using Pdv.Tef;
using Pdv.Tef.SiTef;

namespace Pdv.App;

/// <summary>
/// A tela de finalização, com tudo o que ela faz: pagamentos, descontos, vouchers, cliente,
/// vendedor, NF-e/NFC-e, TEF, recibos e o cupom.
/// </summary>
public static partial class FinalizacaoOrquestrador
{
    /// <summary>
    /// Shown at both Haver checks in EscolheuClienteAsync. The balance is not offered while a TEF
    /// charge sits in the payment grid, because taking the Haver empties every payment.
    /// </summary>
    private const string FraseHaverComTef = "Cliente tem valor em Haver. Quando tem transação TEF, para usar o Haver voce tem que cancelar a transação TEF.";
    /// <summary>
    /// Shown by EscolheuClienteAsync and ClienteApagado after TrocarClienteDaVenda refuses a
    /// change, just before the previous customer is put back into the field.
    /// </summary>
    private const string FraseClienteComTef = "Quando tem transação TEF, para trocar o cliente que muda o desconto de fidelidade voce tem que cancelar a transação TEF.";

    /// <summary>Tipo da forma de pagamento TROCA (voucher e Haver).</summary>
    internal const int FormaTroca = 8;

    /// <summary>
    /// Abre a tela de finalização e resolve quando o atendente conclui ou desiste.
    /// Devolve verdadeiro quando a tela foi confirmada ou a venda foi finalizada.
    /// </summary>
    public static async Task<bool> AbrirAsync(
        Window dono,
        FabricaConexao fabrica,
        ClienteApi api,
        UsuarioLocal usuario,
        int numCaixa,
        CarrinhoVenda carrinho,
        ConfiguracaoVenda config,
        ImpressaoDeCupom impressao,
        VendaRepositorio vendas,
        Action<string> bloquearVenda,
        Action registrarVendaConcluida,
        VendaDuplicada? duplicada = null,
        ClienteFinanceiro? clienteFidelidade = null,
        Action<ClienteFinanceiro?>? clienteFidelidadeMudou = null,
        bool permiteNfe = false,
        Action? nfeAutorizada = null,
        Action<long, bool>? numeroDaNfeAutorizada = null)
    {
        // A fresh session is created on every call, so TEF, payments, the fiscal block and the
        // finalized flag never carry over between openings. The session keeps the caller's cart
        // and callbacks, changes that cart and invokes those callbacks.
        var sessao = new SessaoFinalizacao(
            fabrica, api, usuario, numCaixa, carrinho, config, impressao, vendas, bloquearVenda, registrarVendaConcluida,
            duplicada, clienteFidelidade, clienteFidelidadeMudou, permiteNfe, nfeAutorizada, numeroDaNfeAutorizada);
        return await sessao.AbrirAsync(dono);
    }

    /// <summary>
    /// The shown calls pass "NFC-e" or "NF-e" as documento, so the text differs only in the
    /// document name. It is the fallback message wherever a block is raised without a more specific
    /// reason.
    /// </summary>
    private static string FraseSituacaoFiscalBloqueada(string documento)
    {
        return "A situação da " + documento + " desta venda precisa ser conferida antes de uma nova tentativa. Feche o PDV e abra novamente para executar a recuperação fiscal.";
    }

    /// <summary>
    /// The &amp;&amp; binds tighter than ||, so a null journal gives false. A journal that is not
    /// NF-e depends only on TemResultadoFiscal, and an NF-e journal also counts when
    /// VendaComNfeAutorizada finds an authorized sale.
    /// </summary>
    private static bool ResultadoFiscalPreservado(JornalVendaFiscal? jornal)
    {
        return jornal != null && (jornal.TemResultadoFiscal || jornal.EhNfe && jornal.VendaComNfeAutorizada() != null);
    }

    private static string? NfeProcAutorizadoDoJornal(JornalVendaFiscal? jornal)
    {
        // A null journal, an NFC-e journal or a journal without an authorized attempt gives null.
        // The callers then fall back with ?? to the NfeProc that the NF-e screen returned.
        if (jornal == null || !jornal.EhNfe)
        {
            return null;
        }
        return jornal.TentativaNfeAutorizada?.Resultado?.NfeProc;
    }

    private static async Task ImprimirDanfeNfeDaVendaAsync(Window janela, ImpressaoDeCupom impressao, string? nfeProc, Action<string> avisarErro)
    {
        // With no authorized XML there is nothing to render, so the cashier only gets a warning
        // pointing to reprinting from the Vendas screen. The closing flow goes on.
        if (string.IsNullOrWhiteSpace(nfeProc))
        {
            avisarErro("o DANFE da NF-e não saiu (o XML autorizado não está disponível); reimprima pela tela Vendas.");
            return;
        }
        // Print failures become warnings through avisarErro, so a printer problem never throws out
        // of the closing flow. Only OutOfMemoryException escapes.
        try
        {
            await impressao.ImprimirDanfeNfeAsync(janela, avisarErro, nfeProc, false, false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            avisarErro("Não foi possível imprimir o DANFE da NF-e: " + ex.Message);
        }
    }

    private static async Task AvisarSemFalharAsync(Window janela, string texto, string titulo)
    {
        // ConcluirVendaAsync uses this for the final list of pending items just before
        // janela.Close. Swallowing a dialog failure here keeps the window closing after the sale
        // has already been recorded.
        try
        {
            await AvisoWindow.MostrarAsync(janela, texto, titulo);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Grava a venda. Com <paramref name="emitirNfce"/>, antes emite a NFC-e com a venda guardada no journal fiscal do
    /// começo ao fim: uma NFC-e que não chega ao banco fica para a recuperação da próxima abertura, e não se emite outra.
    /// Devolve a venda gravada e a emissão, ou a recusa; <c>Bloqueia</c> quando a situação fiscal ficou para conferir.
    /// </summary>
    internal static async Task<(VendaGravada? Gravada, ResultadoEmissao? Emissao, string Recusa, bool Bloqueia)> GravarVendaAsync(
        FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa, VendaRepositorio vendas, VendaParaGravar venda,
        bool emitirNfce, string infoComplementar)
    {
        // The sale is checked before the journal exists and before anything is emitted. A sale
        // rejected here has used no fiscal number and leaves no file to recover.
        VendaRepositorio.ValidarAntesDeEmitir(venda);
        // Non-fiscal path: plain save, with no journal, no emission and no block.
        if (!emitirNfce)
        {
            return (await vendas.GravarAsync(venda), null, "", false);
        }
        // The journal is created before any emission. Each exit below then either concludes it,
        // records it as undetermined or leaves it on disk for the next opening.
        var jornal = await JornalVendaFiscal.CriarAsync(usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id, venda);
        // comFiscal gains Fiscal only inside the persistence callback. Whether Fiscal is still
        // null is how the catch filters and the check after the try tell whether the emission got
        // as far as a number.
        var comFiscal = venda;
        ResultadoEmissao emissao;
        try
        {
            // This builds the fiscal document from the items, forms, CPF, change, the
            // complementary text and the presence indicator. A failure here or in the SEFAZ status
            // check happens with comFiscal.Fiscal still null, so it lands in the catch that
            // concludes the journal.
            var fiscal = await new VendaFiscalDoCarrinho(fabrica, usuario.CodEmpresa, usuario.CodLoja)
                .MontarAsync(venda.Itens, venda.Formas, venda.NumCpf, venda.ValTroco, infoComplementar, venda.IndPres);
            // SEFAZ fora do alcance: a NFC-e sai direto em contingência off-line (a loja que não a permite recusa).
            var semSefaz = !await SefazNfceOperandoAsync(fabrica, usuario, numCaixa, fiscal.Loja.Uf);
            // EmitirAsync receives the contingency flag and the callback. The callback is where
            // comFiscal receives the number, key, protocol, status and the PIS/COFINS of the
            // items.
            emissao = await new EmissorNfce(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa).EmitirAsync(
                fiscal, FluxoEmissaoNfe.VerProcDoPdv(VersaoDoPdv.Rotulo), semSefaz,
                persistirVendaLocal: async (resultado, ct) =>
                {
                    // Autorizada ou em contingência: o journal guarda a NFC-e antes de o número ser confirmado.
                    comFiscal = venda with
                    {
                        Fiscal = new DadosFiscaisVenda(resultado.NNf, resultado.Chave, resultado.Protocolo,
                            resultado.CStat.ToString(CultureInfo.InvariantCulture), resultado.Contingencia, resultado.TpAmb,
                            resultado.PisCofinsDosItens),
                    };
                    // The journal is rewritten with the fiscal data while still inside the
                    // callback. If the later database save fails, the next opening finds the NFC-e
                    // and does not emit it again.
                    await jornal.AtualizarAsync(comFiscal, ct);
                });
        }
        catch (SituacaoFiscalIndeterminadaException ex)
        {
            // The journal records the exception and stays. Bloqueia = true makes the caller raise
            // the fiscal block and lock the register.
            await jornal.RegistrarIndeterminadaAsync(ex);
            return (null, null, "A situação da NFC-e desta venda ficou indeterminada: " + ex.Message + "\n\n" + FraseSituacaoFiscalBloqueada("NFC-e"), true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && comFiscal.Fiscal == null)
        {
            // This catch runs only when the callback never ran, so no number was stored locally.
            // The journal is concluded and the cashier may simply try again, with Bloqueia =
            // false.
            jornal.Concluir();
            return (null, null, "Não foi possível emitir a NFC-e: " + ex.Message, false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // This catch runs when the callback had already stored fiscal data. The journal is
            // deliberately not concluded so the next opening can recover the sale, and Bloqueia =
            // true locks the register.
            return (null, null, "A NFC-e foi emitida, mas a venda local ainda precisa ser recuperada. NÃO TRANSMITA NOVAMENTE. Reinicie o PDV antes de iniciar outra venda. Detalhe: " + ex.Message, true);
        }
        if (comFiscal.Fiscal == null)
        {
            // Recusada: nenhum número foi usado e não há o que recuperar.
            jornal.Concluir();
            // For example, a blank Erro with CStat 999 and Motivo "X" gives "NFC-e não autorizada:
            // 999 - X". A non-blank Erro is shown trimmed instead.
            return (null, emissao, "NFC-e não autorizada: " + (emissao.Erro.Trim().Length > 0 ? emissao.Erro.Trim() : emissao.CStat + " - " + emissao.Motivo), false);
        }
        try
        {
            // The sale that carries the fiscal data is saved through ChaveNfeNoTef, which wraps
            // vendas.GravarAsync. The sale's own vendas.GravarAsync is passed in as the save step.
            var gravada = await ChaveNfeNoTef.GravarAsync(comFiscal, usuario.CodEmpresa, usuario.CodLoja, vendas.GravarAsync);
            // Um journal que não sai do disco só faz a próxima abertura regravar a mesma chave, o que o banco ignora.
            jornal.Concluir();
            return (gravada, emissao, "", false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The NFC-e is authorized but not saved, so the journal stays on disk and the register
            // is blocked until recovery.
            return (null, emissao, "A NFC-e foi autorizada, mas a venda local ainda precisa ser recuperada. NÃO TRANSMITA NOVAMENTE. Reinicie o PDV antes de iniciar outra venda. Detalhe: " + ex.Message, true);
        }
    }

    /// <summary>
    /// O status do serviço da NFC-e (NFeStatusServico4) responde "em operação" (107). Sem certificado não há o que
    /// consultar: a emissão diz o que falta.
    /// </summary>
    private static async Task<bool> SefazNfceOperandoAsync(FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa, string uf)
    {
        // Only the certificate is needed for the status call. Without one, true is returned, which
        // keeps semSefaz false so the emission runs online rather than in contingency.
        var local = await new ConfiguracaoFiscalRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa).CarregarCertificadoAsync();
        if (local == null)
        {
            return true;
        }
        // The opened certificate is disposed when the method returns, after the status call has
        // used it.
        using var certificado = local.Abrir();
        try
        {
            // The 15-second limit bounds how long a SEFAZ that does not answer can hold up
            // finalizing before the sale drops into contingency.
            var transporte = new TransporteSefaz(certificado) { Timeout = TimeSpan.FromSeconds(15) };
            // Any answer other than 107 counts as not operating, so the NFC-e goes offline.
            // Exceptions other than SefazIndisponivelException propagate into GravarVendaAsync's
            // try.
            return (await transporte.StatusServicoAsync(uf.Trim(), local.TpAmb)).CStat == 107;
        }
        catch (SefazIndisponivelException)
        {
            return false;
        }
    }

    /// <summary>Monta o TEF do caixa; sem configuração legível, o TEF fica desligado.</summary>
    private static async Task<(TefDaFinalizacao, TelaTef)> CriarTefAsync(Window dono, FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa)
    {
        ConfiguracaoTef configTef;
        try
        {
            // Loading, converting and marking SiTef all happen in the same try, so a failure at
            // any of these steps turns TEF off instead of blocking the screen.
            configTef = TefDaFinalizacao.Converter(
                await new ConfiguracaoTefRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa).CarregarAsync(),
                numCaixa,
                usuario.Email);
            GatilhoCanalCliSiTef.MarcarSeSiTef(configTef, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            configTef = ConfiguracaoTef.Desligado;
        }
        // The TEF screen starts out owned by dono because the pending-transaction prompts run
        // before the finalization window exists. AbrirAsync moves its owner to janela afterwards.
        var telaTef = new TelaTef(dono)
        {
            Contexto = ContextoTelaTef.DoCaixa(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa),
        };
        // One TefDaFinalizacao per opening ties the config, the provider from FabricaTef, the TEF
        // journal, the screen, the repository and the log to this company, store, register and
        // user.
        var tef = new TefDaFinalizacao(
            configTef,
            FabricaTef.Criar(configTef, null),
            new JornalTef(null, null),
            telaTef,
            new TefVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja),
            new LogTef(null),
            usuario.CodEmpresa,
            usuario.CodLoja,
            numCaixa,
            usuario.Id);
        return (tef, telaTef);
    }

    /// <summary>Imprime os comprovantes de cancelamento que o TEF tiver guardado; falha aqui não interrompe nada.</summary>
    private static async Task ImprimirCancelamentosTefAsync(Window dona, TefDaFinalizacao tef, FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa)
    {
        try
        {
            // The cancellation receipts the TEF object holds are taken out here. With none there
            // is nothing to print and no dialog.
            var canceladas = tef.RetirarComprovantesDeCancelamento();
            if (canceladas.Count == 0)
            {
                return;
            }
            var erros = new List<string>();
            // Errors from all the receipts are collected into one list and shown together in a
            // single notice rather than one dialog per receipt.
            await ImpressaoComprovanteTef.ImprimirCancelamentosAsync(dona, fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, canceladas, erros.Add);
            if (erros.Count > 0)
            {
                await AvisoWindow.MostrarAsync(dona, string.Join("\n\n", erros), "TEF");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Confere as transações TEF que ficaram sem desfecho em vendas anteriores. As que continuam
    /// sem desfecho podem ser descartadas com o fiscal de caixa.
    /// </summary>
    private static async Task ResolverPendenciasTefAsync(Window dono, TefDaFinalizacao tef, FiscalCaixaRepositorio fiscais, ConfiguracaoVenda config)
    {
        try
        {
            // This quick exit means no network check and no journal read happen when the disk
            // holds no TEF pending items.
            if (!tef.TemPendenciasNoDisco())
            {
                return;
            }
            // The fiscal journal's pending TEF ids and read failures are passed on so the TEF side
            // can match its pending items against sales that the fiscal recovery still tracks.
            var (idsNoJornal, falhasDoJornal) = await JornalVendaFiscal.TransacoesTefPendentesAsync(null);
            // The no-network flag lets the recovery skip or reword host queries when the machine
            // reports no network interface available.
            var semRede = !NetworkInterface.GetIsNetworkAvailable();
            var recuperacao = await tef.ResolverPendenciasAsync(idsNoJornal, falhasDoJornal, semRede);
            // The warnings are copied into a list so that failed discards in the loop can be
            // appended and shown in the same final dialog.
            var avisos = recuperacao.Avisos.ToList();
            // Each unresolved item goes through three gates: whether asking is allowed, the
            // cashier's confirmation and the cash supervisor. Declining any gate skips only that
            // item.
            foreach (var pendencia in recuperacao.SemDesfecho)
            {
                if (!await PendenciasTefDoCaixa.PodePerguntarDescarteAsync(tef, pendencia, avisos))
                {
                    continue;
                }
                // Extra text: a SiTef-checked discard says nothing will change at SiTef.
                // Otherwise, when the sale's payment confirmation is missing, the provider's
                // warning says the discard undoes the payment. In all other cases the text is
                // empty.
                var detalhe = tef.DescarteConferidoNoSiTef(pendencia.Transacao)
                    ? "O SiTef não tem nenhuma transação pendente deste cupom: o descarte não confirma nem desfaz nada no SiTef.\n\n"
                    : PendenciasTefDoCaixa.FaltaConfirmarPagamentoDaVenda(pendencia.Transacao)
                        ? PendenciasTefDoCaixa.AvisoDescarteDesfazPagamento(pendencia.Transacao.Provedor) + "\n\n"
                        : "";
                if (!await ConfirmacaoWindow.PerguntarAsync(
                        dono,
                        "TEF PENDENTE",
                        "Transação TEF sem desfecho: " + pendencia.Transacao.Descricao() + ".\n" + pendencia.Motivo + "\n\n" + detalhe
                        + "Confira na maquininha ou no portal. Descartar este registro? O PDV deixará de acompanhar esta transação (exige o fiscal de caixa)."))
                {
                    continue;
                }
                // default(FuncaoFiscal) passes the enum's zero value as the supervisor function. A
                // null result means the supervisor step was cancelled.
                var codFiscal = await FiscalCaixaWindow.PedirAsync(dono, fiscais, config.FlgExigeCartaoFiscal, default(FuncaoFiscal));
                if (codFiscal == null)
                {
                    continue;
                }
                // A null result means the record was discarded. Any other value is the reason,
                // which is added to the warnings.
                var erro = await tef.DescartarManualAsync(pendencia.Transacao.Id, codFiscal.Value);
                if (erro != null)
                {
                    avisos.Add("O registro TEF não pôde ser descartado: " + erro);
                }
            }
            if (avisos.Count > 0)
            {
                await AvisoWindow.MostrarAsync(dono, string.Join("\n\n", avisos), "TEF PENDENTE");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure becomes a notice, and a failure of the notice itself is swallowed, so a
            // problem with TEF pending items never stops the finalization screen from opening.
            try
            {
                await AvisoWindow.MostrarAsync(dono, "Não foi possível conferir as transações TEF pendentes: " + ex.Message, "TEF");
            }
            catch (Exception erroDoAviso) when (erroDoAviso is not OutOfMemoryException)
            {
            }
        }
    }

    /// <summary>Observação, cliente, vendedor e a observação do cupom, no texto de informações complementares.</summary>
    private static string MontarInfoComplementar(FinalizacaoViewModel vm, ConfiguracaoVenda config)
    {
        // Worked example: observation "O", customer "A", CPF "1", no address, seller "V" and
        // ObsCupom "C" give "O| Cliente: A| CPF/CNPJ: 1| Vendedor: V |C". The CPF is written only
        // when there is a customer. With nothing filled in, the text is just " |".
        var texto = new StringBuilder(vm.Observacao.Trim());
        if (vm.Cliente is { } cliente)
        {
            texto.Append("| Cliente: ").Append(cliente.Cliente.Nome.Trim());
            if (vm.CpfCnpj.Trim().Length > 0)
            {
                texto.Append("| CPF/CNPJ: ").Append(vm.CpfCnpj.Trim());
            }
            if (config.FlgImprimeEnderecoClienteVenda)
            {
                // Address pieces are added only when the config asks for the address on the sale.
                // Every value is trimmed, and the separators are written exactly as shown.
                texto.Append("|Endereco: ").Append(cliente.Cliente.Endereco.Trim())
                    .Append("|Bairro: ").Append(cliente.Cliente.Bairro.Trim())
                    .Append("|CEP: ").Append(cliente.Cliente.Cep.Trim())
                    .Append("|Cidade/UF: ").Append(cliente.Cliente.Cidade.Trim()).Append('/').Append(cliente.Cliente.Uf.Trim())
                    .Append("||Telefone: ").Append(cliente.Cliente.Telefone.Trim())
                    .Append("|Celular: ").Append(cliente.Cliente.Celular.Trim());
            }
        }
        if (vm.VendedorSelecionado is { } vendedor)
        {
            texto.Append("| Vendedor: ").Append(vendedor.Vendedor.Nome.Trim());
        }
        return texto.Append(" |").Append(config.ObsCupom.Trim()).ToString();
    }

    /// <summary>Imprime o DANFE da NFC-e com os dados que a emissão devolveu no XML.</summary>
    private static async Task ImprimirDanfeAsync(Window janela, ImpressaoDeCupom impressao, CarrinhoVenda carrinho, PagamentosVenda pagamentos, FinalizacaoViewModel vm, decimal troco, ResultadoEmissao emissao, Action<string> avisarErro)
    {
        // LerTag takes the first element with each name. In this layout that is the supplementary
        // QR code and key-lookup URL, and the first IE (the issuer's).
        var qrCode = LerTag(emissao.Xml, "qrCode");
        var urlChave = LerTag(emissao.Xml, "urlChave");
        // A missing or unparseable dhEmi falls back to the current time, so the DANFE still
        // prints.
        var dhEmi = DateTime.TryParse(LerTag(emissao.Xml, "dhEmi"), out var emitidaEm) ? emitidaEm : DateTime.Now;
        // The XML's tpAmb is compared as text. Its result feeds the homologation marking of the
        // DANFE.
        var homologacao = LerTag(emissao.Xml, "tpAmb") == "2";
        // The pattern requires vTotTrib to sit directly before </ICMSTot>, so it picks the
        // total-level value and not a per-item one. The invariant culture matches the dot decimal
        // used in the XML, and a miss gives 0.
        var totalTributos = Regex.Match(emissao.Xml, "<vTotTrib>([^<]*)</vTotTrib></ICMSTot>");
        var vTotTrib = totalTributos.Success && decimal.TryParse(totalTributos.Groups[1].Value, CultureInfo.InvariantCulture, out var tributos)
            ? tributos
            : 0m;
        // The lambda runs when the printer side supplies the store data, so the DANFE is built at
        // print time.
        await impressao.ImprimirDanfeAsync(janela, avisarErro, loja =>
        {
            var inscricaoEstadual = LerTag(emissao.Xml, "IE");
            // Items with Qtd <= 0 are left out of the DANFE, and the promotion column is always 0
            // here, unlike the non-fiscal receipt.
            IReadOnlyList<ItemCupom> itens =
            [
                .. carrinho.Itens
                    .Where(i => i.Qtd > 0)
                    .Select(i => new ItemCupom(i.CodInterno, i.Descricao, i.Qtd, i.Unidade, i.ValVendaBruto, i.ValDescontoItem, i.ValTotalItem, 0m,
                        i.ValDescontoVenda, ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda))),
            ];
            IReadOnlyList<FormaCupom> formas = [.. pagamentos.Formas.Select(f => new FormaCupom(f.DesForma, f.ValRecebido, f.DtaVencimento))];
            return new DadosDanfe(
                loja,
                inscricaoEstadual,
                itens,
                formas,
                RoundAbnt.Arredondar(carrinho.TotalCupom + carrinho.TotalDesconto - carrinho.TotalAcrescimoVenda, 2),
                RoundAbnt.Arredondar(carrinho.TotalDesconto, 2),
                RoundAbnt.Arredondar(carrinho.TotalAcrescimoVenda, 2),
                RoundAbnt.Arredondar(carrinho.TotalCupom, 2),
                troco,
                emissao.Chave,
                urlChave,
                qrCode,
                emissao.NNf,
                emissao.Serie,
                dhEmi,
                emissao.Protocolo,
                vm.CpfCnpj.Trim(),
                vTotTrib,
                homologacao,
                emissao.Contingencia)
            {
                MensagemFiscal = WebUtility.HtmlDecode(LerTag(emissao.Xml, "infAdFisco")),
            };
        }, false, false);
    }

    private static EnderecoClienteCupom? EnderecoDoCliente(FinalizacaoViewModel vm)
    {
        // The address exists only with a customer. The third argument is always passed as an empty
        // string here.
        if (vm.Cliente is { } cliente)
        {
            return new EnderecoClienteCupom(
                cliente.Cliente.Fantasia, cliente.Cliente.Endereco, "", cliente.Cliente.Complemento, cliente.Cliente.Bairro,
                cliente.Cliente.Cep, cliente.Cliente.Cidade, cliente.Cliente.Uf, cliente.Cliente.Telefone, cliente.Cliente.Celular);
        }
        return null;
    }

    /// <summary>Imprime o cupom não fiscal da venda gravada (bobina ou A4).</summary>
    private static async Task ImprimirCupomAsync(Window janela, ImpressaoDeCupom impressao, CarrinhoVenda carrinho, PagamentosVenda pagamentos, FinalizacaoViewModel vm, VendaGravada gravada, decimal troco, ConfiguracaoVenda config, UsuarioLocal usuario, int numCaixa, long numVoucherTroca, Action<string> avisarErro)
    {
        // Every cart item goes onto the non-fiscal receipt, with no quantity filter.
        IReadOnlyList<ItemCupom> itens =
        [
            .. carrinho.Itens.Select(i => new ItemCupom(i.CodInterno, i.Descricao, i.Qtd, i.Unidade, i.ValVendaBruto, i.ValDescontoItem, i.ValTotalItem,
                i.ValVendaPromocao > 0 && i.ValVenda1 > i.ValVendaPromocao ? RoundAbnt.Arredondar((i.ValVenda1 - i.ValVendaPromocao) * i.Qtd, 2) : 0m,
                i.ValDescontoVenda, ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda))),
        ];
        IReadOnlyList<FormaCupom> formas = [.. pagamentos.Formas.Select(f => new FormaCupom(f.DesForma, f.ValRecebido, f.DtaVencimento))];
        var dados = new DadosCupomNaoFiscal(
            itens,
            formas,
            RoundAbnt.Arredondar(carrinho.TotalCupom + carrinho.TotalDesconto - carrinho.TotalAcrescimoVenda, 2),
            RoundAbnt.Arredondar(carrinho.TotalDesconto, 2),
            RoundAbnt.Arredondar(carrinho.TotalAcrescimoVenda, 2),
            RoundAbnt.Arredondar(carrinho.TotalCupom, 2),
            pagamentos.TotalRecebido,
            troco,
            vm.Observacao.Trim(),
            config.ObsCupom,
            gravada.NumCupom,
            DateTime.Now,
            vm.VendedorSelecionado?.Vendedor.Nome ?? "",
            usuario.Email,
            vm.Cliente?.Cliente.Nome ?? "",
            vm.CpfCnpj.Trim(),
            numCaixa,
            config.FlgImprimeEnderecoClienteVenda ? EnderecoDoCliente(vm) : null,
            numVoucherTroca,
            false);
        // Both builders share the same data: one lines up the text receipt and the other the A4
        // layout at 300, and impressao picks which one to use.
        await impressao.ImprimirAsync(
            janela,
            "VENDA",
            "CUPOM NÃO FISCAL",
            avisarErro,
            (loja, comCabecalhoTexto) => Task.FromResult<IReadOnlyList<LinhaCupom>>(CupomNaoFiscal.Montar(dados, loja, comCabecalhoTexto)),
            (loja, formato, logo) => CupomA4.Montar(dados, loja, null, formato, logo, 300f),
            false,
            false,
            false,
            null,
            null);
    }

    /// <summary>
    /// Promissórias e recibos das formas que pedem recibo (com cliente na venda) e o saldo do
    /// Haver quando ele foi usado.
    /// </summary>
    private static async Task ImprimirAcessoriosAsync(Window janela, ImpressaoDeCupom impressao, FabricaConexao fabrica, PagamentosVenda pagamentos, FinalizacaoViewModel vm, VendaGravada gravada, ConfiguracaoVenda config, UsuarioLocal usuario, int numCaixa, decimal saldoCredito, decimal saldoHaverRestante, Action<string> avisarErro)
    {
        // The vm.Cliente check inside the predicate makes the list empty when there is no
        // customer, so no promissory note or receipt prints for anonymous sales.
        var comRecibo = pagamentos.Formas.Where(f => f.ImprimeRecibo && vm.Cliente != null).ToList();
        if (comRecibo.Count > 0 && vm.Cliente is { } cliente)
        {
            var dados = new DadosRecibo(
                gravada.CodVenda,
                numCaixa,
                usuario.Email,
                cliente.Cliente.Nome,
                vm.CpfCnpj.Trim(),
                cliente.Cliente.CodInterno,
                EnderecoDoCliente(vm),
                [.. comRecibo.Select(f => new ParcelaRecibo(f.NumParcela, f.QtdMeses, f.DtaVencimento, f.ValRecebido))],
                saldoCredito,
                config.FlgValidarLimiteCredito);
            // Companies in EmpresasSimplificada get a single simplified promissory note for all
            // installments. It carries the store's interest and fine, each 0 when the header is
            // missing.
            if (ReciboPromissoria.EmpresasSimplificada.Contains(usuario.CodEmpresa))
            {
                var cab = await new LojaRepositorio(fabrica).BuscarCabecalhoAsync(usuario.CodEmpresa, usuario.CodLoja);
                await impressao.ImprimirExtraAsync(janela, "NOTA PROMISSÓRIA", avisarErro, (loja, comTexto) =>
                    ReciboPromissoria.MontarSimplificada(dados, cab?.JurosFinanceiro ?? 0m, cab?.MultaFinanceiro ?? 0m, loja, comTexto));
            }
            else
            {
                // In the default layout each installment prints a promissory note and then a
                // receipt, so 3 installments give 6 prints. Every receipt shows the total of all
                // the forms that need a receipt.
                var totalRecebido = comRecibo.Sum(f => f.ValRecebido);
                foreach (var parcela in dados.Parcelas)
                {
                    await impressao.ImprimirExtraAsync(janela, "NOTA PROMISSÓRIA", avisarErro, (loja, comTexto) =>
                        ReciboPromissoria.MontarPromissoria(dados, parcela, loja, comTexto));
                    await impressao.ImprimirExtraAsync(janela, "RECIBO DO CLIENTE", avisarErro, (loja, comTexto) =>
                        ReciboPromissoria.MontarRecibo(dados, parcela, totalRecebido, loja, comTexto));
                }
            }
        }
        // The Haver balance slip prints whenever any Haver form was used and a customer is set.
        // The remaining balance is computed by the caller.
        if (pagamentos.Formas.Any(f => f.FlgHaver) && vm.Cliente is { } cliHaver)
        {
            await impressao.ImprimirExtraAsync(janela, "SALDO HAVER", avisarErro, (loja, comTexto) =>
                ReciboPromissoria.MontarSaldoHaver(cliHaver.Cliente.Nome, vm.CpfCnpj.Trim(), saldoHaverRestante, loja, comTexto));
        }
    }

    /// <summary>Valor digitado no padrão do Brasil ("R$ 1.234,56"); texto inválido vale zero.</summary>
    private static decimal Dinheiro(string texto)
    {
        // "R$ 1.234,56" becomes "1234,56" and then 1234.56. All dots are removed as thousands
        // separators, so "1.5" reads as 15. Unparseable text gives 0.
        return decimal.TryParse(texto.Trim().Replace("R$", "").Replace(".", "").Trim(), NumberStyles.Number, PtBr, out var valor)
            ? valor
            : 0m;
    }

    private static DateTime? LerData(string texto)
    {
        // A day and month with one or two digits and a four-digit year are accepted. Anything else
        // gives null, and the callers then fall back to a default due date or the line's current
        // date.
        return DateTime.TryParseExact(texto.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy" }, PtBr, DateTimeStyles.None, out var data)
            ? data
            : null;
    }

    /// <summary>Texto numérico no padrão do Brasil (vírgula decimal, ponto de milhar), fixo: nunca depende da cultura do computador.</summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Conteúdo da primeira tag com esse nome no XML (vazio se não houver).</summary>
    internal static string LerTag(string xml, string nome)
    {
        // The name is placed in the pattern as is. An element with attributes or with child
        // elements does not match, and a failed match gives "" because Groups[1].Value is empty.
        return Regex.Match(xml, $"<{nome}>([^<]*)</{nome}>").Groups[1].Value;
    }

    /// <summary>O estado de uma abertura da tela de finalização e tudo o que a tela pede.</summary>
    private sealed partial class SessaoFinalizacao
    {
        /// <summary>
        /// These fields copy the entry arguments unchanged. The cart and callbacks are the caller's
        /// own objects, so changes made here reach the caller.
        /// </summary>
        private readonly FabricaConexao fabrica;
        private readonly ClienteApi api;
        private readonly UsuarioLocal usuario;
        private readonly int numCaixa;
        private readonly CarrinhoVenda carrinho;
        private readonly ConfiguracaoVenda config;
        private readonly ImpressaoDeCupom impressao;
        private readonly VendaRepositorio vendas;
        private readonly Action<string> bloquearVenda;
        private readonly Action registrarVendaConcluida;
        private readonly VendaDuplicada? duplicada;
        private readonly ClienteFinanceiro? clienteFidelidade;
        private readonly Action<ClienteFinanceiro?>? clienteFidelidadeMudou;
        private readonly bool permiteNfe;
        private readonly Action? nfeAutorizada;
        private readonly Action<long, bool>? numeroDaNfeAutorizada;

        /// <summary>
        /// Built once in the constructor and alive for the whole opening. pagamentos holds the
        /// payment grid, and vouchers tracks which lines came from exchange vouchers.
        /// </summary>
        private readonly FinalizacaoViewModel vm;
        private readonly FinalizacaoWindow janela;
        private readonly PagamentosVenda pagamentos;
        private readonly FiscalCaixaRepositorio fiscais;
        private readonly ServicoCliente servicoCliente;
        private readonly ConsultaLimiteCredito limiteCredito;
        private readonly ServicoTroca servicoTroca;
        private readonly VouchersDaFinalizacao vouchers;

        /// <summary>
        /// Assigned only in AbrirAsync, so every handler relies on AbrirAsync having run first.
        /// </summary>
        private TefDaFinalizacao tef = null!;
        private PreferenciasLocais prefs = null!;
        private RecebimentoRepositorio clientes = null!;
        /// <summary>
        /// The last customer the session accepted. It is put back into the field when a change is
        /// refused because of TEF, and finalizarPeloAtalhoNfeAsync compares against it.
        /// </summary>
        private ClienteAmigavel? clienteNoCampo;
        /// <summary>
        /// The last cash supervisor code from a release. When it is positive, ConcluirVendaAsync
        /// writes an audit entry with it.
        /// </summary>
        private long codFiscalVenda;
        /// <summary>
        /// Set at the start of ConcluirVendaAsync. It guards every finalizing path against running
        /// twice and makes AbrirAsync return true.
        /// </summary>
        private bool finalizada;
        /// <summary>
        /// Once set by BloquearSituacaoFiscal, it stays set for this opening: TEF inclusion and
        /// removal and every finalize attempt are refused.
        /// </summary>
        private bool fiscalBloqueada;
        private string sufixoVouchersAplicado;
        /// <summary>
        /// Set by the NF-e button or by the customer-change loop. While it is set, a TEF cloud
        /// charge that covers the sale finalizes as NF-e instead of NFC-e.
        /// </summary>
        private bool modoNfe;
        // Se a NFC-e da venda ficar com a situação em aberto, só o nome do documento muda no texto da recusa.
        private string documentoBloqueado;
        // Se a forma de pagamento incluída teve desconto/acréscimo, o subtotal do carrinho foi rateado nela.
        private bool rateioDeFormaAplicado;
        /// <summary>
        /// The credit balance and the flags saying whether it was looked up for the current
        /// customer and whether it came from a failed lookup. Only saldoCredito is passed on to the
        /// receipts.
        /// </summary>
        private decimal saldoCredito;
        private decimal saldoHaver;
        private bool saldoCreditoConhecido;
        private bool saldoCreditoPorFalha;
        /// <summary>
        /// While true, any TrocarClienteDaVenda call returns early, so filling the field from a
        /// duplicated sale or the loyalty customer does not redo discounts or clear payments.
        /// </summary>
        private bool preenchendoCliente;
        /// <summary>
        /// Reset at the start of each TrocarClienteDaVenda call. The caller reads it right after
        /// the call to decide whether to restore the previous customer.
        /// </summary>
        private bool trocaDeClienteRecusadaPeloTef;
        /// <summary>
        /// The NF-e screen's request for another recipient. finalizarPeloAtalhoNfeAsync takes and
        /// clears it on each pass of its loop.
        /// </summary>
        private ResultadoTelaNfe? trocaDeClientePelaNfe;
        /// <summary>
        /// The choices made on the NF-e screen, carried into the next NF-e opening after a customer
        /// change. FinalizarComNfeAsync uses them once and clears them.
        /// </summary>
        private EscolhasNfe? escolhasDaTrocaDeCliente;

        public SessaoFinalizacao(
            FabricaConexao fabrica,
            ClienteApi api,
            UsuarioLocal usuario,
            int numCaixa,
            CarrinhoVenda carrinho,
            ConfiguracaoVenda config,
            ImpressaoDeCupom impressao,
            VendaRepositorio vendas,
            Action<string> bloquearVenda,
            Action registrarVendaConcluida,
            VendaDuplicada? duplicada,
            ClienteFinanceiro? clienteFidelidade,
            Action<ClienteFinanceiro?>? clienteFidelidadeMudou,
            bool permiteNfe,
            Action? nfeAutorizada,
            Action<long, bool>? numeroDaNfeAutorizada)
        {
            this.fabrica = fabrica;
            this.api = api;
            this.usuario = usuario;
            this.numCaixa = numCaixa;
            this.carrinho = carrinho;
            this.config = config;
            this.impressao = impressao;
            this.vendas = vendas;
            this.bloquearVenda = bloquearVenda;
            this.registrarVendaConcluida = registrarVendaConcluida;
            this.duplicada = duplicada;
            this.clienteFidelidade = clienteFidelidade;
            this.clienteFidelidadeMudou = clienteFidelidadeMudou;
            this.permiteNfe = permiteNfe;
            this.nfeAutorizada = nfeAutorizada;
            this.numeroDaNfeAutorizada = numeroDaNfeAutorizada;

            // The seller requirement, the option to finalize without a fiscal document and the
            // NF-e button all come from config and the caller, and stay fixed for this opening.
            vm = new FinalizacaoViewModel
            {
                VendedorObrigatorio = config.FlgObrigarVendedor,
                PermiteVendaNaoFiscal = !config.FlgDesativarNaoFiscal,
                PermiteNfe = permiteNfe,
            };
            janela = new FinalizacaoWindow { DataContext = vm };
            pagamentos = new PagamentosVenda();
            fiscais = new FiscalCaixaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
            servicoCliente = new ServicoCliente(api);
            limiteCredito = ConsultaLimiteCredito.DoErp(api, servicoCliente);
            servicoTroca = new ServicoTroca(api);
            // The initial values match a sale with no release, not finalized, not blocked and not
            // in NF-e mode. "NFC-e" is the default document named by the block message.
            codFiscalVenda = 0L;
            vouchers = new VouchersDaFinalizacao();
            finalizada = false;
            fiscalBloqueada = false;
            sufixoVouchersAplicado = "";
            modoNfe = false;
            documentoBloqueado = "NFC-e";
            rateioDeFormaAplicado = false;
        }

        /// <summary>Prepara a tela (TEF, vendedores, formas, venda duplicada, cliente) e a mostra.</summary>
        public async Task<bool> AbrirAsync(Window dono)
        {
            // TEF is built before the window is shown, with dono as owner, so its notices and
            // pending prompts can appear before the sale screen exists.
            var (tefCriado, telaTef) = await CriarTefAsync(dono, fabrica, usuario, numCaixa);
            tef = tefCriado;
            vm.TefAtivo = tef.Ativo;
            if (tef.LigadoSemProvedor)
            {
                // A failed notice is swallowed, so a TEF without a provider never keeps the screen
                // from opening.
                try
                {
                    await AvisoWindow.MostrarAsync(dono, tef.AvisoSemProvedor(), "TEF");
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                }
            }
            // The order matters: pending items are resolved and their cancellation receipts
            // printed before the sale starts. Only then is the TEF screen handed to janela for the
            // charges of this sale.
            await ResolverPendenciasTefAsync(dono, tef, fiscais, config);
            await ImprimirCancelamentosTefAsync(dono, tef, fabrica, usuario, numCaixa);
            telaTef.Dono = janela;

            prefs = PreferenciasLocais.Ler();
            // With TEF active, installment rounding is always off and the saved preference is
            // neither used nor changed.
            vm.ArredondarParcelas = !tef.Ativo && prefs.ArredondarParcelas;
            vm.IndicadorPresencaSelecionado = IndicadorPresenca.DoCodigo(prefs.IndicadorPresenca);
            // The balance state is reset, so no customer is known to have a looked-up balance
            // until EscolheuClienteAsync runs.
            saldoCredito = 0;
            saldoHaver = 0;
            saldoCreditoConhecido = false;
            saldoCreditoPorFalha = false;
            vm.MostraTabelaPreco = config.FlgExibirPreco1e2;
            if (config.FlgObrigarVendedor)
            {
                // Focus moves to the seller once the window has opened, because the field does not
                // exist on screen before that.
                janela.Opened += (_, _) => janela.FocarVendedor();
            }
            foreach (var vendedor in await new ClienteRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja).VendedoresAsync())
            {
                vm.Vendedores.Add(new VendedorAmigavel(vendedor));
            }
            foreach (var forma in await new FormaPagamentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja).ListarAsync())
            {
                vm.FormasDisponiveis.Add(new FormaAmigavel(forma));
            }
            // For example, a cart total of 1234.5 shows as "1.234,50". The value received starts
            // at the full subtotal.
            vm.SubtotalTexto = Subtotal().ToString("#,##0.00", PtBr);
            vm.ValRecebidoTexto = vm.SubtotalTexto;
            vm.VencimentoTexto = DateTime.Today.ToString("dd/MM/yyyy");
            clientes = new RecebimentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
            clienteNoCampo = clienteFidelidade == null ? null : new ClienteAmigavel(clienteFidelidade);
            preenchendoCliente = false;
            trocaDeClienteRecusadaPeloTef = false;
            trocaDeClientePelaNfe = null;
            escolhasDaTrocaDeCliente = null;

            // The customer search and the choose and clear events are wired before the handlers
            // that fill the customer on open, so those fills go through the same handlers.
            janela.BuscadorClientes = BuscarClientesAsync;
            janela.EscolheuCliente += EscolheuClienteAsync;
            janela.ClienteApagado += ClienteApagado;

            vm.PropertyChanged += (_, args) =>
            {
                // Forma escolhida: se ela vai ao TEF, as frases do botão de mexer num pagamento TEF já aparecem agora.
                if (args.PropertyName == nameof(FinalizacaoViewModel.FormaSelecionada))
                {
                    // Recomputed on every form change. It stays false when no form is selected or
                    // the form's type has no TEF charge type.
                    vm.FormaSelecionadaVaiAoTef = vm.FormaSelecionada is { } formaSelecionada
                        && tef.TipoDaForma(formaSelecionada.Forma.TpoForma) != TipoCobrancaTef.Nenhum;
                }
                if (args.PropertyName == nameof(FinalizacaoViewModel.FormaSelecionada) && vm.FormaSelecionada is { } formaEscolhida)
                {
                    // Picking a form resets the due date to that form's default, counted from
                    // today.
                    vm.VencimentoTexto = PagamentosVenda.VencimentoPadrao(formaEscolhida.Forma.TpoForma, formaEscolhida.Forma.QtdDiasVencer, DateTime.Today).ToString("dd/MM/yyyy");
                }
                else if (args.PropertyName == nameof(FinalizacaoViewModel.ValRecebidoTexto))
                {
                    // A live change preview. For example, with subtotal 100, 30 already paid and
                    // 80 typed, the change is 10. A shortfall shows 0.
                    var valor = Dinheiro(vm.ValRecebidoTexto);
                    var troco = valor + pagamentos.TotalRecebido - Subtotal();
                    vm.TrocoTexto = (troco > 0 ? troco : 0).ToString("#,##0.00", PtBr);
                }
                else if (args.PropertyName == nameof(FinalizacaoViewModel.ArredondarParcelas) && !tef.Ativo)
                {
                    // The rounding preference is saved only when TEF is off, which matches
                    // AbrirAsync always turning rounding off with TEF.
                    prefs.ArredondarParcelas = vm.ArredondarParcelas;
                    prefs.Gravar();
                }
                else if (args.PropertyName == nameof(FinalizacaoViewModel.IndicadorPresencaSelecionado))
                {
                    // The selected indicator is saved on every change, so the next opening starts
                    // with it.
                    prefs.IndicadorPresenca = vm.IndicadorPresencaSelecionado!.Codigo;
                    prefs.Gravar();
                }
            };

            // Venda duplicada: entram observação, cliente, vendedor e as formas de pagamento que não são TEF.
            // As de TEF têm de passar de novo pelo TEF.
            if (duplicada != null)
            {
                // Counts the TEF forms that were left out, so one notice can explain them.
                var cobrancasTef = 0;
                // Payments are copied in due-date order. Exchange forms, values of 0 or less and
                // codes missing from the available list are skipped.
                foreach (var pago in duplicada.Pagamentos.OrderBy(p => p.Vencimento))
                {
                    if (pago.TipoForma == FormaTroca || pago.Valor <= 0)
                    {
                        continue;
                    }
                    var forma = vm.FormasDisponiveis.FirstOrDefault(f => f.Forma.CodForma == pago.CodFormaPagamento)?.Forma;
                    if (forma == null)
                    {
                        continue;
                    }
                    if (tef.TipoDaForma(forma.TpoForma) != TipoCobrancaTef.Nenhum)
                    {
                        cobrancasTef++;
                        continue;
                    }
                    // QtdDias is counted from today, so a due date already past gives a negative
                    // count. The installment and month counts are raised to at least 1.
                    pagamentos.Incluir(new FormaIncluida
                    {
                        CodForma = forma.CodForma,
                        DesForma = forma.DesForma,
                        TpoForma = forma.TpoForma,
                        ValRecebido = pago.Valor,
                        ValTroco = pago.Troco,
                        DtaVencimento = pago.Vencimento.Date,
                        QtdDias = (int)(pago.Vencimento.Date - DateTime.Today).TotalDays,
                        NumParcela = Math.Max(1, pago.Parcela),
                        QtdMeses = Math.Max(1, pago.QtdMeses),
                        FlgBloqueiaTroco = forma.FlgBloqueiaTroco,
                        FlgObrigaInformarCliente = forma.FlgObrigaInformarCliente,
                        ImprimeRecibo = forma.ImprimeRecibo,
                    });
                }
                if (duplicada.Observacao.Trim().Length > 0)
                {
                    vm.Observacao = duplicada.Observacao.Trim();
                }
                // One repaint after all copied forms are in, before the window opens.
                Recalcular();

                if (cobrancasTef > 0)
                {
                    janela.Opened += async (_, _) => await AvisoWindow.MostrarAsync(janela,
                        "As formas de cartão/PIX do documento de origem não foram incluídas: com TEF, o pagamento tem de passar de novo pelo TEF.", "TEF");
                }
                // The seller and customer are set when the window opens, because filling the
                // customer field needs the shown window. Any failure becomes an on-screen error
                // instead of breaking the opening.
                janela.Opened += async (_, _) =>
                {
                    try
                    {
                        if (duplicada.CodVendedor > 0)
                        {
                            // An unknown seller code keeps whatever seller is already selected.
                            vm.VendedorSelecionado = vm.Vendedores.FirstOrDefault(v => v.Vendedor.CodVendedor == duplicada.CodVendedor) ?? vm.VendedorSelecionado;
                        }
                        if (duplicada.CodCliente > 0
                            && await clientes.BuscarClientePorCodigoAsync(duplicada.CodCliente) is { } cli)
                        {
                            preenchendoCliente = true;
                            try
                            {
                                await janela.DefinirClienteAsync(new ClienteAmigavel(cli));
                            }
                            finally
                            {
                                preenchendoCliente = false;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        vm.AvisarErro("Falha ao carregar os dados da venda duplicada: " + ex.Message);
                    }
                };
            }

            // Cliente do fidelidade já definido pelo caixa: entra no campo do cliente quando a tela abre,
            // a não ser que a venda duplicada traga o seu.
            if (clienteFidelidade != null && duplicada?.CodCliente is not > 0)
            {
                janela.Opened += async (_, _) =>
                {
                    try
                    {
                        preenchendoCliente = true;
                        try
                        {
                            await janela.DefinirClienteAsync(new ClienteAmigavel(clienteFidelidade));
                        }
                        finally
                        {
                            preenchendoCliente = false;
                        }
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        vm.AvisarErro("Falha ao carregar o cliente fidelidade: " + ex.Message);
                    }
                };
            }

            janela.PediuIncluir += IncluirFormaAsync;
            janela.PediuRemoverForma += async item => await removerPagamentoAsync(item);
            janela.FormaEditada += item => editarFormaGrade(item);
            janela.PediuTroca += trocarVoucherAsync;
            janela.PediuTabelaPreco += trocarTabelaPreco;
            janela.PediuCadastrarCliente += async () =>
            {
                await new ClientesOrquestrador(fabrica, api, usuario, numCaixa).AbrirListaClientesAsync(janela);
            };
            janela.PediuDescontoAcrescimo += editarDescontoAcrescimoAsync;
            janela.PediuFinalizar += () => FinalizarAsync(emitirNfce: false);
            janela.PediuTransmitir += () => FinalizarAsync(emitirNfce: true);
            janela.PediuNfe += async () =>
            {
                // The button is ignored while busy or after finalizing. Without NF-e permission it
                // does nothing, because the view model already hides it.
                if (vm.Ocupado || finalizada)
                {
                    return;
                }
                if (!permiteNfe)
                {
                    return;
                }
                // With the fiscal block on, the exit with TEF is allowed, so the cashier can close
                // the window and restart for recovery.
                if (fiscalBloqueada)
                {
                    vm.SaidaLiberadaComTef = true;
                    vm.AvisarErro(FraseSituacaoFiscalBloqueada(documentoBloqueado));
                    return;
                }
                // Covered means the paid total rounded to 2 places reaches the rounded subtotal. A
                // covered sale skips NF-e mode and goes straight to the NF-e screen.
                if (RoundAbnt.Arredondar(pagamentos.TotalRecebido, 2) >= Subtotal())
                {
                    // A venda já cobre o total: finaliza direto como NF-e.
                    await finalizarPeloAtalhoNfeAsync();
                    return;
                }
                if (modoNfe)
                {
                    // Segundo clique: desiste da NF-e e volta para o caminho normal.
                    modoNfe = false;
                    vm.ModoNfe = false;
                    janela.FocarForma();
                    return;
                }
                // Busy is set during the cadastral check, so the other handlers that test
                // vm.Ocupado return early until it ends.
                vm.Ocupado = true;
                RecusaPreCondicaoNfe? recusa;
                try
                {
                    recusa = await NfeOrquestrador.ConferirModoNfeAsync(
                        fabrica, api, usuario, numCaixa, carrinho.Itens, vm.Cliente?.Cliente.CodPessoa, permiteNfe);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A failed check becomes a refusal with focus Atual, which
                    // AvisarRecusaPreCondicaoNfe shows without moving focus.
                    recusa = new RecusaPreCondicaoNfe(
                        "Não foi possível conferir os dados da NF-e: " + ex.Message, FocoPreCondicaoNfe.Atual);
                }
                finally
                {
                    vm.Ocupado = false;
                }
                if (recusa != null)
                {
                    AvisarRecusaPreCondicaoNfe(recusa); // Modo NF-e não liga sem a conferência dos cadastros.
                    return;
                }
                modoNfe = true;
                vm.ModoNfe = true;
                janela.FocarForma();
            };

            // True when the dialog returned true, or when a sale was finalized even if the
            // dialog's own result was false.
            var fechou = await DialogoModal.MostrarAsync<bool>(janela, dono);
            return fechou || finalizada;
        }

        /// <summary>Subtotal da venda arredondado a duas casas.</summary>
        private decimal Subtotal()
        {
            // All totals and checks in the session compare against this rounded value, never
            // against the raw cart total.
            return RoundAbnt.Arredondar(carrinho.TotalCupom, 2);
        }

        /// <summary>
        /// Troca o cliente da venda (e o seu desconto de fidelidade): refaz os descontos dos itens e
        /// remove os pagamentos já lançados. Com transação TEF na venda a troca que muda o desconto é
        /// recusada, e quem chamou devolve ao campo o cliente que já estava lá.
        /// </summary>
        private void TrocarClienteDaVenda(ClienteFinanceiro? novo)
        {
            // Desfaz a recusa da vez passada: só a que acontece nesta troca conta aqui.
            trocaDeClienteRecusadaPeloTef = false;
            if (preenchendoCliente)
            {
                // Preenchendo o cliente ao abrir a tela: os itens já vêm com o desconto certo.
                return;
            }
            if (clienteFidelidade == null)
            {
                // Sem cliente com fidelidade na venda não há desconto para refazer.
                return;
            }
            // Clearing the customer (null) counts as a 0% fidelity discount.
            var novoPercentual = novo?.PercDescontoFidelidade ?? 0;
            // The cart is asked first whether the new percentage would change item discounts. The
            // TEF refusal and the payment wipe depend only on that answer.
            var mudou = carrinho.FidelidadeMudariaDesconto(novoPercentual);
            // Changing the total under an approved TEF charge is refused. Nothing in the cart or
            // payments has changed at this point.
            if (mudou && TefDaFinalizacao.TemTransacaoNaGrade(pagamentos.Formas))
            {
                trocaDeClienteRecusadaPeloTef = true;
                return;
            }
            // O que já foi pago contava com o total anterior: os pagamentos lançados somem, para o
            // atendente refazer com o total novo.
            var pagamentosRemovidos = false;
            // Payments are removed only when the discount really changes and some payment exists.
            // Otherwise the grid is kept.
            if (mudou && pagamentos.Formas.Count > 0)
            {
                LimparPagamentosParaTrocaDeCliente();
                pagamentosRemovidos = true;
            }
            // The discount is always applied and the callback always runs, even when nothing
            // changes, so the caller's fidelity customer follows the field.
            carrinho.AplicarDescontoFidelidade(novoPercentual);
            clienteFidelidadeMudou?.Invoke(novo);
            if (mudou)
            {
                vm.SubtotalTexto = Subtotal().ToString("#,##0.00", PtBr);
                Recalcular();
                // For example, a 5% customer gives "…com 5,00% do cliente informado."
                var tema = novoPercentual > 0
                    ? $"Os descontos de fidelidade dos itens foram refeitos com {novoPercentual.ToString("#,##0.00", PtBr)}% do cliente informado."
                    : "Os descontos de fidelidade foram removidos dos itens; ficou só o desconto dado no caixa.";
                vm.AvisarSucesso(pagamentosRemovidos
                    ? $"{tema} As formas de pagamento lançadas foram removidas: refaça o pagamento com o total novo."
                    : tema);
            }
        }

        private void LimparPagamentosParaTrocaDeCliente()
        {
            // The grid is iterated over a copy because Remover changes pagamentos.Formas. Each
            // line is also removed from the voucher list.
            foreach (var forma in pagamentos.Formas.ToList())
            {
                pagamentos.Remover(forma);
                vouchers.Remover(forma);
            }
            // A form-rate discount or surcharge goes away with its forms, so the general
            // discount/surcharge is undone and its display reset.
            if (rateioDeFormaAplicado)
            {
                carrinho.DesfazerDescontoAcrescimoGeral();
                rateioDeFormaAplicado = false;
                vm.DescAcrescimoTexto = "0,00";
            }
        }

        /// <summary>Busca a lista de clientes para o autocomplete do número de cliente/nome.</summary>
        private async Task<IEnumerable<object>> BuscarClientesAsync(string texto)
        {
            try
            {
                // "123" searches by number 123 and also passes the text. "0", a negative number or
                // letters pass no number.
                long? numero = long.TryParse(texto.Trim(), out var lido) && lido > 0 ? lido : null;
                var resultado = await clientes.BuscarClientesAsync(numero, texto);
                return resultado.Select(cli => (object)new ClienteAmigavel(cli));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed search shows an error and returns an empty list, so the autocomplete
                // keeps working.
                vm.AvisarErro("Falha na busca de cliente: " + ex.Message);
                return Array.Empty<object>();
            }
        }

        private async Task EscolheuClienteAsync(ClienteAmigavel cliente)
        {
            // The cart is updated before the customer is accepted. If TEF refused, the field goes
            // back to clienteNoCampo and nothing else changes.
            TrocarClienteDaVenda(cliente.Cliente);
            if (trocaDeClienteRecusadaPeloTef)
            {
                janela.VoltarClienteNoCampo(clienteNoCampo);
                vm.AvisarErro(FraseClienteComTef);
                return;
            }
            clienteNoCampo = cliente;
            vm.Cliente = cliente;
            // O saldo de crédito só passa a ser conhecido depois de consultado para este cliente;
            // uma consulta que termina depois de outra troca de cliente não vale.
            saldoCreditoConhecido = false;
            saldoCreditoPorFalha = false;
            // Preenche CPF/CNPJ do cliente na finalização.
            vm.CpfCnpj = cliente.Cliente.Cpf.Trim();

            if (cliente.Cliente.DesAlertaPdv.Trim().Length > 0)
            {
                await AvisoWindow.MostrarAsync(janela, cliente.Cliente.DesAlertaPdv.Trim(), "ALERTA DO CLIENTE");
            }

            // Se o cliente tiver um vendedor cadastrado é colocado ele como principal.
            // Caso já tenha vendedor no campo do caixa pergunta se deseja substituir por esse vendedor do cadastro desse cliente.
            if (cliente.Cliente.CodVendedor > 0)
            {
                // A cadastral seller missing from the list is ignored. An empty seller field takes
                // it silently, and a different seller is replaced only after confirmation.
                var doCadastro = vm.Vendedores.FirstOrDefault(v => v.Vendedor.CodVendedor == cliente.Cliente.CodVendedor);
                if (doCadastro != null && vm.VendedorSelecionado == null)
                {
                    vm.VendedorSelecionado = doCadastro;
                }
                else if (doCadastro != null && vm.VendedorSelecionado?.Vendedor.CodVendedor != cliente.Cliente.CodVendedor
                    && await ConfirmacaoWindow.PerguntarAsync(
                        janela,
                        "VENDEDOR",
                        "Deseja substituir o vendedor digitado pelo vendedor do cadastro do cliente?"))
                {
                    vm.VendedorSelecionado = doCadastro;
                }
            }

            // Com forma de troca já na grade o saldo do cliente não é consultado.
            if (pagamentos.Formas.Any(f => f.TpoForma == FormaTroca))
            {
                return;
            }
            DateTime? nascimento;
            decimal credito;
            decimal haver;
            try
            {
                (credito, haver, nascimento) = await servicoCliente.SaldoCompletoAsync(cliente.Cliente.CodPessoa);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Sem conseguir consultar, com o limite de crédito validado e internet disponível, o
                // saldo fica zerado e marcado como vindo de falha.
                if (config.FlgValidarLimiteCredito && ex is not SessaoDoErpRecusadaException
                    && await limiteCredito.TemInternetAsync() && vm.Cliente == cliente)
                {
                    saldoCredito = 0;
                    saldoCreditoConhecido = true;
                    saldoCreditoPorFalha = true;
                }
                return;
            }
            // A lookup that finished after another customer was chosen is discarded, so its
            // balances never overwrite those of the current customer.
            if (vm.Cliente != cliente)
            {
                return;
            }

            saldoCredito = credito;
            saldoHaver = haver;
            saldoCreditoConhecido = true;
            if (nascimento is { } dataNascimento)
            {
                var hoje = DateTime.Today;
                // A day that does not exist this month is clamped, so a Feb 29 birthday falls on
                // Feb 28 in a common year.
                var diaNesteAno = Math.Min(dataNascimento.Day, DateTime.DaysInMonth(hoje.Year, dataNascimento.Month));
                var aniversarioNesteAno = new DateTime(hoje.Year, dataNascimento.Month, diaNesteAno);
                // Days are counted against this year's date only. A birthday 2 days ahead gives 2,
                // one 3 days ago gives -3, and dates near a year boundary can fall outside the
                // window.
                var dias = (aniversarioNesteAno - hoje).Days;
                var nome = cliente.Cliente.Nome.ToUpperInvariant();
                if (dias == 0)
                {
                    await AvisoWindow.MostrarAsync(
                        janela,
                        "PARABENS, FELIZ ANIVERSÁRIO!!! " + nome,
                        "ANIVERSÁRIO");
                }
                else if (dias >= -3 && dias < 0)
                {
                    await AvisoWindow.MostrarAsync(
                        janela,
                        $"PARABENS PELO SEU ANIVERSARIO QUE FOI DIA {dataNascimento:dd/MM}!!! {nome}",
                        "ANIVERSÁRIO");
                }
                else if (dias > 0 && dias <= 3)
                {
                    await AvisoWindow.MostrarAsync(
                        janela,
                        $"PARABENS PELO SEU ANIVERSARIO QUE SERÁ DIA {dataNascimento:dd/MM}!!! {nome}",
                        "ANIVERSÁRIO");
                }
            }

            // Com a tela ocupada ou o TEF em operação, a oferta do Haver não aparece.
            if (saldoHaver > 0 && (vm.Ocupado || tef.EmOperacao))
            {
                return;
            }
            if (saldoHaver > 0 && TefDaFinalizacao.TemTransacaoNaGrade(pagamentos.Formas))
            {
                await AvisoWindow.MostrarAsync(
                    janela, FraseHaverComTef, "ATENÇÃO");
                return;
            }
            // The offer appears only with a positive balance. The window receives the balance and
            // the subtotal, and its result is the amount to use.
            var usa = saldoHaver > 0
                && await ConfirmacaoWindow.PerguntarAsync(janela, "HAVER", "Cliente tem valor em Haver, Deseja Utiliza-lo?");
            if (usa)
            {
                var valor = await HaverWindow.PedirAsync(janela, saldoHaver, Subtotal());
                // A null or non-positive amount cancels the use of the Haver.
                if (valor is not > 0)
                {
                    return;
                }
                var formaTroca = vm.FormasDisponiveis.FirstOrDefault(f => f.Forma.TpoForma == FormaTroca);
                if (formaTroca == null)
                {
                    await AvisoWindow.MostrarAsync(
                        janela, "Não existe cadastrado forma de pagamento do tipo TROCA.", "ATENÇÃO");
                    return;
                }
                // Pode ter se tornado uma venda TEF durante a pergunta e a escolha do valor do Haver.
                if (tef.EmOperacao || TefDaFinalizacao.TemTransacaoNaGrade(pagamentos.Formas))
                {
                    await AvisoWindow.MostrarAsync(
                        janela, FraseHaverComTef, "ATENÇÃO");
                    return;
                }
                if (vm.Ocupado)
                {
                    return;
                }
                // Using Haver replaces every payment and voucher with a single exchange form
                // flagged as Haver. ConcluirVendaAsync later posts its total as a Haver outflow.
                pagamentos.Esvaziar();
                vouchers.Esvaziar();
                pagamentos.Incluir(new FormaIncluida
                {
                    CodForma = formaTroca.Forma.CodForma,
                    DesForma = formaTroca.Forma.DesForma,
                    TpoForma = FormaTroca,
                    ValRecebido = valor.Value,
                    DtaVencimento = DateTime.Today,
                    QtdDias = 0,
                    FlgHaver = true,
                    FlgBloqueiaTroco = formaTroca.Forma.FlgBloqueiaTroco,
                });
                Recalcular();
            }
        }

        private void ClienteApagado()
        {
            // Clearing the field means a 0% fidelity. A refusal restores the previous customer,
            // but vm.Cliente is not cleared here.
            TrocarClienteDaVenda(null);
            if (trocaDeClienteRecusadaPeloTef)
            {
                janela.VoltarClienteNoCampo(clienteNoCampo);
                vm.AvisarErro(FraseClienteComTef);
                return;
            }
            clienteNoCampo = null;
        }

        /// <summary>Repinta o quadro de pagamentos e os saldos a partir da lista de formas.</summary>
        private void Recalcular()
        {
            // The grid rows are rebuilt from PagamentosVenda, which is the only source of truth.
            // Any edit made in the grid row objects is lost on repaint.
            vm.Formas.Clear();
            foreach (var forma in pagamentos.Formas)
            {
                vm.Formas.Add(new FormaGradeItem(forma));
            }

            // These flags drive the buttons and warnings that depend on TEF lines and on card/PIX
            // forms being present.
            vm.TemTransacaoTef = TefDaFinalizacao.TemTransacaoNaGrade(pagamentos.Formas);
            vm.TemCartaoOuPixNaGrade = pagamentos.Formas.Any(f => IndicadorPresenca.EhCartaoOuPix(f.TpoForma));

            var subtotal = Subtotal();
            vm.TotalPagoTexto = pagamentos.TotalRecebido.ToString("#,##0.00", PtBr);
            vm.TrocoTexto = pagamentos.TrocoPara(subtotal).ToString("#,##0.00", PtBr);
            // The value field suggests what is still owed. Once nothing remains, it shows "0,00".
            vm.ValRecebidoTexto = pagamentos.RestantePara(subtotal) > 0
                ? pagamentos.RestantePara(subtotal).ToString("#,##0.00", PtBr)
                : "0,00";
        }

        /// <summary>Inclui a linha que está na barra de inclusão na grade de pagamentos.</summary>
        private async Task IncluirFormaAsync()
        {
            if (vm.FormaSelecionada is not { } escolhida)
            {
                vm.AvisarErro("Deve-se escolher uma forma de pagamento");
                janela.FocarAposAviso(janela.FocarForma);
                return;
            }
            var forma = escolhida.Forma;
            // Exchange forms enter only through trocarVoucherAsync or the Haver offer, which tie
            // them to a voucher or a balance.
            if (forma.TpoForma == FormaTroca)
            {
                vm.AvisarErro("Não permitido inserir Forma de Pagto tipo Troca sem um nº de Voucher.");
                janela.FocarAposAviso(janela.FocarForma);
                return;
            }
            var valor = Dinheiro(vm.ValRecebidoTexto);
            // An unreadable due date falls back to the form's default from today, not to an error.
            var vencimento = LerData(vm.VencimentoTexto) ?? PagamentosVenda.VencimentoPadrao(forma.TpoForma, forma.QtdDiasVencer, DateTime.Today);
            var checagem = PagamentosVenda.ValidarInclusao(valor, vencimento, DateTime.Today);
            if (checagem.Veredicto != VeredictoRegistro.Ok)
            {
                vm.AvisarErro(checagem.Mensagem);
                // The focus goes to the due date when the message mentions "encimento", which
                // covers both "Vencimento" and "vencimento". Otherwise it goes to the value.
                janela.FocarAposAviso(
                    checagem.Mensagem.Contains("encimento", StringComparison.Ordinal) ? janela.FocarVencimento : janela.FocarValor);
                return;
            }
            if (!int.TryParse(vm.QtdParcelasTexto.Trim(), out var qtdParcelas) || qtdParcelas <= 0)
            {
                vm.AvisarErro("Campo Qtd Parcelas deve ser maior que 0.");
                janela.FocarAposAviso(janela.FocarParcelas);
                return;
            }

            // Nas formas que lançam débito do cliente, confere títulos vencidos e limite de crédito;
            // o fiscal de caixa pode liberar.
            if (forma.TpoForma is 1 or >= 4 and <= 7)
            {
                if (vm.Cliente is { } cli)
                {
                    if (config.FlgBloqueiaClienteInadimplente)
                    {
                        // Sem resposta da consulta (null), não há do que cobrar.
                        bool? vencido = null;
                        try
                        {
                            vencido = await servicoCliente.TemTituloVencidoAsync(cli.Cliente.CodPessoa);
                        }
                        catch (Exception ex) when (ex is not OutOfMemoryException)
                        {
                        }
                        if (vencido == true)
                        {
                            if (!await ConfirmacaoWindow.PerguntarAsync(
                                    janela, "CLIENTE COM TÍTULOS VENCIDOS",
                                    "Cliente com títulos vencidos, favor entrar em contato com o Departamento Financeiro! Deseja liberar com Fiscal de Caixa?"))
                            {
                                return;
                            }
                            var codFiscal = await FiscalCaixaWindow.PedirAsync(janela, fiscais, config.FlgExigeCartaoFiscal, FuncaoFiscal.LiberacaoDeCliente);
                            if (codFiscal == null)
                            {
                                return;
                            }
                            // The supervisor's code is kept for the audit entry that
                            // ConcluirVendaAsync writes.
                            codFiscalVenda = codFiscal.Value;
                        }
                    }
                    if (config.FlgValidarLimiteCredito)
                    {
                        // The local copies are captured by the callbacks below, so they keep the
                        // values of this inclusion even if the fields change while awaiting.
                        var ateEstaHora = limiteCredito;
                        var codCliente = cli.Cliente.CodPessoa;
                        var valorDaForma = valor;
                        if (!await ateEstaHora.LiberarInclusaoAsync(
                            codCliente,
                            valorDaForma,
                            frase => { vm.AvisarErro(frase); return Task.CompletedTask; },
                            ConsultaLimiteCredito.TelaDeLimite(janela),
                            async () =>
                            {
                                var codFiscal = await FiscalCaixaWindow.PedirAsync(
                                    janela, fiscais, config.FlgExigeCartaoFiscal, FuncaoFiscal.LiberacaoDeCliente);
                                if (codFiscal == null)
                                {
                                    return false;
                                }
                                codFiscalVenda = codFiscal.Value;
                                return true;
                            },
                            consulta =>
                            {
                                // The callback can arrive after another customer was picked. Only
                                // a result for the customer still in the field updates the
                                // balance.
                                if (vm.Cliente != cli)
                                {
                                    return; // A consulta é de um cliente que já saiu do campo: não pinta por cima do cliente novo.
                                }
                                saldoCredito = consulta.Saldo;
                                saldoCreditoConhecido = true;
                                saldoCreditoPorFalha = consulta.PorFalha;
                            }))
                        {
                            return;
                        }
                    }
                }
            }

            var tipoTef = tef.TipoDaForma(forma.TpoForma);
            // With the fiscal block on, non-TEF forms can still be added, but no new TEF charge
            // starts.
            if (fiscalBloqueada && tipoTef != TipoCobrancaTef.Nenhum)
            {
                vm.AvisarErro("A situação da NFC-e desta venda precisa ser conferida antes de mexer no TEF. Feche o PDV e abra novamente para executar a recuperação fiscal.");
                return;
            }
            // Com as vendas não fiscais desativadas e sem NF-e, o TEF só passa se a trava do transmitir permitir.
            if (tipoTef != TipoCobrancaTef.Nenhum && config.FlgDesativarNaoFiscal && !permiteNfe)
            {
                // TravaDoTransmitir decides whether transmitting is allowed. A refusal here stops
                // a TEF charge that could otherwise only end in a sale that cannot be finalized.
                var recusaSemTefNaoFiscal = TravaDoTransmitir.Recusa(config);
                if (recusaSemTefNaoFiscal != null)
                {
                    vm.AvisarErro(recusaSemTefNaoFiscal);
                    return;
                }
            }
            // Taxa de cartão da forma: escolhida antes, e a quantidade de parcelas passa a ser a da taxa.
            TaxaCartaoEscolhida? taxaCartao = null;
            if (forma.FlgObrigaInformarTaxaCartao)
            {
                taxaCartao = await TaxaCartaoWindow.PedirAsync(
                    janela,
                    new TaxaCartaoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja),
                    tipoTef != TipoCobrancaTef.Nenhum);
                if (taxaCartao == null)
                {
                    return; // Cancelado na tela das taxas.
                }
                // A rate with more than one installment overrides the typed count and updates the
                // field. For example, a 3x rate turns 1 into 3.
                if (taxaCartao.QtdParcela > 1)
                {
                    qtdParcelas = taxaCartao.QtdParcela;
                    vm.QtdParcelasTexto = qtdParcelas.ToString(PtBr);
                }
            }

            // Desconto/acréscimo por forma de pagamento: quem confirmar, a diferença entra no
            // subtotal da venda e no valor da forma.
            var valDescontoForma = 0m;
            var valAcrescimoForma = 0m;
            if (forma.PerDesconto > 0 || forma.PerAcrescimo > 0)
            {
                var aviso = forma.PerDesconto > 0
                    ? $"Essa forma de pagamento contem um percentual de desconto de: {forma.PerDesconto.ToString("#,##0.00", PtBr)}%, deseja continuar?"
                    : $"Essa forma de pagamento contem um percentual de acrescimo de: {forma.PerAcrescimo.ToString("#,##0.00", PtBr)}%, deseja continuar?";
                if (!await ConfirmacaoWindow.PerguntarAsync(janela, "FORMA DE PAGAMENTO", aviso))
                {
                    return;
                }
                var subtotalF = Subtotal();
                // The rate applies only to what is still owed, capped at the value typed. For
                // example, subtotal 100, paid 40, typed 80 and 5% discount give base 60, discount
                // 3.00 and value 77.
                var baseDaForma = Math.Min(valor, Math.Max(subtotalF - pagamentos.TotalRecebido, 0));
                valDescontoForma = RoundAbnt.Arredondar(forma.PerDesconto * baseDaForma / 100, 2);
                valAcrescimoForma = RoundAbnt.Arredondar(forma.PerAcrescimo * baseDaForma / 100, 2);
                // Without TEF the cart is rated now. With TEF the cart stays as is until the
                // charge is approved, so a declined charge leaves nothing to undo.
                if (tipoTef == TipoCobrancaTef.Nenhum)
                {
                    // Sem TEF o rateio entra já; com TEF, só depois da cobrança aprovada.
                    subtotalComRateio(valDescontoForma, valAcrescimoForma);
                }
                valor = valor - valDescontoForma + valAcrescimoForma;
            }

            TransacaoTef? transacaoTef = null;
            var ocupadoPelaCobranca = false;
            bool rateioTefAplicado = false;
            var incluiu = false;
            try
            {
                if (tipoTef != TipoCobrancaTef.Nenhum)
                {
                    // The TEF side gets the remaining amount with the form rate taken into
                    // account, computed before the cart has changed.
                    var restante = TefDaFinalizacao.RestanteParaCobrar(Subtotal(), pagamentos.TotalRecebido, valDescontoForma, valAcrescimoForma);
                    vm.Ocupado = true;
                    // This flag lets the finally block clear busy only when this method set it.
                    ocupadoPelaCobranca = true;
                    var cobranca = await tef.CobrarAsync(
                        forma.TpoForma,
                        forma.CodForma,
                        valor,
                        qtdParcelas,
                        restante,
                        pagamentos.Formas);

                    // A declined or indeterminate charge may still have cancelled earlier
                    // transactions. Their lines and rate are removed before the error shows.
                    if (!cobranca.Aprovada || cobranca.Transacao == null)
                    {
                        var canceladas = cobranca.Canceladas;
                        if (canceladas is { Count: > 0 })
                        {
                            await RegistrarCancelamentosTefAsync(canceladas);
                        }
                        vm.AvisarErro(cobranca.Mensagem);
                        // An indeterminate result puts focus on the form, and a plain refusal puts
                        // focus on the value.
                        janela.FocarAposAviso(cobranca.Indeterminada ? janela.FocarForma : janela.FocarValor);
                        return;
                    }

                    transacaoTef = cobranca.Transacao;
                    valor = cobranca.ValorRegistrado; // o valor pode vir trocado pela máquina
                    if (valDescontoForma > 0 || valAcrescimoForma > 0)
                    {
                        // The rate enters the cart only after approval. rateioTefAplicado lets the
                        // catch below undo it if the inclusion then fails.
                        subtotalComRateio(valDescontoForma, valAcrescimoForma);
                        rateioTefAplicado = true;
                    }
                    // As parcelas do cartão são as que a transação aprovada traz.
                    qtdParcelas = TefDaFinalizacao.ParcelasNaGrade(tipoTef, qtdParcelas, transacaoTef.ParcelasAprovadas);
                    // Taxa escolhida que a transação aprovada contradisse: a conciliação decide. Erro
                    // aqui não põe o TEF aprovado em risco: a taxa fica como escolhida.
                    if (taxaCartao != null && TefDaFinalizacao.TaxaDivergeDoTef(
                        taxaCartao.QtdParcela, taxaCartao.DesBandeira, qtdParcelas, transacaoTef.Bandeira))
                    {
                        try
                        {
                            taxaCartao = await TaxaCartaoWindow.ConciliarAsync(
                                janela,
                                new TaxaCartaoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja),
                                taxaCartao, qtdParcelas, transacaoTef.Bandeira, transacaoTef.NumTransacao, tipoTef);
                        }
                        catch (Exception erroDeConciliar) when (erroDeConciliar is not OutOfMemoryException)
                        {
                            vm.AvisarErro("Não foi possível conferir a taxa de cartão com o TEF ("
                                + erroDeConciliar.Message + "). A taxa escolhida antes foi mantida.");
                        }
                    }
                    // A TEF payment never keeps a due date before today.
                    if (vencimento.Date < DateTime.Today)
                    {
                        vencimento = DateTime.Today;
                    }
                }

                // Form data, rate and card-fee data are gathered into one line. The card due date
                // counts QtdDiasParaReceber from today and stays null without a rate.
                var incluida = new FormaIncluida
                {
                    CodForma = forma.CodForma,
                    DesForma = forma.DesForma,
                    TpoForma = forma.TpoForma,
                    ValRecebido = valor,
                    DtaVencimento = vencimento,
                    QtdDias = (int)(vencimento.Date - DateTime.Today).TotalDays,
                    FlgBloqueiaTroco = forma.FlgBloqueiaTroco,
                    FlgObrigaInformarCliente = forma.FlgObrigaInformarCliente,
                    ImprimeRecibo = forma.ImprimeRecibo,
                    ValDescontoForma = valDescontoForma,
                    ValAcrescimoForma = valAcrescimoForma,
                    CodCidadePix = forma.CodCidadePix,
                    ChavePix = forma.ChavePix,
                    NomeBeneficiario = forma.NomeBeneficiario,
                    CodTaxaCartaoItem = taxaCartao?.CodTaxaCartaoItem ?? 0L,
                    QtdParcelaTaxaCartao = taxaCartao?.QtdParcela ?? 0,
                    PerTaxaCartao = taxaCartao?.PerTaxa ?? 0m,
                    CodAutorizacaoCartao = taxaCartao?.CodAutorizacao ?? "",
                    DtaVencimentoCartao = taxaCartao != null
                        ? DateTime.Today.AddDays(taxaCartao.QtdDiasParaReceber) : null,
                };
                if (transacaoTef != null)
                {
                    // The TEF data goes onto the line, which later ties the line to its
                    // transaction through TefTransacao.
                    TefDaFinalizacao.PreencherForma(transacaoTef, incluida);
                }
                if (qtdParcelas > 1)
                {
                    // The value is split into installments. Rounding is used only when the
                    // preference is on and there is no TEF transaction.
                    pagamentos.IncluirParcelado(incluida, valor, qtdParcelas, vencimento, forma.QtdDiasVencer,
                        vm.ArredondarParcelas && transacaoTef == null, DateTime.Today);
                }
                else
                {
                    pagamentos.Incluir(incluida);
                }

                // The bar fields are reset for the next payment: installments back to 1 and the
                // due date to today.
                vm.Aviso = "";
                vm.QtdParcelasTexto = "1";
                vm.VencimentoTexto = DateTime.Today.ToString("dd/MM/yyyy");
                Recalcular();
                incluiu = true;
            }
            catch (Exception ex) when (transacaoTef != null && ex is not OutOfMemoryException)
            {
                // The catch runs only with an approved charge. If the line already reached the
                // grid, the payment is kept and only the repaint is retried. Otherwise the rate is
                // undone and the charge reversed.
                if (pagamentos.Formas.Any(f => f.TefTransacao == transacaoTef.Id))
                {
                    try
                    {
                        Recalcular();
                    }
                    catch (Exception erroAoPintar) when (erroAoPintar is not OutOfMemoryException)
                    {
                    }
                    vm.AvisarErro("O pagamento TEF foi incluído, mas a tela falhou ao atualizar: " + ex.Message);
                }
                else
                {
                    if (rateioTefAplicado)
                    {
                        carrinho.DesfazerDescontoAcrescimoGeral();
                        rateioDeFormaAplicado = false;
                        vm.DescAcrescimoTexto = "0,00";
                        vm.SubtotalTexto = Subtotal().ToString("#,##0.00", PtBr);
                    }
                    // The transaction is undone or refunded. The message says whether it really
                    // ended or was left registered for the check at the next opening.
                    var desfez = await tef.DesfazerOuEstornarAsync(transacaoTef.Id);
                    vm.AvisarErro("Falha ao incluir o pagamento TEF na venda: " + ex.Message + "\n\n" + (desfez.Ok && !desfez.EmAndamento
                        ? "A transação TEF foi cancelada; refaça o pagamento."
                        : "A transação TEF NÃO foi cancelada ("
                          + desfez.Mensagem + "): ela ficou registrada e será conferida na próxima abertura da finalização. CONFIRA A MAQUININHA antes de cobrar de novo."));
                }
                // Cleared so the cloud auto-finalize below never runs after a failed inclusion.
                transacaoTef = null;
            }
            finally
            {
                // Busy is cleared only when the TEF charge set it, so a non-TEF inclusion never
                // clears a busy state set elsewhere.
                if (ocupadoPelaCobranca)
                {
                    vm.Ocupado = false;
                }
            }
            if (incluiu)
            {
                janela.LimparForma();
                janela.FocarForma();
            }

            // TEF na nuvem com a venda já coberta: finaliza logo depois da cobrança.
            if (transacaoTef != null && tef.EhNuvem && RoundAbnt.Arredondar(pagamentos.TotalRecebido, 2) >= Subtotal())
            {
                if (modoNfe)
                {
                    await finalizarPeloAtalhoNfeAsync();
                }
                else
                {
                    await FinalizarAsync(emitirNfce: true);
                }
            }
        }

        /// <summary>Rateia no carrinho o desconto/acréscimo da forma de pagamento e repinta os totais.</summary>
        private void subtotalComRateio(decimal valDescontoForma, decimal valAcrescimoForma)
        {
            // With both values at 0 the label reads "ACRÉSCIMO" and shows the sale surcharge
            // total, and the rate flag stays as it was.
            carrinho.RatearDescontoAcrescimoDaForma(valDescontoForma, valAcrescimoForma);
            if (valDescontoForma > 0 || valAcrescimoForma > 0)
            {
                rateioDeFormaAplicado = true;
            }
            vm.RotuloDescAcrescimo = valDescontoForma > 0 ? "DESCONTO" : "ACRÉSCIMO";
            vm.DescAcrescimoTexto = (valDescontoForma > 0 ? carrinho.TotalDescontoVenda : carrinho.TotalAcrescimoVenda)
                .ToString("#,##0.00", PtBr);
            vm.SubtotalTexto = Subtotal().ToString("#,##0.00", PtBr);
        }

        /// <summary>
        /// Saída de pagamentos TEF (<paramref name="saindo"/>): com o acréscimo/desconto da forma
        /// ainda preso a outra transação TEF ele fica no subtotal; senão é zerado com aviso.
        /// </summary>
        private async Task removerRateioDaFormaAsync(IReadOnlySet<Guid> saindo)
        {
            // TefDaFinalizacao decides from the grid, the lines leaving and the flag. Nada leaves
            // the cart as is, Manter keeps the rate with a warning, and any other value undoes it.
            switch (TefDaFinalizacao.DestinoDoRateio(pagamentos.Formas, saindo, rateioDeFormaAplicado))
            {
                case DestinoRateioDaForma.Nada:
                    return;
                case DestinoRateioDaForma.Manter:
                    await AvisoWindow.MostrarAsync(janela,
                        "O acréscimo/desconto dessa forma de pagamento CONTINUA no subtotal: ainda há transação TEF cobrada nesta venda. Cancele a transação que restou para o subtotal voltar ao normal.", "ATENÇÃO");
                    return;
                default:
                    await AvisoWindow.MostrarAsync(janela,
                        "Essa forma de pagamento contem acrescimo/desconto, devido a isso, os acrescimo/desconto do subtotal serão zerados após a exclusão dessa forma de pagamento!", "ATENÇÃO");
                    carrinho.DesfazerDescontoAcrescimoGeral();
                    rateioDeFormaAplicado = false;
                    vm.DescAcrescimoTexto = "0,00";
                    vm.SubtotalTexto = Subtotal().ToString("#,##0.00", PtBr);
                    return;
            }
        }

        /// <summary>
        /// Transações canceladas pelo TEF numa cobrança recusada: tira as formas delas da grade,
        /// trata o rateio e imprime os comprovantes de cancelamento.
        /// </summary>
        private async Task RegistrarCancelamentosTefAsync(IReadOnlyList<TransacaoTef> canceladas)
        {
            // The affected lines are captured first, and the rate decision runs while they are
            // still in the grid, so DestinoDoRateio sees the transactions that are leaving.
            var ids = canceladas.Select(t => t.Id).ToHashSet();
            var linhasCanceladas = pagamentos.Formas.Where(f => f.TefTransacao is { } id && ids.Contains(id)).ToList();
            await removerRateioDaFormaAsync(ids);
            foreach (var linha in linhasCanceladas)
            {
                pagamentos.Remover(linha);
            }
            Recalcular();
            // The cancellation receipts print after the grid is repainted, so the screen is up to
            // date while printing.
            await ImprimirCancelamentosTefAsync(janela, tef, fabrica, usuario, numCaixa);
        }

        /// <summary>
        /// Exclusão de uma forma da grade. Forma de TEF: estorna a transação e tira da grade todas as
        /// formas dela, imprimindo o comprovante de cancelamento. Forma com acréscimo/desconto sem
        /// TEF: zera o acréscimo/desconto do subtotal.
        /// </summary>
        private async Task removerPagamentoAsync(FormaGradeItem item)
        {
            var formaEscolhida = item.Forma;

            if (formaEscolhida.TefTransacao is { } idTef)
            {
                // While busy, a TEF line removal is ignored silently. The fiscal block stops it
                // with a message.
                if (vm.Ocupado)
                {
                    return;
                }
                if (fiscalBloqueada)
                {
                    vm.AvisarErro("A situação da NFC-e desta venda precisa ser conferida antes de mexer no TEF. Feche o PDV e abra novamente para executar a recuperação fiscal.");
                    return;
                }
                if (!await ConfirmacaoWindow.PerguntarAsync(
                        janela,
                        "TEF",
                        "Estornar a transação TEF desta forma de pagamento?"))
                {
                    return;
                }
                vm.Ocupado = true;
                ResultadoOperacaoTef desfeita;
                try
                {
                    desfeita = await tef.DesfazerOuEstornarAsync(idTef);
                }
                finally
                {
                    vm.Ocupado = false;
                }
                // On failure nothing is removed from the grid. A message the TEF side has already
                // shown is not repeated.
                if (!desfeita.Ok)
                {
                    if (!desfeita.JaAvisado)
                    {
                        vm.AvisarErro(desfeita.Mensagem);
                    }
                    return;
                }
                // The rate is decided before the lines are removed, so the decision still sees
                // this transaction in the grid.
                await removerRateioDaFormaAsync(new HashSet<Guid> { idTef });
                // Every line of the transaction goes, including all its installments, not just the
                // clicked row.
                foreach (var forma in pagamentos.Formas.Where(f => f.TefTransacao == idTef).ToList())
                {
                    pagamentos.Remover(forma);
                }
                Recalcular();
                // A reversal that was only requested has left the sale, but the charge stands
                // until the next opening's check ends it: the register is told so.
                if (desfeita.EmAndamento || desfeita.Pendente)
                {
                    vm.AvisarErro(TefDaFinalizacao.AvisoCancelamentoPedido);
                }
                await ImprimirCancelamentosTefAsync(janela, tef, fabrica, usuario, numCaixa);
                return;
            }

            // A non-TEF line with a form rate cannot leave while any TEF line exists, because
            // undoing the rate would change the total under an approved charge.
            if (formaEscolhida.ValDescontoForma > 0 || formaEscolhida.ValAcrescimoForma > 0)
            {
                if (TefDaFinalizacao.TemTransacaoNaGrade(pagamentos.Formas))
                {
                    vm.AvisarErro("Quando tem transação TEF, para excluir esta forma voce tem que cancelar a transação TEF.");
                    return;
                }
                await AvisoWindow.MostrarAsync(janela,
                    "Essa forma de pagamento contem acrescimo/desconto, devido a isso, os acrescimo/desconto do subtotal serão zerados após a exclusão dessa forma de pagamento!", "ATENÇÃO");
                carrinho.DesfazerDescontoAcrescimoGeral();
                rateioDeFormaAplicado = false;
                vm.DescAcrescimoTexto = "0,00";
                vm.SubtotalTexto = Subtotal().ToString("#,##0.00", PtBr);
            }
            // Plain lines are removed from both the grid and the voucher list.
            pagamentos.Remover(formaEscolhida);
            vouchers.Remover(formaEscolhida);
            Recalcular();
        }

        /// <summary>
        /// Edição de valor, dias ou vencimento numa linha da grade. Voucher não muda, e o valor de TEF
        /// também não; em qualquer recusa a grade é repintada com os valores de antes.
        /// </summary>
        private void editarFormaGrade(FormaGradeItem item)
        {
            var forma = item.Forma;
            if (vouchers.EhPagamentoDeVoucher(forma))
            {
                vm.AvisarErro("O valor do voucher não pode ser alterado. Remova-o e consulte novamente.");
                Recalcular();
                return;
            }
            var valor = Dinheiro(item.ValorTexto);
            // The comparison rounds both values to 2 places, so a TEF line can still have its days
            // or due date edited as long as the value is unchanged.
            if (forma.TefTransacao != null && RoundAbnt.Arredondar(valor, 2) != RoundAbnt.Arredondar(forma.ValRecebido, 2))
            {
                vm.AvisarErro("Valor nao pode ser alterado quando for TEF");
                Recalcular();
                return;
            }
            if (valor <= 0)
            {
                vm.AvisarErro("Valor nao pode ser negativo ou zerado");
                Recalcular();
                return;
            }
            // An edited day count wins and sets the due date from today, for example 30 gives
            // today plus 30. Otherwise an edited date sets the count. An unreadable entry keeps
            // the line's values.
            var dias = int.TryParse(item.DiasTexto.Trim(), out var diasLidos) ? diasLidos : forma.QtdDias;
            var vencimento = LerData(item.VencimentoTexto) ?? forma.DtaVencimento;
            if (dias != forma.QtdDias)
            {
                vencimento = DateTime.Today.AddDays(dias);
            }
            else if (vencimento.Date != forma.DtaVencimento.Date)
            {
                dias = (int)(vencimento.Date - DateTime.Today).TotalDays;
            }
            // Every refusal repaints from PagamentosVenda, which puts back the row's previous
            // text.
            if (vencimento.Date < DateTime.Today)
            {
                vm.AvisarErro("Vencimento nao pode ser menor que a data da venda");
                Recalcular();
                return;
            }
            forma.ValRecebido = valor;
            forma.QtdDias = dias;
            forma.DtaVencimento = vencimento.Date;
            vm.Aviso = "";
            Recalcular();
        }

        /// <summary>
        /// Inclui um voucher de troca como pagamento. Antes envia o que houver pendente de Haver e
        /// troca, sem travar a busca se o envio falhar.
        /// </summary>
        private async Task trocarVoucherAsync()
        {
            try
            {
                // Pending Haver and exchange data is sent first. Any failure is swallowed, so the
                // voucher search still opens.
                await new ServicoEnvioPendentes(api, fabrica, usuario.CodEmpresa, usuario.CodLoja, usuario.Id, null, null, null).EnviarHaverETrocaAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
            var formaTroca = vm.FormasDisponiveis.FirstOrDefault(f => f.Forma.TpoForma == FormaTroca);
            if (formaTroca == null)
            {
                await AvisoWindow.MostrarAsync(janela, "Não existe cadastrado forma de pagamento do tipo TROCA.", "ATENÇÃO");
                return;
            }
            // The voucher window receives what is still owed, never a negative amount.
            var restante = Math.Max(Subtotal() - pagamentos.TotalRecebido, 0m);
            var voucher = await BuscaTrocaWindow.PedirAsync(janela, servicoTroca, restante, formaTroca.Forma.FlgBloqueiaTroco);
            if (voucher == null)
            {
                return;
            }
            var incluida = new FormaIncluida
            {
                CodForma = formaTroca.Forma.CodForma,
                DesForma = formaTroca.Forma.DesForma,
                TpoForma = FormaTroca,
                ValRecebido = voucher.ValCupom,
                DtaVencimento = DateTime.Today,
                QtdDias = 0,
                FlgBloqueiaTroco = false,
            };
            // A voucher already in this sale is refused before the line enters the grid.
            if (!vouchers.Adicionar(voucher, incluida))
            {
                vm.AvisarErro("Este voucher já foi incluído nesta venda.");
                return;
            }
            pagamentos.Incluir(incluida);
            Recalcular();
        }

        /// <summary>Troca a tabela de preço da venda; os pagamentos lançados são removidos.</summary>
        private Task trocarTabelaPreco(int tabela)
        {
            // A price-table change is refused with TEF present, because it would change the total
            // under an approved charge.
            if (TefDaFinalizacao.TemTransacaoNaGrade(pagamentos.Formas))
            {
                vm.AvisarErro("Quando tem transação TEF, para trocar a tabela de preço voce tem que cancelar a transação TEF.");
                return Task.CompletedTask;
            }
            carrinho.TrocarTabelaPreco(tabela);
            // Every payment and voucher is cleared, and the value field restarts at the new full
            // subtotal.
            pagamentos.Esvaziar();
            vouchers.Esvaziar();
            vm.TabelaUmAtiva = tabela == 1;
            vm.SubtotalTexto = Subtotal().ToString("#,##0.00", PtBr);
            vm.ValRecebidoTexto = vm.SubtotalTexto;
            Recalcular();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Acréscimo/desconto por valor no subtotal. O anterior é desfeito antes de abrir a tela;
        /// desconto pode exigir o fiscal de caixa e remove os pagamentos lançados.
        /// </summary>
        private async Task editarDescontoAcrescimoAsync()
        {
            if (TefDaFinalizacao.TemTransacaoNaGrade(pagamentos.Formas))
            {
                vm.AvisarErro("Quando tem transação TEF, para dar desconto ou acréscimo voce tem que cancelar a transação TEF.");
                return;
            }
            // A tela calcula a diferença contra o subtotal sem acréscimo/desconto anterior.
            carrinho.DesfazerDescontoAcrescimoGeral();
            rateioDeFormaAplicado = false;
            var subtotalCheio = Subtotal();

            var resultado = await DescontoAcrescimoWindow.PedirAsync(janela, subtotalCheio);
            if (resultado is { ValDesconto: > 0 } && config.FlgExigeFiscalDesconto)
            {
                // O fiscal de caixa confere o desconto em percentual do subtotal.
                var desconto = subtotalCheio > 0 ? resultado.ValDesconto / subtotalCheio * 100 : 0;
                var codFiscal = await FiscalCaixaWindow.PedirAsync(
                    janela, fiscais, config.FlgExigeCartaoFiscal, FuncaoFiscal.Desconto, desconto);
                if (codFiscal == null)
                {
                    resultado = null;
                }
                else
                {
                    codFiscalVenda = codFiscal.Value;
                }
            }
            // Cancelling leaves the previous discount/surcharge undone, so the display is
            // repainted with the full subtotal.
            if (resultado == null)
            {
                vm.SubtotalTexto = Subtotal().ToString("#,##0.00", PtBr);
                Recalcular();
                return;
            }
            // The display shows the discount when there is one, otherwise the surcharge.
            carrinho.RatearDescontoAcrescimoGeral(resultado.ValDesconto, resultado.ValAcrescimo);
            vm.RotuloDescAcrescimo = resultado.ValDesconto > 0 ? "DESCONTO" : "ACRÉSCIMO";
            vm.DescAcrescimoTexto = (resultado.ValDesconto > 0
                ? resultado.ValDesconto
                : resultado.ValAcrescimo).ToString("#,##0.00", PtBr);
            vm.SubtotalTexto = Subtotal().ToString("#,##0.00", PtBr);
            // A discount clears all payments, since they were made against the higher total. A
            // surcharge keeps them.
            if (resultado.ValDesconto > 0)
            {
                pagamentos.Esvaziar();
                vouchers.Esvaziar();
            }
            Recalcular();
        }

        private void AvisarRecusaPreCondicaoNfe(RecusaPreCondicaoNfe recusa)
        {
            vm.AvisarErro(recusa.Texto);
            // Focus moves only for a customer or form reason. Atual and other reasons leave focus
            // where it is.
            if (recusa.Foco == FocoPreCondicaoNfe.Cliente)
            {
                janela.FocarAposAviso(janela.FocarCliente);
                return;
            }
            if (recusa.Foco == FocoPreCondicaoNfe.Forma)
            {
                janela.FocarAposAviso(janela.FocarForma);
            }
        }

        /// <summary>
        /// Finaliza como NF-e. Se a tela da NF-e pediu outro destinatário, troca o cliente da venda e
        /// tenta de novo com as escolhas feitas lá, enquanto a venda continuar coberta.
        /// </summary>
        private async Task finalizarPeloAtalhoNfeAsync()
        {
            // The loop repeats while each NF-e attempt asks for another recipient. It stops on a
            // finished or blocked sale, a refused change, a busy screen or a sale that is no
            // longer covered.
            await FinalizarNoModoAsync(ModoFinalizacao.Nfe);
            while (trocaDeClientePelaNfe?.Cliente is { } novo)
            {
                var troca = trocaDeClientePelaNfe;
                trocaDeClientePelaNfe = null;
                if (finalizada || fiscalBloqueada)
                {
                    return;
                }
                janela.VoltarClienteNoCampo(novo);
                await EscolheuClienteAsync(novo);
                // The change was refused when the field kept the previous customer. Focus then
                // goes back to the form without finalizing.
                if (clienteNoCampo != novo)
                {
                    janela.FocarForma();
                    return;
                }
                if (vm.Ocupado || finalizada)
                {
                    return;
                }
                // If the new customer's fidelity lowered the total and payments were cleared, the
                // sale is no longer covered. NF-e mode stays on until payment is redone.
                if (RoundAbnt.Arredondar(pagamentos.TotalRecebido, 2) < Subtotal())
                {
                    modoNfe = true;
                    vm.ModoNfe = true;
                    janela.FocarForma();
                    return;
                }
                // The choices from the NF-e screen are carried into the next attempt, so the new
                // recipient does not redo them.
                escolhasDaTrocaDeCliente = troca.Escolhas;
                await FinalizarNoModoAsync(ModoFinalizacao.Nfe);
            }
        }

        /// <summary>
        /// Finaliza a venda coberta: confere vendedor, cliente e troco, grava (emitindo antes a NFC-e, ou pela tela da
        /// NF-e), confirma o TEF, imprime e fecha a tela. Situação fiscal em aberto trava a venda no caixa.
        /// </summary>
        private async Task FinalizarNoModoAsync(ModoFinalizacao modo)
        {
            if (vm.Ocupado || finalizada)
            {
                return;
            }
            if (fiscalBloqueada)
            {
                vm.SaidaLiberadaComTef = true;
                vm.AvisarErro(FraseSituacaoFiscalBloqueada(documentoBloqueado));
                return;
            }
            var subtotal = Subtotal();
            // ConferirRecebimento either returns the change or shows the problem and returns null,
            // and null stops here before busy is set.
            if (FinalizacaoOsOrquestrador.ConferirRecebimento(vm, janela, pagamentos, subtotal) is not { } troco)
            {
                return;
            }

            vm.Ocupado = true;
            try
            {
                var cashback = 0m;
                if (vm.Cliente != null)
                {
                    // Sem a configuração do cashback a venda segue sem ele.
                    try
                    {
                        // Cashback needs a customer. For example, a 2.5% rate on a subtotal of 200
                        // gives 5.00, and a failed config read leaves it at 0.
                        var (ativo, percentual) = await vendas.ConfiguracaoCashbackAsync();
                        cashback = ativo ? RoundAbnt.Arredondar(subtotal * percentual / 100, 2) : 0m;
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                    }
                }
                // The lists are copied, so the saved sale is a snapshot of the grid and cart at
                // this moment.
                var venda = new VendaParaGravar(
                    Observacao: vm.Observacao.Trim(),
                    NumCpf: vm.CpfCnpj.Trim(),
                    ValDesconto: carrinho.TotalDescontoVenda,
                    ValAcrescimo: carrinho.TotalAcrescimoVenda,
                    ValTotal: carrinho.TotalCupom,
                    CodCliente: vm.Cliente?.Cliente.CodPessoa,
                    CodVendedor: vm.VendedorSelecionado?.Vendedor.CodVendedor,
                    ValTotalPagamento: pagamentos.TotalRecebido,
                    ValTroco: troco,
                    Itens: carrinho.Itens.ToList(),
                    Formas: pagamentos.Formas.ToList(),
                    ValCashback: cashback,
                    Vouchers: vouchers.Itens.Select(v => new VoucherParaVenda(v.Voucher.IdTroca, v.Voucher.NumCupom, v.Voucher.ValCupom, v.Voucher.NumCaixaOrigem)).ToList(),
                    IndPres: IndicadorPresenca.DaVenda(pagamentos.Formas.Select(f => f.TpoForma), vm.IndicadorPresencaSelecionado.Codigo));

                if (modo == ModoFinalizacao.Nfe)
                {
                    // The NF-e path hands off saving and the outcome to FinalizarComNfeAsync, and
                    // the finally block below still clears busy.
                    await FinalizarComNfeAsync(venda, troco, cashback);
                    return;
                }
                // The transmit gate applies only to the NFC-e mode. Non-fiscal finalizing does not
                // pass through it.
                if (modo == ModoFinalizacao.Nfce && TravaDoTransmitir.Recusa(config) is { } trava)
                {
                    vm.AvisarErro(trava);
                    return;
                }
                // The complementary text is built only here, and GravarVendaAsync uses it only
                // when an NFC-e is emitted.
                var (gravada, emissao, recusa, bloqueia) = await GravarVendaAsync(
                    fabrica, usuario, numCaixa, vendas, venda, modo == ModoFinalizacao.Nfce, MontarInfoComplementar(vm, config));
                if (gravada == null)
                {
                    // A blocking failure locks the register before the error message shows, so no
                    // retry can start.
                    if (bloqueia)
                    {
                        BloquearSituacaoFiscal("NFC-e", recusa);
                    }
                    vm.AvisarErro(recusa);
                    return;
                }
                await ConcluirVendaAsync(venda, gravada, emissao, false, null, troco, cashback);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Unexpected failures keep the window open with finalizada false, unless
                // ConcluirVendaAsync had already started and set it.
                vm.AvisarErro("Não foi possível finalizar a venda: " + ex.Message);
            }
            finally
            {
                vm.Ocupado = false;
            }
        }

        /// <summary>A venda vai pela tela da NF-e, que emite e grava; o desfecho dela decide o resto.</summary>
        private async Task FinalizarComNfeAsync(VendaParaGravar venda, decimal troco, decimal cashback)
        {
            // The choices are used once and cleared before the screen opens, so they never leak
            // into a later attempt.
            var escolhas = escolhasDaTrocaDeCliente;
            escolhasDaTrocaDeCliente = null;
            // The NF-e screen saves the sale itself through the given callback, which wraps
            // vendas.GravarAsync with ChaveNfeNoTef.
            var saida = await NfeOrquestrador.AbrirAsync(janela, fabrica, api, usuario, numCaixa, vendas, venda,
                vm.Cliente?.Cliente.Nome ?? "", permiteNfe,
                (completa, _, ct) => ChaveNfeNoTef.GravarAsync(completa, usuario.CodEmpresa, usuario.CodLoja, vendas.GravarAsync, ct),
                escolhas);
            // A precondition refusal comes back before any emission, and the window stays open.
            if (saida.Recusa is { } recusa)
            {
                AvisarRecusaPreCondicaoNfe(recusa);
                return;
            }
            var resultado = saida.Resultado;
            switch (resultado?.Desfecho)
            {
                case DesfechoTelaNfe.Autorizada:
                    // Both callbacks are told about the authorization. The printed XML comes from
                    // the journal first, falling back to the screen's result.
                    nfeAutorizada?.Invoke();
                    numeroDaNfeAutorizada?.Invoke(resultado.Resultado!.Tentativa.NumNF, resultado.NumeroAjustado);
                    await ConcluirVendaAsync(venda, resultado.Gravada!, null, true,
                        NfeProcAutorizadoDoJornal(saida.Jornal) ?? resultado.Resultado.NfeProc, troco, cashback);
                    return;
                case DesfechoTelaNfe.TrocouCliente:
                    // A customer change is only stored here. finalizarPeloAtalhoNfeAsync acts on
                    // it after this call returns.
                    trocaDeClientePelaNfe = resultado;
                    return;
                case DesfechoTelaNfe.Voltou:
                    // A reserva que ficou no journal fiscal trava a venda até a recuperação.
                    if (saida.Jornal != null && File.Exists(saida.Jornal.Arquivo))
                    {
                        BloquearSituacaoFiscal("NF-e", resultado.Mensagem);
                    }
                    if (resultado.Mensagem.Trim().Length > 0)
                    {
                        vm.AvisarErro(resultado.Mensagem);
                    }
                    return;
                case null:
                    return;
                // Any other outcome locks the register. An authorized NF-e whose sale was not
                // saved still prints its DANFE first.
                default:
                    // Denegada, indeterminada ou autorizada sem a venda gravada: o journal fica para a recuperação.
                    if (resultado.Desfecho == DesfechoTelaNfe.AutorizadaSemGravacao)
                    {
                        nfeAutorizada?.Invoke();
                        await ImprimirDanfeNfeDaVendaAsync(janela, impressao,
                            NfeProcAutorizadoDoJornal(saida.Jornal) ?? resultado.Resultado?.NfeProc, vm.AvisarErro);
                    }
                    BloquearSituacaoFiscal("NF-e", resultado.Mensagem);
                    vm.AvisarErro(resultado.Mensagem.Trim().Length > 0 ? resultado.Mensagem : FraseSituacaoFiscalBloqueada("NF-e"));
                    return;
            }
        }

        /// <summary>A situação fiscal da venda ficou em aberto: nada mais mexe no TEF nem transmite, e o caixa trava.</summary>
        private void BloquearSituacaoFiscal(string documento, string motivo)
        {
            // Setting the flag and allowing the TEF exit comes before bloquearVenda, which
            // receives the trimmed reason or the default text.
            fiscalBloqueada = true;
            documentoBloqueado = documento;
            vm.SaidaLiberadaComTef = true;
            bloquearVenda(motivo.Trim().Length > 0 ? motivo : FraseSituacaoFiscalBloqueada(documento));
        }

        /// <summary>
        /// Venda gravada: confirma o TEF, lança o Haver, o cashback e a auditoria do fiscal, imprime o documento,
        /// as vias do TEF e os recibos, e fecha a tela.
        /// </summary>
        private async Task ConcluirVendaAsync(VendaParaGravar venda, VendaGravada gravada, ResultadoEmissao? emissao, bool ehNfe, string? nfeProc, decimal troco, decimal cashback)
        {
            // finalizada is set before any lanching or printing, so a later failure cannot run a
            // second finalization. AbrirAsync also returns true.
            finalizada = true;
            vm.SaidaLiberadaComTef = true;
            var avisos = new List<string>();
            // The TEF transactions are captured before anything else, for printing the receipt
            // copies at the end.
            var transacoesTef = tef.TransacoesDaGrade(pagamentos.Formas);
            try
            {
                // TEF is confirmed against the saved sale and the NFC-e key, which is empty when
                // there is no emission. A failure turns into a pending note.
                avisos.AddRange(await FinalizacaoOsOrquestrador.VincularTefAsync(tef, pagamentos.Formas, emissao?.Chave ?? "", gravada));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                avisos.Add("O TEF não foi confirmado (" + ex.Message + "): as transações serão conferidas na próxima abertura da finalização.");
            }
            // Haver used is the total of the forms flagged as Haver. The Haver outflow, cashback
            // and audit need a customer, except the audit, which needs only a supervisor code.
            var haverUsado = pagamentos.Formas.Where(f => f.FlgHaver).Sum(f => f.ValRecebido);
            long numVoucherCashback = 0;
            try
            {
                if (haverUsado > 0 && venda.CodCliente is { } codHaver)
                {
                    await vendas.RegistrarHaverSaidaAsync(gravada.CodVenda, codHaver, haverUsado);
                }
                if (cashback > 0 && venda.CodCliente is { } codCashback)
                {
                    // A voucher number is taken only when cashback is posted, and is then printed
                    // on the non-fiscal receipt.
                    numVoucherCashback = await vendas.ProximoVoucherCashbackAsync();
                    await vendas.RegistrarCashbackAsync(gravada.NumCupom, cashback, codCashback, numVoucherCashback);
                }
                if (codFiscalVenda > 0)
                {
                    await vendas.RegistrarAuditoriaAsync("LIBERAÇÃO DE CIENTE BLOQUEADO", "CIENTE LIBERADO COM SUCESSO",
                        venda.ValTotal, gravada.NumCupom, (int)codFiscalVenda);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The lanching calls share one try, so an error in one skips those after it. The
                // warning names what was not posted.
                avisos.Add((NfeOrquestrador.LancamentosNaoFeitos(venda) ?? "Lançamentos desta venda que não foram feitos.") + " " + ex.Message);
            }
            // The caller is told the sale is done before any printing, so a print failure cannot
            // undo that.
            registrarVendaConcluida();

            // Print choice: the NF-e DANFE from the XML, the NFC-e DANFE from the emission result,
            // or otherwise the non-fiscal receipt.
            if (ehNfe)
            {
                await ImprimirDanfeNfeDaVendaAsync(janela, impressao, nfeProc, avisos.Add);
            }
            else if (emissao != null)
            {
                await ImprimirDanfeAsync(janela, impressao, carrinho, pagamentos, vm, troco, emissao, avisos.Add);
            }
            else
            {
                await ImprimirCupomAsync(janela, impressao, carrinho, pagamentos, vm, gravada, troco, config, usuario, numCaixa, numVoucherCashback, avisos.Add);
            }
            // PayGo e SiTef imprimem as vias no PDV; a maquininha na nuvem imprime as dela.
            var vias = transacoesTef.Where(t => t.Provedor.EhDedicado()).ToList();
            if (vias.Count > 0)
            {
                await ImpressaoComprovanteTef.ImprimirAsync(janela, fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, vias, avisos.Add);
            }
            // The remaining Haver is the balance minus what was used, never negative. For example,
            // 50 with 30 used gives 20.
            await ImprimirAcessoriosAsync(janela, impressao, fabrica, pagamentos, vm, gravada, config, usuario, numCaixa,
                saldoCredito, Math.Max(saldoHaver - haverUsado, 0m), avisos.Add);
            if (avisos.Count > 0)
            {
                await AvisarSemFalharAsync(janela, "A venda foi concluída. Ficaram pendências:\n\n" + string.Join("\n\n", avisos), "VENDA CONCLUÍDA");
            }
            // Closing with true ends the modal, and AbrirAsync returns true.
            janela.Close(true);
        }

        private async Task FinalizarAsync(bool emitirNfce)
        {
            // The main button and the transmit button differ only in the mode they pass on.
            await FinalizarNoModoAsync(emitirNfce ? ModoFinalizacao.Nfce : ModoFinalizacao.NaoFiscal);
        }
    }
}
