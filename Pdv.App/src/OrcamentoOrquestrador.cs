/*
 * Runs the quote screen that opens alongside the register's sale: it loads sellers, parameters and
 * payment methods, builds a quote from typed or imported items, saves it locally, then prints or
 * shares it, or hands it back as documents to invoice. Every button in the window is routed
 * through ExecutarAsync, which allows one action at a time and turns exceptions into on-screen
 * errors. Saving happens once: _salvo and _documentoSalvo record the stored quote, and the print,
 * share, invoice and exit paths all read them afterwards. The window closes through Concluir with
 * a ResultadoOrcamento, which AbrirAsync returns to the sale.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;
using Pdv.Nucleo.Login;
using Pdv.Perifericos;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>Tela paralela de Orçamento do caixa.</summary>
public sealed class OrcamentoOrquestrador
{
    /// <summary>
    /// Connection factory shared by every repository and service this screen creates, including
    /// those built on demand later.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    private readonly int _caixa;
    private readonly ConfiguracaoVenda _config;
    private readonly OrcamentoRepositorio _repo;
    private readonly ProdutoVendaRepositorio _produtos;
    private readonly ClienteRepositorio _clientes;
    private readonly ServicoOrcamento _sync;
    /// <summary>
    /// View model for the window; it holds the screen's items, entry, client, seller and payment
    /// state that the actions below read and change.
    /// </summary>
    private readonly OrcamentoViewModel _vm;
    private readonly OrcamentoWindow _janela = new();
    /// <summary>
    /// Payment section of the window; it reads the total and client lazily and can ask the screen
    /// to save before it goes on.
    /// </summary>
    private readonly PagamentoSecaoOrquestrador _pagamento;

    /// <summary>
    /// Result of the one local save; while it is null the quote has not been stored, and once set,
    /// later saves are skipped and Voltar ends as success.
    /// </summary>
    private OrcamentoGravado? _salvo;
    /// <summary>
    /// Document exactly as it was stored, kept for building the printed or shared receipt without
    /// reading it back.
    /// </summary>
    private OrcamentoParaGravar? _documentoSalvo;
    /// <summary>
    /// Read from a terminal parameter in CarregarAsync; when true, a seller brought in by an
    /// imported quote is locked on screen.
    /// </summary>
    private bool _bloquearVendedorImportado;
    /// <summary>
    /// Becomes true once sellers, parameters and payment methods are loaded; import and save reload
    /// first if it is still false.
    /// </summary>
    private bool _carregado;

    // Orçamento que originou o cupom do carrinho; quando informado, a tela abre
    // com ele carregado.
    private long _documentoDoCarrinho;

    private OrcamentoOrquestrador(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario,
        int caixa, ConfiguracaoVenda config)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _caixa = caixa;
        _config = config;
        // Each repository and service is bound to the user's company, store and, where it takes
        // one, the register and user id, so later calls pass only document data.
        _repo = new OrcamentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, caixa, usuario.Id, "O");
        _produtos = new ProdutoVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _clientes = new ClienteRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _sync = new ServicoOrcamento(api, fabrica, usuario.CodEmpresa, usuario.CodLoja, usuario.Id);
        _vm = new OrcamentoViewModel
        {
            ObrigarVendedor = config.FlgObrigarVendedor,
            MostraTabelaPreco = config.FlgExibirPreco1e2
        };
        // The window binds to the view model, while the delegates below give it access to the
        // database and the actions.
        _janela.DataContext = _vm;
        var clientesFinanceiros = new RecebimentoRepositorio(fabrica, usuario.CodEmpresa,
            usuario.CodLoja, caixa, usuario.Id);
        // Text that parses as a number is also sent as a client code, and the text itself is sent
        // too; clients with a blank name are left out of the results.
        _janela.BuscarClientes = async texto =>
            (await clientesFinanceiros.BuscarClientesAsync(
                    long.TryParse(texto, out var codigo) ? codigo : null, texto))
                .Where(c => !string.IsNullOrWhiteSpace(c.Nome))
                .Select(c => (object)new ClienteAmigavel(c));
        _janela.BuscarProdutos = async texto => (await _produtos.BuscarPorDescricaoAsync(texto, true))
            .Select(p => (object)new ProdutoAmigavel(p));
        _janela.BuscarCodigo = BuscarCodigoAsync;
        // preparou stays false when ExecutarAsync skips the action because the screen is busy or
        // locked, or when filling the entry throws, so the window can tell that no product was
        // prepared.
        _janela.SelecionarProduto = async produto =>
        {
            var preparou = false;
            await ExecutarAsync(() =>
            {
                PreencherProduto(produto.Produto);
                preparou = true;
                return Task.CompletedTask;
            });
            return preparou;
        };
        // Same pattern: false comes back if the action was skipped, failed, or IncluirAsync
        // declined (invalid entry, empty kit quantity or a cancelled description dialog).
        _janela.Incluir = async () =>
        {
            var incluiu = false;
            await ExecutarAsync(async () => incluiu = await IncluirAsync());
            return incluiu;
        };
        _janela.Importar = () => ExecutarAsync(ImportarAsync);
        _janela.Desconto = () => ExecutarAsync(DescontoAsync);
        // Actions marked exigeEdicao: false still run when PodeEditar is false, for example after
        // the quote was saved and only syncing, confirming or leaving remain.
        _janela.Sincronizar = () => ExecutarAsync(SincronizarAsync, exigeEdicao: false);
        _janela.Confirmar = whats => ExecutarAsync(() => SalvarAsync(whats), exigeEdicao: false);
        _janela.Voltar = () => ExecutarAsync(VoltarAsync, exigeEdicao: false);
        _janela.CadastrarCliente = () => ExecutarAsync(() =>
            new ClientesOrquestrador(fabrica, api, usuario, caixa).AbrirCadastroAsync(_janela));
        _janela.Editar = (item, texto, desconto) => ExecutarAsync(() => EditarAsync(item, texto, desconto));
        _janela.Remover = item => ExecutarAsync(() => RemoverAsync(item));
        _janela.Faturar = () => ExecutarAsync(FaturarAsync);
        _janela.Tabela1 = () => ExecutarAsync(() => TrocarTabelaAsync(1));
        _janela.Tabela2 = () => ExecutarAsync(() => TrocarTabelaAsync(2));
        // The last callback lets the payment section trigger the window's confirm and then reports
        // whether a save actually happened, judged by _salvo.
        _pagamento = new PagamentoSecaoOrquestrador(_janela, _janela.Pagamento, _vm.Pagamento,
            fabrica, api, usuario, config, () => _vm.Total, () => _vm.Cliente,
            async () =>
            {
                await _janela.ConfirmarAsync(false);
                return _salvo is not null;
            });
    }

    /// <summary>Abre o modal e devolve o resultado do orçamento para a venda.</summary>
    public static async Task<ResultadoOrcamento> AbrirAsync(Window dono, FabricaConexao fabrica,
        ClienteApi api, UsuarioLocal usuario, int caixa, CarrinhoVenda carrinho, ConfiguracaoVenda config,
        long codOrcamentoEmEdicao = 0)
    {
        // The cart's items are copied before the window opens, and the quote that produced the
        // cart's coupon is remembered so CarregarAsync can load it.
        var tela = new OrcamentoOrquestrador(fabrica, api, usuario, caixa, config);
        tela._documentoDoCarrinho = codOrcamentoEmEdicao;
        tela._vm.CopiarCarrinho(carrinho);
        // Loading waits for Opened so the window is already visible; any load error is shown next,
        // then focus moves to the first field.
        tela._janela.Opened += async (_, _) =>
        {
            await tela.ExecutarAsync(tela.CarregarAsync, exigeEdicao: false);
            await tela._janela.MostrarErroAsync();
            tela._janela.FocarInicio();
        };
        // A window closed without Concluir gives null, which becomes a result with false, the same
        // as leaving without saving.
        return await DialogoModal.MostrarAsync<ResultadoOrcamento?>(tela._janela, dono) ?? new ResultadoOrcamento(false);
    }

    private async Task CarregarAsync()
    {
        _vm.Situacao = "Carregando dados do orçamento…";
        var vendedores = await _clientes.VendedoresAsync();
        var parametros = await new ParametroRepositorio(_fabrica,
            new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _caixa)).ObterParametrosAsync();
        // Parameters are read per terminal (company, store, register), not just per store.
        _bloquearVendedorImportado = parametros.Flag("flg_nao_permitir_alterar_vendedor_orcamento_prevenda");
        _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        _vm.Vendedores.Clear();
        foreach (var vendedor in vendedores) _vm.Vendedores.Add(new VendedorAmigavel(vendedor));
        await _pagamento.CarregarFormasAsync();
        // _carregado is set before the cart's quote is opened, so a failure while opening it is
        // reported without the generic load-failure status.
        _carregado = true;
        // Abre o orçamento que originou o cupom do carrinho, quando informado.
        if (_documentoDoCarrinho > 0)
        {
            // A document with no items is handled like one already invoiced: the screen falls back
            // to a new quote, clears the remembered code and shows the reason.
            var documento = await _repo.DetalharAsync(_documentoDoCarrinho, false);
            if (documento is not null && documento.Itens.Count > 0)
            {
                var itens = new List<ItemOrcamentoTela>();
                foreach (var item in documento.Itens)
                    itens.Add(new ItemOrcamentoTela(
                        await _produtos.BuscarAtivoPorPluAsync(item.CodPlu) ?? ItensDocumentoTela.ProdutoDoItem(item),
                        item.Qtd, item.ValUnitarioBruto,
                        item.ValDescontoItem, item.ValDescontoVenda, item.ValAcrescimoVenda,
                        item.FlgDescricaoAdicional ? item.Descricao : null,
                        item.CodItemErp, 0, false, item.CodItem));
                await AplicarDocumentoAsync(documento, itens);
                return;
            }
            else
            {
                _documentoDoCarrinho = 0;
                _vm.InformarErro(documento is null
                    ? "O orçamento que originou este cupom não existe mais; a tela abriu como um orçamento novo."
                    : "O orçamento deste cupom já foi faturado; a tela abriu como um orçamento novo.");
            }
        }
        _vm.Situacao = "Novo orçamento";
    }

    /// <summary>
    /// Guard for every window action: nothing runs while another action is busy, and editing
    /// actions also need PodeEditar. The previous error is cleared first, any exception except
    /// OutOfMemoryException becomes the error text, and Ocupado is always released in finally.
    /// </summary>
    private async Task ExecutarAsync(Func<Task> acao, bool exigeEdicao = true)
    {
        if (_vm.Ocupado || (exigeEdicao && !_vm.PodeEditar)) return;
        _vm.Ocupado = true;
        try { _vm.LimparErro(); await acao(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _vm.InformarErro(ex.Message);
            // Only when the initial load has not finished does the status line change, telling the
            // operator the data is missing.
            if (!_carregado) _vm.Situacao = "Não foi possível carregar os dados. F8 tenta novamente.";
        }
        finally { _vm.Ocupado = false; }
    }

    private Task AvisarAsync(string texto) => AvisoWindow.MostrarAsync(_janela, texto, "ATENÇÃO");

    private void PreencherProduto(ProdutoParaVenda produto)
    {
        // A null start or end date makes the lifted comparison false, so the promotion only
        // applies with both dates set and today inside the range.
        var emPromocao = produto.ValVendaPromocao > 0
            && produto.InicioPromocao?.Date <= DateTime.Today
            && produto.FimPromocao?.Date >= DateTime.Today;
        // Price choice order: a valid promotion wins; otherwise the active table's price, and when
        // that comes out zero or less, ValVenda.
        var tabela = TabelaPreco.Bruto(produto.ValVenda, produto.ValVendaDois, _vm.TabelaAtiva);
        _vm.PrepararEntrada(new ProdutoAmigavel(produto, false),
            emPromocao ? produto.ValVendaPromocao : tabela > 0 ? tabela : produto.ValVenda);
        _vm.ProdutoTexto = produto.Descricao;
    }

    /// <summary>
    /// Does nothing unless the store shows both price tables; otherwise it reprices the listed
    /// items and reports any item the helper could not switch.
    /// </summary>
    private Task TrocarTabelaAsync(int tabela)
    {
        if (!_vm.MostraTabelaPreco) return Task.CompletedTask;
        var resultado = ItensDocumentoTela.TrocarTabelaPreco(_vm.Itens, tabela);
        _vm.TabelaUmAtiva = tabela != 2; // só a tabela 2 desliga a tabela 1
        var aviso = ItensDocumentoTela.AvisoTabelaPreco(tabela, resultado);
        if (aviso.Length > 0) _vm.InformarErro(aviso);
        return Task.CompletedTask;
    }

    private async Task<bool> BuscarCodigoAsync(string codigo)
    {
        var encontrou = false;
        await ExecutarAsync(async () =>
        {
            // An unknown code throws, which ExecutarAsync shows as an error, and encontrou stays
            // false.
            var produto = await _produtos.BuscarAutoAsync(codigo)
                          ?? throw new InvalidOperationException("Produto informado não existe.");
            PreencherProduto(produto);
            encontrou = true;
        });
        return encontrou;
    }

    private async Task<bool> IncluirAsync()
    {
        // A kit is only exploded when it has components; a kit without any falls through and is
        // added as a normal single line.
        if (_vm.ProdutoEntrada?.Produto is { FlgKit: true } kit)
        {
            // The typed text must still match the selected product, so editing the field after
            // picking a product and then including is refused.
            if (_vm.ProdutoTexto.Trim() != kit.Descricao.Trim())
                throw new InvalidOperationException("Produto informado não existe.");
            // KIT com componentes entra como uma linha por componente.
            var componentes = await _produtos.KitItensAsync(kit.CodPlu);
            if (componentes.Count > 0)
            {
                // For a kit only the quantity is checked, since each component line gets its own
                // price from the explosion plan.
                if (!_vm.ValidarQuantidadeEntrada(out var qtdDigitada)) return false;
                return await IncluirKitAsync(componentes, qtdDigitada);
            }
        }
        if (!_vm.ValidarEntrada(out var entrada)) return false;
        var produto = entrada.Produto.Produto;
        if (_vm.ProdutoTexto.Trim() != produto.Descricao.Trim())
            throw new InvalidOperationException("Produto informado não existe.");
        // O preço mínimo também considera a promoção vigente.
        var precos = new List<decimal> { produto.ValVenda, produto.ValVendaDois };
        if (produto.InicioPromocao?.Date <= DateTime.Today && produto.FimPromocao?.Date >= DateTime.Today)
            precos.Add(produto.ValVendaPromocao);
        var precoMinimo = precos
            .Where(valor => valor > 0)
            .Select(valor => RoundAbnt.Arredondar(valor, 2))
            .DefaultIfEmpty(0)
            .Min();
        if (_config.FlgBloquearVendaAbaixo && entrada.ValorUnitario < precoMinimo)
            throw new InvalidOperationException("Não permitido vender abaixo do valor de venda!");
        string? descricaoAdicional = null;
        if (produto.FlgDialogDescricao)
        {
            descricaoAdicional = await DescricaoAdicionalWindow.PedirAsync(_janela, produto.Descricao);
            // Cancelling the extra description dialog returns false and nothing is added.
            if (descricaoAdicional is null) return false;
        }
        _vm.Adicionar(new ItemOrcamentoTela(produto, entrada.Quantidade, entrada.ValorUnitario,
            descricaoAdicional: descricaoAdicional));
        // Adding a product can move its family into another quantity price range, so prices are
        // recalculated after the line is added.
        await ReprecificarFamiliaAsync(produto);
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
        return true;
    }

    private async Task<bool> IncluirKitAsync(
        IReadOnlyList<ComponenteKit> componentes, decimal quantidadeDigitada)
    {
        // Resolve cada componente no cadastro local.
        var produtos = new List<ProdutoParaVenda>(componentes.Count);
        // Every component is resolved before anything is added, so the plan can count missing
        // ones.
        foreach (var componente in componentes)
            produtos.Add(await _produtos.BuscarAutoAsync(ExplosaoKit.CodigoDoComponente(componente)));
        var plano = ExplosaoKit.Montar(componentes, produtos, quantidadeDigitada, DateTime.Now);
        // The kit is all or nothing: if any component is missing, nothing is added and the error
        // gives the count.
        if (!plano.Completo)
            throw new InvalidOperationException(
                $"KIT não incluído. {plano.Faltando} componente(s) não puderam ser incluído(s). "
                + "Nenhum item desse KIT permaneceu no orçamento.");
        var novos = new List<ItemOrcamentoTela>(plano.Linhas.Count);
        foreach (var linha in plano.Linhas)
        {
            // Lines are collected in a local list and only added after the loop, so cancelling any
            // component's description dialog also leaves the screen unchanged.
            string? descricaoAdicional = null;
            if (linha.Produto.FlgDialogDescricao)
            {
                descricaoAdicional = await DescricaoAdicionalWindow.PedirAsync(_janela, linha.Produto.Descricao);
                if (descricaoAdicional is null) return false;
            }
            novos.Add(new ItemOrcamentoTela(linha.Produto, linha.Quantidade, linha.PrecoUnitario,
                descricaoAdicional: descricaoAdicional));
        }
        // Repricing runs once per new line after all are added, so each family is evaluated with
        // the full kit quantity already on screen.
        _vm.AdicionarVarios(novos);
        foreach (var item in novos) await ReprecificarFamiliaAsync(item.Produto);
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
        return true;
    }

    private async Task ReprecificarFamiliaAsync(ProdutoParaVenda produto)
    {
        // Price ranges are looked up by the parent code when the product has one, so variants of
        // the same parent share ranges; with no ranges the screen prices stay as they are.
        var faixas = await _produtos.FaixasPrecoQuantidadeAsync(
            produto.CodPai > 0 ? produto.CodPai : produto.CodPlu);
        if (faixas.Count > 0) _vm.AplicarPrecoPorQuantidade(produto.CodPlu, produto.CodPai, faixas);
    }

    private async Task RemoverAsync(ItemOrcamentoTela item)
    {
        _vm.Remover(item);
        // Removing lowers the family's total quantity, so the remaining lines are repriced too.
        await ReprecificarFamiliaAsync(item.Produto);
    }

    /// <summary>Com "Exigir Fiscal para Desconto", um desconto positivo pede a autorização do fiscal de caixa; os demais passam direto.</summary>
    private async Task<bool> AutorizarDescontoAsync(decimal percentual)
    {
        if (!_config.FlgExigeFiscalDesconto || percentual <= 0) return true;
        // Authorised only when the cashier-supervisor dialog returns a value; cancelling it denies
        // the discount.
        return (await FiscalCaixaWindow.PedirAsync(_janela,
            new FiscalCaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja),
            _config.FlgExigeCartaoFiscal, FuncaoFiscal.Desconto, percentual, null)).HasValue;
    }

    private async Task DescontoAsync()
    {
        // The check on the subtotal comes before the percentage, which also keeps the later
        // division from dividing by zero.
        var subtotal = _vm.Itens.Sum(i => i.Subtotal);
        if (subtotal <= 0) throw new InvalidOperationException("Nenhum produto inserido.");
        var pedido = await DescontoAcrescimoWindow.PedirAsync(_janela, subtotal);
        // The percentage is measured against the subtotal, e.g. a discount of 30 on 200 gives 15%.
        // A cancelled dialog or a refused authorisation leaves the items untouched.
        if (pedido is null || !await AutorizarDescontoAsync(pedido.ValDesconto / subtotal * 100)) return;
        _vm.RatearDescontoAcrescimoGeral(pedido.ValDesconto, pedido.ValAcrescimo);
    }

    private async Task EditarAsync(ItemOrcamentoTela item, string texto, bool desconto)
    {
        // A quantity edit needs no authorisation but can change the family's price range, so it
        // reprices.
        if (!desconto) { _vm.DefinirQuantidade(item, texto); await ReprecificarFamiliaAsync(item.Produto); return; }
        var anterior = item.DescontoItem;
        // The percentage here is per unit, e.g. a discount of 5 on a gross unit price of 50 is
        // 10%; a refused authorisation puts the earlier discount back.
        if (_vm.DefinirDescontoItem(item, texto)
            && !await AutorizarDescontoAsync(item.DescontoItem / item.ValUnitarioBruto * 100))
            item.DescontoItem = anterior; // restaura sem avisar de novo
    }

    /// <summary>Importa um orçamento para a tela; com vários selecionados, fatura em lote.</summary>
    private async Task ImportarAsync()
    {
        // Pending documents are sent before the list opens, so the remote list can include quotes
        // from this register that were still only local.
        if (!_carregado) await CarregarAsync();
        await EmpurrarFilaAsync();
        var importacao = new ImportarOrcamentoViewModel
        {
            Vendedores = _vm.Vendedores.Select(v => v.Vendedor).ToArray()
        };
        var janela = new ImportarOrcamentoWindow
        {
            DataContext = importacao,
            BuscarClientes = async texto => (await _clientes.BuscarPessoasAsync(texto, true))
                .Where(p => !string.IsNullOrWhiteSpace(p.Nome)).Cast<object>(),
            Buscar = async (f, ct) =>
            {
                // Local quotes are always listed; remote ones are added only with a network and a
                // session token, and cancelled ones or those outside the date range are filtered
                // out here.
                var locais = await _repo.ListarLocaisAsync(new FiltroOrcamentosLocais(f.Inicio, f.Fim,
                    f.Cliente?.CodPessoa, f.Vendedor?.CodVendedor, null), ct);
                // Sem rede ou sem sessão, só os orçamentos deste caixa.
                var remotos = !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(_api.Token)
                    ? []
                    : (await _sync.BaixarCapasAsync(f.Cliente?.CodPessoa, f.Vendedor?.CodVendedor, ct))
                        .Where(c => !c.Cancelado && (f.Inicio is null || c.DataOrcamento.Date >= f.Inicio.Value.Date)
                            && (f.Fim is null || c.DataOrcamento.Date <= f.Fim.Value.Date))
                        .Select(ResumoRemoto);
                // Local and remote results are merged by ERP code, with the local one kept because
                // it comes first. Newest come first. Local-only quotes (no ERP code yet) stay
                // apart by their local code.
                return locais.Concat(remotos).DistinctBy(r => r.CodVendaErp > 0 ? r.CodVendaErp : -r.CodOrcamento)
                    .OrderByDescending(r => r.DataOrcamento).ToList();
            }
        };
        janela.CadastrarCliente = () => new ClientesOrquestrador(
            _fabrica, _api, _usuario, _caixa).AbrirCadastroAsync(janela);
        var selecionados = await DialogoModal.MostrarAsync<IReadOnlyList<OrcamentoResumo>?>(janela, _janela);
        if (selecionados is null || selecionados.Count == 0) return;
        // Selecting more than one quote skips the screen entirely and closes it with a batch of
        // documents to invoice.
        if (selecionados.Count > 1) { await FaturarLoteAsync(selecionados); return; }
        var selecionado = selecionados[0];
        // The operator confirms only when the screen already has items; declining cancels the
        // import.
        if (_vm.TemItens && !await ConfirmacaoWindow.PerguntarAsync(_janela, "IMPORTAR ORÇAMENTO",
                "Substituir os itens da tela pelo orçamento selecionado?")) return;
        var o = await DetalharAtualizadoAsync(selecionado);
        if (o is null || o.Resumo.Cancelado || o.Itens.Count == 0)
            throw new InvalidOperationException("Orçamento não encontrado ou sem itens disponíveis.");
        var itens = new List<ItemOrcamentoTela>();
        foreach (var item in o.Itens)
        {
            // Every product must be active locally, otherwise the import stops with the PLU,
            // before any item reaches the screen.
            var produto = await _produtos.BuscarAtivoPorPluAsync(item.CodPlu)
                          ?? throw new InvalidOperationException($"Produto {item.CodPlu} não existe ou está inativo. Atualize a carga antes de importar.");
            itens.Add(new ItemOrcamentoTela(produto, item.Qtd, item.ValUnitarioBruto,
                item.ValDescontoItem, item.ValDescontoVenda, item.ValAcrescimoVenda,
                item.FlgDescricaoAdicional ? item.Descricao : null,
                item.CodItemErp, 0, false, item.CodItem));
        }
        await AplicarDocumentoAsync(o, itens);
    }

    // Orçamento já enviado ou sem cópia local é espelhado de novo a partir do servidor.
    private async Task<OrcamentoDetalhe?> DetalharAtualizadoAsync(OrcamentoResumo selecionado)
    {
        // Remote summaries carry local code 0, so for them the local lookup is skipped and only
        // the server copy is used.
        var documento = selecionado.CodOrcamento > 0
            ? await _repo.DetalharAsync(selecionado.CodOrcamento, false) : null;
        // A quote without a local copy or already sent is fetched by ERP code, stored locally, and
        // read back by its new local code; without an ERP code the local result, possibly null, is
        // returned as is.
        if (documento is null || documento.Resumo.Enviado)
        {
            if (selecionado.CodVendaErp > 0)
            {
                var espelho = await _sync.BuscarAsync(selecionado.CodVendaErp);
                var codigo = await _repo.EspelharAsync(espelho);
                documento = await _repo.DetalharAsync(codigo, false);
            }
        }
        return documento;
    }

    /// <summary>
    /// Vários orçamentos selecionados viram vários documentos a faturar; os que não puderem
    /// ser carregados são descartados com aviso.
    /// </summary>
    private async Task FaturarLoteAsync(IReadOnlyList<OrcamentoResumo> selecionados)
    {
        // Declining the confirmation ends the batch with no change and the screen stays open.
        if (!await ConfirmacaoWindow.PerguntarAsync(_janela, "FATURAR ORÇAMENTOS",
                LoteDeFaturamento.PerguntaDoLote(selecionados.Count, "O"))) return;
        var docs = new List<DocumentoParaFaturar>();
        var descartados = new List<string>();
        foreach (var selecionado in selecionados)
        {
            OrcamentoDetalhe? o;
            // A failure on one quote is recorded with its number and the loop goes on, so one bad
            // quote does not stop the others.
            try { o = await DetalharAtualizadoAsync(selecionado); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { descartados.Add($"nº {selecionado.NumOrcamento}: {ex.Message}"); continue; }
            if (o is null || o.Resumo.Cancelado || o.Itens.Count == 0)
                descartados.Add($"nº {selecionado.NumOrcamento}: "
                    + (o is null ? "não encontrado" : o.Resumo.Cancelado ? "cancelado" : "sem itens disponíveis"));
            else docs.Add(new DocumentoParaFaturar("O", o.Resumo.CodOrcamento,
                o.Resumo.CodVendaErp, o.Resumo.NumOrcamento, o.Resumo.CodVendedor,
                o.Resumo.CodCliente, o.Resumo.Observacao.Trim(), o.Itens, o.Formas ?? []));
        }
        // Only when every selected quote is discarded does the batch fail as a whole; otherwise
        // the discarded ones are listed in a warning and the rest go on.
        if (docs.Count == 0)
            throw new InvalidOperationException("Nenhum dos orçamentos selecionados tem itens disponíveis.");
        if (descartados.Count > 0)
            await AvisoWindow.MostrarAsync(_janela,
                LoteDeFaturamento.DescartadosNaImportacao(docs.Count, descartados, "O"),
                "FATURAR ORÇAMENTOS");
        // The temporary sale data is cleared before closing, as in the other closing paths.
        await _repo.LimparVendaTempAsync();
        _janela.Concluir(new ResultadoOrcamento(true, docs));
    }

    private async Task AplicarDocumentoAsync(OrcamentoDetalhe o, IReadOnlyList<ItemOrcamentoTela>? itens)
    {
        ClienteAmigavel? cliente = null;
        // Client and seller are resolved before the screen is touched, so if either is missing
        // locally the exception leaves the current items unchanged.
        if (o.Resumo.CodCliente > 0)
        {
            var pessoa = await _clientes.BuscarPessoaCompletaAsync(o.Resumo.CodCliente)
                         ?? throw new InvalidOperationException("Cliente do orçamento não existe na carga local.");
            // Only identity and address fields come from the stored person; the remaining
            // financial fields are filled with empty or zero values.
            cliente = new ClienteAmigavel(new ClienteFinanceiro(pessoa.CodPessoa, pessoa.CodInterno,
                pessoa.Nome, pessoa.Cpf, pessoa.Fantasia, pessoa.Endereco, pessoa.Complemento, pessoa.Bairro,
                pessoa.Cep, pessoa.CidadeNome, pessoa.CidadeUf, pessoa.Observacao, false, "", 0, 0, "", ""));
        }
        var vendedor = _vm.Vendedores.FirstOrDefault(v => v.Vendedor.CodVendedor == o.Resumo.CodVendedor);
        // Seller code 0 means no seller: vendedor stays null and no error is raised.
        if (o.Resumo.CodVendedor > 0 && vendedor is null)
            throw new InvalidOperationException("Vendedor do orçamento não existe na carga local.");
        if (itens is not null) { _vm.Limpar(); _vm.AdicionarVarios(itens); }
        // Itens aplicados de um orçamento sempre voltam a tela para a tabela 1.
        if (itens is not null) _vm.TabelaUmAtiva = true;
        _pagamento.Repovoar(o.Formas ?? []);
        _vm.Cliente = cliente;
        _vm.ClienteTexto = cliente?.Nome ?? "";
        _vm.VendedorSelecionado = vendedor;
        _vm.VendedorTexto = vendedor?.Vendedor.Nome ?? "";
        // The seller is locked only when the parameter says so and the quote actually brought a
        // seller.
        _vm.VendedorTravado = _bloquearVendedorImportado && vendedor is not null;
        // These two fields mark the screen as editing this quote, which MontarDocumento presumably
        // stores with the saved document.
        _vm.CodOrcamentoEmEdicao = o.Resumo.CodOrcamento;
        _vm.NumOrcamentoEmEdicao = o.Resumo.NumOrcamento;
        _vm.ValidadeTexto = o.Resumo.ValidadeProposta?.ToString("dd/MM/yyyy") ?? "";
        _vm.Observacao = o.Resumo.Observacao;
        _vm.ObservacaoInterna = o.Resumo.ObservacaoInterna;
        _vm.Situacao = _vm.ModoTexto;
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
    }

    private async Task GravarSeNecessarioAsync()
    {
        // Saving may run before the opening load finished, so the load is done first.
        if (!_carregado) await CarregarAsync();
        // Runs only once per window: after the first save, saving again and invoicing reuse the
        // stored quote.
        if (_salvo is not null) return;
        var pagamentos = _vm.Pagamento.Pagamentos;
        // Change is reset on every method before it is allocated again for the current total, so
        // it is not counted twice.
        foreach (var forma in pagamentos.Formas) forma.ValTroco = 0;
        pagamentos.AlocarTroco(pagamentos.TrocoPara(_vm.Total));
        pagamentos.OrdenarPorVencimento();
        var d = _vm.MontarDocumento();
        // The stored result and the submitted document are kept together; DadosImpressaoAsync uses
        // both.
        var salvo = await _repo.GravarAsync(d);
        _salvo = salvo;
        _documentoSalvo = d;
        _vm.Salvo = true;
        _vm.Situacao = $"Orçamento nº {_salvo.NumOrcamento} salvo neste caixa";
    }

    private async Task SalvarAsync(bool whatsApp)
    {
        // Order matters: the quote is saved, sent if possible, and only then printed or shared;
        // the receipt data needs the saved quote number.
        await GravarSeNecessarioAsync();
        await EmpurrarAgoraAsync();
        var dados = await DadosImpressaoAsync();
        if (whatsApp)
        {
            // Cancelling the WhatsApp dialog returns without closing; the quote stays saved and
            // another confirm does not store it again.
            if (!await CompartilharAsync(dados)) return;
        }
        else
        {
            // A falha de impressão é avisada depois, com o orçamento já salvo.
            string? falha = null;
            await new ImpressaoDeCupom(_fabrica, _usuario, _caixa).ImprimirAsync(_janela, "ORCAMENTO",
                "Orçamento", avisarErro: e => falha = e,
                montarAsync: (loja, cabecalho) =>
                    Task.FromResult<IReadOnlyList<LinhaCupom>>(CupomOrcamento.Montar(dados, loja, cabecalho)),
                montarFolha: (loja, formato, logo) => CupomOrcamento.MontarFolha(dados, loja, formato, logo, 300f))
                .ConfigureAwait(true);
            // The print error is raised after the save, so the message says the quote is stored
            // and the window stays open for another try.
            if (falha is not null) throw new InvalidOperationException(
                "O orçamento já foi salvo. " + falha);
        }
        await ConcluirAsync();
    }

    private async Task ConcluirAsync()
    {
        // Logo após gravar, o documento visível deve sair limpo.
        await _repo.LimparVendaTempAsync();
        _janela.Concluir(new ResultadoOrcamento(true));
    }

    /// <summary>
    /// The saved quote is read back from the local database so the invoice document uses the stored
    /// items and payments; the observation comes from the screen.
    /// </summary>
    private async Task FaturarAsync()
    {
        await GravarSeNecessarioAsync();
        var o = await _repo.DetalharAsync(_salvo!.CodOrcamento, false)
                ?? throw new InvalidOperationException("O orçamento salvo não foi encontrado no banco local.");
        var doc = new DocumentoParaFaturar("O", o.Resumo.CodOrcamento, o.Resumo.CodVendaErp,
            o.Resumo.NumOrcamento, o.Resumo.CodVendedor, o.Resumo.CodCliente, _vm.Observacao.Trim(), o.Itens, o.Formas ?? []);
        await _repo.LimparVendaTempAsync();
        _janela.Concluir(new ResultadoOrcamento(true, [doc]));
    }

    private async Task SincronizarAsync()
    {
        // A manual sync reports its counts and errors to the operator, unlike the silent sends
        // used elsewhere.
        var resultado = await _sync.EnviarAsync();
        _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        var (título, texto) = DescreverSincronizacao(resultado);
        await AvisoWindow.MostrarAsync(_janela, texto, título);
    }

    private static (string Titulo, string Texto) DescreverSincronizacao(ResultadoEnvioOrcamento r)
    {
        if (r.Pendentes == 0)
            return ("SINCRONIZAÇÃO", r.Erro.Length > 0 ? r.Erro : "Nenhum orçamento pendente para sincronizar.");
        var texto = $"Orçamentos pendentes no início: {r.Pendentes}\nSincronizados: {r.Enviados}";
        // Example: 5 pending at the start, 3 sent and 1 failed leaves 1 that no longer needed
        // sending, and the failure marks the result as incomplete.
        var jaEnviados = r.Pendentes - r.Enviados - r.Falhas;
        if (jaEnviados > 0) texto += $"\nJá não estavam pendentes e não precisaram de envio: {jaEnviados}";
        if (r.Falhas > 0 || r.Erro.Length > 0)
        {
            texto += $"\nContinuam pendentes desta tentativa: {r.Falhas}";
            if (r.Erro.Length > 0) texto += "\n\nMotivo: " + r.Erro;
            return ("SINCRONIZAÇÃO INCOMPLETA", texto);
        }
        return ("SINCRONIZAÇÃO CONCLUÍDA", texto);
    }

    /// <summary>Com rede e sessão, já envia os orçamentos pendentes.</summary>
    private async Task EmpurrarAgoraAsync()
    {
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(_api.Token)) return;
        // Errors are ignored so a successful save does not fail on a network problem; anything not
        // sent stays pending and the counter is not changed.
        try { await _sync.EnviarAsync(); _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Unlike EmpurrarAgoraAsync this uses the general pending-send service and shows a waiting
    /// status, which is put back in finally whatever the outcome.
    /// </summary>
    private async Task EmpurrarFilaAsync()
    {
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(_api.Token)) return;
        var antes = _vm.Situacao;
        try { _vm.Situacao = "Aguarde, sincronizando…"; await new ServicoEnvioPendentes(_api, _fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _usuario.Id).EnviarAsync(); _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        finally { _vm.Situacao = antes; }
    }

    private async Task VoltarAsync()
    {
        // Once the quote is saved, leaving counts as a completed save, not a cancellation.
        if (_salvo is not null) { await ConcluirAsync(); return; }
        // Confirmation is asked only when something is on screen, either items or a prepared
        // entry.
        if ((_vm.TemItens || _vm.TemEntradaPreparada)
            && !await ConfirmacaoWindow.PerguntarAsync(_janela, "VOLTAR",
                "Sair sem salvar as alterações do orçamento? A venda principal será preservada.")) return;
        // Sair sem gravar desfaz a troca de tabela de preço nos itens.
        ItensDocumentoTela.DesfazerTabelaPreco(_vm.Itens);
        _vm.TabelaUmAtiva = true; // sempre volta à 1
        _janela.Concluir(new ResultadoOrcamento(false));
    }

    private async Task<DadosCupomOrcamento> DadosImpressaoAsync()
    {
        // Callers must have saved first: both _documentoSalvo and _salvo are read without a null
        // check.
        var d = _documentoSalvo!;
        var cliente = d.CodCliente is { } codCliente
            ? await _clientes.BuscarPessoaCompletaAsync(codCliente) : null;
        // The address block is printed only when the configuration allows it and the client still
        // exists locally; otherwise the receipt uses the typed client name.
        EnderecoClienteCupom? endereco = cliente is not null && _config.FlgImprimeEnderecoClienteVenda
            ? new EnderecoClienteCupom(cliente.Fantasia, cliente.Endereco, cliente.NumeroEndereco,
                cliente.Complemento, cliente.Bairro, cliente.Cep, cliente.CidadeNome, cliente.CidadeUf,
                cliente.Telefone, cliente.Celular) : null;
        // Totals come from the stored items: gross is the sum of quantity times gross unit price
        // (e.g. 3 × 10 plus 2 × 5 gives 40), discounts come from ItemVenda.DescontoTotal, and the
        // payment and change totals are 0 when there are no payments.
        return new DadosCupomOrcamento(_salvo!.NumOrcamento, _caixa, DateTime.Now,
            d.ValidadeProposta, _vm.VendedorSelecionado?.Vendedor.Nome ?? "", _usuario.Email,
            cliente?.Nome ?? _vm.ClienteTexto, cliente?.Cpf ?? "", endereco,
            [.. d.Itens.Select(i => new ItemCupom(i.CodInterno, i.Descricao, i.Qtd, i.Unidade, i.ValUnitarioBruto,
                i.ValDescontoItem, i.Total, 0, i.ValDescontoVenda,
                ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda)))],
            d.Itens.Sum(i => i.Qtd * i.ValUnitarioBruto),
            d.Itens.Sum(i => ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda)),
            d.Itens.Sum(i => i.ValAcrescimoVenda), d.Itens.Sum(i => i.Total), d.Observacao,
            _config.ObsCupom,
            d.Formas is { Count: > 0 } formas
                ? [.. formas.Select(f => new FormaCupom(f.DesForma, f.ValPagamento, f.DtaVencimento))] : null,
            d.Formas?.Sum(f => f.ValPagamento) ?? 0,
            d.Formas?.Sum(f => f.ValTroco) ?? 0);
    }

    /// <summary>
    /// Remote summaries get local code 0, which makes DetalharAtualizadoAsync go to the server by
    /// ERP code.
    /// </summary>
    private static OrcamentoResumo ResumoRemoto(OrcamentoEspelho r) =>
        new(0, r.CodVendaErp, r.NumOrcamento, r.NumCaixa, r.DataOrcamento, r.ValidadeProposta, r.CodCliente,
            "", "", r.CodVendedor, "", r.ValTotal, r.Observacao, r.ObservacaoInterna, true, r.Cancelado);

    private async Task<bool> CompartilharAsync(DadosCupomOrcamento dados)
    {
        // The dialog is prefilled with the client's mobile when one is on file; a null answer
        // means cancel and returns false.
        var telefone = await ConfirmaWhatsAppWindow.PedirAsync(_janela,
            _documentoSalvo?.CodCliente is { } codCliente
                ? (await _clientes.BuscarPessoaCompletaAsync(codCliente))?.Celular ?? "" : "");
        if (telefone is null) return false;
        var loja = await new LojaRepositorio(_fabrica).BuscarCabecalhoAsync(
                       _usuario.CodEmpresa, _usuario.CodLoja)
                   ?? throw new InvalidOperationException("Cadastro da loja não encontrado.");
        var cabecalho = new CabecalhoLoja(loja.RazaoSocial, loja.Cnpj, loja.Endereco, loja.Numero,
            loja.Complemento, loja.Bairro, loja.Cep, loja.Cidade, loja.Uf, loja.Fantasia, loja.Telefone, loja.Celular);
        // A unique name in a subfolder of the temp directory keeps concurrent shares apart; the
        // file is removed in the finally block.
        var arquivo = Path.Combine(Path.GetTempPath(), "IxbemexPdv", $"{Guid.NewGuid():N}.pdf");
        var paginas = CupomOrcamento.MontarFolha(dados, cabecalho, FormatoImpressao.A4,
            Pdv.Nucleo.Marca.LogoDaLoja.Caminho(_usuario.CodEmpresa, _usuario.CodLoja), 300f);
        try
        {
            var erroPdf = SaidaDeImpressao.SalvarPdf(arquivo, paginas, "Orçamento");
            if (erroPdf is not null) throw new InvalidOperationException(erroPdf);
            var servico = new ServicoCompartilhamento(_api);
            // The uploaded PDF becomes a link, and a failed upload shows the service's last error.
            var link = await servico.UploadCupomAsync(_caixa, arquivo)
                       ?? throw new InvalidOperationException(servico.UltimoErro);
            var saudacao = ServicoCompartilhamento.Saudacao(dados.NomeCliente);
            var empresa = string.IsNullOrWhiteSpace(cabecalho.Fantasia) ? cabecalho.RazaoSocial
                : cabecalho.Fantasia;
            var mensagem = saudacao + "\r\nSegue o comprovante de ORÇAMENTO gerado pela empresa: *" + empresa + "*";
            var config = await new ConfigMaquinaRepositorio(_fabrica).LerAsync();
            // With the API enabled the message and the file link are sent by the service, with the
            // 55 country code added to the number; otherwise a WhatsApp link with the text is
            // opened in the system's default handler.
            if (config.WhatsAppPelaApi)
            {
                using var api = new ServicoWhatsAppIxbemex(ConfiguracaoPdv.CarregarProcurandoAcima().WhatsAppIxbemex);
                if (!api.Configurado)
                    throw new InvalidOperationException(
                        "A API de WhatsApp não está configurada. O orçamento está salvo e pode ser enviado novamente.");
                var enviouTexto = await api.EnviarTextoAsync(_usuario.CodEmpresa, _usuario.CodLoja,
                    "55" + telefone, mensagem);
                if (!enviouTexto || !await api.EnviarArquivoAsync(_usuario.CodEmpresa, _usuario.CodLoja,
                        "55" + telefone, "ORÇAMENTO", link))
                    throw new InvalidOperationException(api.UltimoErro);
                await AvisarAsync("Comprovante de orçamento enviado com sucesso!");
            }
            else
            {
                Process.Start(new ProcessStartInfo(ServicoCompartilhamento.LinkWhatsApp(telefone,
                    saudacao + " Segue o ORÇAMENTO gerado pela empresa: *" + empresa + "* - " + link))
                { UseShellExecute = true });
            }
            return true;
        }
        finally
        {
            // Pages are disposed and the temp PDF deleted even when the PDF, upload or sending
            // fails; an IOException on delete is ignored.
            foreach (var pagina in paginas) pagina.Dispose();
            try { File.Delete(arquivo); } catch (IOException) { }
        }
    }
}
