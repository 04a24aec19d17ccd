/*
 * Drives the pre-sale dialog. AbrirAsync builds the orchestrator, copies the caller's cart into
 * the view model, and loads vendors, parameters and payment forms once the window opens. It
 * returns a ResultadoOrcamento when the window is concluded. Window callbacks are wired in the
 * constructor, and most of them run through ExecutarAsync, which serializes them with the view
 * model's Ocupado flag and turns exceptions into on-screen errors. GravarSeNecessarioAsync writes
 * the document to the local repository once; saving then prints or shares it, and invoicing hands
 * it back as a DocumentoParaFaturar. Importing mirrors open pre-sales from the API locally, then
 * loads one on screen or invoices several as a batch.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Pdv.Dados.Conexao;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Marca;
using Pdv.Nucleo.Venda;
using Pdv.App.Views;
using Pdv.App.ViewModels;
using Pdv.Perifericos;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>
/// Liga a janela de pré-venda ao repositório, à impressão e à sincronização.
/// </summary>
public sealed class PreVendaOrquestrador
{
    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    private readonly int _caixa;
    private readonly ConfiguracaoVenda _config;
    private readonly OrcamentoRepositorio _repo;
    private readonly ProdutoVendaRepositorio _produtos;
    private readonly ClienteRepositorio _clientes;
    private readonly RecebimentoRepositorio _clientesFinanceiros;
    private readonly VendaRepositorio _vendas;
    private readonly ServicoPreVenda _sync;
    private readonly PreVendaViewModel _vm;
    private readonly PagamentoSecaoOrquestrador _pagamento;
    /// <summary>
    /// Set only by GravarSeNecessarioAsync. Once non-null, later saves are skipped and Voltar
    /// concludes instead of discarding, so it marks that the on-screen pre-sale already exists
    /// locally.
    /// </summary>
    private OrcamentoGravado? _salvo;
    /// <summary>
    /// Snapshot of the document built from the view model at save time. Printing and sharing read
    /// items, forms and client from it rather than from the screen.
    /// </summary>
    private OrcamentoParaGravar? _documentoSalvo;
    /// <summary>
    /// Read from the terminal parameters in CarregarAsync. When true, AplicarDocumentoAsync locks
    /// the vendor field of an imported document that has a vendor.
    /// </summary>
    private bool _bloquearVendedorImportado;
    /// <summary>
    /// Also read in CarregarAsync; DadosImpressaoAsync adds the client's address block to the
    /// coupon only when this is true.
    /// </summary>
    private bool _imprimeEnderecoCliente;
    /// <summary>
    /// Code of a pre-sale to reopen, set by AbrirAsync. CarregarAsync reloads it when it is greater
    /// than zero and resets it to zero when it can no longer be loaded.
    /// </summary>
    private long _documentoDoCarrinho;

    private readonly PreVendaWindow _janela = new();
    /// <summary>
    /// Set near the end of CarregarAsync. ExecutarAsync uses it to choose the retry status, and
    /// import and save call CarregarAsync again while it is still false.
    /// </summary>
    private bool _carregado;

    /// <summary>
    /// Builds the repositories for the user's company and store and wires every window callback.
    /// Nothing is read from the database here; loading waits for the window's Opened event.
    /// </summary>
    private PreVendaOrquestrador(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario, int caixa,
        ConfiguracaoVenda config)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _caixa = caixa;
        _config = config;
        _repo = new OrcamentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, caixa, usuario.Id, "P");
        _produtos = new ProdutoVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _clientes = new ClienteRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _clientesFinanceiros = new RecebimentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja,
            caixa, usuario.Id);
        _vendas = new VendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, caixa, usuario.Id);
        _sync = new ServicoPreVenda(api, fabrica, usuario.CodEmpresa, usuario.CodLoja, usuario.Id);

        _vm = new PreVendaViewModel
        {
            ObrigarVendedor = config.FlgObrigarVendedor,
            ObrigarForma = config.FlgObrigaFormaPagamentoPreVenda,
            MostraTabelaPreco = config.FlgExibirPreco1e2,
        };
        // The caption depends on ObrigarForma, which the initializer above has just set, so this
        // line must come after it.
        _vm.Pagamento.Legenda = _vm.ObrigarForma ? "(OBRIGATÓRIA)" : "(OPCIONAL)";
        _janela.DataContext = _vm;
        _janela.BuscarClientes = async (texto) =>
        {
            // Numeric text is passed both as a code and as text, e.g. "123" gives code 123 while
            // "Ana" gives a null code; clients with a blank name are dropped from the results.
            long? codigo = long.TryParse(texto, out long numero) ? numero : null;
            var encontrados = await _clientesFinanceiros.BuscarClientesAsync(
                codigo, texto);
            return encontrados.Where(cliente => !string.IsNullOrWhiteSpace(cliente.Nome))
                .Select(cliente => new ClienteAmigavel(cliente));
        };
        // Product searches do not go through ExecutarAsync, so they can run while another action
        // holds Ocupado.
        _janela.BuscarProdutos = async texto =>
        {
            var encontrados = await _produtos.BuscarPorDescricaoAsync(texto, false);
            return encontrados.Select(produto => new ProdutoAmigavel(produto));
        };
        _janela.BuscarCodigo = BuscarCodigoAsync;
        _janela.SelecionarProduto = async produto =>
        {
            // preparou stays false when ExecutarAsync skips the action (busy or not editable) or
            // when filling throws, so the window learns whether the entry was actually prepared.
            bool preparou = false;
            await ExecutarAsync(() =>
            {
                PreencherProduto(produto.Produto);
                preparou = true;
                return Task.CompletedTask;
            });
            return preparou;
        };
        _janela.Incluir = async () =>
        {
            // Same pattern: the window gets true only when IncluirAsync ran to completion and
            // reported an inclusion.
            bool incluiu = false;
            await ExecutarAsync(async () => { incluiu = await IncluirAsync(); });
            return incluiu;
        };
        _janela.Importar = () => ExecutarAsync(ImportarAsync);
        _janela.Desconto = () => ExecutarAsync(DescontoAsync);
        // Sync, confirm and back pass false, so they still run when PodeEditar is false; every
        // other action requires it.
        _janela.Sincronizar = () => ExecutarAsync(SincronizarAsync, false);
        _janela.Confirmar = whats => ExecutarAsync(() => SalvarAsync(whats), false);
        _janela.Voltar = () => ExecutarAsync(VoltarAsync, false);
        _janela.CadastrarCliente = () => ExecutarAsync(() =>
            new ClientesOrquestrador(fabrica, api, usuario, caixa).AbrirCadastroAsync(_janela));
        _janela.Editar = (item, texto, desconto) =>
            ExecutarAsync(() => EditarAsync(item, texto, desconto));
        _janela.Remover = item => ExecutarAsync(() => RemoverAsync(item));
        _janela.Faturar = () => ExecutarAsync(FaturarAsync);
        _janela.Tabela1 = () => ExecutarAsync(() => TrocarTabelaAsync(1));
        _janela.Tabela2 = () => ExecutarAsync(() => TrocarTabelaAsync(2));

        // The payment section gets live getters for the total and the client. When it needs a
        // saved document, its callback runs the window's confirmation with false and reports
        // success by whether _salvo got set.
        _pagamento = new PagamentoSecaoOrquestrador(_janela, _janela.Pagamento, _vm.Pagamento,
            fabrica, api, usuario, config,
            () => _vm.Total, () => _vm.Cliente, async () =>
            {
                // O documento ainda não existe aqui: a confirmação grava a pré-venda antes
                // de seguir com o pagamento.
                await _janela.ConfirmarAsync(false);
                return _salvo != null;
            });
    }

    /// <summary>
    /// The edited-document code and the cart copy are set before the modal opens. Loading is
    /// deferred to Opened so that its errors appear in the open window. A dialog closed without a
    /// result becomes ResultadoOrcamento(false).
    /// </summary>
    public static async Task<ResultadoOrcamento> AbrirAsync(Window dono, FabricaConexao fabrica,
        ClienteApi api, UsuarioLocal usuario, int caixa, CarrinhoVenda carrinho, ConfiguracaoVenda config,
        long codPreVendaEmEdicao = 0)
    {
        var orquestrador = new PreVendaOrquestrador(fabrica, api, usuario, caixa, config);
        orquestrador._documentoDoCarrinho = codPreVendaEmEdicao;
        orquestrador._vm.CopiarCarrinho(carrinho);
        orquestrador._janela.Opened += async (_, _) =>
        {
            // Passing false lets loading run regardless of PodeEditar. Its failures end up as the
            // view-model error that the next line shows.
            await orquestrador.ExecutarAsync(orquestrador.CarregarAsync, false);
            await orquestrador._janela.MostrarErroAsync(true);
            orquestrador._janela.FocarInicio();
        };
        return await DialogoModal.MostrarAsync<ResultadoOrcamento?>(orquestrador._janela, dono)
            ?? new ResultadoOrcamento(false);
    }

    /// <summary>
    /// Loads vendors, terminal parameters, the pending count and the payment forms, then marks the
    /// screen as loaded. Import and save call it again if the first attempt failed.
    /// </summary>
    private async Task CarregarAsync()
    {
        _vm.Situacao = "Carregando dados da pré-venda…";
        var vendedores = await _clientes.VendedoresAsync();
        var parametros = await new ParametroRepositorio(_fabrica,
                new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _caixa))
            .ObterParametrosAsync();
        _bloquearVendedorImportado =
            parametros.Flag("flg_nao_permitir_alterar_vendedor_orcamento_prevenda");
        _imprimeEnderecoCliente =
            parametros.Flag("flg_imprime_endereco_cliente_prevenda");
        // Number of locally saved pre-sales not yet sent. It is refreshed here and after each
        // send.
        _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        // Cleared first so that a repeated load does not duplicate vendors.
        _vm.Vendedores.Clear();
        foreach (var vendedor in vendedores) _vm.Vendedores.Add(new VendedorAmigavel(vendedor));
        await _pagamento.CarregarFormasAsync();
        // Set before the edited document is reopened, so a failure in that step keeps the base
        // data and does not show the load-retry status.
        _carregado = true;
        // Uma venda suspensa volta a abrir como PRÉ-VENDA com seus itens e pagamentos.
        if (_documentoDoCarrinho > 0)
        {
            var documento = await _repo.DetalharAsync(_documentoDoCarrinho);
            // A document with items is rebuilt line by line. One that exists with no items is
            // reported as already invoiced, and a null one as no longer existing.
            if (documento is { Itens.Count: > 0 })
            {
                var itens = new List<ItemOrcamentoTela>();
                foreach (var item in documento.Itens)
                {
                    // Unlike ImportarAsync, a missing or inactive product falls back to one built
                    // from the saved item, so the suspended sale still reopens.
                    var produto = await _produtos.BuscarAtivoPorPluAsync(item.CodPlu)
                        ?? ItensDocumentoTela.ProdutoDoItem(item);
                    itens.Add(new ItemOrcamentoTela(produto, item.Qtd, item.ValUnitarioBruto,
                        item.ValDescontoItem, item.ValDescontoVenda, item.ValAcrescimoVenda,
                        item.FlgDescricaoAdicional ? item.Descricao : null, item.CodItemErp,
                        0, codItem: item.CodItem));
                }
                // The return skips the "Nova pré-venda" status; AplicarDocumentoAsync sets the
                // status from the view model's mode.
                await AplicarDocumentoAsync(documento, itens);
                return;
            }
            else
            {
                bool faturada = documento != null;
                // Reset to zero so the screen behaves as a brand-new pre-sale from here on.
                _documentoDoCarrinho = 0;
                _vm.InformarErro(faturada
                    ? "A pré-venda deste cupom já foi faturada; a tela abriu como uma pré-venda nova."
                    : "A pré-venda que originou este cupom não existe mais; a tela abriu como uma pré-venda nova.");
            }
        }
        _vm.Situacao = "Nova pré-venda";
    }

    /// <summary>
    /// Single gate for window actions. It is skipped while another action runs and, unless
    /// exigeEdicao is false, when editing is not allowed. Exceptions other than
    /// OutOfMemoryException become the on-screen message, and Ocupado is cleared in finally.
    /// </summary>
    private async Task ExecutarAsync(Func<Task> acao, bool exigeEdicao = true)
    {
        // && binds tighter than ||, so this reads as: Ocupado, or (exigeEdicao and not
        // PodeEditar).
        if (_vm.Ocupado || exigeEdicao && !_vm.PodeEditar) return;
        _vm.Ocupado = true;
        try
        {
            // The previous error is cleared only when the action actually starts, so a skipped
            // action leaves it visible.
            _vm.LimparErro();
            await acao();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            _vm.InformarErro(erro.Message);
            // Before the first complete load, any failure also replaces the status with the retry
            // hint.
            if (!_carregado) _vm.Situacao = "Não foi possível carregar os dados. F8 tenta novamente.";
        }
        finally
        {
            _vm.Ocupado = false;
        }
    }

    private Task AvisarAsync(string texto) => AvisoWindow.MostrarAsync(_janela, texto, "ATENÇÃO");

    /// <summary>
    /// Chooses the entry price. The promotional price is used when positive and today lies between
    /// its start and end dates. Otherwise the active table's price is used when positive, and
    /// ValVenda as a last resort. Quantity starts at 1.
    /// </summary>
    private void PreencherProduto(ProdutoParaVenda p)
    {
        // A null start or end date makes the lifted comparison false, so no promotion applies.
        bool promocao = p.ValVendaPromocao > 0
                        && p.InicioPromocao?.Date <= DateTime.Today
                        && p.FimPromocao?.Date >= DateTime.Today;
        decimal valor = promocao ? p.ValVendaPromocao
            : TabelaPreco.Bruto(p.ValVenda, p.ValVendaDois, _vm.TabelaAtiva) > 0
            ? TabelaPreco.Bruto(p.ValVenda, p.ValVendaDois, _vm.TabelaAtiva) : p.ValVenda;
        _vm.PrepararEntrada(new ProdutoAmigavel(p), valor, 1);
        // The text is set to the exact description; IncluirAsync rejects the entry if this text is
        // changed afterwards.
        _vm.ProdutoTexto = p.Descricao;
    }

    /// <summary>
    /// Does nothing unless price tables are shown. Repricing of the items and the warning text come
    /// from ItensDocumentoTela, and any table other than 2 counts as table 1 for the label.
    /// </summary>
    private Task TrocarTabelaAsync(int tabela)
    {
        if (!_vm.MostraTabelaPreco) return Task.CompletedTask;
        var resultado = ItensDocumentoTela.TrocarTabelaPreco(_vm.Itens, tabela);
        _vm.TabelaUmAtiva = tabela != 2;
        string aviso = ItensDocumentoTela.AvisoTabelaPreco(tabela, resultado);
        if (aviso.Length > 0) _vm.InformarErro(aviso);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Looks the code up through ExecutarAsync. An unknown code throws, ExecutarAsync shows that
    /// message, and the method returns false.
    /// </summary>
    private async Task<bool> BuscarCodigoAsync(string codigo)
    {
        bool encontrou = false;
        await ExecutarAsync(async () =>
        {
            var p = await _produtos.BuscarAutoAsync(codigo)
                ?? throw new InvalidOperationException("Produto informado não existe.");
            PreencherProduto(p);
            encontrou = true;
        });
        return encontrou;
    }

    private async Task<bool> IncluirAsync()
    {
        var produtoMarcado = _vm.ProdutoEntrada?.Produto;
        // A kit is exploded only when the typed text still matches its description and it has
        // components. In that case the kit itself is never added as a single line.
        if (produtoMarcado is { FlgKit: true })
        {
            if (_vm.ProdutoTexto.Trim() != produtoMarcado.Descricao.Trim())
                throw new InvalidOperationException("Produto informado não existe.");
            var componentes = await _produtos.KitItensAsync(produtoMarcado.CodPlu);
            // Kit sem componentes cadastrados é um produto comum: segue pelo fluxo normal abaixo.
            if (componentes.Count > 0)
            {
                // For kits only the quantity is validated, because each component's price comes
                // from the explosion plan.
                if (!_vm.ValidarQuantidadeEntrada(out decimal quantidadeKit)) return false;
                return await IncluirKitAsync(componentes, quantidadeKit);
            }
        }
        // An invalid entry returns false without throwing, leaving the typed data on screen.
        if (!_vm.ValidarEntrada(out var e)) return false;
        var p = e.Produto.Produto;
        // O preço precisa ter sido escolhido na busca, não apenas copiado para o campo de
        // texto: quem fica é o código, e um produto com o mesmo nome deixaria preço e item
        // vindos de cadastros diferentes.
        if (_vm.ProdutoTexto.Trim() != p.Descricao.Trim())
            throw new InvalidOperationException("Produto informado não existe.");
        // The floor price is the smallest positive value among price 1, price 2 and, when today is
        // within the promotion dates, the promotional price, each rounded to 2 decimals. E.g.
        // 10.00, 0 and a promotion of 8.50 give 8.50, so 8.40 is refused when
        // FlgBloquearVendaAbaixo is set. If all are zero, the floor is 0 and nothing is refused.
        var valoresMenores = new List<decimal> { p.ValVenda, p.ValVendaDois };
        if (p.InicioPromocao?.Date <= DateTime.Today && p.FimPromocao?.Date >= DateTime.Today)
            valoresMenores.Add(p.ValVendaPromocao);
        var vlrMenor = valoresMenores.Where(v => v > 0).Select(v => RoundAbnt.Arredondar(v, 2))
            .DefaultIfEmpty(0).Min();
        if (_config.FlgBloquearVendaAbaixo && e.ValorUnitario < vlrMenor)
            throw new InvalidOperationException("Não permitido vender abaixo do valor de venda!");
        string? descricao = null;
        // Products that ask for an extra description open a dialog. A cancelled dialog (null)
        // aborts the inclusion before anything is added.
        if (p.FlgDialogDescricao)
        {
            descricao = await DescricaoAdicionalWindow.PedirAsync(_janela, p.Descricao);
            if (descricao == null) return false;
        }
        _vm.Adicionar(new ItemOrcamentoTela(p, e.Quantidade, e.ValorUnitario, 0, 0, 0, descricao));
        // Repricing runs after the add so that the new quantity counts toward the family's
        // quantity band.
        await ReprecificarFamiliaAsync(p);
        // The entry is cleared only on success; any earlier throw or return leaves the typed
        // product for correction.
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
        return true;
    }

    /// <summary>
    /// Looks up every component, builds the explosion plan for the typed quantity at the current
    /// time, and adds either all resulting lines or none.
    /// </summary>
    private async Task<bool> IncluirKitAsync(IReadOnlyList<ComponenteKit> componentes,
        decimal quantidadeDigitada)
    {
        // Produtos dos componentes: inativos ficam de fora da explosão.
        var produtos = new List<ProdutoParaVenda>(componentes.Count);
        // Lookups run one at a time in component order, so the product list lines up with the
        // component list given to ExplosaoKit.Montar.
        foreach (var componente in componentes)
            produtos.Add(await _produtos.BuscarAutoAsync(
                ExplosaoKit.CodigoDoComponente(componente)));
        var plano = ExplosaoKit.Montar(componentes, produtos, quantidadeDigitada, DateTime.Now);
        // An incomplete plan rejects the whole kit; nothing has been added to the view model at
        // this point.
        if (!plano.Completo)
            throw new InvalidOperationException(
                $"KIT não incluído. {plano.Faltando} componente(s) não puderam ser incluído(s). " +
                "Nenhum item desse KIT permaneceu na pré-venda.");
        var novos = new List<ItemOrcamentoTela>(plano.Linhas.Count);
        foreach (var linha in plano.Linhas)
        {
            string? descricao = null;
            if (linha.Produto.FlgDialogDescricao)
            {
                descricao = await DescricaoAdicionalWindow.PedirAsync(_janela,
                    linha.Produto.Descricao);
                // Cancelling any description dialog abandons the whole kit, because lines are only
                // collected in novos and added together afterwards.
                if (descricao == null) return false;
            }
            novos.Add(new ItemOrcamentoTela(linha.Produto, linha.Quantidade,
                linha.PrecoUnitario, 0, 0, 0, descricao));
        }
        _vm.AdicionarVarios(novos);
        // Families are repriced only after all lines are in, so each band sees the full quantity
        // of the kit.
        foreach (var item in novos) await ReprecificarFamiliaAsync(item.Produto);
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
        return true;
    }

    /// <summary>Reajuste por quantidade vale para o produto inteiro: ao incluir ou remover
    /// qualquer item da família, todos são reprecificados pela quantidade total que sobrou.</summary>
    private async Task ReprecificarFamiliaAsync(ProdutoParaVenda p)
    {
        // Bands are read by the parent code when there is one, so variants share the parent's
        // bands. With no bands, current prices stay as they are.
        var faixas = await _produtos.FaixasPrecoQuantidadeAsync(p.CodPai > 0 ? p.CodPai : p.CodPlu);
        if (faixas.Count > 0) _vm.AplicarPrecoPorQuantidade(p.CodPlu, p.CodPai, faixas);
    }

    private async Task RemoverAsync(ItemOrcamentoTela item)
    {
        _vm.Remover(item);
        // Repricing after the removal applies the band for the quantity left in the family.
        await ReprecificarFamiliaAsync(item.Produto);
    }

    /// <summary>
    /// Returns true with no dialog when the config does not require authorization or the percentage
    /// is zero or less. Otherwise FiscalCaixaWindow must return a non-null value.
    /// </summary>
    private async Task<bool> AutorizarDescontoAsync(decimal percentual) =>
        !_config.FlgExigeFiscalDesconto || percentual <= 0
        || await FiscalCaixaWindow.PedirAsync(_janela,
                new FiscalCaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja),
                _config.FlgExigeCartaoFiscal, FuncaoFiscal.Desconto, percentual) != null;

    private async Task DescontoAsync()
    {
        // Subtotal is the sum of item subtotals; zero or less means there is nothing to discount.
        decimal subtotal = _vm.Itens.Sum(i => i.Subtotal);
        if (subtotal <= 0) throw new InvalidOperationException("Nenhum produto inserido.");
        var pedido = await DescontoAcrescimoWindow.PedirAsync(_janela, subtotal);
        // The percentage is discount over subtotal, e.g. 15 off 300 is 5%. An increase alone gives
        // 0% and needs no authorization. A cancelled dialog or refused authorization leaves the
        // items untouched.
        if (pedido == null
            || !await AutorizarDescontoAsync(pedido.ValDesconto / subtotal * 100)) return;
        _vm.RatearDescontoAcrescimoGeral(pedido.ValDesconto, pedido.ValAcrescimo);
    }

    private async Task EditarAsync(ItemOrcamentoTela item, string texto, bool desconto)
    {
        // A quantity edit reprices the family; a discount edit instead goes through authorization.
        if (!desconto)
        {
            _vm.DefinirQuantidade(item, texto);
            await ReprecificarFamiliaAsync(item.Produto);
            return;
        }
        // The previous discount is kept so that a refused authorization can restore it.
        decimal anterior = item.DescontoItem;
        // alterado is true only when the discount was applied and authorization was then refused.
        // The percentage is the item discount over the gross unit price, e.g. 2 over 20 is 10%.
        bool alterado = _vm.DefinirDescontoItem(item, texto)
                        && !await AutorizarDescontoAsync(item.DescontoItem
                            / item.ValUnitarioBruto * 100);
        if (alterado) item.DescontoItem = anterior;
    }

    /// <summary>
    /// Reloads if needed and pushes the pending queue, then opens the import dialog. One selection
    /// is loaded on screen; several go to batch invoicing.
    /// </summary>
    private async Task ImportarAsync()
    {
        if (!_carregado) await CarregarAsync();
        await EmpurrarFilaAsync();
        var importar = new ImportarPreVendaViewModel
        {
            Vendedores = _vm.Vendedores.Select(v => v.Vendedor).ToArray(),
        };
        var janela = new ImportarPreVendaWindow
        {
            DataContext = importar,
            BuscarClientes = async texto =>
            {
                var encontrados = await _clientes.BuscarPessoasAsync(texto, true);
                return encontrados.Where(p => !string.IsNullOrWhiteSpace(p.Nome))
                    .Cast<object>();
            },
            Buscar = async (f, ct) =>
            {
                // Pedidos canônicos da API primeiro (qualquer caixa); sem rede, segue
                // com o espelho local e o que já existe neste caixa.
                try
                {
                    long? codCliente = f.Cliente?.CodPessoa;
                    long? codVendedor = f.Vendedor?.CodVendedor;
                    // Only pre-sales still open (situation 0) come from the server.
                    var remotos = await _sync.BuscarListaAsync(f.Inicio ?? DateTime.MinValue,
                        f.Fim ?? DateTime.MaxValue, codCliente, codVendedor,
                        "P", 0, 100, f.NumeroPedido?.ToString(), ct);
                    // Each remote result is mirrored locally before the local list is read, so the
                    // listing covers both sources.
                    foreach (var remoto in remotos)
                        await _repo.EspelharAsync(remoto, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception erro) when (erro is not OutOfMemoryException) { }
                return await _repo.ListarLocaisAsync(new FiltroOrcamentosLocais(f.Inicio, f.Fim,
                    f.Cliente?.CodPessoa, f.Vendedor?.CodVendedor, f.NumeroPedido, f.SemCliente), ct);
            },
        };
        janela.CadastrarCliente = () => new ClientesOrquestrador(_fabrica, _api, _usuario, _caixa)
            .AbrirCadastroAsync(janela);
        var selecionados = await DialogoModal.MostrarAsync<IReadOnlyList<OrcamentoResumo>?>(janela, _janela);
        // A cancelled dialog or an empty selection changes nothing.
        if (selecionados == null || selecionados.Count == 0) return;
        if (selecionados.Count > 1)
        {
            await FaturarLoteAsync(selecionados);
            return;
        }
        var selecionado = selecionados[0];
        // The question is asked only when the screen already has items; a refusal keeps the
        // current screen.
        if (_vm.TemItens && !await ConfirmacaoWindow.PerguntarAsync(_janela,
                "IMPORTAR PRÉ-VENDA", "Substituir os itens da tela pela pré-venda selecionada?"))
            return;
        var documento = await DetalharAtualizadoAsync(selecionado);
        // Cancelled documents and documents without items are rejected before the screen is
        // touched.
        if (documento is not { Itens.Count: > 0 } || documento.Resumo.Cancelado)
            throw new InvalidOperationException("Pré-venda não encontrada ou sem itens disponíveis.");
        var itens = new List<ItemOrcamentoTela>();
        foreach (var item in documento.Itens)
        {
            // Here a missing or inactive product stops the whole import, unlike the reopening path
            // in CarregarAsync.
            var produto = await _produtos.BuscarAtivoPorPluAsync(item.CodPlu)
                ?? throw new InvalidOperationException(
                    $"Produto {item.CodPlu} não existe ou está inativo. Atualize a carga antes de importar.");
            itens.Add(new ItemOrcamentoTela(produto, item.Qtd, item.ValUnitarioBruto,
                item.ValDescontoItem, item.ValDescontoVenda, item.ValAcrescimoVenda,
                item.FlgDescricaoAdicional ? item.Descricao : null, item.CodItemErp,
                0, codItem: item.CodItem));
        }
        await AplicarDocumentoAsync(documento, itens);
    }

    /// <summary>Pede o detalhe mais recente ao ERP antes de carregar itens na tela.</summary>
    private async Task<OrcamentoDetalhe?> DetalharAtualizadoAsync(OrcamentoResumo selecionado)
    {
        // The local copy is used when it exists and has not been sent. When it is missing or
        // already sent and the summary has an ERP code, the document is fetched from the API,
        // mirrored again and read back. Otherwise the local copy, or null, is returned.
        var documento = selecionado.CodOrcamento > 0
            ? await _repo.DetalharAsync(selecionado.CodOrcamento) : null;
        if (documento == null || documento.Resumo.Enviado)
        {
            if (selecionado.CodVendaErp > 0)
            {
                OrcamentoEspelho remoto;
                try { remoto = await _sync.BuscarAsync(selecionado.CodVendaErp); }
                catch (PreVendaForaDoErpException)
                {
                    // Espelho local que virou fantasma depois de faturada ou cancelada no ERP:
                    // sai da lista sem esperar a poda do sincronismo normal.
                    if (selecionado.CodOrcamento > 0)
                        await _repo.FecharEspelhoAsync(selecionado.CodOrcamento);
                    // Rethrown so a single import shows the error and the batch records the
                    // pre-sale as discarded.
                    throw;
                }
                // EspelharAsync returns the local code to read, which may differ from the
                // selection's code.
                long cod = await _repo.EspelharAsync(remoto);
                documento = await _repo.DetalharAsync(cod);
            }
        }
        return documento;
    }

    /// <summary>
    /// Mais de uma pré-venda importada no mesmo faturamento. Cada uma vira seu próprio cupom.
    /// </summary>
    private async Task FaturarLoteAsync(IReadOnlyList<OrcamentoResumo> selecionados)
    {
        // Each selected pre-sale is validated on its own, and failures become messages instead of
        // stopping the batch.
        if (!await ConfirmacaoWindow.PerguntarAsync(_janela, "FATURAR PRÉ-VENDAS",
                LoteDeFaturamento.PerguntaDoLote(selecionados.Count, "P")))
            return;
        var docs = new List<DocumentoParaFaturar>();
        var descartados = new List<string>();
        foreach (var selecionado in selecionados)
        {
            OrcamentoDetalhe? documento;
            try { documento = await DetalharAtualizadoAsync(selecionado); }
            catch (PreVendaForaDoErpException)
            {
                // Collected messages are shown together later, before invoicing continues.
                descartados.Add($"nº {selecionado.NumOrcamento}: já faturada ou cancelada no ERP");
                continue;
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                descartados.Add($"nº {selecionado.NumOrcamento}: {erro.Message}");
                continue;
            }
            // Sem itens considerados, a venda geraria valor zero com cupom zero.
            if (documento is not { Itens.Count: > 0 } || documento.Resumo.Cancelado)
            {
                descartados.Add($"nº {selecionado.NumOrcamento}: "
                    + (documento == null ? "não encontrado" : documento.Resumo.Cancelado ? "cancelado" : "sem itens disponíveis"));
                continue;
            }
            // The observation is trimmed, and a null payment list becomes an empty one.
            docs.Add(new DocumentoParaFaturar("P", documento.Resumo.CodOrcamento, documento.Resumo.CodVendaErp,
                documento.Resumo.NumOrcamento, documento.Resumo.CodVendedor, documento.Resumo.CodCliente,
                documento.Resumo.Observacao.Trim(), documento.Itens,
                documento.Formas ?? Array.Empty<PagamentoOrcamento>()));
        }
        // The batch fails only when every selection was discarded.
        if (docs.Count == 0)
            throw new InvalidOperationException("Nenhuma das pré-vendas selecionadas tem itens disponíveis.");
        // Partial discards are reported, and invoicing then continues with the remaining
        // documents.
        if (descartados.Count > 0)
            await AvisoWindow.MostrarAsync(_janela,
                LoteDeFaturamento.DescartadosNaImportacao(docs.Count, descartados, "P"),
                "FATURAR PRÉ-VENDAS");
        // Clears this screen's temporary sale before handing the documents back, as ConcluirAsync
        // does.
        await _repo.LimparVendaTempAsync();
        _janela.Concluir(new ResultadoOrcamento(true, docs));
    }

    /// <param name="itens">
    /// Itens do documento. <c>null</c> mantém os itens que já estão na tela.
    /// </param>
    private async Task AplicarDocumentoAsync(OrcamentoDetalhe documento, IReadOnlyList<ItemOrcamentoTela>? itens)
    {
        // Client and vendor are resolved first, so a missing one throws before the screen is
        // changed.
        ClienteAmigavel? cliente = null;
        if (documento.Resumo.CodCliente > 0)
            cliente = new ClienteAmigavel(await _clientesFinanceiros
                .BuscarClientePorCodigoAsync(documento.Resumo.CodCliente)
                ?? throw new InvalidOperationException("Cliente da pré-venda não existe na carga local."));
        // A vendor code of zero may be absent from the list; a positive code must match a loaded
        // vendor.
        var vendedor = _vm.Vendedores.FirstOrDefault(v => v.Vendedor.CodVendedor == documento.Resumo.CodVendedor);
        if (documento.Resumo.CodVendedor > 0 && vendedor == null)
            throw new InvalidOperationException("Vendedor da pré-venda não existe na carga local.");
        if (itens != null)
        {
            _vm.Limpar();
            _vm.AdicionarVarios(itens);
        }
        // O gravado guarda o bruto da tabela 1: a importação recomeça na 1 e o rótulo
        // volta ao padrão junto.
        if (itens != null) _vm.TabelaUmAtiva = true;
        // Forma e vencimento vêm do detalhe do documento.
        _pagamento.Repovoar(documento.Formas ?? Array.Empty<PagamentoOrcamento>());
        _vm.Cliente = cliente;
        _vm.ClienteTexto = cliente?.Nome ?? "";
        _vm.VendedorSelecionado = vendedor;
        _vm.VendedorTexto = vendedor?.Vendedor.Nome ?? "";
        // O bloqueio vale só para o vendedor importado; criar a primeira venda continua livre.
        _vm.VendedorTravado = _bloquearVendedorImportado && vendedor != null;
        // Code and number mark the screen as editing this existing document.
        _vm.CodPreVendaEmEdicao = documento.Resumo.CodOrcamento;
        _vm.NumPreVendaEmEdicao = documento.Resumo.NumOrcamento;
        _vm.Observacao = documento.Resumo.Observacao;
        _vm.ObservacaoInterna = documento.Resumo.ObservacaoInterna;
        _vm.Situacao = _vm.ModoTexto;
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
    }

    /// <summary>Grava uma vez; chamado por confirmar, imprimir ou compartilhar.</summary>
    private async Task<bool> GravarSeNecessarioAsync()
    {
        // Returns true at once when already saved. Otherwise it recalculates change, orders
        // payments, builds the document, checks for a blocked client and writes the document.
        if (!_carregado) await CarregarAsync();
        if (_salvo != null) return true;
        var pagamentos = _vm.Pagamento.Pagamentos;
        // O troco é recalculado do zero antes de gravar.
        foreach (var forma in pagamentos.Formas) forma.ValTroco = 0;
        // Change owed for the current total is allocated anew after every form's change was
        // zeroed, so repeated attempts do not add up.
        pagamentos.AlocarTroco(pagamentos.TrocoPara(_vm.Total));
        pagamentos.OrdenarPorVencimento();
        // The document is built before the blocked-client check; a refusal or cancelled release
        // returns false with nothing written.
        var documento = _vm.MontarDocumento();
        if (_vm.Cliente?.Cliente is { FlgBloqueado: true })
        {
            if (!await ConfirmacaoWindow.PerguntarAsync(_janela, "CLIENTE BLOQUEADO",
                    "Cliente Bloqueado, Deseja liberar com o Fiscal de Caixa?")) return false;
            var codFiscal = await FiscalCaixaWindow.PedirAsync(
                _janela, new FiscalCaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja),
                _config.FlgExigeCartaoFiscal, FuncaoFiscal.LiberacaoDeCliente, 0);
            if (codFiscal == null) return false;
            // An audit failure is ignored so that it does not stop a save whose release was
            // already granted.
            try { await _vendas.RegistrarAuditoriaAsync("LIBERAÇÃO DE CIENTE BLOQUEADO",
                "CIENTE LIBERADO COM SUCESSO", _vm.Total, 0, (int)codFiscal.Value); }
            catch (Exception erro) when (erro is not OutOfMemoryException) { }
        }
        // A pré-venda gravada é a mesma que vira espelho no próximo sincronismo e ganha o
        // número do ERP.
        var gravado = await _repo.GravarAsync(documento);
        _salvo = gravado;
        _documentoSalvo = documento;
        _vm.Salvo = true;
        _vm.Situacao = $"Pré-venda nº {_salvo.NumOrcamento} salva neste caixa";
        return true;
    }

    private async Task SalvarAsync(bool whatsApp)
    {
        // Saves once and tries to send at once, then shares or prints. The dialog closes only
        // after the output succeeded.
        if (!await GravarSeNecessarioAsync()) return;
        await EmpurrarAgoraAsync();
        DadosCupomOrcamento dados = await DadosImpressaoAsync();
        if (whatsApp)
        {
            // A cancelled phone dialog keeps the window open; _salvo stays set, so a retry skips
            // the write.
            if (!await CompartilharAsync(dados)) return;
        }
        else
        {
            // Print errors arrive through the callback rather than as exceptions. One is rethrown
            // with a note that the pre-sale is saved, and the window stays open.
            string? falha = null;
            await new ImpressaoDeCupom(_fabrica, _usuario, _caixa).ImprimirAsync(_janela, "PRE VENDA",
                "Pré-venda", e => falha = e,
                (loja, cab) => Task.FromResult<IReadOnlyList<LinhaCupom>>(CupomOrcamento.Montar(dados, loja, cab)),
                (loja, formato, logo) => CupomOrcamento.MontarFolha(dados, loja, formato, logo, 300f));
            if (falha != null) throw new InvalidOperationException("A pré-venda já foi salva. " + falha);
        }
        await ConcluirAsync();
    }

    /// <summary>
    /// Fecha a tela de pré-venda passando sua própria venda temporária como concluída, para a
    /// tela principal não continuar uma venda na temp que a tela de pré-venda acabou de gastar.
    /// </summary>
    private async Task ConcluirAsync()
    {
        await _repo.LimparVendaTempAsync();
        _janela.Concluir(new ResultadoOrcamento(true));
    }

    private async Task FaturarAsync()
    {
        if (!await GravarSeNecessarioAsync()) return;
        var documento = await _repo.DetalharAsync(_salvo!.CodOrcamento)
            ?? throw new InvalidOperationException("A pré-venda salva não foi encontrada no banco local.");
        var doc = new DocumentoParaFaturar("P", documento.Resumo.CodOrcamento,
            documento.Resumo.CodVendaErp,
            documento.Resumo.NumOrcamento, documento.Resumo.CodVendedor, documento.Resumo.CodCliente,
            _vm.Observacao.Trim(), documento.Itens,
            documento.Formas ?? Array.Empty<PagamentoOrcamento>());
        await _repo.LimparVendaTempAsync();
        _janela.Concluir(new ResultadoOrcamento(true, new[] { doc }));
    }

    private async Task SincronizarAsync()
    {
        var r = await _sync.EnviarAsync();
        // The pending count is refreshed before the summary so the screen matches the result
        // shown.
        _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        var (titulo, texto) = DescreverSincronizacao(r);
        await AvisoWindow.MostrarAsync(_janela, texto, titulo);
    }

    /// <summary>Separa o que foi enviado nesta tentativa do que já não estava pendente e do
    /// que continua pendente, para o aviso dizer o que realmente aconteceu.</summary>
    private static (string Titulo, string Texto) DescreverSincronizacao(ResultadoEnvioPreVenda r)
    {
        // With nothing pending, an error message still takes priority over the "nothing pending"
        // text.
        if (r.Pendentes == 0)
        {
            string vazio = r.Erro.Length > 0 ? r.Erro : "Nenhuma pré-venda pendente para sincronizar.";
            return ("SINCRONIZAÇÃO", vazio);
        }

        string texto = $"Pré-vendas pendentes no início: {r.Pendentes}\nSincronizados: {r.Enviados}";
        // Pending minus sent minus failures gives those that no longer needed sending, e.g. 5
        // pending, 3 sent and 1 failure leave 1.
        int jaEnviadasOutroCaixa = r.Pendentes - r.Enviados - r.Falhas;
        if (jaEnviadasOutroCaixa > 0) texto += $"\nJá não estavam pendentes e não precisaram de envio: {jaEnviadasOutroCaixa}";

        if (r.Falhas > 0 || r.Erro.Length > 0)
        {
            texto += $"\nContinuam pendentes desta tentativa: {r.Falhas}";
            if (r.Erro.Length > 0) texto += "\n\nMotivo: " + r.Erro;
            return ("SINCRONIZAÇÃO INCOMPLETA", texto);
        }

        // The warning is appended only when the send had neither failures nor an error.
        if (r.Aviso.Length > 0) texto += "\n\n" + r.Aviso;
        return ("SINCRONIZAÇÃO CONCLUÍDA", texto);
    }

    private async Task EmpurrarAgoraAsync()
    {
        // Sending is skipped with no network or an empty token, and errors are swallowed, so the
        // save is never undone by a failed send.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()
            || string.IsNullOrWhiteSpace(_api.Token)) return;
        try
        {
            await _sync.EnviarAsync();
            _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Abrir a importação manda a fila inteira de pendentes ao ERP antes da busca.
    /// </summary>
    private async Task EmpurrarFilaAsync()
    {
        // Same preconditions as EmpurrarAgoraAsync. The previous status is restored in finally
        // even when sending fails.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()
            || string.IsNullOrWhiteSpace(_api.Token)) return;
        string antes = _vm.Situacao;
        try
        {
            _vm.Situacao = "Aguarde, sincronizando…";
            await new ServicoEnvioPendentes(_api, _fabrica, _usuario.CodEmpresa, _usuario.CodLoja,
                _usuario.Id).EnviarAsync();
            _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException) { }
        finally { _vm.Situacao = antes; }
    }

    private async Task VoltarAsync()
    {
        // Já salva: Voltar não descarta nada.
        if (_salvo != null) { await ConcluirAsync(); return; }
        // Confirmation is asked only when there are items or a prepared entry to lose.
        if ((_vm.TemItens || _vm.TemEntradaPreparada)
            && !await ConfirmacaoWindow.PerguntarAsync(_janela, "VOLTAR",
                "Sair sem salvar as alterações da pré-venda? A venda principal será preservada."))
            return;
        // Price-table changes on the items are undone and the label reset before closing without a
        // result.
        ItensDocumentoTela.DesfazerTabelaPreco(_vm.Itens);
        _vm.TabelaUmAtiva = true;
        _janela.Concluir(new ResultadoOrcamento(false));
    }

    /// <summary>
    /// Monta os dados do cupom a partir do documento gravado; a data de emissão vem do
    /// detalhe lido do banco.
    /// </summary>
    private async Task<DadosCupomOrcamento> DadosImpressaoAsync()
    {
        // Only the emission date comes from the stored detail. The rest comes from the saved
        // snapshot, the client record and the config.
        var o = _documentoSalvo!;
        var detalhe = await _repo.DetalharAsync(_salvo!.CodOrcamento)
            ?? throw new InvalidOperationException("A pré-venda salva não foi encontrada no banco local.");
        // The client record is fetched only when the document has a client, and the address is
        // used only when the parameter allows it.
        PessoaCompleta? cliente = o.CodCliente is { } codCliente
            ? await _clientes.BuscarPessoaCompletaAsync(codCliente) : null;
        var endereco = cliente != null && _imprimeEnderecoCliente
            ? new EnderecoClienteCupom(cliente.Fantasia, cliente.Endereco, cliente.NumeroEndereco,
                cliente.Complemento, cliente.Bairro, cliente.Cep, cliente.CidadeNome, cliente.CidadeUf,
                cliente.Telefone, cliente.Celular)
            : null;
        return new DadosCupomOrcamento(
            NumOrcamento: _salvo.NumOrcamento, NumCaixa: _caixa, Emissao: DateTime.Now, Validade: null,
            Vendedor: _vm.VendedorSelecionado?.Vendedor.Nome ?? "", Usuario: _usuario.Email,
            NomeCliente: cliente?.Nome ?? _vm.ClienteTexto, CpfCnpjCliente: cliente?.Cpf ?? "",
            EnderecoCliente: endereco,
            Itens: o.Itens.Select(i => new ItemCupom(i.CodInterno, i.Descricao, i.Qtd, i.Unidade,
                i.ValUnitarioBruto, i.ValDescontoItem, i.Total, 0, i.ValDescontoVenda,
                ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda))).ToArray(),
            ValorBruto: o.Itens.Sum(i => i.Qtd * i.ValUnitarioBruto),
            Desconto: o.Itens.Sum(i => ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda)),
            Acrescimo: o.Itens.Sum(i => i.ValAcrescimoVenda), ValorAPagar: o.Itens.Sum(i => i.Total),
            Observacao: o.Observacao, ObsCupom: _config.ObsCupom,
            Formas: o.Formas is { Count: > 0 } ? o.Formas.Select(f =>
                new FormaCupom(f.DesForma, f.ValPagamento, f.DtaVencimento)).ToArray() : null,
            TotalPago: o.Formas?.Sum(f => f.ValPagamento) ?? 0,
            Troco: o.Formas?.Sum(f => f.ValTroco) ?? 0,
            TituloBobina: "Comprovante de Pedido", RotuloNumero: "Pedido nº ",
            TituloFolha: "Comprovante de Pedido",
            ItemNuloMsg: "A lista da pré-venda contém um item nulo.",
            DataDocumento: detalhe.Resumo.DataOrcamento);
    }

    /// <summary>
    /// Envia o comprovante da pré-venda pelo WhatsApp: pela API da empresa quando a estação
    /// estiver configurada para isso, senão abrindo o link de envio.
    /// </summary>
    private async Task<bool> CompartilharAsync(DadosCupomOrcamento dados)
    {
        // The phone dialog is prefilled with the client's mobile, or empty when there is no
        // client. A null answer means cancelled and returns false.
        string? telefone = await ConfirmaWhatsAppWindow.PedirAsync(_janela,
            _documentoSalvo?.CodCliente is { } c
                ? (await _clientes.BuscarPessoaCompletaAsync(c))?.Celular ?? "" : "");
        if (telefone == null) return false;
        var dadosLoja = await new LojaRepositorio(_fabrica).BuscarCabecalhoAsync(
            _usuario.CodEmpresa, _usuario.CodLoja)
            ?? throw new InvalidOperationException("Cadastro da loja não encontrado.");
        var cabecalho = new CabecalhoLoja(dadosLoja.RazaoSocial, dadosLoja.Cnpj, dadosLoja.Endereco,
            dadosLoja.Numero, dadosLoja.Complemento, dadosLoja.Bairro, dadosLoja.Cep, dadosLoja.Cidade,
            dadosLoja.Uf, dadosLoja.Fantasia, dadosLoja.Telefone, dadosLoja.Celular);
        // Caminho próprio na pasta temporária.
        string pdf = Path.Combine(Path.GetTempPath(), "IxbemexPdv", $"{Guid.NewGuid():N}.pdf");
        var paginas = CupomOrcamento.MontarFolha(dados, cabecalho,
            FormatoImpressao.A4, LogoDaLoja.Caminho(_usuario.CodEmpresa, _usuario.CodLoja), 300f);
        try
        {
            string? erroPdf = SaidaDeImpressao.SalvarPdf(pdf, paginas, "Pré-venda");
            if (erroPdf != null) throw new InvalidOperationException(erroPdf);

            var servico = new ServicoCompartilhamento(_api);
            string? arquivo = await servico.UploadCupomAsync(_caixa, pdf);
            // A null upload result stops with the sharing service's last error.
            if (arquivo == null) throw new InvalidOperationException(servico.UltimoErro);
            string saudacao = ServicoCompartilhamento.Saudacao(dados.NomeCliente);
            string empresa = string.IsNullOrWhiteSpace(cabecalho.Fantasia)
                ? cabecalho.RazaoSocial : cabecalho.Fantasia;
            string texto = $"{saudacao}\r\nSegue o comprovante de PRÉ VENDA gerado pela empresa: *{empresa}*";
            // The machine config chooses between sending through the API and opening a WhatsApp
            // link with the uploaded file reference.
            bool pelaApi = (await new ConfigMaquinaRepositorio(_fabrica).LerAsync()).WhatsAppPelaApi;
            if (pelaApi)
            {
                using var ixbemex = new ServicoWhatsAppIxbemex(
                    ConfiguracaoPdv.CarregarProcurandoAcima().WhatsAppIxbemex);
                if (!ixbemex.Configurado)
                    throw new InvalidOperationException(
                        "A API de WhatsApp não está configurada. A pré-venda está salva e pode "
                        + "ser enviada novamente.");
                // Texto e anexo no mesmo destino.
                if (!await ixbemex.EnviarTextoAsync(_usuario.CodEmpresa, _usuario.CodLoja, "55" + telefone, texto))
                    throw new InvalidOperationException(ixbemex.UltimoErro);
                if (!await ixbemex.EnviarArquivoAsync(_usuario.CodEmpresa, _usuario.CodLoja, "55" + telefone,
                        "PRE-VENDA", arquivo))
                    throw new InvalidOperationException(ixbemex.UltimoErro);
                await AvisarAsync("Comprovante de pré venda enviado com sucesso!");
            }
            else
            {
                // UseShellExecute hands the link to the operating system's default handler.
                Process.Start(new ProcessStartInfo(ServicoCompartilhamento.LinkWhatsApp(telefone,
                    saudacao + " Segue o comprovante da PRÉ VENDA gerado pela empresa: *" + empresa + "* - " + arquivo))
                { UseShellExecute = true });
            }
        }
        finally
        {
            // Pages are disposed and the PDF deleted whether sending succeeded or not; an
            // IOException on delete is ignored.
            foreach (var pagina in paginas) pagina.Dispose();
            try { File.Delete(pdf); } catch (IOException) { }
        }
        return true;
    }
}
