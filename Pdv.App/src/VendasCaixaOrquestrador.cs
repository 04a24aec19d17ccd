/*
 * Lists the register's past sales in a modal window and carries out the actions the window raises:
 * preview and reprint of receipts or fiscal documents, cancelling a sale, duplicating it, sharing
 * a PDF link, printing an exchange voucher and resending pending records to the back-office API.
 * The static entry point builds the instance, starts a background resend and awaits the dialog.
 * The constructor wires repository queries into the view model and the handlers into the window's
 * callbacks. Every handler shares the _executandoAcao flag, which makes concurrent actions return
 * at once and blocks closing the window until the running action ends.
 */
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Caixa;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Marca;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos;
using Pdv.Sync.Api;
using Pdv.Tef;
using QRCoder;
using SkiaSharp;

namespace Pdv.App;

/// <summary>
/// Tela de vendas ja realizadas do caixa: pesquisa, prévia e comprovantes fiscal e nao fiscal.
/// </summary>
public sealed partial class VendasCaixaOrquestrador
{
    private readonly VendasCaixaWindow _janela;
    private readonly VendasCaixaViewModel _vm;
    private readonly VendasCaixaRepositorio _repositorio;
    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    private readonly int _numCaixa;
    private readonly ConfiguracaoVenda _config;
    private readonly ImpressaoDeCupom _impressao;
    /// <summary>
    /// Optional gate supplied by the caller. Only an explicit false from it blocks duplication, so
    /// a null delegate allows it.
    /// </summary>
    private readonly Func<bool> _podeDuplicar;
    /// <summary>
    /// Guard shared by every action handler and by the window's close check. Each handler sets it
    /// together with the view model's busy state and clears both in its finally block.
    /// </summary>
    private bool _executandoAcao;
    /// <summary>
    /// True only between the NF-e lock releasing a cancellation and the finally block of
    /// CancelarAsync. EstornarTefAsync and GravarCancelamentoAsync read it to pick the repository
    /// overloads that take the extra flag, so it must be set before either runs.
    /// </summary>
    private bool _nfeCanceladaNoErp;
    /// <summary>
    /// Result handed back by AbrirAsync. Only a successful DuplicarAsync sets it, and a later
    /// successful duplication replaces an earlier one.
    /// </summary>
    private VendaDuplicada? _duplicada;
    private readonly PastasNfe _pastasNfe = PastasNfe.Padrao;
    /// <summary>
    /// Decides whether an NF-e sale may be cancelled. It is built from four delegates: the pending
    /// outbox summary, the local key lookup, the connectivity probe and the remote key query.
    /// </summary>
    private readonly TravaCancelamentoNfe _travaNfe;

    /// <summary>
    /// Private, so every instance comes from AbrirAsync, which also owns the view model's disposal.
    /// </summary>
    private VendasCaixaOrquestrador(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario,
        int numCaixa, ConfiguracaoVenda config, Func<bool>? podeDuplicar)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _numCaixa = numCaixa;
        _config = config;
        _podeDuplicar = podeDuplicar;
        // Repository scoped to the user's company and store, this register and the user. Every
        // query, detail load and cancellation in this class goes through it.
        _repositorio = new VendasCaixaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
        _impressao = new ImpressaoDeCupom(fabrica, usuario, numCaixa);
        // The key lookup delegate reduces LocalizarNfeAsync's result to its key, so the lock
        // receives null when no local XML is found.
        _travaNfe = new TravaCancelamentoNfe(
            PendenciasNfeAsync,
            async (serie, numNfe, dataVenda, ct) =>
                (await LocalizarNfeAsync(serie, numNfe, dataVenda, ct))?.Chave,
            TemConexaoComErpAsync,
            new ServicoNfe(api).ConsultarChaveAsync);
        // The view model receives the repository methods as delegates and runs its searches
        // through them without holding the repository itself.
        _vm = new VendasCaixaViewModel(_repositorio.ConsultarAsync, _repositorio.DetalharAsync,
            _repositorio.UltimaAberturaAsync, pendenciasNfe: PendenciasNfeAsync);
        _janela = new VendasCaixaWindow { DataContext = _vm };
        // Closing is refused while an action runs, so the dialog cannot end in the middle of a
        // cancellation or a print.
        _janela.FechamentoPermitido = () => !_executandoAcao;
        _janela.ReenvioSolicitado = ReenviarPendentesAsync;
        // Preview and reprint share one handler. The flag selects the mode, and only a reprint
        // also reprints the promissory notes.
        _janela.VisualizacaoSolicitada = venda => ComprovanteAsync(venda, true);
        _janela.ReimpressaoSolicitada = venda => ComprovanteAsync(venda, false);
        _janela.CancelamentoSolicitado = CancelarAsync;
        _janela.DuplicacaoSolicitada = DuplicarAsync;
        _janela.CompartilhamentoSolicitado = CompartilharAsync;
        _janela.ValeTrocaSolicitado = ValeTrocaAsync;
    }

    public static async Task<VendaDuplicada?> AbrirAsync(Window dono, FabricaConexao fabrica,
        ClienteApi api, UsuarioLocal usuario, int numCaixa, ConfiguracaoVenda config,
        Func<bool>? podeDuplicar = null)
    {
        // The instance lives only for this call. Its view model is disposed in the finally block
        // whether the dialog ends normally or throws.
        var orquestrador = new VendasCaixaOrquestrador(fabrica, api, usuario, numCaixa, config, podeDuplicar);
        try
        {
            // The task is discarded so the dialog opens immediately. ReenviarSilenciosamenteAsync
            // catches every exception except OutOfMemoryException itself.
            _ = orquestrador.ReenviarSilenciosamenteAsync();
            await DialogoModal.MostrarAsync(orquestrador._janela, dono);
            // Null unless the operator duplicated a sale before the dialog closed.
            return orquestrador._duplicada;
        }
        finally
        {
            orquestrador._vm.Dispose();
        }
    }

    /// <summary>
    /// Picks the document by sale type. SAT is refused, NFC-e prints from its authorized XML found
    /// by key, NF-e prints from the XML located by series, number and date, and any other type
    /// builds a non-fiscal receipt with thermal and A4 layouts. Printing helpers report failures
    /// through a callback instead of throwing.
    /// </summary>
    private async Task ComprovanteAsync(VendaCaixaItemViewModel venda, bool visualizar)
    {
        // Re-entrancy guard: a second click while another action runs is ignored.
        if (_executandoAcao) return;
        _executandoAcao = true;
        _vm.DefinirAcaoEmAndamento(true);
        try
        {
            var detalhe = await DetalharAsync(venda);
            // DetalharAsync has already warned the operator when the sale was not found.
            if (detalhe is null) return;

            // Filled by the printing callbacks with the last error message. It stays null when
            // printing succeeds.
            string? erroImpressao = null;
            if (detalhe.Resumo.Tipo == TipoVendaCaixa.Sat)
            {
                await AvisoAsync(
                    "A reimpressão de cupom SAT não está disponível: o SAT foi descontinuado.",
                    "COMPROVANTE FISCAL");
                return;
            }
            else if (detalhe.Resumo.Tipo == TipoVendaCaixa.Nfce)
            {
                // Only the local disk is searched, so an NFC-e issued on another machine cannot be
                // printed here.
                var xml = await LerXmlDaNotaAsync(detalhe.ChaveNfce);
                if (xml is null)
                {
                    await AvisoAsync("Arquivo xml não foi encontrado", "DANFE NFC-e");
                    return;
                }
                await _impressao.ImprimirDanfeAsync(_janela, e => erroImpressao = e,
                    loja => DanfeDoXml.Montar(xml, loja), visualizar, garantirUmaVia: true);
            }
            else if (detalhe.Resumo.Tipo == TipoVendaCaixa.Nfe)
            {
                var xmlNfe = await LerXmlDaNfeAsync(detalhe.Resumo);
                if (xmlNfe is null)
                {
                    await AvisoAsync("Arquivo xml da NF-e não foi encontrado", "DANFE NF-e");
                    return;
                }
                await _impressao.ImprimirDanfeNfeAsync(_janela, e => erroImpressao = e, xmlNfe,
                    detalhe.Resumo.Cancelada, visualizar);
            }
            else
            {
                var cupom = MontarCupom(detalhe);
                // The state registration is needed only by the A4 layout but is loaded before
                // printing either layout.
                var ie = await new LojaRepositorio(_fabrica).InscricaoEstadualAsync(_usuario.CodEmpresa, _usuario.CodLoja);
                await _impressao.ImprimirAsync(_janela, "VENDA", "CUPOM NÃO FISCAL",
                    e => erroImpressao = e,
                    (loja, comCabecalhoTexto) =>
                        Task.FromResult(CupomNaoFiscal.Montar(cupom, loja, comCabecalhoTexto: comCabecalhoTexto)),
                    (loja, formato, logo) =>
                        CupomA4.Montar(cupom, loja, ie, formato, logo, 300f),
                    visualizar, true, false);
            }

            // A failed main print ends the action before any promissory note is attempted.
            if (erroImpressao is not null)
            {
                await AvisoAsync(erroImpressao, "IMPRESSÃO");
                return;
            }

            // Notes are reprinted only on a real reprint, never on a preview.
            if (!visualizar)
                await ReimprimirPromissoriasAsync(detalhe, e => erroImpressao = e);

            // The variable was null before the promissory step, so any message here comes from
            // printing the notes.
            if (erroImpressao is not null)
                await AvisoAsync(erroImpressao, "IMPRESSÃO");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // The filter lets OutOfMemoryException propagate. Every other error becomes a warning,
            // and the finally block still releases the guard.
            await AvisoAsync("Não foi possível abrir o comprovante. " + erro.Message);
        }
        finally
        {
            _vm.DefinirAcaoEmAndamento(false);
            _executandoAcao = false;
        }
    }

    /// <summary>
    /// Lê o XML autorizado da NFC-e no disco local. Devolve null quando o arquivo não existe nesta
    /// máquina.
    /// </summary>
    private static async Task<string?> LerXmlDaNotaAsync(string chave)
    {
        // The key is trimmed first. A blank key returns null without touching the disk.
        chave = chave.Trim();
        if (chave.Length == 0) return null;
        // The authorized folder is searched before the contingency folder, and the first match
        // wins. For a key K the file looked for is "K-nfe.xml" in each folder.
        foreach (var pasta in new[] { EmissorNfce.PastaAutorizadas, EmissorNfce.PastaContingencia })
        {
            var arquivo = Path.Combine(pasta, chave + "-nfe.xml");
            if (File.Exists(arquivo))
                return await File.ReadAllTextAsync(arquivo);
        }
        return null;
    }

    /// <summary>
    /// Lê, do disco local, o XML autorizado da NF-e emitida nesta máquina, localizado pela série,
    /// pelo número e pela data da venda.
    /// </summary>
    private async Task<string?> LerXmlDaNfeAsync(VendaCaixaResumo resumo)
    {
        // Not cancellable. The existence check also covers a file removed between the lookup and
        // the read, which returns null.
        var xml = await LocalizarNfeAsync(resumo.SerieNfe, resumo.NumNfe, resumo.DataVenda, CancellationToken.None);
        return xml is not null && File.Exists(xml.Caminho)
            ? await File.ReadAllTextAsync(xml.Caminho)
            : null;
    }

    private async Task<NfeAutorizadaLocal?> LocalizarNfeAsync(int serie, long numNfe, DateTime dataVenda,
        CancellationToken ct)
    {
        // Out-of-range values return null before any database query. For example, a sale with NF-e
        // number 0 or series 1000 is treated as having no local XML.
        if (numNfe < 1 || numNfe > 999_999_999 || serie < 0 || serie > 999)
            return null;
        // The store's UF and CNPJ are part of the lookup, so a missing store record also yields
        // null.
        var loja = await new LojaRepositorio(_fabrica).BuscarAsync(
            _usuario.CodEmpresa, _usuario.CodLoja, ct);
        if (loja is null) return null;
        try
        {
            // The file search runs on a worker thread. An ArgumentException thrown by the locator
            // is treated as "not found".
            return await Task.Run(() => LocalizadorNfeAutorizada.Localizar(
                _pastasNfe, loja.Uf, loja.Cnpj, serie, numNfe, dataEmissao: dataVenda), ct);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The outbox summary is computed for the current moment on a worker thread. The view model and
    /// the NF-e lock both use it.
    /// </summary>
    private Task<IReadOnlyList<PendenciaOutboxNfe>> PendenciasNfeAsync(CancellationToken ct) =>
        Task.Run(() => OutboxRegistroNfe.Resumo(_pastasNfe, _usuario.CodEmpresa, _usuario.CodLoja,
            DateTimeOffset.Now).Pendencias, ct);

    /// <summary>
    /// Short-circuit order: the token is checked first, then the OS network flag, and only then
    /// does a probe request go to the API.
    /// </summary>
    private async Task<bool> TemConexaoComErpAsync(CancellationToken ct) =>
        !string.IsNullOrWhiteSpace(_api.Token)
        && NetworkInterface.GetIsNetworkAvailable()
        && await _api.SondarAsync(DateTime.Now, ct);

    /// <summary>
    /// Reprints the promissory documents of a sale. The simplified format produces one document for
    /// all installments. Otherwise each installment produces a promissory note followed by a
    /// customer receipt, in due-date order.
    /// </summary>
    private async Task ReimprimirPromissoriasAsync(DetalheVendaCaixa detalhe, Action<string> avisarErro)
    {
        // Parcelas que imprimem recibo, só quando o cliente está de fato vinculado.
        var parcelas = detalhe.Pagamentos
            .Where(p => p.ImprimeRecibo && p.CodCliente > 0)
            .OrderBy(p => p.Vencimento)
            .ToList();
        // Without qualifying installments nothing is printed and no store data is loaded.
        if (parcelas.Count == 0) return;

        // The address block is built only when the sale itself has a customer code above zero.
        var cliente = detalhe.CodCliente <= 0
            ? null
            : new EnderecoClienteCupom(detalhe.FantasiaCliente, detalhe.EnderecoCliente,
                detalhe.NumeroEnderecoCliente, detalhe.ComplementoCliente, detalhe.BairroCliente,
                detalhe.CepCliente, detalhe.CidadeCliente, detalhe.UfCliente, detalhe.TelefoneCliente,
                detalhe.CelularCliente);
        var dados = new DadosRecibo(detalhe.Resumo.CodVenda, detalhe.Resumo.NumCaixa,
            detalhe.Resumo.Operador, detalhe.NomeCliente, detalhe.DocumentoCliente.Trim(),
            detalhe.CodCliente, cliente,
            parcelas.Select(p => new ParcelaRecibo(p.Parcela, p.QtdMeses, p.Vencimento, p.Valor)).ToList(),
            // The credit balance before the sale is not kept, so the reprint leaves out the limit lines.
            0m, false);

        // Companies listed as simplified get a single document. Any other company gets two
        // documents per installment.
        if (ReciboPromissoria.EmpresasSimplificada.Contains(_usuario.CodEmpresa))
        {
            var lojaCab = await new LojaRepositorio(_fabrica).BuscarCabecalhoAsync(
                _usuario.CodEmpresa, _usuario.CodLoja);
            await _impressao.ImprimirExtraAsync(_janela, "NOTA PROMISSÓRIA", avisarErro,
                (loja, comTexto) => ReciboPromissoria.MontarSimplificada(dados,
                    lojaCab?.JurosFinanceiro ?? 0m, lojaCab?.MultaFinanceiro ?? 0m, loja, comTexto));
        }
        else
        {
            // The same total goes into every receipt. For example, installments of 50 and 70 give
            // each of the two receipts a total of 120.
            var totalRecebido = parcelas.Sum(p => p.Valor);
            foreach (var parcela in dados.Parcelas)
            {
                await _impressao.ImprimirExtraAsync(_janela, "NOTA PROMISSÓRIA", avisarErro,
                    (loja, comTexto) => ReciboPromissoria.MontarPromissoria(dados, parcela, loja, comTexto));
                await _impressao.ImprimirExtraAsync(_janela, "RECIBO DO CLIENTE", avisarErro,
                    (loja, comTexto) => ReciboPromissoria.MontarRecibo(dados, parcela, totalRecebido, loja, comTexto));
            }
        }
    }

    /// <summary>
    /// Warns when the detail is missing, so callers only have to test for null and return.
    /// </summary>
    private async Task<DetalheVendaCaixa?> DetalharAsync(VendaCaixaItemViewModel venda)
    {
        var detalhe = await _repositorio.DetalharAsync(venda.Venda.CodVenda);
        if (detalhe is null)
            await AvisoAsync("Não foi possível localizar os detalhes da venda selecionada.");
        return detalhe;
    }

    /// <summary>
    /// Shared by the printed receipt and the shared PDF, so both show the same data.
    /// </summary>
    private DadosCupomNaoFiscal MontarCupom(DetalheVendaCaixa detalhe)
    {
        var resumo = detalhe.Resumo;
        // The address appears only when the configuration asks for it and the sale has a customer.
        var cliente = !_config.FlgImprimeEnderecoClienteVenda || detalhe.CodCliente <= 0
            ? null
            : new EnderecoClienteCupom(detalhe.FantasiaCliente, detalhe.EnderecoCliente,
                detalhe.NumeroEnderecoCliente, detalhe.ComplementoCliente, detalhe.BairroCliente,
                detalhe.CepCliente, detalhe.CidadeCliente, detalhe.UfCliente,
                detalhe.TelefoneCliente, detalhe.CelularCliente);
        var itens = ItensDoCupom(detalhe);
        // Payments are listed in due-date order, matching the order used for the promissory notes.
        var formas = detalhe.Pagamentos
            .OrderBy(p => p.Vencimento)
            .Select(p => new FormaCupom(p.Forma, p.Valor, p.Vencimento))
            .ToList();
        return new DadosCupomNaoFiscal(itens, formas, detalhe.ValorBruto, detalhe.DescontoTotal,
            resumo.Acrescimo, resumo.Total, detalhe.TotalPago, detalhe.Troco,
            LimparPrefixoDaObservacao(resumo.Observacao), _config.ObsCupom, resumo.NumCupom,
            resumo.DataVenda, resumo.Vendedor, resumo.Operador, detalhe.NomeCliente,
            detalhe.DocumentoCliente, resumo.NumCaixa, cliente, Cancelada: resumo.Cancelada);
    }

    /// <summary>
    /// The per-line discount is computed by ItemVenda.DescontoTotal from the quantity, the unit
    /// discount and the item's share of the sale discount. The same list serves the receipt and the
    /// exchange voucher.
    /// </summary>
    private static IReadOnlyList<ItemCupom> ItensDoCupom(DetalheVendaCaixa detalhe) =>
        detalhe.Itens.Select(item => new ItemCupom(item.CodInterno, item.Descricao, item.Quantidade,
            item.Unidade, item.ValorUnitario, item.DescontoUnitario, item.Total, 0m,
            ValDescontoVenda: item.DescontoVenda,
            ValDescontoLinha: ItemVenda.DescontoTotal(item.Quantidade, item.DescontoUnitario, item.DescontoVenda)))
            .ToList();

    /// <summary>
    /// Runs the checks in order (SAT, already cancelled, register open, register owned by this
    /// user, current shift, NF-e lock, optional supervisor approval, confirmation), and any failed
    /// check ends the action. Only then does CancelarUmaAsync perform the cancellation. On success
    /// the list is refreshed and the pending resend runs at once.
    /// </summary>
    private async Task CancelarAsync(VendaCaixaItemViewModel venda)
    {
        if (_executandoAcao) return;
        _executandoAcao = true;
        _vm.DefinirAcaoEmAndamento(true);
        try
        {
            if (venda.Venda.Tipo == TipoVendaCaixa.Sat)
            {
                await AvisoAsync(
                    "Venda SAT não pode ser cancelada: o SAT foi descontinuado.",
                    "CANCELAR VENDA");
                return;
            }

            // Uses the list item's state, so a sale cancelled elsewhere after the last search
            // passes this check. GravarCancelamentoAsync's JaEstavaCancelada result then catches
            // it.
            if (venda.Cancelada)
            {
                await AvisoAsync("Esta venda já está cancelada.", "CANCELAR VENDA");
                return;
            }
            var caixa = new CaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja,
                _numCaixa, _usuario.Id);
            var estado = await caixa.ObterEstadoAsync();
            // A closed register refuses every cancellation.
            if (!estado.Aberto)
            {
                await AvisoAsync("NAO PODE CANCELAR COM O CAIXA FECHADO!", "CAIXA FECHADO");
                return;
            }

            // A register opened by another user refuses the cancellation, with a message the
            // repository composes from the register state.
            if (estado.AbertoPorOutroUsuario(_usuario.Id))
            {
                await AvisoAsync(await caixa.AvisoAbertoPorOutroUsuarioAsync(estado, default),
                    "CAIXA");
                return;
            }
            // Passes the opening time of the current shift, which may be null.
            var foraDoTurno = RecusaForaDoTurno(venda.Venda, _numCaixa, estado.AbertoEm);
            if (foraDoTurno is not null)
            {
                await AvisoAsync(foraDoTurno, "CANCELAR VENDA");
                return;
            }

            if (venda.Venda.Tipo == TipoVendaCaixa.Nfe)
            {
                // Only NF-e sales consult the lock. NFC-e and non-fiscal sales skip it.
                var decisaoNfe = await _travaNfe.ConferirAsync(
                    venda.Venda.NumNfe, venda.Venda.SerieNfe, venda.Venda.DataVenda, default);
                if (!decisaoNfe.Liberada)
                {
                    await AvisoAsync(decisaoNfe.Mensagem, "CANCELAR VENDA");
                    return;
                }
                // Kept until the finally block, so the TEF payment query and the local write in
                // CancelarUmaAsync both see it.
                _nfeCanceladaNoErp = true;
            }

            var codFiscal = 0;
            // When approval is required, a null result means the operator backed out. The checked
            // cast throws on a value beyond int, and the general catch reports that as an error.
            if (_config.FlgExigeFiscalCancelaCupom)
            {
                var fiscal = await FiscalCaixaWindow.PedirAsync(_janela,
                    new FiscalCaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja),
                    _config.FlgExigeCartaoFiscal, FuncaoFiscal.CancelarCupom);
                if (fiscal is null) return;
                codFiscal = checked((int)fiscal.Value);
            }

            var confirmar = await ConfirmacaoWindow.PerguntarAsync(_janela, "CANCELAR VENDA",
                "Você tem certeza que deseja cancelar o cupom " + venda.CupomTexto + "?",
                "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20Z M15 9l-6 6 M9 9l6 6");
            if (!confirmar) return;

            // A false result means CancelarUmaAsync stopped and has already told the operator why,
            // so the refresh and the resend are skipped.
            if (!await CancelarUmaAsync(venda, codFiscal)) return;
            await _vm.PesquisarAsync();
            // O envio pendente leva o cancelamento ao ERP.
            await ReenviarSilenciosamenteAsync();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            await AvisoAsync("Não foi possível cancelar a venda. " + erro.Message, "CANCELAR VENDA");
        }
        finally
        {
            // Reset on every exit, so the next cancellation never inherits the flag.
            _nfeCanceladaNoErp = false;
            _vm.DefinirAcaoEmAndamento(false);
            _executandoAcao = false;
        }
    }

    // Cancela uma venda: NFC-e na SEFAZ, estorno do TEF e gravação local.
    private async Task<bool> CancelarUmaAsync(VendaCaixaItemViewModel venda, int codFiscal)
    {
        // Only NFC-e goes to SEFAZ. For NF-e and non-fiscal sales only the TEF reversal and the
        // local write run.
        bool fiscal = venda.Venda.Tipo == TipoVendaCaixa.Nfce;
        string? chaveCancelada = null;
        DecisaoEstornoTef tef = DecisaoEstornoTef.SemTef;
        // Caso contrário, o caixa poderia cancelar localmente uma NFC-e que continua valendo na SEFAZ.
        if (fiscal)
        {
            var detalhe = await DetalharAsync(venda);
            if (detalhe is null) return false;
            // Contingency, or a missing key or protocol, means there is no authorized note to
            // cancel, so the action stops before touching TEF.
            if (detalhe.Contingencia || detalhe.ChaveNfce.Trim().Length == 0
                || detalhe.ProtocoloNfce.Trim().Length == 0)
            {
                await AvisoAsync("A NFC-e " + venda.CupomTexto + " ainda não foi autorizada pela SEFAZ "
                    + "(contingência). Regularize-a na tela de contingência antes de cancelar.",
                    "CANCELAMENTO FISCAL");
                return false;
            }
            // Only the OS network flag is checked here. SEFAZ reachability shows up later as
            // SefazIndisponivelException.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                await AvisoAsync("Computador sem acesso a Internet, "
                    + "não será possível cancelar a NFC-e", "CANCELAMENTO FISCAL");
                return false;
            }

            // When the sale has TEF payment ids, the fiscal pre-check runs before any money is
            // reversed. A message here stops everything with no side effects.
            var falhaAntesNoTef = await ErroFiscalAntesDoEstornoAsync(
                venda.Venda.CodVenda, detalhe.ChaveNfce, detalhe.ProtocoloNfce);
            if (falhaAntesNoTef is not null)
            {
                await AvisoAsync("Erro no CancelaVenda: " + falhaAntesNoTef, "CANCELAMENTO FISCAL");
                return false;
            }

            // Estorno do TEF vem antes do cancelamento da NFC-e.
            tef = await EstornarTefAsync(venda.Venda.CodVenda);
            // When the reversal says not to proceed, nothing is recorded.
            if (!tef.Prosseguir) return false;

            ResultadoCancelamentoNfce resultado;
            try
            {
                resultado = await new CanceladorNfce(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja,
                    _numCaixa).CancelarAsync(detalhe.ChaveNfce, detalhe.ProtocoloNfce, DateTimeOffset.Now);
            }
            catch (SefazIndisponivelException erro)
            {
                await AvisoAsync("Erro no CancelaVenda: " + erro.Message, "CANCELAMENTO FISCAL");
                await AvisarTefEstornadoSemCancelamentoAsync(tef);
                return false;
            }
            catch (Exception erro) when (erro is not OutOfMemoryException && tef.Estornou)
            {
                await AvisoAsync("Erro no CancelaVenda: " + erro.Message, "CANCELAMENTO FISCAL");
                await AvisarTefEstornadoSemCancelamentoAsync(tef);
                return false;
            }

            // A rejection gets a "CStat - " prefix only when CStat is positive. For a positive
            // status N and reason R the message ends in "N - R", and with zero it ends in just
            // "R".
            if (!resultado.Cancelada)
            {
                var detalheStat = resultado.CStat > 0 ? $"{resultado.CStat} - " : "";
                await AvisoAsync("Erro no CancelaVenda: " + detalheStat + resultado.Motivo,
                    "CANCELAMENTO FISCAL");
                await AvisarTefEstornadoSemCancelamentoAsync(tef);
                return false;
            }

            // The key returned by SEFAZ is preferred. A blank one falls back to the sale's own
            // key.
            chaveCancelada = resultado.ChaveCancelada.Trim().Length > 0
                ? resultado.ChaveCancelada.Trim()
                : detalhe.ChaveNfce.Trim();
            if (!resultado.XmlGravado)
            {
                // O cancelamento segue para a gravação, avisando de que o XML do evento não foi guardado.
                await AvisoAsync(
                    "A SEFAZ registrou o cancelamento, mas o XML do evento não pôde ser gravado "
                    + "nesta máquina. " + resultado.Motivo, "CANCELAMENTO FISCAL");
            }
        }

        // The NFC-e path already reversed TEF above, so only the other sale types reverse here.
        if (!fiscal)
        {
            tef = await EstornarTefAsync(venda.Venda.CodVenda);
            if (!tef.Prosseguir) return false;
        }

        // Se a gravação local falhar depois do estorno do TEF, nada é revertido; o caixa só é
        // avisado para refazer o cancelamento.
        CancelamentoVendaCaixaResultado? resultadoCancelamento;
        try
        {
            // The last flag is true when SEFAZ cancelled the note or TEF reversed money. It makes
            // GravarCancelamentoAsync keep retrying and finally write without the lock.
            resultadoCancelamento = await GravarCancelamentoAsync(
                venda.Venda.CodVenda, codFiscal, chaveCancelada, fiscal || tef.Estornou);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException && tef.Estornou)
        {
            await AvisoAsync("Não foi possível cancelar a venda. " + erro.Message,
                "CANCELAR VENDA");
            await AvisarTefEstornadoSemGravacaoAsync();
            return false;
        }

        // Null means the sync lock was busy and the operator was already told that nothing
        // changed.
        if (resultadoCancelamento is null) return false;
        // The repository found the sale already cancelled at write time, so no notification or
        // printing happens.
        if (resultadoCancelamento.JaEstavaCancelada)
        {
            await AvisoAsync("Esta venda já havia sido cancelada.", "CANCELAR VENDA");
            return false;
        }

        // The supervisor notification uses the document number when it is positive and the coupon
        // number otherwise, the same choice the printed receipts make.
        AvisoAoChefe.Disparar(_fabrica, _usuario, venda.Venda.NumCaixa, "CANCELAMENTO CUPOM", "CUPOM CANCELADO", venda.Venda.Total,
            venda.Venda.NumDocumento > 0 ? venda.Venda.NumDocumento : venda.Venda.NumCupom, codFiscal);
        // Cada estorno do cancelamento imprime um comprovante de haver ou um vale troca.
        foreach (var estorno in resultadoCancelamento.Estornos)
            await ImprimirEstornoAsync(venda, estorno);
        // The operator is asked only after the voucher receipts are printed. Declining skips only
        // the cancellation receipt.
        var confirmarImpressao = await ConfirmacaoWindow.PerguntarAsync(_janela, "CANCELAMENTO DE CUPOM",
            "Você deseja imprimir o cancelamento da venda?");
        if (confirmarImpressao)
        {
            var numCupom = venda.Venda.NumDocumento > 0 ? venda.Venda.NumDocumento : venda.Venda.NumCupom;
            string? erroImpressao = null;
            await _impressao.ImprimirAsync(_janela, "VENDA", "CANCELAMENTO DE CUPOM",
                e => erroImpressao = e,
                (loja, comCabecalhoTexto) => Task.FromResult(ComprovanteCancelamento.Montar(
                    numCupom, venda.Venda.NumCaixa, _usuario.Email, DateTime.Now, loja,
                    comCabecalhoTexto: comCabecalhoTexto)));
            if (erroImpressao is not null)
                await AvisoAsync(erroImpressao, "IMPRESSÃO");
        }

        // The reversal's closing message is shown after all printing.
        if (tef.AvisoAoConcluir.Length > 0)
            await AvisoAsync(tef.AvisoAoConcluir, "TEF");
        // A failed lookup of another sale of the same service order is ignored. It only decides
        // whether the extra warning appears.
        long? outraVendaDaOs = null;
        try { outraVendaDaOs = await _repositorio.OutraVendaVivaDaOsAsync(venda.Venda.CodVenda); }
        catch (Exception erro) when (erro is not OutOfMemoryException) { }
        if (outraVendaDaOs.HasValue)
            await AvisoAsync(FraseOutraVendaDaOs(outraVendaDaOs.Value), "ORDEM DE SERVIÇO");
        await AvisoAsync("Venda cancelada com sucesso", "CANCELAR VENDA");
        return true;
    }

    /// <summary>
    /// The number uses the pt-BR culture with the default format, which has no digit grouping, so
    /// 12345 prints as "12345" in both places in the sentence.
    /// </summary>
    public static string FraseOutraVendaDaOs(long numOutraVenda)
    {
        var numero = numOutraVenda.ToString(CultureInfo.GetCultureInfo("pt-BR"));
        return $"A venda nº {numero} da mesma ordem de serviço continua valendo. A ordem de serviço "
            + "continua FATURADO e só volta para o IMPORTAR depois que a venda nº " + numero
            + " também for cancelada.";
    }

    /// <summary>
    /// Só se cancela as vendas do turno aberto neste caixa.
    /// </summary>
    internal static string? RecusaForaDoTurno(VendaCaixaResumo venda, int numCaixa,
        DateTime? aberturaDoTurno)
    {
        // Returns null when the sale may be cancelled, or a refusal message. For example, a sale
        // from register 2 checked on register 1 returns "Esta venda é do caixa 2. " followed by
        // the shift text.
        var cultura = CultureInfo.GetCultureInfo("pt-BR");
        // The shift text names the register and the opening time when the opening time is known,
        // and falls back to a generic sentence otherwise.
        var turno = aberturaDoTurno is DateTime abertura
            ? $"Só é possível cancelar as vendas do turno aberto deste caixa "
                + $"(caixa {numCaixa.ToString(cultura)}, aberto em "
                + $"{abertura.ToString("dd/MM/yyyy HH:mm", cultura)})."
            : "Só é possível cancelar as vendas do turno aberto deste caixa.";
        // The register mismatch is checked first, so its message never carries the NF-e hint
        // appended below.
        if (venda.NumCaixa != numCaixa)
            return "Esta venda é do caixa " + venda.NumCaixa.ToString(cultura) + ". " + turno;
        // O retorno do estoque e do financeiro no ERP acontece no envio pendente, depois
        // deste cancelamento local. Se essa NF-e tiver sido cancelada no ERP, devolver
        // tambem pelo PDV duplicaria a devolucao.
        if (venda.Tipo == TipoVendaCaixa.Nfe)
            turno += " Se a NF-e já foi cancelada no ERP, cancele a venda também pelo ERP.";
        // A sale registered exactly at the opening time is allowed (>=). Without an opening time,
        // or without a registration time on the sale, the sale is always refused as belonging to
        // an earlier shift.
        if (aberturaDoTurno is DateTime abriuEm
            && venda.DataCadastro is DateTime dataVenda && dataVenda >= abriuEm)
            return null;
        return "Esta venda é de um turno anterior. " + turno;
    }

    /// <summary>
    /// A sale without TEF returns SemTef before any configuration is loaded. A TEF payment from
    /// another sale of the same service order is attached before the reversal object decides what
    /// to do.
    /// </summary>
    private async Task<DecisaoEstornoTef> EstornarTefAsync(long codVenda)
    {
        var pagamentos = await _repositorio.ObterPagamentosTefAsync(codVenda, _nfeCanceladaNoErp);
        if (!pagamentos.TemTef) return DecisaoEstornoTef.SemTef;
        var outraVenda = await _repositorio.TefDaOutraVendaDaOsAsync(codVenda);
        if (outraVenda is not null)
            pagamentos = pagamentos with { OutraVendaDaOs = outraVenda };
        ConfiguracaoTef tef;
        try
        {
            // Any failure loading or converting the TEF configuration falls back to the disabled
            // configuration instead of aborting the cancellation.
            tef = TefDaFinalizacao.Converter(
                await new ConfiguracaoTefRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa)
                    .CarregarAsync(),
                _numCaixa, "");
            Pdv.Tef.SiTef.GatilhoCanalCliSiTef.MarcarSeSiTef(tef, null);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            tef = ConfiguracaoTef.Desligado;
        }
        // "No internet" matters only when there are payment ids to reverse.
        var semInternet = pagamentos.PaymentIds.Count > 0 && !NetworkInterface.GetIsNetworkAvailable();
        return await new EstornoTefDoCancelamento(
                tef,
                FabricaTef.Criar(tef),
                new TelaTef(_janela)
                {
                    Contexto = ContextoTelaTef.DoCaixa(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa)
                },
                new LogTef(),
                codEmpresa: _usuario.CodEmpresa, codLoja: _usuario.CodLoja, numCaixa: _numCaixa,
                codUsuario: _usuario.Id).EstornarAsync(codVenda, pagamentos, semInternet);
    }

    /// <summary>Checagem barata e sem efeitos que roda ANTES do estorno TEF.</summary>
    private async Task<string?> ErroFiscalAntesDoEstornoAsync(long codVenda, string chave, string protocolo)
    {
        // The flag is passed as false whatever _nfeCanceladaNoErp holds. With no payment ids the
        // fiscal check is skipped and null means "go ahead".
        var pagamentos = await _repositorio.ObterPagamentosTefAsync(codVenda, false);
        if (pagamentos.PaymentIds.Count == 0) return null;
        return await new CanceladorNfce(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa)
            .ConferirAntesDeTransmitirAsync(chave, protocolo);
    }

    private async Task AvisarTefEstornadoSemCancelamentoAsync(DecisaoEstornoTef tef)
    {
        // Nothing to say when no reversal happened.
        if (!tef.Estornou) return;
        await AvisoAsync("O pagamento TEF desta venda JÁ FOI estornado, mas a NFC-e não foi cancelada. "
            + "Tente cancelar a venda novamente: o estorno não será repetido.", "TEF");
    }

    private async Task AvisarTefEstornadoSemGravacaoAsync()
    {
        await AvisoAsync("O pagamento TEF desta venda JÁ FOI estornado, mas o cancelamento não foi "
            + "gravado neste PDV. Tente cancelar a venda novamente: o estorno não será repetido.", "TEF");
    }

    // O envio automatico pode estar sincronizando a mesma venda; com a venda ja cancelada na
    // SEFAZ, aguarda a transacao em andamento antes de gravar o cancelamento.
    private async Task<CancelamentoVendaCaixaResultado?> GravarCancelamentoAsync(
        long codVenda, int codFiscal, string? chaveCancelada, bool jaCanceladaNaSefaz)
    {
        // Up to 6 attempts under the outbox lock, where a null result means the lock was not
        // taken. When SEFAZ has not cancelled anything, the loop stops after the first failure and
        // the busy warning follows. When it has, each failure waits one second, so six failures
        // take about six seconds before the write runs without the lock, keeping the local record
        // in line with SEFAZ.
        for (var tentativa = 0; tentativa < 6; tentativa++)
        {
            var resultado = await TravaOutboxTenant.TentarExecutarAsync(_fabrica, _usuario.CodEmpresa,
                _usuario.CodLoja, () => _nfeCanceladaNoErp
                    ? _repositorio.CancelarAsync(codVenda, codFiscal, chaveCancelada, true, true)
                    : _repositorio.CancelarAsync(codVenda, codFiscal, chaveCancelada, true));
            if (resultado is not null) return resultado;
            if (!jaCanceladaNaSefaz) break;
            await Task.Delay(TimeSpan.FromSeconds(1));
        }

        if (jaCanceladaNaSefaz)
            return _nfeCanceladaNoErp
                ? await _repositorio.CancelarAsync(codVenda, codFiscal, chaveCancelada, true, true)
                : await _repositorio.CancelarAsync(codVenda, codFiscal, chaveCancelada, true);

        await AvisoAsync("Há uma sincronização com o ERP em andamento. Aguarde alguns instantes e tente "
            + "cancelar novamente; nenhum dado foi alterado.", "SINCRONIZAÇÃO EM ANDAMENTO");
        return null;
    }

    /// <summary>
    /// Haver reversals print a credit receipt and other non-cashback reversals print an exchange
    /// voucher. The voucher carries no items, only the amount and the cancelled coupon number.
    /// </summary>
    private async Task ImprimirEstornoAsync(VendaCaixaItemViewModel venda, EstornoCancelamento estorno)
    {
        // A cashback reversal has no voucher number and produces no printed voucher.
        if (estorno.Tipo == TipoEstornoCancelamento.Cashback) return;
        // The document number is preferred when positive, otherwise the coupon number, as in the
        // other cancellation receipts.
        var numCupom = venda.Venda.NumDocumento > 0 ? venda.Venda.NumDocumento : venda.Venda.NumCupom;
        var dados = new DadosComprovanteTroca(
            estorno.Tipo == TipoEstornoCancelamento.Haver
                ? TipoComprovanteTroca.Haver : TipoComprovanteTroca.Troca,
            estorno.NumVoucher.ToString(), _numCaixa, DateTime.Now, _usuario.Email,
            venda.ClienteTexto, Array.Empty<ItemComprovanteTroca>(), estorno.Valor,
            $"Cancelamento de Cupom nº {numCupom}", venda.Venda.CodVenda.ToString());
        string? erro = null;
        await _impressao.ImprimirExtraAsync(_janela,
            estorno.Tipo == TipoEstornoCancelamento.Haver ? "COMPROVANTE DE HAVER" : "VALE TROCA",
            e => erro = e,
            (loja, comTexto) => ComprovanteTroca.Montar(dados, loja, comTexto));
        if (erro is not null)
            await AvisoAsync(erro, "IMPRESSÃO");
    }

    /// <summary>
    /// Returns true only when _duplicada was set. The sale must have at least one item, and the
    /// caller's gate must not return false.
    /// </summary>
    private async Task<bool> DuplicarAsync(VendaCaixaItemViewModel venda)
    {
        if (_executandoAcao) return false;
        _executandoAcao = true;
        _vm.DefinirAcaoEmAndamento(true);
        try
        {
            // The comparison with false makes a null delegate mean "allowed".
            if (_podeDuplicar?.Invoke() == false)
            {
                await AvisoAsync("Finalize ou cancele o cupom em digitação antes de duplicar uma venda.",
                    "DUPLICAR VENDA");
                return false;
            }
            var detalhe = await DetalharAsync(venda);
            if (detalhe is null) return false;
            if (detalhe.Itens.Count == 0)
            {
                await AvisoAsync("Esta venda não tem itens para duplicar.", "DUPLICAR VENDA");
                return false;
            }
            _duplicada = new VendaDuplicada(detalhe.Resumo.CodVenda, detalhe.CodVendedor,
                detalhe.CodCliente, detalhe.Itens, detalhe.Pagamentos);
            return true;
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            await AvisoAsync("Erro ao duplicar Venda: " + erro.Message, "DUPLICAR VENDA");
            return false;
        }
        finally
        {
            _vm.DefinirAcaoEmAndamento(false);
            _executandoAcao = false;
        }
    }

    /// <summary>
    /// Publica o PDF da venda no ERP e manda o link pelo WhatsApp, pela API quando a máquina está
    /// configurada para isso, ou pelo navegador.
    /// </summary>
    private async Task CompartilharAsync(VendaCaixaItemViewModel venda)
    {
        if (_executandoAcao) return;
        _executandoAcao = true;
        _vm.DefinirAcaoEmAndamento(true);
        try
        {
            var detalhe = await DetalharAsync(venda);
            if (detalhe is null) return;
            // A null result means the operator cancelled. A number that normalizes to empty is
            // rejected as invalid.
            var celular = await ConfirmaWhatsAppWindow.PedirAsync(_janela, detalhe.CelularCliente ?? "");
            if (celular is null) return;
            celular = ServicoCompartilhamento.NormalizarCelular(celular);
            if (celular.Length == 0)
            {
                await AvisoAsync(ServicoCompartilhamento.AvisoCelularInvalido, "WHATSAPP");
                return;
            }
            // Sem conexão com o ERP não há link para enviar.
            if (string.IsNullOrWhiteSpace(_api.Token) || !await _api.SondarAsync(DateTime.Now))
            {
                await AvisoAsync("SEM CONEXÃO: o comprovante precisa ser publicado no ERP para gerar o link; "
                    + "tente novamente com internet.", "WHATSAPP");
                return;
            }
            var loja = await CabecalhoDaLojaAsync();
            var caminho = await GerarPdfAsync(detalhe, loja);
            if (caminho is null) return;
            var servico = new ServicoCompartilhamento(_api);
            var link = await servico.UploadCupomAsync(_numCaixa, caminho);
            if (link is null)
            {
                await AvisoAsync("Não foi possível publicar o comprovante no ERP. " + servico.UltimoErro, "WHATSAPP");
                return;
            }
            var saudacao = ServicoCompartilhamento.Saudacao(detalhe.NomeCliente);
            var fantasia = loja.Fantasia.Trim().Length > 0 ? loja.Fantasia.Trim() : loja.RazaoSocial.Trim();
            // The machine setting chooses the API path. When the API is not configured, execution
            // falls through to the browser link.
            if ((await new ConfigMaquinaRepositorio(_fabrica).LerAsync()).WhatsAppPelaApi)
            {
                using var whats = new ServicoWhatsAppIxbemex(ConfiguracaoWhatsApp());
                // Sem chave configurada, cai no navegador abaixo.
                if (whats.Configurado)
                {
                    var enviado = await servico.EnviarPelaApiAsync(whats, _usuario.CodEmpresa, _usuario.CodLoja,
                        celular, saudacao, fantasia, detalhe.Resumo.CodVenda, link);
                    await AvisoAsync(enviado ? ServicoCompartilhamento.AvisoVendaEnviada
                        : "Não foi possível enviar pela API de WhatsApp. " + servico.UltimoErro, "WHATSAPP");
                    return;
                }
            }
            // UseShellExecute lets the OS open the link in its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ServicoCompartilhamento.LinkWhatsApp(
                celular, ServicoCompartilhamento.MensagemVendaNavegador(saudacao, fantasia, link)))
            { UseShellExecute = true });
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            await AvisoAsync("Não foi possível compartilhar a venda. " + erro.Message, "WHATSAPP");
        }
        finally
        {
            _vm.DefinirAcaoEmAndamento(false);
            _executandoAcao = false;
        }
    }

    /// <summary>
    /// The file name joins company, register and a ddMMyyyyHHmmss stamp with no separators. For
    /// example, company 1 and register 2 give "12" followed by the stamp. NFC-e sales render the
    /// DANFE from the local XML, and other sales render the A4 receipt.
    /// </summary>
    private async Task<string?> GerarPdfAsync(DetalheVendaCaixa detalhe, CabecalhoLoja loja)
    {
        string caminhoLogo = LogoDaLoja.Caminho(_usuario.CodEmpresa, _usuario.CodLoja);
        var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxbemexPdv", "compartilhados");
        var caminho = Path.Combine(pasta, $"{_usuario.CodEmpresa}{_numCaixa}{DateTime.Now:ddMMyyyyHHmmss}.pdf");
        IReadOnlyList<PaginaImpressa> paginas;
        if (detalhe.Resumo.Tipo == TipoVendaCaixa.Nfce)
        {
            var xml = await LerXmlDaNotaAsync(detalhe.ChaveNfce);
            if (xml is null)
            {
                await AvisoAsync("Arquivo xml não foi encontrado", "DANFE NFC-e");
                return null;
            }
            var danfe = DanfeDoXml.Montar(xml, loja);
            // The QR image is disposed when this block ends, after the pages that use it have been
            // built.
            using var qrDanfe = QrEscPos.Desenhar(danfe.QrCode, 600);
            paginas = DanfeA4.Montar(danfe, FormatoImpressao.A4, caminhoLogo, 300f, qrDanfe);
        }
        else
        {
            var ie = await new LojaRepositorio(_fabrica).InscricaoEstadualAsync(_usuario.CodEmpresa, _usuario.CodLoja);
            paginas = CupomA4.Montar(MontarCupom(detalhe), loja, ie, FormatoImpressao.A4, caminhoLogo, 300f);
        }
        try
        {
            // Fora da thread da UI para nao engasgar a janela.
            var aviso = await Task.Run(() => SaidaDeImpressao.SalvarPdf(caminho, paginas,
                "Cupom", abrir: false));
            if (aviso is not null)
            {
                // A falha aborta o envio; nao manda PDF vazio.
                await AvisoAsync(aviso, "WHATSAPP");
                return null;
            }
            return caminho;
        }
        finally
        {
            // Pages are disposed whether saving succeeds, fails with a message or throws.
            foreach (var pagina in paginas) pagina.Dispose();
        }
    }

    /// <summary>
    /// Any error reading the configuration yields a default instance instead of failing the share.
    /// </summary>
    private static WhatsAppIxbemexConfig ConfiguracaoWhatsApp()
    {
        try
        {
            return ConfiguracaoPdv.CarregarProcurandoAcima().WhatsAppIxbemex;
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            return new WhatsAppIxbemexConfig();
        }
    }

    /// <summary>
    /// A missing store header yields a header of twelve empty strings, so the layouts still render.
    /// </summary>
    private async Task<CabecalhoLoja> CabecalhoDaLojaAsync()
    {
        var cabecalho = await new LojaRepositorio(_fabrica).BuscarCabecalhoAsync(_usuario.CodEmpresa, _usuario.CodLoja);
        return cabecalho is null
            ? new CabecalhoLoja("", "", "", "", "", "", "", "", "", "", "", "")
            : new CabecalhoLoja(cabecalho.RazaoSocial, cabecalho.Cnpj, cabecalho.Endereco, cabecalho.Numero,
                cabecalho.Complemento, cabecalho.Bairro, cabecalho.Cep, cabecalho.Cidade, cabecalho.Uf, cabecalho.Fantasia,
                cabecalho.Telefone, cabecalho.Celular);
    }

    private async Task ValeTrocaAsync(VendaCaixaItemViewModel venda)
    {
        if (_executandoAcao) return;
        _executandoAcao = true;
        _vm.DefinirAcaoEmAndamento(true);
        try
        {
            // The voucher style is chosen before the sale is loaded, so cancelling this choice
            // costs no database query.
            var escolha = await CupomPresenteWindow.EscolherAsync(_janela);
            if (escolha is null) return;
            var detalhe = await DetalharAsync(venda);
            if (detalhe is null) return;
            var dados = new DadosValeTroca(detalhe.Resumo.CodVenda, detalhe.NumNfce, detalhe.Resumo.DataVenda,
                detalhe.Resumo.Vendedor, LimparPrefixoDaObservacao(detalhe.Resumo.Observacao),
                detalhe.NomeCliente, ItensDoCupom(detalhe), detalhe.Resumo.NumCaixa,
                detalhe.Resumo.Operador, detalhe.DocumentoCliente);
            var comItens = escolha == EscolhaCupomPresente.ComItens;
            string? erroImpressao = null;
            await _impressao.ImprimirAsync(_janela, "VENDA", "VALE TROCA",
                e => erroImpressao = e,
                (loja, comCabecalhoTexto) => Task.FromResult(
                    CupomValeTroca.Montar(dados, loja, comItens, comCabecalhoTexto: comCabecalhoTexto)));
            if (erroImpressao is not null)
                await AvisoAsync("Nao foi possivel imprimir o comprovante nao fiscal. " + erroImpressao, "VALE TROCA");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            await AvisoAsync("Nao foi possivel imprimir o comprovante nao fiscal. " + erro.Message, "VALE TROCA");
        }
        finally
        {
            _vm.DefinirAcaoEmAndamento(false);
            _executandoAcao = false;
        }
    }

    /// <summary>
    /// Probes the API first and stops with a warning when offline. After sending, the list is
    /// refreshed and a summary is shown. For example, 3 sent with no failures gives "3 registro(s)
    /// pendente(s) enviado(s) com sucesso.", and 8 warnings show the first five plus "(e mais 3
    /// aviso(s))".
    /// </summary>
    private async Task ReenviarPendentesAsync()
    {
        if (_executandoAcao) return;
        _executandoAcao = true;
        _vm.DefinirAcaoEmAndamento(true);
        try
        {
            if (string.IsNullOrWhiteSpace(_api.Token) || !await _api.SondarAsync(DateTime.Now))
            {
                await AvisoAsync("Não foi possível falar com servidor.example. As vendas continuam salvas "
                    + "localmente e poderão ser reenviadas depois.", "SEM CONEXÃO");
                return;
            }
            var resumo = await new ServicoEnvioPendentes(_api, _fabrica, _usuario.CodEmpresa, _usuario.CodLoja,
                _usuario.Id)
                .EnviarAsync();
            await _vm.PesquisarAsync();
            var mensagem = resumo.Falhas == 0
                ? resumo.TotalEnviado == 0
                    ? "Não havia registros pendentes para enviar."
                    : $"{resumo.TotalEnviado} registro(s) pendente(s) enviado(s) com sucesso."
                : $"{resumo.TotalEnviado} registro(s) enviado(s), mas {resumo.Falhas} falha(s) "
                  + "continuam pendentes para uma nova tentativa.";
            if (resumo.Avisos.Count > 0)
                mensagem += "\n\n" + string.Join("\n\n", resumo.Avisos.Take(5))
                    + (resumo.Avisos.Count > 5 ? $"\n\n(e mais {resumo.Avisos.Count - 5} aviso(s))" : "");
            await AvisoAsync(mensagem, "REENVIO DE PENDÊNCIAS");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            await AvisoAsync("Não foi possível concluir o reenvio. Os registros permanecem salvos "
                + "localmente. " + erro.Message, "REENVIO DE PENDÊNCIAS");
        }
        finally
        {
            _vm.DefinirAcaoEmAndamento(false);
            _executandoAcao = false;
        }
    }

    // Ao entrar na tela, o PDV tenta enviar automaticamente as vendas pendentes e atualiza a
    // consulta quando algo foi enviado.
    private async Task ReenviarSilenciosamenteAsync()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_api.Token) && await _api.SondarAsync(DateTime.Now))
            {
                var resumo = await new ServicoEnvioPendentes(
                    _api, _fabrica, _usuario.CodEmpresa,
                    _usuario.CodLoja, _usuario.Id).EnviarAsync();
                if (resumo.TotalEnviado > 0)
                    await _vm.PesquisarAsync();
            }
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Sem conexão ou falha parcial não atrapalha a consulta; o aviso fica para o
            // Reenviar Pendências.
        }
    }

    /// <summary>
    /// Every message is a modal dialog over this window with "ATENÇÃO" as the default title.
    /// </summary>
    private Task AvisoAsync(string mensagem, string titulo = "ATENÇÃO") => AvisoWindow.MostrarAsync(_janela, mensagem, titulo, true);

    /// <summary>
    /// Matches a leading "Caixa: &lt;n&gt; - Cupom: &lt;n&gt;" prefix in any letter case, with
    /// flexible spacing.
    /// </summary>
    [GeneratedRegex(@"^\s*Caixa:\s*\d+\s*-\s*Cupom:\s*\d+\s*", RegexOptions.IgnoreCase)]
    private static partial Regex PrefixoObservacaoRegex();

    /// <summary>
    /// Null becomes an empty string. For example, "caixa: 3 - cupom: 10 troca" becomes "troca", and
    /// text without the prefix is only trimmed.
    /// </summary>
    internal static string LimparPrefixoDaObservacao(string? observacao)
        => PrefixoObservacaoRegex().Replace(observacao ?? "", "").Trim();
}
