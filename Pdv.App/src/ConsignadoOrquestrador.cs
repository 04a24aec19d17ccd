/*
 * Runs the consignment screen as a modal dialog, keeping its state between one save and the next.
 * The constructor builds repositories scoped to the user's company, store and register, and
 * connects each window callback to a private handler. Nearly every handler goes through
 * ExecutarAsync, which runs one action at a time and turns exceptions into on-screen errors.
 * Saving writes the document locally, pushes it to the ERP, then prints or shares it and resets
 * the screen for the next one. Billing, either of one document or of a batch, closes the window
 * and hands DocumentoParaFaturar records back to the caller.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using Pdv.App.Views;
using Pdv.App.ViewModels;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Sync.Api;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Marca;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos;

namespace Pdv.App;

public sealed class ConsignadoOrquestrador
{
    /// <summary>
    /// Created when the field is initialised so that the constructor can attach every callback to
    /// it before AbrirAsync shows it.
    /// </summary>
    private readonly ConsignadoWindow _janela = new();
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
    private readonly ServicoCliente _servicoCliente;
    private readonly ServicoConsignado _sync;
    private readonly ConsignadoViewModel _vm;
    /// <summary>
    /// Non-null once the current screen's document has been written. GravarSeNecessarioAsync then
    /// returns early instead of saving again, VoltarAsync exits as concluded, and SeguirNaTelaAsync
    /// clears it.
    /// </summary>
    private OrcamentoGravado? _salvo;
    /// <summary>
    /// The document built for the last save, kept alongside _salvo; printing and WhatsApp sharing
    /// read its CodCliente to look up the full customer record.
    /// </summary>
    private OrcamentoParaGravar? _documentoSalvo;
    /// <summary>
    /// Read from the terminal parameters in CarregarAsync; decides whether the printed coupon
    /// carries the customer's address block.
    /// </summary>
    private bool _imprimeEnderecoCliente;
    /// <summary>
    /// Becomes true only after CarregarAsync finishes. Import and save call CarregarAsync again
    /// while it is false, and ExecutarAsync shows the retry hint while it is false.
    /// </summary>
    private bool _carregado;
    // Algum consignado foi salvo nesta tela (a tela segue para o próximo): os itens do cupom já foram nele.
    private bool _salvouNaTela;

    /// <summary>
    /// Every repository gets the same company, store, register and user, so all reads and writes
    /// stay within this terminal's scope. The "C" given to OrcamentoRepositorio is the same literal
    /// that the billing methods put into DocumentoParaFaturar.
    /// </summary>
    private ConsignadoOrquestrador(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario, int caixa, ConfiguracaoVenda config)
    {
        _fabrica = fabrica; _api = api; _usuario = usuario; _caixa = caixa; _config = config;
        _repo = new OrcamentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, caixa, usuario.Id, "C");
        _produtos = new ProdutoVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _clientes = new ClienteRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _clientesFinanceiros = new RecebimentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, caixa, usuario.Id);
        _vendas = new VendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, caixa, usuario.Id);
        _servicoCliente = new ServicoCliente(api);
        _sync = new ServicoConsignado(api, fabrica, usuario.CodEmpresa, usuario.CodLoja, usuario.Id);
        _vm = new ConsignadoViewModel
        {
            ObrigarVendedor = config.FlgObrigarVendedor,
            MostraTabelaPreco = config.FlgExibirPreco1e2,
            // O ramo de atividade 5 usa F5 como tecla de abertura/conclusão
            // no lugar do F7 padrão.
            TeclaAbertura = config.RamoAtividade == 5 ? "F5" : "F7",
        };
        _janela.DataContext = _vm;
        // Numeric text is searched both as a code and as text: "123" passes code 123 plus "123",
        // while "ana" passes a null code. Customers with a blank name are dropped from the
        // results.
        _janela.BuscarClientes = async texto => (await _clientesFinanceiros.BuscarClientesAsync(
            long.TryParse(texto, out var c) ? c : null, texto)).Where(cliente => !string.IsNullOrWhiteSpace(cliente.Nome)).Select(cliente => new ClienteAmigavel(cliente)).ToArray();
        _janela.BuscarProdutos = async texto =>
            (await _produtos.BuscarPorDescricaoAsync(texto)).Select(p => new ProdutoAmigavel(p)).ToArray();
        _janela.BuscarCodigo = BuscarCodigoAsync;
        // Returns true only if the handler ran to completion. If ExecutarAsync skipped it because
        // the screen was busy or not editable, or if PreencherProdutoAsync threw, preparou stays
        // false.
        _janela.SelecionarProduto = async produto =>
        {
            var preparou = false;
            await ExecutarAsync(async () =>
            {
                await PreencherProdutoAsync(produto.Produto);
                preparou = true;
            });
            return preparou;
        };
        _janela.Incluir = async () =>
        {
            var incluiu = false;
            await ExecutarAsync(async () => incluiu = await IncluirAsync());
            return incluiu;
        };
        // Sincronizar, Salvar, Voltar and Faturar pass false for exigeEdicao, so they still run
        // when PodeEditar is false; the other callbacks are ignored in that state.
        _janela.Importar = () => ExecutarAsync(ImportarAsync);
        _janela.Desconto = () => ExecutarAsync(DescontoAsync);
        _janela.Sincronizar = () => ExecutarAsync(SincronizarAsync, false);
        _janela.Salvar = whats => ExecutarAsync(() => SalvarAsync(whats), false);
        _janela.Voltar = () => ExecutarAsync(VoltarAsync, false);
        _janela.CadastrarCliente = () => ExecutarAsync(() => new ClientesOrquestrador(fabrica, api, usuario, caixa).AbrirCadastroAsync(_janela));
        _janela.Editar = (item, texto, campo) => ExecutarAsync(() => EditarAsync(item, texto, campo));
        _janela.Remover = item => ExecutarAsync(() => RemoverAsync(item));
        _janela.Faturar = () => ExecutarAsync(FaturarAsync, false);
        _janela.DevolverPorLeitor = () => ExecutarAsync(DevolverPorLeitorAsync);
        _janela.DevolverTudo = () => ExecutarAsync(DevolverTudoAsync);
        _janela.Tabela1 = () => ExecutarAsync(() => TrocarTabelaAsync(1));
        _janela.Tabela2 = () => ExecutarAsync(() => TrocarTabelaAsync(2));
    }

    /// <summary>
    /// The main sale's cart is copied into the view model before the window appears, so its items
    /// start on the screen. Loading is deferred to Opened, so the dialogs it may raise have a
    /// visible owner. If the window closes without Concluir, the null result becomes
    /// ResultadoOrcamento(false).
    /// </summary>
    public static async Task<ResultadoOrcamento> AbrirAsync(Avalonia.Controls.Window? dono, FabricaConexao fabrica,
        ClienteApi api, UsuarioLocal usuario, int caixa, CarrinhoVenda carrinho, ConfiguracaoVenda config)
    {
        var o = new ConsignadoOrquestrador(fabrica, api, usuario, caixa, config);
        o._vm.CopiarCarrinho(carrinho);
        o._janela.Opened += async (_, _) =>
        {
            // Loading does not require edit mode; a failure here leaves the error text and the F3
            // retry hint on the screen.
            await o.ExecutarAsync(o.CarregarAsync, false);
            await o._janela.MostrarErroAsync(true);
            o._janela.FocarInicio();
        };
        return await DialogoModal.MostrarAsync<ResultadoOrcamento?>(o._janela, dono!) ?? new ResultadoOrcamento(false);
    }

    /// <summary>
    /// The vendor list is replaced rather than appended to, so reloading after a failure does not
    /// create duplicates. Both dates are reset to today. _carregado is set only after every read
    /// has succeeded, so a failure partway through leaves it false and a later import or save
    /// reloads.
    /// </summary>
    private async Task CarregarAsync()
    {
        _vm.Situacao = "Carregando dados do consignado…";
        var vendedores = await _clientes.VendedoresAsync();
        var parametros = await new ParametroRepositorio(_fabrica,
            new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _caixa)).ObterParametrosAsync();
        _imprimeEnderecoCliente = parametros.Flag("flg_imprime_endereco_cliente_prevenda");
        _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        _vm.Vendedores.Clear();
        foreach (var vendedor in vendedores) _vm.Vendedores.Add(new VendedorAmigavel(vendedor));
        _janela.DefinirDatas(DateTime.Today, DateTime.Today);
        _carregado = true;
        _vm.Situacao = "Novo consignado";
    }

    /// <summary>
    /// Guards against re-entry: while one action runs, any other request is silently dropped, so a
    /// second key press cannot start a parallel save or search. The previous error is cleared
    /// before each action. Callers that need to know the outcome set a flag as the last step of
    /// their lambda, because a thrown exception never reaches them.
    /// </summary>
    private async Task ExecutarAsync(Func<Task> acao, bool exigeEdicao = true)
    {
        if (_vm.Ocupado || exigeEdicao && !_vm.PodeEditar) return;
        _vm.Ocupado = true;
        try { _vm.LimparErro(); await acao(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _vm.InformarErro(ex.Message);
            if (!_carregado) _vm.Situacao = "Não foi possível carregar os dados. F3 tenta novamente.";
        }
        finally { _vm.Ocupado = false; }
    }

    private Task AvisarAsync(string texto)
        => AvisoWindow.MostrarAsync(_janela, texto, "ATENÇÃO");

    /// <summary>
    /// A promotion applies only when its price is positive and today falls between its start and
    /// end dates; a null date makes that comparison false. Otherwise the price comes from
    /// TabelaPreco.Bruto for the active table, falling back to ValVenda when that result is zero or
    /// less. With FlgDialogPreco2 and a positive second price, the operator picks between the two,
    /// and cancelling keeps the computed price. For example, with ValVenda 10, ValVendaDois 9 and
    /// no promotion, the operator is asked to choose between 10 and 9.
    /// </summary>
    private async Task PreencherProdutoAsync(ProdutoParaVenda p)
    {
        var noPeriodo = p.ValVendaPromocao > 0 && p.InicioPromocao?.Date <= DateTime.Today
            && p.FimPromocao?.Date >= DateTime.Today;
        var precoBase = TabelaPreco.Bruto(p.ValVenda, p.ValVendaDois, _vm.TabelaAtiva);
        var preco = precoBase > 0 ? precoBase : p.ValVenda;
        if (noPeriodo) preco = p.ValVendaPromocao;
        else if (_config.FlgDialogPreco2 && p.ValVendaDois > 0)
            preco = await PrecoVendaWindow.EscolherAsync(_janela, p.ValVenda, p.ValVendaDois, p.Descricao) ?? preco;
        _vm.PrepararEntrada(new ProdutoAmigavel(p), preco);
        _vm.ProdutoTexto = p.Descricao;
    }

    /// <summary>
    /// Does nothing while the two price tables are hidden. Any table number other than 2 marks
    /// table one as active.
    /// </summary>
    private Task TrocarTabelaAsync(int tabela)
    {
        if (!_vm.MostraTabelaPreco) return Task.CompletedTask;
        var r = ItensDocumentoTela.TrocarTabelaPreco(_vm.Itens, tabela);
        _vm.TabelaUmAtiva = tabela != 2;
        var aviso = ItensDocumentoTela.AvisoTabelaPreco(tabela, r);
        if (aviso.Length > 0) _vm.InformarErro(aviso);
        return Task.CompletedTask;
    }

    /// <summary>
    /// An unknown code throws inside ExecutarAsync and is shown as an error, so encontrou stays
    /// false and the caller keeps the typed code.
    /// </summary>
    private async Task<bool> BuscarCodigoAsync(string codigo)
    {
        var encontrou = false;
        await ExecutarAsync(async () =>
        {
            var produto = await _produtos.BuscarAutoAsync(codigo)
                ?? throw new InvalidOperationException("Produto informado não existe.");
            await PreencherProdutoAsync(produto);
            encontrou = true;
        });
        return encontrou;
    }

    /// <summary>
    /// A kit that has components skips the normal unit-price checks and validates only the
    /// quantity; a kit with no components falls through and is included like an ordinary product.
    /// In both paths the typed text must still equal the chosen product's description, which
    /// rejects text edited after the product was selected.
    /// </summary>
    private async Task<bool> IncluirAsync()
    {
        var entradaKit = _vm.ProdutoEntrada?.Produto;
        if (entradaKit is { FlgKit: true })
        {
            if (_vm.ProdutoTexto.Trim() != entradaKit.Descricao.Trim())
                throw new InvalidOperationException("Produto informado não existe.");
            var componentesKit = await _produtos.KitItensAsync(entradaKit.CodPlu);
            if (componentesKit.Count > 0)
            {
                if (!_vm.ValidarQuantidadeEntrada(out var qtdKit)) return false;
                return await IncluirKitAsync(componentesKit, qtdKit);
            }
        }
        if (!_vm.ValidarEntrada(out var entrada)) return false;
        var p = entrada.Produto.Produto;
        if (_vm.ProdutoTexto.Trim() != p.Descricao.Trim())
            throw new InvalidOperationException("Produto informado não existe.");
        if (!_vm.QuantidadeInteiraQuandoPrecisa(p, entrada.Quantidade)) return false;
        // The floor is the lowest positive price among ValVenda, ValVendaDois and, during its
        // period, the promotional price, each rounded to two places by RoundAbnt. For example,
        // prices 10, 0 and a promotion of 8.499 give 10 and 8.50, so the floor is 8.50 and a unit
        // price of 8.40 is blocked. With no positive price the floor is 0 and nothing is blocked.
        var precos = new List<decimal> { p.ValVenda, p.ValVendaDois };
        if (p.InicioPromocao?.Date <= DateTime.Today
            && p.FimPromocao?.Date >= DateTime.Today) precos.Add(p.ValVendaPromocao);
        var minimo = precos.Where(v => v > 0).Select(v => RoundAbnt.Arredondar(v, 2)).DefaultIfEmpty(0m).Min();
        if (_config.FlgBloquearVendaAbaixo && entrada.ValorUnitario < minimo)
            throw new InvalidOperationException("Não permitido vender abaixo do valor de venda!");
        if (!await EstoquePermiteAsync(p, entrada.Quantidade)) return false;
        // When the product cannot be added to an existing line, a new line is created. Cancelling
        // the extra-description dialog abandons the inclusion and leaves the entry fields filled.
        if (!_vm.SomarNaLinhaDoProduto(p, entrada.Quantidade, entrada.ValorUnitario))
        {
            string? descricaoAdicional = null;
            if (p.FlgDialogDescricao)
            {
                descricaoAdicional = await DescricaoAdicionalWindow.PedirAsync(_janela, p.Descricao);
                if (descricaoAdicional is null) return false;
            }
            _vm.Adicionar(new ItemOrcamentoTela(p, entrada.Quantidade, entrada.ValorUnitario,
                0, 0, 0, descricaoAdicional));
        }
        // Runs after every inclusion because quantity price tiers depend on the family's total on
        // the screen, which has just changed.
        await ReprecificarFamiliaAsync(p);
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
        return true;
    }

    /// <summary>
    /// The stock check runs only when the configuration asks for it and the product's TpoRegistro
    /// is "P"; every other product passes.
    /// </summary>
    private async Task<bool> EstoquePermiteAsync(ProdutoParaVenda p, decimal qtd)
    {
        if (!_config.FlgValidarEstoqueVenda || p.TpoRegistro.Trim() != "P") return true;
        var estoque = await _produtos.EstoqueLocalAsync(p.CodPlu);
        return _vm.EstoquePermite(p.CodPlu, qtd, estoque);
    }

    /// <summary>
    /// All-or-nothing: each component is looked up first, an incomplete plan throws before any line
    /// is added, and cancelling any extra-description dialog returns before AdicionarVarios. So a
    /// kit is either added whole or leaves the screen untouched. Repricing then runs once for each
    /// component line.
    /// </summary>
    private async Task<bool> IncluirKitAsync(IReadOnlyList<ComponenteKit> componentes, decimal quantidadeDigitada)
    {
        var produtos = new List<ProdutoParaVenda>(componentes.Count);
        foreach (var componente in componentes)
            produtos.Add(await _produtos.BuscarAutoAsync(ExplosaoKit.CodigoDoComponente(componente)));

        var plano = ExplosaoKit.Montar(componentes, produtos, quantidadeDigitada, DateTime.Now);
        if (!plano.Completo)
            throw new InvalidOperationException($"KIT não incluído. {plano.Faltando} componente(s) não puderam ser incluído(s). " +
                "Nenhum item desse KIT permaneceu no consignado.");

        var novos = new List<ItemOrcamentoTela>(plano.Linhas.Count);
        foreach (var linha in plano.Linhas)
        {
            string? descricaoAdicional = null;
            if (linha.Produto.FlgDialogDescricao)
            {
                descricaoAdicional = await DescricaoAdicionalWindow.PedirAsync(_janela, linha.Produto.Descricao);
                if (descricaoAdicional is null) return false;
            }
            novos.Add(new ItemOrcamentoTela(linha.Produto, linha.Quantidade, linha.PrecoUnitario, 0, 0, 0,
                descricaoAdicional));
        }
        _vm.AdicionarVarios(novos);
        foreach (var item in novos) await ReprecificarFamiliaAsync(item.Produto);
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
        return true;
    }

    private async Task ReprecificarFamiliaAsync(ProdutoParaVenda p)
    {
        // Price tiers are keyed by the parent code when it is positive, otherwise by the product's
        // own code, so variants of one parent share tiers. With no tiers the prices are left as
        // they are.
        var faixas = await _produtos.FaixasPrecoQuantidadeAsync(p.CodPai > 0 ? p.CodPai : p.CodPlu);
        if (faixas.Count > 0) _vm.AplicarPrecoPorQuantidade(p.CodPlu, p.CodPai, faixas);
    }

    private async Task RemoverAsync(ItemOrcamentoTela item)
    {
        // Lines that came from an imported saved document cannot be removed here; only the error
        // is shown.
        if (item.VeioDoDocumento)
        {
            _vm.InformarErro("Consignado salvo. A exclusão deste item não é permitida!");
            return;
        }
        _vm.Remover(item);
        await ReprecificarFamiliaAsync(item.Produto);
    }

    /// <summary>
    /// Returns true without asking when the fiscal requirement is off or the percentage is zero or
    /// less. Otherwise a fiscal must identify through the window, and a null result denies the
    /// discount.
    /// </summary>
    private async Task<bool> AutorizarDescontoAsync(decimal percentual)
        => !_config.FlgExigeFiscalDesconto || percentual <= 0
           || await FiscalCaixaWindow.PedirAsync(_janela, new FiscalCaixaRepositorio(_fabrica,
               _usuario.CodEmpresa, _usuario.CodLoja), _config.FlgExigeCartaoFiscal, FuncaoFiscal.Desconto, percentual)
               is not null;

    /// <summary>
    /// The percentage sent for authorisation counts only the discount: 15 off a subtotal of 200 is
    /// 7.5%. A surcharge alone needs no fiscal. Both the subtotal check and the authorisation
    /// happen before anything is spread across the lines.
    /// </summary>
    private async Task DescontoAsync()
    {
        var subtotal = _vm.Itens.Sum(i => i.Subtotal);
        if (subtotal <= 0) throw new InvalidOperationException("Nenhum produto inserido.");
        var pedido = await DescontoAcrescimoWindow.PedirAsync(_janela, subtotal);
        if (pedido is null || !await AutorizarDescontoAsync(pedido.ValDesconto / subtotal * 100)) return;
        _vm.RatearDescontoAcrescimoGeral(pedido.ValDesconto, pedido.ValAcrescimo);
    }

    /// <summary>
    /// The field name chooses the edit. For an item discount, the percentage is taken against the
    /// gross unit price, so 2 off a unit of 20 asks for 10%. When the fiscal refuses, the previous
    /// discount is restored. Any other field is treated as the quantity, and the family is repriced
    /// afterwards.
    /// </summary>
    private async Task EditarAsync(ItemOrcamentoTela item, string texto, string campo)
    {
        if (campo == "quantidadeDevolvida")
        { _vm.DefinirQuantidadeDevolvida(item, texto); return; }
        if (campo == "descontoItem")
        {
            var anterior = item.DescontoItem;
            if (_vm.DefinirDescontoItem(item, texto) &&
                !await AutorizarDescontoAsync(item.DescontoItem / item.ValUnitarioBruto * 100))
                item.DescontoItem = anterior;
            return;
        }
        _vm.DefinirQuantidade(item, texto);
        await ReprecificarFamiliaAsync(item.Produto);
    }

    /// <summary>
    /// Two passes: every scanned line is checked before any is applied, so one bad line leaves all
    /// returns unchanged. The error is cleared once the scanning window closes, so messages
    /// produced while scanning do not remain on the main screen.
    /// </summary>
    private async Task DevolverPorLeitorAsync()
    {
        if (!_vm.TemItens) { _vm.InformarErro("Nenhum produto inserido."); return; }
        var linhas = await DevolverPorLeitorWindow.PedirAsync(_janela,
            new BipagemDoLeitor(BiparDevolucaoAsync));
        _vm.LimparErro();
        if (linhas is null) return;

        foreach (var linha in linhas)
        {
            var erro = _vm.ChecarDevolucaoPeloLeitor(linha.Item, linha.QtdDevolvida);
            if (erro.Length != 0) { _vm.InformarErro(erro); return; }
        }
        foreach (var linha in linhas)
            _vm.DevolverPeloLeitor(linha.Item, linha.QtdDevolvida);
    }

    /// <summary>
    /// Called for each scan while the scanning window is open. An integer-quantity error is moved
    /// out of the view model into the returned result, so it appears in the scanning window instead
    /// of the main screen. An empty message from ReservarDevolucao means the scan was accepted, and
    /// only then is the item returned.
    /// </summary>
    private async Task<DevolucaoBipada> BiparDevolucaoAsync(string codigo, decimal qtd,
        IReadOnlyDictionary<Guid, decimal> rascunho)
    {
        var produto = await _produtos.BuscarAutoAsync(codigo);
        if (produto is null) return new DevolucaoBipada("Produto informado não existe.", null);
        if (!_vm.QuantidadeInteiraQuandoPrecisa(produto, qtd))
        {
            var erro = _vm.Erro;
            _vm.LimparErro();
            return new DevolucaoBipada(erro!, null);
        }
        var mensagem = _vm.ReservarDevolucao(produto.CodPlu, qtd, rascunho, out var item);
        return new DevolucaoBipada(mensagem, mensagem.Length == 0 ? item : null);
    }

    /// <summary>
    /// After confirmation every item is marked returned and the document is saved without WhatsApp;
    /// when the resulting total is zero or less, SalvarAsync shows the return notice instead of
    /// printing.
    /// </summary>
    private async Task DevolverTudoAsync()
    {
        if (!_vm.TemItens) { _vm.InformarErro("Nenhum produto inserido."); return; }
        if (!_vm.Validar()) return;
        if (!await ConfirmacaoWindow.PerguntarAsync(_janela, "DEVOLVER TUDO",
                "Voce tem certeza que deseja devolver todos os itens?")) return;
        _vm.DevolverTudo();
        await SalvarAsync(whatsApp: false);
    }

    /// <summary>
    /// The local pending queue is pushed before the list is opened. Choosing several documents goes
    /// straight to batch billing, while choosing one replaces the screen's items, after
    /// confirmation if there were any. Every item needs an active local product, and imported lines
    /// are flagged veioDoDocumento, which later blocks their removal.
    /// </summary>
    private async Task ImportarAsync()
    {
        if (!_carregado) await CarregarAsync();
        // Antes de listar, empurra tudo que ainda está pendente deste caixa.
        await EmpurrarFilaAsync();
        var modal = new ImportarConsignadoViewModel();
        var janela = new ImportarConsignadoWindow
        {
            DataContext = modal,
            BuscarClientes = async texto => (await _clientes.BuscarPessoasAsync(texto, true))
                .Where(p => !string.IsNullOrWhiteSpace(p.Nome)).Cast<object>(),
            Buscar = PesquisarParaImportarAsync,
        };
        janela.CadastrarCliente = () => new ClientesOrquestrador(_fabrica, _api, _usuario, _caixa)
            .AbrirCadastroAsync(janela);
        var selecionado = await DialogoModal.MostrarAsync<IReadOnlyList<OrcamentoResumo>?>(janela, _janela);
        if (selecionado is not { Count: > 0 }) return;
        if (selecionado.Count > 1) { await FaturarLoteAsync(selecionado); return; }
        if (_vm.TemItens && !await ConfirmacaoWindow.PerguntarAsync(_janela, "IMPORTAR CONSIGNADO",
            "Substituir os itens da tela pelo consignado selecionado?")) return;
        var o = await DetalharAtualizadoAsync(selecionado[0])
            ?? throw new InvalidOperationException("Consignado não encontrado ou sem itens disponíveis.");
        if (o.Resumo.Cancelado || o.Itens.Count == 0)
            throw new InvalidOperationException("Consignado não encontrado ou sem itens disponíveis.");
        var itens = new List<ItemOrcamentoTela>();
        foreach (var i in o.Itens)
        {
            var produtoUnidade = await _produtos.BuscarAtivoPorPluAsync(i.CodPlu)
                ?? throw new InvalidOperationException($"Produto {i.CodPlu} não existe ou está inativo. Atualize a carga antes de importar.");
            itens.Add(new ItemOrcamentoTela(produtoUnidade, i.Qtd, i.ValUnitarioBruto, i.ValDescontoItem,
                i.ValDescontoVenda, i.ValAcrescimoVenda, i.FlgDescricaoAdicional ? i.Descricao : null, i.CodItemErp,
                i.QtdDevolvida, veioDoDocumento: true, i.CodItem));
        }
        await AplicarDocumentoAsync(o, itens);
    }

    /// <summary>
    /// The search of the import screen. Online, the ERP's open consignments of the filter (those of
    /// other registers too) are mirrored here first; the list is then read locally, so it always holds
    /// this register's own. Offline, or when the ERP fails, the screen says it lists only these.
    /// </summary>
    private async Task<IReadOnlyList<OrcamentoResumo>> PesquisarParaImportarAsync(ImportarConsignadoViewModel escolha,
        CancellationToken ct)
    {
        // The no-network notice is set first and cleared only after the ERP mirror succeeds, so
        // any failure leaves it in place. ERP errors are swallowed so the local list still shows,
        // except that a cancellation of this search propagates.
        var filtro = ConsignadoViewModel.FiltroDaEscolha(escolha);
        escolha.Aviso = ImportarConsignadoViewModel.MsgSemRede;
        if (NetworkInterface.GetIsNetworkAvailable() && !string.IsNullOrWhiteSpace(_api.Token))
        {
            try
            {
                foreach (var capa in await _sync.BaixarCapasAsync(filtro.CodCliente, null, filtro.Numero, filtro.SemCliente, ct))
                    await _repo.EspelharAsync(capa, ct);
                escolha.Aviso = "";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested) { }
        }
        return await _repo.ListarLocaisAsync(filtro, ct);
    }

    /// <summary>
    /// A local copy is used as it is only when it exists and is not marked Enviado. Otherwise, when
    /// an ERP code exists, the document is fetched remotely, mirrored and read back locally. When
    /// the ERP reports it gone, the local mirror is closed and the exception is rethrown. With
    /// neither a local copy nor an ERP code, the result is null.
    /// </summary>
    private async Task<OrcamentoDetalhe?> DetalharAtualizadoAsync(OrcamentoResumo selecionado)
    {
        var o = selecionado.CodOrcamento > 0
            ? await _repo.DetalharAsync(selecionado.CodOrcamento) : null;
        // Abre atualizado de verdade: um espelho anterior no caixa não decide nada.
        if (o == null || o.Resumo.Enviado)
        {
            if (selecionado.CodVendaErp > 0)
            {
                OrcamentoEspelho? remoto;
                try { remoto = await _sync.BuscarAsync(selecionado.CodVendaErp); }
                catch (ConsignadoForaDoErpException)
                {
                    if (selecionado.CodOrcamento > 0)
                        await _repo.FecharEspelhoAsync(selecionado.CodOrcamento);
                    throw;
                }
                var codOrcamento = await _repo.EspelharAsync(remoto);
                o = await _repo.DetalharAsync(codOrcamento);
            }
        }
        return o;
    }

    /// <summary>
    /// Each selected document is refreshed on its own, and failures become lines in a discard list
    /// rather than stopping the batch. The open items are taken from the detail read before any
    /// push. A document not yet in the ERP first has its return pushed, and an exception from that
    /// push ends the whole batch.
    /// </summary>
    private async Task FaturarLoteAsync(IReadOnlyList<OrcamentoResumo> selecionados)
    {
        if (!await ConfirmacaoWindow.PerguntarAsync(_janela, "FATURAR CONSIGNADOS",
                LoteDeFaturamento.PerguntaDoLote(selecionados.Count, "C"))) return;
        var docs = new List<DocumentoParaFaturar>();
        var descartados = new List<string>();
        foreach (var selecionado in selecionados)
        {
            OrcamentoDetalhe? o;
            try { o = await DetalharAtualizadoAsync(selecionado); }
            catch (ConsignadoForaDoErpException)
            { descartados.Add($"nº {selecionado.NumOrcamento}: já finalizado ou cancelado no ERP"); continue; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { descartados.Add($"nº {selecionado.NumOrcamento}: {ex.Message}"); continue; }
            var abertos = (o?.Itens ?? []).Where(Aberto).ToArray();
            if (o == null || o.Resumo.Cancelado || abertos.Length == 0)
            { descartados.Add($"nº {selecionado.NumOrcamento}: {(o == null ? "não encontrado" : o.Resumo.Cancelado ? "cancelado" : "sem itens disponíveis")}"); continue; }
            // Devolução deste caixa ainda pendente é empurrada antes, como na
            // finalização solitária.
            if (o.Resumo.CodVendaErp == 0)
            {
                await EmpurrarDevolucaoAsync(o.Resumo.CodOrcamento);
                o = await _repo.DetalharAsync(o.Resumo.CodOrcamento) ?? o;
            }
            // Saldos em aberto apenas.
            docs.Add(new DocumentoParaFaturar("C", o.Resumo.CodOrcamento, o.Resumo.CodVendaErp,
                o.Resumo.NumOrcamento, o.Resumo.CodVendedor, o.Resumo.CodCliente, o.Resumo.Observacao.Trim(),
                abertos.Select(i => i with { Qtd = i.Saldo, QtdDevolvida = 0, StatusCondicional = "", DtaDevolucao = null }).ToArray(), []));
        }
        // The batch fails only when no document is left. Otherwise the discarded ones are listed
        // before the remaining ones are billed.
        if (docs.Count == 0)
            throw new InvalidOperationException("Nenhum dos consignados selecionados tem itens disponíveis.");
        // Os que restaram faturam assim mesmo: o operador já confirmou o lote dos selecionados.
        if (descartados.Count > 0)
            await AvisoWindow.MostrarAsync(_janela, LoteDeFaturamento.DescartadosNaImportacao(
                docs.Count, descartados, "C"), "FATURAR CONSIGNADOS");
        // The temporary sale data is cleared before the window closes with the documents to bill.
        await _repo.LimparVendaTempAsync();
        _janela.Concluir(new ResultadoOrcamento(true, docs));
    }

    /// <summary>
    /// An item counts as open when it has not been transformed, its Saldo is above zero, and its
    /// status is empty, "Em Aberto" or "Devolvido Parcial"; any other status, such as a full
    /// return, excludes it.
    /// </summary>
    private static bool Aberto(ItemOrcamento i) => !i.Transformado && i.Saldo > 0
        && i.StatusCondicional is "" or "Em Aberto" or "Devolvido Parcial";

    /// <summary>
    /// The customer and the vendor are checked against the local data before anything on the screen
    /// changes, so a failure leaves the screen as it was. With null items only the header is
    /// applied and the current lines stay. With items, the lines are replaced and price table one
    /// is reactivated.
    /// </summary>
    private async Task AplicarDocumentoAsync(OrcamentoDetalhe o, IReadOnlyList<ItemOrcamentoTela>? itens)
    {
        ClienteAmigavel? cliente = null;
        if (o.Resumo.CodCliente > 0)
        {
            var cli = await _clientesFinanceiros.BuscarClientePorCodigoAsync(o.Resumo.CodCliente)
                ?? throw new InvalidOperationException("Cliente do consignado não existe na carga local.");
            cliente = new ClienteAmigavel(cli);
        }
        var vendedor = _vm.Vendedores.FirstOrDefault(v => v.Vendedor.CodVendedor == o.Resumo.CodVendedor);
        if (o.Resumo.CodVendedor > 0 && vendedor == null)
            throw new InvalidOperationException("Vendedor do consignado não existe na carga local.");
        if (itens != null)
        {
            _vm.Limpar();
            _vm.AdicionarVarios(itens);
        }
        if (itens != null) _vm.TabelaUmAtiva = true;
        _vm.Cliente = cliente;
        _vm.ClienteTexto = cliente?.Nome ?? "";
        _vm.VendedorSelecionado = vendedor;
        _vm.VendedorTexto = vendedor?.Vendedor.Nome ?? "";
        _vm.CodConsignadoEmEdicao = o.Resumo.CodOrcamento;
        _vm.NumConsignadoEmEdicao = o.Resumo.NumOrcamento;
        _vm.Observacao = o.Resumo.Observacao;
        _janela.DefinirDatas(o.Resumo.DataOrcamento, o.Resumo.PrevisaoDevolucao ?? DateTime.Today);
        _vm.Situacao = _vm.ModoTexto;
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
    }

    /// <summary>
    /// Saves at most once per screen: while _salvo is set it returns true at once. A blocked
    /// customer needs a fiscal release. The overdue-title check runs only when not billing and the
    /// option is on, and a failing query is treated as nothing overdue. Only after the repository
    /// write succeeds are _salvo, _documentoSalvo and _salvouNaTela set.
    /// </summary>
    private async Task<bool> GravarSeNecessarioAsync(bool faturar = false)
    {
        if (!_carregado) await CarregarAsync();
        if (_salvo != null) return true;
        var documento = _vm.MontarDocumento(faturar);
        if (_vm.Cliente?.Cliente is { FlgBloqueado: true }
            && !await LiberarComFiscalAsync("Cliente Bloqueado, Deseja liberar com o Fiscal de Caixa?")) return false;
        if (!faturar && _config.FlgBloqueiaClienteInadimplente && _vm.Cliente != null)
        {
            var vencido = false;
            try { vencido = await _servicoCliente.TemTituloVencidoAsync(_vm.Cliente.Cliente.CodPessoa); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
            if (vencido && !await LiberarComFiscalAsync(
                "Cliente com títulos vencidos, favor entrar em contato com o Departamento Financeiro! Deseja liberar com Fiscal de Caixa?",
                "CLIENTE COM TÍTULOS VENCIDOS")) return false;
        }
        var gravado = await _repo.GravarAsync(documento);
        _salvo = gravado;
        _salvouNaTela = true;
        _documentoSalvo = documento;
        _vm.Salvo = true;
        _vm.Situacao = $"Consignado nº {_salvo.NumOrcamento} salvo neste caixa";
        return true;
    }

    /// <summary>
    /// Declining the question or the fiscal window returns false. A failure to write the audit
    /// record is ignored, so the release already granted still stands.
    /// </summary>
    private async Task<bool> LiberarComFiscalAsync(string pergunta, string titulo = "CLIENTE BLOQUEADO")
    {
        if (!await ConfirmacaoWindow.PerguntarAsync(_janela, titulo, pergunta)) return false;
        var codFiscal = await FiscalCaixaWindow.PedirAsync(_janela,
            new FiscalCaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja), _config.FlgExigeCartaoFiscal,
            FuncaoFiscal.LiberacaoDeCliente);
        if (codFiscal is null) return false;
        try
        { await _vendas.RegistrarAuditoriaAsync("LIBERAÇÃO DE CIENTE BLOQUEADO",
            "CIENTE LIBERADO COM SUCESSO", _vm.Total, 0, (int)codFiscal.Value); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        return true;
    }

    /// <summary>
    /// The order matters: save, push (best effort), read the saved data, then share or print. If
    /// sharing is cancelled or printing fails, the method stops before SeguirNaTelaAsync and _salvo
    /// stays set, so another attempt reprints or reshares without writing a second document.
    /// </summary>
    private async Task SalvarAsync(bool whatsApp)
    {
        if (!await GravarSeNecessarioAsync()) return;
        await EmpurrarAgoraAsync();

        var dados = await DadosImpressaoAsync();
        if (whatsApp && !await CompartilharAsync(dados)) return;
        if (!whatsApp && _vm.Total <= 0) await AvisarAsync("Consignado devolvido com sucesso!");
        else if (!whatsApp)
        {
            string? erro = null;
            await new ImpressaoDeCupom(_fabrica, _usuario, _caixa).ImprimirAsync(_janela,
                "CONSIGNADO", "Consignado", e => erro = e,
                (loja, cab) => Task.FromResult<IReadOnlyList<LinhaCupom>>(CupomConsignado.Montar(dados, loja, cab)),
                (loja, formato, logo) => CupomConsignado.MontarFolha(dados, loja, formato, logo, 300));
            if (erro != null) throw new InvalidOperationException("O consignado já foi salvo. " + erro);
        }
        await SeguirNaTelaAsync();
    }

    /// <summary>
    /// The number is captured before _salvo is cleared so the status line can still show it. The
    /// screen, the temporary sale and the pending count are all reset for the next document.
    /// </summary>
    private async Task SeguirNaTelaAsync()
    {
        var numero = _salvo?.NumOrcamento ?? 0;
        await _repo.LimparVendaTempAsync();
        _salvo = null;
        _documentoSalvo = null;
        _vm.LimparParaNovo();
        _janela.PrepararProximo();
        _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        _vm.Situacao = numero > 0 ? $"Consignado nº {numero} salvo neste caixa. Tela pronta para o próximo (ESC sai)." : _vm.ModoTexto;
    }

    /// <summary>
    /// Leaves with a success result after a save, clearing the temporary sale first.
    /// </summary>
    private async Task ConcluirAsync()
    {
        await _repo.LimparVendaTempAsync();
        _janela.Concluir(new ResultadoOrcamento(true));
    }

    /// <summary>
    /// Saving with faturar true skips the overdue-title check. The operator picks quantities among
    /// the open items. Any chosen item without an active product aborts the billing before the
    /// write-off is applied. The return is pushed when the write-off changed something or when the
    /// document has no ERP code yet.
    /// </summary>
    private async Task FaturarAsync()
    {
        if (!await GravarSeNecessarioAsync(true)) return;
        var cod = _salvo!.CodOrcamento;
        var o = await _repo.DetalharAsync(cod) ?? throw new InvalidOperationException("O consignado salvo não foi encontrado no banco local.");
        var abertos = o.Itens.Where(Aberto).ToArray();
        var baixa = await Pdv.App.Views.ConsignadoItensWindow.PedirAsync(_janela, abertos);
        if (baixa is null) return;
        var semCadastro = new List<string>();
        foreach (var b in baixa.Itens.Where(b => b.QtdFaturar > 0))
        {
            var item = abertos.First(i => i.CodItem == b.CodItem);
            if (await _produtos.BuscarAtivoPorPluAsync(item.CodPlu) == null)
                semCadastro.Add(item.CodInterno.Trim() + " - " + item.Descricao.Trim());
        }
        if (semCadastro.Count > 0)
            throw new InvalidOperationException(
                "Os itens " + string.Join(", ", semCadastro) + " não têm cadastro ativo; atualize a carga antes de faturar.");
        // Devolução sem saldo antigo ainda precisa ir: mesmo método da finalização solta.
        if (await _repo.AplicarBaixaConsignadoAsync(cod, baixa.Itens) > 0 || o.Resumo.CodVendaErp == 0)
            await EmpurrarDevolucaoAsync(cod);
        // The document is read again so that Saldo reflects the write-off just applied; only the
        // items given a positive quantity to bill are sent. The observation is taken from the
        // screen, not from the stored document.
        o = await _repo.DetalharAsync(cod) ?? throw new InvalidOperationException("O consignado salvo não foi encontrado no banco local.");
        var faturados = baixa.Itens.Where(b => b.QtdFaturar > 0).Select(b => b.CodItem).ToHashSet();
        var itens = o.Itens.Where(i => faturados.Contains(i.CodItem))
            .Select(i => i with { Qtd = i.Saldo, QtdDevolvida = 0, StatusCondicional = "", DtaDevolucao = null }).ToArray();
        var doc = new DocumentoParaFaturar("C", o.Resumo.CodOrcamento, o.Resumo.CodVendaErp,
            o.Resumo.NumOrcamento, o.Resumo.CodVendedor, o.Resumo.CodCliente, _vm.Observacao.Trim(), itens, []);
        await _repo.LimparVendaTempAsync();
        _janela.Concluir(new ResultadoOrcamento(true, [doc]));
    }

    /// <summary>
    /// Sends every pending document, refreshes the counter, and always shows a summary, even when
    /// nothing was pending.
    /// </summary>
    private async Task SincronizarAsync()
    {
        var r = await _sync.EnviarAsync();
        _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        var (titulo, mensagem) = DescreverSincronizacao(r);
        await AvisoWindow.MostrarAsync(_janela, mensagem, titulo);
    }

    /// <summary>
    /// Separa, na mensagem, os consignados sincronizados, os que já não precisavam de envio
    /// e os que continuam pendentes.
    /// </summary>
    private static (string Titulo, string Mensagem) DescreverSincronizacao(ResultadoEnvioConsignado r)
    {
        if (r.Pendentes == 0)
            return ("SINCRONIZAÇÃO", r.Erro.Length > 0 ? r.Erro : "Nenhum consignado pendente para sincronizar.");
        var txt = $"Consignados pendentes no início: {r.Pendentes}\nSincronizados: {r.Enviados}";
        var semNecessidade = r.Pendentes - r.Enviados - r.Falhas;
        if (semNecessidade > 0) txt += $"\nJá não estavam pendentes e não precisaram de envio: {semNecessidade}";
        if (r.Falhas > 0 || r.Erro.Length > 0)
        {
            txt += $"\nContinuam pendentes desta tentativa: {r.Falhas}";
            if (r.Erro.Length > 0) txt += "\n\nMotivo: " + r.Erro;
            return ("SINCRONIZAÇÃO INCOMPLETA", txt);
        }
        if (r.Aviso.Length > 0) txt += "\n\n" + r.Aviso;
        return ("SINCRONIZAÇÃO CONCLUÍDA", txt);
    }

    /// <summary>
    /// Envia na hora os consignados pendentes; sem internet ou sem token fica na fila.
    /// </summary>
    private async Task EmpurrarAgoraAsync()
    {
        if (!NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(_api.Token)) return;
        try { await _sync.EnviarAsync(); _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Empurra na hora a devolução do consignado informado; sem internet ou sem token não faz nada.
    /// </summary>
    private async Task EmpurrarDevolucaoAsync(long cod)
    {
        if (!NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(_api.Token)) return;
        await _sync.EmpurrarAgoraAsync(cod);
        try { _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync(); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    /// <summary>
    /// The status text is replaced while sending and restored in finally whatever happens; errors
    /// are ignored so the import still opens.
    /// </summary>
    private async Task EmpurrarFilaAsync()
    {
        if (!NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(_api.Token)) return;
        var antes = _vm.Situacao;
        try
        {
            _vm.Situacao = "Aguarde, sincronizando…";
            await new ServicoEnvioPendentes(_api, _fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _usuario.Id, null, null, null).EnviarAsync();
            _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        finally { _vm.Situacao = antes; }
    }

    /// <summary>
    /// After a save, this exits as concluded. Unsaved items or a prepared entry need confirmation.
    /// Table prices are undone so the main sale gets its items back at their original prices. The
    /// result reports true when any document was saved earlier on this screen.
    /// </summary>
    private async Task VoltarAsync()
    {
        if (_salvo != null) { await ConcluirAsync(); return; }
        if ((_vm.TemItens || _vm.TemEntradaPreparada) && !await ConfirmacaoWindow.PerguntarAsync(_janela,
                "VOLTAR", "Sair sem salvar as alterações do consignado? A venda principal será preservada.")) return;
        ItensDocumentoTela.DesfazerTabelaPreco(_vm.Itens);
        _vm.TabelaUmAtiva = true;
        _janela.Concluir(new ResultadoOrcamento(_salvouNaTela));
    }

    /// <summary>
    /// The amounts come from the saved local document, and quantities are printed as Saldo. The
    /// full customer record is looked up only when the document has a customer; the name falls back
    /// to the typed text and the address is added only when the parameter asks for it.
    /// </summary>
    private async Task<DadosCupomConsignado> DadosImpressaoAsync()
    {
        var o = await _repo.DetalharAsync(_salvo!.CodOrcamento) ?? throw new InvalidOperationException("O consignado salvo não foi encontrado no banco local.");
        var cliente = _documentoSalvo!.CodCliente is {} codCliente
            ? await _clientes.BuscarPessoaCompletaAsync(codCliente)
            : null;
        var endereco = cliente != null && _imprimeEnderecoCliente
            ? new EnderecoClienteCupom(cliente.Fantasia, cliente.Endereco, cliente.NumeroEndereco,
                cliente.Complemento, cliente.Bairro, cliente.Cep, cliente.CidadeNome, cliente.CidadeUf, cliente.Telefone, cliente.Celular)
            : null;
        return new DadosCupomConsignado(_salvo.NumOrcamento, _caixa, o.Resumo.DataOrcamento, DateTime.Now,
            _vm.VendedorSelecionado?.Vendedor.Nome ?? "", _usuario.Email, cliente?.Nome ?? _vm.ClienteTexto, cliente?.Cpf ?? "", endereco,
            o.Itens.Select(i => new ItemCupomConsignado(i.CodInterno, i.Descricao, i.Marca, i.Saldo, i.Unidade,
                i.ValUnitarioBruto, i.ValDescontoItem, i.ValDescontoVenda, i.ValAcrescimoVenda, i.Total)).ToArray(),
            o.Itens.Sum(i => i.Total), o.Itens.Sum(i => i.ValDescontoVenda), o.Itens.Sum(i => i.ValAcrescimoVenda),
            _vm.Observacao.Trim(), _config.ObsCupom);
    }

    /// <summary>
    /// The phone field is prefilled with the customer's mobile number, and cancelling it returns
    /// false, which stops SalvarAsync before the screen resets. The coupon is rendered as an A4 PDF
    /// and uploaded to obtain a link.
    /// </summary>
    private async Task<bool> CompartilharAsync(DadosCupomConsignado dados)
    {
        var dadosCliente = _documentoSalvo?.CodCliente is { } codCliente
            ? await _clientes.BuscarPessoaCompletaAsync(codCliente)
            : null;
        if (await ConfirmaWhatsAppWindow.PedirAsync(_janela, dadosCliente?.Celular ?? "") is not { } celular) return false;
        var loja = await new LojaRepositorio(_fabrica).BuscarCabecalhoAsync(_usuario.CodEmpresa, _usuario.CodLoja)
                   ?? throw new InvalidOperationException("Cadastro da loja não encontrado.");
        var cabecalho = new CabecalhoLoja(loja.RazaoSocial, loja.Cnpj, loja.Endereco, loja.Numero,
            loja.Complemento, loja.Bairro, loja.Cep, loja.Cidade, loja.Uf, loja.Fantasia, loja.Telefone, loja.Celular);
        // A new Guid name in a subfolder of the temp directory keeps concurrent shares from
        // overwriting each other's file.
        var arquivo = Path.Combine(Path.GetTempPath(), "IxbemexPdv", Guid.NewGuid().ToString("N") + ".pdf");
        var paginas = CupomConsignado.MontarFolha(dados, cabecalho, FormatoImpressao.A4,
            LogoDaLoja.Caminho(_usuario.CodEmpresa, _usuario.CodLoja), 300);
        try
        {
            if (SaidaDeImpressao.SalvarPdf(arquivo, paginas, "Consignado") is { } erroPdf)
                throw new InvalidOperationException(erroPdf);
            var servico = new ServicoCompartilhamento(_api);
            if (await servico.UploadCupomAsync(_caixa, arquivo) is not { } link)
                throw new InvalidOperationException(servico.UltimoErro);
            var saudacao = ServicoCompartilhamento.Saudacao(dados.NomeCliente);
            var empresa = string.IsNullOrWhiteSpace(cabecalho.Fantasia) ? cabecalho.RazaoSocial : cabecalho.Fantasia;
            var mensagem = $"{saudacao}\r\nSegue o comprovante de CONSIGNADO gerado pela empresa: *{empresa}*";
            var config = await new ConfigMaquinaRepositorio(_fabrica).LerAsync();
            // The machine configuration chooses the route: the WhatsApp API sends a text message
            // and then the file link to the number with 55 prepended, while the other route opens
            // a WhatsApp link through the shell.
            if (config.WhatsAppPelaApi)
            {
                using var api = new ServicoWhatsAppIxbemex(Pdv.Dados.Configuracao.ConfiguracaoPdv.CarregarProcurandoAcima().WhatsAppIxbemex);
                if (!api.Configurado) throw new InvalidOperationException("A API de WhatsApp não está configurada. O consignado está salvo e pode ser enviado novamente.");
                if (!await api.EnviarTextoAsync(_usuario.CodEmpresa, _usuario.CodLoja, "55" + celular, mensagem) ||
                    !await api.EnviarArquivoAsync(_usuario.CodEmpresa, _usuario.CodLoja, "55" + celular, "CONSIGNADO", link))
                    throw new InvalidOperationException(api.UltimoErro);
                await AvisarAsync("Comprovante de consignado enviado com sucesso!");
            }
            else
            {
                Process.Start(new ProcessStartInfo(ServicoCompartilhamento.LinkWhatsApp(celular,
                    $"{saudacao} Segue o comprovante do CONSIGNADO gerado pela empresa: *{empresa}* - {link}"))
                { UseShellExecute = true });
            }
            return true;
        }
        finally { foreach (var p in paginas) p.Dispose(); try { File.Delete(arquivo); } catch (IOException) { } }
    }
}
