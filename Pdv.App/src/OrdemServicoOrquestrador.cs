/*
 * Runs the service-order screen. It creates one window and one view model each time the screen
 * opens, and connects every window callback to a private handler here. It also holds the shared
 * state: the busy flag, whether loading finished, and a one-time action that empties the cashier
 * cart. Most actions go through ExecutarAsync, which shows any exception as a screen error and
 * refuses to start while another action runs. Saving and invoicing first write the order locally,
 * then empty the cart, push the order when online, and finally print, share or open sale
 * finalisation; failures after the write become notices. Importing pushes the pending queue, lets
 * the user pick an existing order and loads it for editing.
 */
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados;
using Pdv.Dados.Conexao;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Repositorios;
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Marca;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos;
using Pdv.Sync.Api;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Timers;

namespace Pdv.App;

/// <summary>
/// Liga a tela de ordem de serviço aos repositórios e à API: leva o cupom do caixa para dentro da OS,
/// grava no banco local, envia ao ERP quando há rede e imprime ou compartilha o comprovante.
/// </summary>
public sealed class OrdemServicoOrquestrador
{
    /// <summary>
    /// Connection factory shared by every repository, service and child window this class creates.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    /// <summary>
    /// Cashier number. It is passed to the receipts repository, printing, the sharing upload, the
    /// parameter lookup and sale finalisation.
    /// </summary>
    private readonly int _caixa;
    private readonly ConfiguracaoVenda _config;
    private readonly OrdemServicoRepositorio _repo;
    private readonly ProdutoVendaRepositorio _produtos;
    private readonly ClienteRepositorio _clientes;
    private readonly RecebimentoRepositorio _clientesFinanceiros;
    private readonly VeiculoRepositorio _veiculos;
    private readonly ServicoOrdemServico _sync;
    /// <summary>
    /// The window is created together with the object, so each AbrirAsync call gets a fresh window
    /// and view model.
    /// </summary>
    private readonly OrdemServicoWindow _janela = new();
    private readonly OrdemServicoViewModel _vm;
    /// <summary>
    /// Optional source sale. Its seller, customer and note fill only the fields still empty once
    /// loading ends.
    /// </summary>
    private readonly VendaDuplicada? _vendaDuplicada;
    /// <summary>
    /// Set only when the cashier cart had items. It is cleared just before its first run and when
    /// an order is imported, so the cart is emptied at most once per opening.
    /// </summary>
    private Func<Task>? _esvaziarCupom;
    /// <summary>
    /// When null, invoicing is reported as unavailable and FaturarAsync does nothing. When set, its
    /// block reason also stops ImportarAsync.
    /// </summary>
    private readonly CaixaDoFaturamentoOs? _faturamento;
    /// <summary>
    /// True only after CarregarAsync finishes without an exception. Until then, saving, importing
    /// and invoicing reload first.
    /// </summary>
    private bool _carregado;

    /// <summary>
    /// Prefix only; the exception message of the failed cart emptying is appended to it.
    /// </summary>
    public const string MsgLimpezaTemporariaFalhou = "A ordem de serviço foi salva e o cupom do caixa foi esvaziado, mas a limpeza temporária falhou: ";
    public const string MsgClienteCadastradoNaoChegou = "O cliente foi cadastrado no ERP, mas ainda não chegou a este caixa. Escolha-o na lista depois da próxima carga de clientes.";
    public const string MsgOsSumiu = "A ordem de serviço salva não foi encontrada no banco local.";

    /// <summary>
    /// Private, so AbrirAsync is the only way in, and it decides whether the cart-emptying delegate
    /// is passed.
    /// </summary>
    private OrdemServicoOrquestrador(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario, int caixa, ConfiguracaoVenda config, VendaDuplicada? vendaDuplicada, Func<Task>? esvaziarCupom, CaixaDoFaturamentoOs? faturamento)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _caixa = caixa;
        _config = config;
        _vendaDuplicada = vendaDuplicada;
        _esvaziarCupom = esvaziarCupom;
        _faturamento = faturamento;
        // Every repository is scoped to the user's company and store. The order repository,
        // receipts repository and sync service also carry the user id.
        _repo = new OrdemServicoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, usuario.Id);
        _produtos = new ProdutoVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _clientes = new ClienteRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _clientesFinanceiros = new RecebimentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, caixa, usuario.Id);
        _veiculos = new VeiculoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _sync = new ServicoOrdemServico(api, fabrica, usuario.CodEmpresa, usuario.CodLoja, usuario.Id);
        // The seller and responsible-person requirements and the equipment label come from the
        // sale configuration and its business branch; the opening key is "F7" only for the
        // MapaAtalhos clothing branch.
        _vm = new OrdemServicoViewModel
        {
            ObrigarVendedor = config.FlgObrigarVendedor,
            ObrigarResponsavel = config.FlgObrigaResponsavelOs,
            Equipamento = OrdemServicoRepositorio.EquipamentoDoRamo(config.RamoAtividade),
            TeclaAbertura = config.RamoAtividade == Pdv.Nucleo.Atalhos.MapaAtalhos.RamoVestuario ? "F7" : "F5",
            FaturarDisponivel = faturamento is not null,
            BuscarClientePorCodigo = async codigo => await _clientesFinanceiros.BuscarClientePorCodigoAsync(codigo)
        };
        _janela.DataContext = _vm;

        // Text that parses as a long is sent both as a customer code and as free text; otherwise
        // the code is null. Customers with a blank name are dropped from the results.
        _janela.BuscarClientes = async texto => (await _clientesFinanceiros.BuscarClientesAsync(
            long.TryParse(texto, out var codigo) ? codigo : null, texto))
            .Where(c => !string.IsNullOrWhiteSpace(c.Nome)).Select(c => (object)new ClienteAmigavel(c));
        _janela.BuscarProdutos = async texto => (await _produtos.BuscarPorDescricaoAsync(texto))
            .Select(p => (object)new ProdutoAmigavel(p, MostrarTipo: true));
        _janela.BuscarResponsaveis = BuscarResponsaveisAsync;
        _janela.BuscarCodigo = BuscarCodigoAsync;
        // Callbacks that return a bool use a captured flag that is set only at the end of the
        // action. They therefore return false both when the action threw and when ExecutarAsync
        // skipped it because the screen was busy.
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
        // Each of these actions runs through ExecutarAsync, so only one runs at a time and its
        // errors show on the screen.
        _janela.Salvar = () => ExecutarAsync(() => SalvarAsync(false));
        _janela.SalvarWhatsApp = () => ExecutarAsync(() => SalvarAsync(true));
        _janela.Faturar = () => ExecutarAsync(FaturarAsync);
        _janela.Desconto = () => ExecutarAsync(DescontoAsync);
        _janela.Importar = () => ExecutarAsync(ImportarAsync);
        _janela.Sincronizar = () => ExecutarAsync(SincronizarAsync);
        _janela.Voltar = () => ExecutarAsync(VoltarAsync);
        _janela.CadastrarCliente = () => ExecutarAsync(CadastrarClienteAsync);
        // Vehicle lookups call the repository directly, without ExecutarAsync's busy guard or
        // error capture. The client, product and responsible-person searches are wired the same
        // way.
        _janela.BuscarVeiculos = (texto, dono) => _veiculos.BuscarAsync(texto, dono);
        _janela.ListarVeiculos = dono => _veiculos.ListarAsync(dono);
        _janela.CadastrarVeiculo = async () =>
        {
            var cadastrou = false;
            await ExecutarAsync(async () => cadastrou = await CadastrarVeiculoAsync());
            return cadastrou;
        };
        // The campo string selects the edit: "descontoItem" and "unitarioItem" are handled
        // specially, and any other value is treated as a quantity.
        _janela.Editar = (item, texto, campo) => ExecutarAsync(() => EditarAsync(item, texto, campo));
        _janela.Remover = item => ExecutarAsync(() => RemoverAsync(item));
        _janela.AbrirDetalhe = item => ExecutarAsync(() => AbrirDetalheAsync(item));
    }

    /// <summary>Abre a tela de ordem de serviço com o cupom do caixa como carrinho.</summary>
    public static async Task AbrirAsync(Avalonia.Controls.Window dono, FabricaConexao fabrica, ClienteApi api,
        UsuarioLocal usuario, int caixa, IReadOnlyList<ItemVenda> itensDoCupom, ConfiguracaoVenda config,
        VendaDuplicada? vendaDuplicada, Func<Task> esvaziarCupom, CaixaDoFaturamentoOs? caixaDoFaturamento = null)
    {
        // An empty cart gets no emptying delegate, so a save from this opening never calls
        // esvaziarCupom.
        var orquestrador = new OrdemServicoOrquestrador(fabrica, api, usuario, caixa, config, vendaDuplicada,
            itensDoCupom.Count > 0 ? esvaziarCupom : null, caixaDoFaturamento);
        // The cart is copied before the window opens. Items without a type get the type found in
        // the product register.
        orquestrador._vm.CopiarCarrinho(itensDoCupom, await orquestrador.TiposDoCadastroAsync(itensDoCupom));
        // Loading waits for Opened so the window can host dialogs. MostrarErroAsync then shows any
        // load error, and Enter closes it.
        orquestrador._janela.Opened += async (_, _) =>
        {
            await orquestrador.ExecutarAsync(orquestrador.CarregarAsync);
            await orquestrador._janela.MostrarErroAsync(enterFecha: true);
            orquestrador._janela.FocarInicio();
        };
        // Completes only when the modal window closes.
        await DialogoModal.MostrarAsync(orquestrador._janela, dono);
    }

    /// <summary>Busca no cadastro o tipo dos itens do cupom que vieram sem tipo.</summary>
    private async Task<IReadOnlyDictionary<long, string>> TiposDoCadastroAsync(IReadOnlyList<ItemVenda> itens)
    {
        var tipos = new Dictionary<long, string>();
        // Only items whose TpoRegistro is blank after trimming are looked up, and each PLU only
        // once thanks to Distinct. PLUs with no active product are left out of the map.
        foreach (var plu in itens.Where(i => i.TpoRegistro.Trim().Length == 0).Select(i => i.CodPlu).Distinct())
        {
            var produto = await _produtos.BuscarAtivoPorPluAsync(plu);
            if (produto is not null) tipos[plu] = produto.TpoRegistro;
        }
        return tipos;
    }

    /// <summary>
    /// Fills the lookup lists. Steps run one after another; if any throws, _carregado stays false
    /// and ExecutarAsync puts the F3 retry hint in the status.
    /// </summary>
    private async Task CarregarAsync()
    {
        _vm.Situacao = "Carregando dados da ordem de serviço…";
        var vendedores = await _clientes.VendedoresAsync();
        var status = await _repo.StatusAsync();
        var termos = await _repo.TermosGarantiaAsync();
        _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        _janela.FocoNoItemDepoisDeIncluir =
            (await new ConfigMaquinaRepositorio(_fabrica).LerAsync()).FocoPrincipal == 1;

        _vm.Vendedores.Clear();
        foreach (var vendedor in vendedores) _vm.Vendedores.Add(new VendedorAmigavel(vendedor));

        _vm.Status.Clear();
        // Entries with a blank description are skipped, for statuses here and for warranty terms
        // below.
        foreach (var item in status.Where(s => !string.IsNullOrWhiteSpace(s.Descricao))) _vm.Status.Add(new StatusAmigavel(item));

        _vm.Termos.Clear();
        foreach (var termo in termos.Where(t => !string.IsNullOrWhiteSpace(t.Descricao))) _vm.Termos.Add(new TermoGarantiaAmigavel(termo));

        _janela.DefinirDatasVazias(DateTime.Today, DateTime.Today);
        // Must run after the sellers list is filled, because the source sale's seller is searched
        // in _vm.Vendedores.
        await PreencherDaVendaDuplicadaAsync();
        _carregado = true;
        // Only at this point is the screen marked loaded and the status set back to the mode text.
        _vm.Situacao = _vm.ModoTexto;
    }

    /// <summary>
    /// O pré-preenchimento só vale para campos ainda vazios: o que já estiver escolhido aqui não é trocado.
    /// </summary>
    private async Task PreencherDaVendaDuplicadaAsync()
    {
        var duplicada = _vendaDuplicada;
        if (duplicada is null) return;
        // A seller code of zero or less, or a code missing from the loaded list, gives null.
        var vendedor = duplicada.CodVendedor <= 0 ? null
            : _vm.Vendedores.FirstOrDefault(v => v.Vendedor.CodVendedor == duplicada.CodVendedor);
        // The customer is fetched only when the source has a positive code and the screen has
        // neither a chosen customer nor typed customer text.
        var cliente = duplicada.CodCliente > 0 && _vm.Cliente is null && string.IsNullOrWhiteSpace(_vm.ClienteTexto)
            ? await _clientesFinanceiros.BuscarClientePorCodigoAsync(duplicada.CodCliente) : null;
        _vm.PreencherVazios(vendedor, cliente, duplicada.Observacao);
    }

    /// <summary>
    /// Runs one screen action at a time. A call made while Ocupado is true returns at once without
    /// running anything, including a call made from inside another action; SalvarAsync and the
    /// others call CarregarAsync directly, so it still runs. Exceptions other than
    /// OutOfMemoryException become the screen error, and the busy flag is cleared in every case.
    /// </summary>
    private async Task ExecutarAsync(Func<Task> acao)
    {
        if (_vm.Ocupado) return;
        _vm.Ocupado = true;
        try
        {
            _vm.LimparErro();
            await acao();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            _vm.InformarErro(erro.Message);
            // A failure before the first full load leaves the retry hint as the status.
            if (!_carregado) _vm.Situacao = "Não foi possível carregar os dados. F3 tenta novamente.";
        }
        finally
        {
            _vm.Ocupado = false;
        }
    }

    /// <summary>Busca os responsáveis pelo texto, sem os de nome vazio.</summary>
    private async Task<IEnumerable<object>> BuscarResponsaveisAsync(string texto)
        => (await _repo.ResponsaveisAsync(texto)).Where(r => !string.IsNullOrWhiteSpace(r.Nome)).Select(r => (object)new ResponsavelAmigavel(r));

    /// <summary>Leva o produto e o preço à linha de entrada: promoção vigente ou, quando o parâmetro pedir, a escolha do preço 2.</summary>
    private async Task PreencherProdutoAsync(ProdutoParaVenda p)
    {
        var preco = p.ValVenda;
        // An active promotion wins and skips the second-price dialog.
        if (PrecificacaoItem.PromocaoVigente(p, DateTime.Now))
        {
            preco = p.ValVendaPromocao;
        }
        else if (_config.FlgDialogPreco2 && p.ValVendaDois > 0m)
        {
            // Example: ValVenda 10, ValVendaDois 8, flag on and no promotion. The dialog opens;
            // cancelling it returns null, and the price stays 10.
            preco = await PrecoVendaWindow.EscolherAsync(_janela, p.ValVenda, p.ValVendaDois, p.Descricao) ?? preco;
        }
        _vm.PrepararEntrada(new ProdutoAmigavel(p, MostrarTipo: false), preco);
        // The product text is set after PrepararEntrada, so the entry shows the description.
        _vm.ProdutoTexto = p.Descricao;
    }

    private async Task<bool> BuscarCodigoAsync(string codigo)
    {
        var encontrou = false;
        await ExecutarAsync(async () =>
        {
            // Not finding the product becomes an exception, so ExecutarAsync shows it and the
            // method returns false.
            var produto = await _produtos.BuscarAutoAsync(codigo)
                ?? throw new InvalidOperationException("Nenhum Produto encontrado!");
            await PreencherProdutoAsync(produto);
            encontrou = true;
        });
        return encontrou;
    }

    /// <summary>Inclui a linha da entrada e reaplica as faixas de preço por quantidade da família.</summary>
    private async Task<bool> IncluirAsync()
    {
        // Checks run in this order: entry validation, minimum price, stock, kit, extra
        // description. Any refusal returns false and leaves the entry as typed.
        if (!_vm.ValidarEntrada(out var e)) return false;
        var p = e.Produto.Produto;

        // Mesma barreira da venda no caixa: preço abaixo do mínimo não entra.
        if (_config.FlgBloquearVendaAbaixo)
        {
            // Any verdict other than Ok shows its message and stops the inclusion.
            var preco = RegistroDeItem.PrecoNaoAbaixoDoMinimo(e.ValorUnitario, p, DateTime.Now);
            if (preco.Veredicto != VeredictoRegistro.Ok)
            {
                _vm.InformarErro(preco.Mensagem);
                return false;
            }
        }

        // Mesma regra da venda no caixa: estoque do local, mas só quando o parâmetro pede e é produto.
        if (_config.FlgValidarEstoqueVenda && p.TpoRegistro.Trim() == "P" && !_vm.EstoquePermite(
            p.CodPlu, e.Quantidade, await _produtos.EstoqueLocalAsync(p.CodPlu))) return false;

        // A kit never becomes a line of its own. With components it goes through IncluirKitAsync;
        // with none, the entry is cleared and true is returned without adding anything.
        if (p.FlgKit)
        {
            var componentes = await _produtos.KitItensAsync(p.CodPlu);
            if (componentes.Count > 0) return await IncluirKitAsync(componentes, e.Quantidade);
            _vm.LimparEntrada();
            _vm.ProdutoTexto = "";
            return true;
        }
        // Descrição adicional pedida pelo próprio produto, antes de entrar.
        string? descricaoAdicional = null;
        if (p.FlgDialogDescricao)
        {
            descricaoAdicional = await DescricaoAdicionalWindow.PedirAsync(_janela, p.Descricao);
            // Cancelling the description dialog (null) stops the inclusion.
            if (descricaoAdicional is null) return false;
        }

        // The typed total is passed only when the user typed it; otherwise null is passed.
        _vm.Adicionar(_vm.NovaLinha(p, e.Quantidade, e.ValorUnitario, _vm.TotalEntradaDigitado ? e.Total : null,
            descricaoAdicional));
        // Repricing runs after the line is added, so the tiers see the new family quantity on
        // screen.
        await ReprecificarFamiliaAsync(p);
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
        return true;
    }

    /// <summary>
    /// Explode o kit em várias linhas de uma vez: se algum componente faltar, nenhum item do kit entra.
    /// </summary>
    private async Task<bool> IncluirKitAsync(IReadOnlyList<ComponenteKit> componentes, decimal quantidadeDigitada)
    {
        var produtos = new List<ProdutoParaVenda>(componentes.Count);
        foreach (var componente in componentes)
            produtos.Add(await _produtos.BuscarAutoAsync(ExplosaoKit.CodigoDoComponente(componente)));
        var montado = ExplosaoKit.Montar(componentes, produtos, quantidadeDigitada, DateTime.Now);
        // The exception is thrown before any line is added, so the screen is left unchanged.
        if (!montado.Completo) throw new InvalidOperationException(
            $"KIT não incluído. {montado.Faltando} componente(s) não puderam ser incluído(s). " +
            "Nenhum item desse KIT permaneceu na ordem de serviço.");

        var novos = new List<ItemOrcamentoTela>(montado.Linhas.Count);
        foreach (var linha in montado.Linhas)
        {
            string? descricaoAdicional = null;
            if (linha.Produto.FlgDialogDescricao)
            {
                descricaoAdicional = await DescricaoAdicionalWindow.PedirAsync(_janela, linha.Produto.Descricao);
                // Lines are only collected here. Cancelling any one description returns false
                // before AdicionarVarios, so no part of the kit enters.
                if (descricaoAdicional is null) return false;
            }
            novos.Add(_vm.NovaLinha(linha.Produto, linha.Quantidade, linha.PrecoUnitario, null, descricaoAdicional));
        }
        _vm.AdicionarVarios(novos);
        // All lines are added first, then each line reprices its own family.
        foreach (var linha in novos) await ReprecificarFamiliaAsync(linha.Produto);
        _vm.LimparEntrada();
        _vm.ProdutoTexto = "";
        return true;
    }

    /// <summary>Aplica as faixas de preço por quantidade da família do produto.</summary>
    private async Task ReprecificarFamiliaAsync(ProdutoParaVenda p)
    {
        // The family key is CodPai when positive, otherwise the product's own CodPlu. Example:
        // CodPlu 121 with CodPai 120 reads the tiers of 120. With no tiers, prices stay as they
        // are.
        var faixas = await _produtos.FaixasPrecoQuantidadeAsync(p.CodPai > 0 ? p.CodPai : p.CodPlu);
        if (faixas.Count > 0) _vm.AplicarPrecoPorQuantidade(p.CodPlu, p.CodPai, faixas);
    }

    private async Task RemoverAsync(ItemOrcamentoTela item)
    {
        _vm.Remover(item);
        // Removing a line lowers the family quantity, so the tiers are applied again to the
        // remaining lines.
        await ReprecificarFamiliaAsync(item.Produto);
    }

    private async Task EditarAsync(ItemOrcamentoTela item, string texto, string campo)
    {
        // Desconto no item pede a autorização do fiscal quando o parâmetro exige; o preço unitário respeita o mínimo.
        if (campo == "descontoItem")
        {
            // Authorization is asked only when the text parses, the discount is positive, differs
            // from the current one, and the gross unit price is positive. Example: a discount of 5
            // on a gross price of 50 asks for 10 percent.
            if (_vm.LerDescontoItem(item, texto, out var desconto)
                && desconto > 0m && desconto != item.DescontoItem && item.ValUnitarioBruto > 0m
                && !await AutorizarDescontoAsync(_janela, desconto / item.ValUnitarioBruto * 100m))
            {
                // When refused, the item's texts go back to their previous values and no discount
                // is applied.
                item.RestaurarTextos();
                return;
            }
            _vm.AplicarDescontoItem(item, desconto);
        }
        else if (campo == "unitarioItem")
        {
            // The minimum stays 0 when blocking is off or the product is no longer active in the
            // register.
            var minimo = 0m;
            if (_config.FlgBloquearVendaAbaixo)
            {
                var produto = await _produtos.BuscarAtivoPorPluAsync(item.Produto.CodPlu);
                if (produto is not null) minimo = PrecificacaoItem.MenorPrecoPermitido(produto, DateTime.Now);
            }
            _vm.DefinirUnitario(item, texto, minimo);
        }
        else
        {
            _vm.DefinirQuantidade(item, texto);
            // Only quantity edits reprice the family.
            await ReprecificarFamiliaAsync(item.Produto);
        }
    }

    private async Task AbrirDetalheAsync(ItemOrcamentoTela item)
    {
        var resultado = await DetalheItemOsWindow.PedirAsync(_janela, item, BuscarResponsaveisAsync, _vm.ObrigarResponsavel);
        // A null result means the detail dialog closed without confirming, so the item is left
        // untouched.
        if (resultado is not null) _vm.AplicarDetalhe(item, resultado.CodResponsavel, resultado.NomeResponsavel, resultado.Problema, resultado.Solucao);
    }

    private async Task DescontoAsync()
    {
        // The message is thrown so ExecutarAsync shows it as the screen error.
        if (_vm.Itens.Count == 0) throw new InvalidOperationException("Obrigatorio ter ao menos um item inserido para poder dar desconto / acréscimo!");
        var preferencias = PreferenciasLocais.Ler();
        // The last chosen split mode is read from local preferences and passed in, together with
        // the fiscal authorization callback.
        var resultado = await DescontoAcrescimoWindow.PedirOsAsync(_janela, _vm.BasesDoRateio(), RateioDaOrdemServico.Lido(preferencias.RateioOs), AutorizarDescontoAsync);
        preferencias.RateioOs = (int)resultado.Rateio;
        preferencias.Gravar();
        // The split mode is saved even when the dialog was cancelled. A null Pedido means there is
        // nothing to distribute.
        if (resultado.Pedido is { } pedido) _vm.RatearDescontoAcrescimo(resultado.Rateio, pedido.ValDesconto, pedido.ValAcrescimo);
    }

    /// <summary>Pede a autorização do fiscal de caixa para o desconto quando o parâmetro exigir.</summary>
    private async Task<bool> AutorizarDescontoAsync(Avalonia.Controls.Window dona, decimal percentual)
    {
        // No dialog opens when the parameter is off or the percent is zero or less. Otherwise the
        // discount is approved only when the fiscal window returns a non-null result.
        if (!_config.FlgExigeFiscalDesconto || percentual <= 0m) return true;
        return await FiscalCaixaWindow.PedirAsync(dona, new FiscalCaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja),
            _config.FlgExigeCartaoFiscal, FuncaoFiscal.Desconto, percentual) is not null;
    }

    /// <summary>
    /// Abre o cadastro de cliente e, se o cliente novo já estiver neste caixa, o escolhe na ordem de serviço.
    /// </summary>
    private async Task CadastrarClienteAsync()
    {
        ClienteFinanceiro? cliente = null;
        long? cadastrado = null;
        // The callback receives the new id. If it never fires, cadastrado stays null and the
        // method ends without a message.
        await new ClientesOrquestrador(_fabrica, _api, _usuario, _caixa).AbrirCadastroAsync(_janela, null, id => cadastrado = id);
        if (cadastrado is null) return;
        // A non-positive id, or an id not yet found among local customers, ends with the notice
        // instead of a selection.
        if (cadastrado is not > 0 || (cliente = await _clientesFinanceiros.BuscarClientePorCodigoAsync(cadastrado.Value)) is null)
        {
            // O cliente recém-cadastrado só chega a este caixa na próxima carga de clientes.
            _vm.InformarErro(MsgClienteCadastradoNaoChegou);
            return;
        }
        _vm.Cliente = new ClienteAmigavel(cliente);
        _vm.ClienteTexto = cliente.Nome;
    }

    /// <summary>
    /// Cadastra um veículo para o proprietário da busca e o escolhe na ordem de serviço.
    /// </summary>
    private async Task<bool> CadastrarVeiculoAsync()
    {
        // The owner comes from the current vehicle search. A null result means the registration
        // was cancelled.
        var cadastrado = await CadVeiculoOrquestrador.AbrirAsync(_janela, _fabrica, _api, _usuario,
            _vm.CodProprietarioDaBusca, _caixa);
        if (cadastrado is null) return false;
        await _vm.EscolherVeiculo(cadastrado);
        return true;
    }

    private async Task SalvarAsync(bool whatsApp)
    {
        // Reloads when the first load failed, so the lists and the loaded flag are in place before
        // the document is built.
        if (!_carregado) await CarregarAsync();
        // faturar: false marks a plain save; FaturarAsync passes true.
        var documento = _vm.MontarDocumento(faturar: false);
        _vm.Situacao = "Gravando a ordem de serviço…";

        OrdemServicoGravada gravada;
        try
        {
            // A write failure resets the status and rethrows so ExecutarAsync shows it. Nothing
            // after the write runs.
            gravada = await _repo.GravarAsync(documento);
        }
        catch (Exception erroGravar) when (erroGravar is not OutOfMemoryException)
        {
            _vm.Situacao = _vm.ModoTexto;
            throw;
        }
        // Keeps the saved id as the order being edited.
        _vm.CodOsEmEdicao = gravada.CodOs;

        // A ordem já está gravada: daqui em diante a limpeza do cupom e a impressão viram avisos.
        var avisos = new List<string>();
        if (_esvaziarCupom is { } esvaziar)
        {
            // Cleared before the call, so even a failed emptying is never retried by a later save.
            _esvaziarCupom = null;
            try
            {
                await esvaziar();
            }
            catch (Exception erroEsvaziar) when (erroEsvaziar is not OutOfMemoryException)
            {
                avisos.Add(MsgLimpezaTemporariaFalhou + erroEsvaziar.Message);
            }
        }

        _vm.Situacao = "Aguarde: enviando a ordem de serviço ao ERP…";
        // The status is set first so it is visible while the push runs.
        await EmpurrarAgoraAsync(gravada.CodOs);

        _vm.Situacao = whatsApp ? "Preparando o comprovante para o WhatsApp…" : "Imprimindo a ordem de serviço…";
        string? erroImpressao = null;
        try
        {
            // Print data are read back from the local database using the saved id.
            var dadosImpressao = await ImpressaoOrdemServico.LerAsync(_fabrica, _usuario, _config.RamoAtividade, gravada.CodOs);
            if (whatsApp)
            {
                // Any text returned by sharing is shown as a notice, including the success
                // message.
                var erroEnvio = await CompartilharAsync(dadosImpressao);
                if (erroEnvio is not null) avisos.Add(erroEnvio);
            }
            else await ImpressaoOrdemServico.ImprimirAsync(
                new ImpressaoDeCupom(_fabrica, _usuario, _caixa), _janela, dadosImpressao, erro => erroImpressao = erro);
        }
        catch (Exception erroImprimir) when (erroImprimir is not OutOfMemoryException)
        {
            // Exceptions from reading, sharing or printing end up in the same error text as a
            // printer callback error.
            erroImpressao = erroImprimir.Message;
        }
        // The printing error is prefixed with the message that the order was already saved.
        if (erroImpressao is not null) avisos.Add("A ordem de serviço já foi salva. " + erroImpressao);

        // The screen resets for a new order before the notices appear.
        _vm.LimparParaNovo();
        _janela.PrepararProximo();
        // A failure while refreshing the pending counter is ignored.
        try { _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync(); } catch (Exception erro) when (erro is not OutOfMemoryException) { }
        _vm.Situacao = _vm.ModoTexto;
        // Notices are shown one after another, each one awaited.
        foreach (var aviso in avisos) await AvisoWindow.MostrarAsync(_janela, aviso, "ATENÇÃO", true);
    }

    /// <summary>
    /// Com rede e sessão na API, envia já ao ERP a ordem de serviço recém-gravada.
    /// </summary>
    private async Task EmpurrarAgoraAsync(long codOs)
    {
        // Without network or without an API token, nothing is sent here.
        if (!NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(_api.Token)) return;
        await _sync.EmpurrarAgoraAsync(codOs);
    }

    /// <summary>Gera o PDF da OS, sobe no servidor de compartilhamento e manda o link pela API de WhatsApp ou pelo WhatsApp Web.</summary>
    private async Task<string?> CompartilharAsync(DadosCupomOrdemServico dados)
    {
        // The dialog is prefilled with the customer's mobile number when there is one. Null means
        // the user cancelled, and SalvarAsync gets no notice.
        var celular = await ConfirmaWhatsAppWindow.PedirAsync(_janela, dados.EnderecoCliente?.Celular ?? "");
        if (celular is null) return null;
        _vm.Situacao = "Enviando a ordem de serviço pelo WhatsApp…";
        // A missing store record ends sharing with an error that SalvarAsync reports.
        var cabecalho = await new LojaRepositorio(_fabrica).BuscarCabecalhoAsync(_usuario.CodEmpresa, _usuario.CodLoja)
            ?? throw new InvalidOperationException("Cadastro da loja não encontrado.");
        var logotipo = new CabecalhoLoja(cabecalho.RazaoSocial, cabecalho.Cnpj, cabecalho.Endereco, cabecalho.Numero,
            cabecalho.Complemento, cabecalho.Bairro, cabecalho.Cep, cabecalho.Cidade, cabecalho.Uf, cabecalho.Fantasia,
            cabecalho.Telefone, cabecalho.Celular);
        // A unique file name in a subfolder of the temp directory. The finally block deletes it,
        // so it exists only for the upload.
        var arquivoPdf = Path.Combine(Path.GetTempPath(), "IxbemexPdv", Guid.NewGuid().ToString("N") + ".pdf");
        // Pages are created before the try so the finally block can dispose them.
        var paginas = ImpressaoOrdemServico.PaginasDoPdf(dados, logotipo, LogoDaLoja.Caminho(_usuario.CodEmpresa, _usuario.CodLoja));
        try
        {
            var erroPdf = SaidaDeImpressao.SalvarPdf(arquivoPdf, paginas, "Ordem de Serviço");
            // SalvarPdf reports failure as a non-null string, which becomes an exception here.
            if (erroPdf is not null) throw new InvalidOperationException(erroPdf);
            var api = new ServicoCompartilhamento(_api);
            // A null link means the upload failed; the service's last error becomes the message.
            var link = await api.UploadCupomAsync(_caixa, arquivoPdf)
                ?? throw new InvalidOperationException(api.UltimoErro);
            var saudacao = ServicoCompartilhamento.Saudacao(dados.NomeCliente);
            // The trade name is used when set, otherwise the company name.
            var nomeLoja = string.IsNullOrWhiteSpace(logotipo.Fantasia) ? logotipo.RazaoSocial : logotipo.Fantasia;
            // This machine setting decides between the messaging API and opening the link in the
            // browser.
            if ((await new ConfigMaquinaRepositorio(_fabrica).LerAsync()).WhatsAppPelaApi)
            {
                var configuracao = ConfiguracaoPdv.CarregarProcurandoAcima();
                using var whatsApp = new ServicoWhatsAppIxbemex(configuracao.WhatsAppIxbemex);
                // Returned as a notice instead of being thrown.
                if (!whatsApp.Configurado) return "A API de WhatsApp não está configurada. A ordem de serviço está salva e pode ser enviada novamente.";
                // The text is sent first, then the file link. Because of short-circuit evaluation,
                // a failed text skips the file, and either failure throws with the service's last
                // error.
                if (!await whatsApp.EnviarTextoAsync(_usuario.CodEmpresa, _usuario.CodLoja, "55" + celular,
                    ImpressaoOrdemServico.MensagemApi(saudacao, nomeLoja)) ||
                    !await whatsApp.EnviarArquivoAsync(_usuario.CodEmpresa, _usuario.CodLoja, "55" + celular,
                    "Ordem de Serviço", link))
                    throw new InvalidOperationException(whatsApp.UltimoErro);
                // This success text is returned, so SalvarAsync shows it as a notice.
                return "Comprovante de OS enviado com sucesso!";
            }
            // In the browser path the shell opens the link with the default handler, and the
            // method returns null.
            Process.Start(new ProcessStartInfo(ServicoCompartilhamento.LinkWhatsApp(celular,
                ImpressaoOrdemServico.MensagemNavegador(saudacao, nomeLoja, link))) { UseShellExecute = true });
        }
        finally
        {
            foreach (var pagina in paginas) pagina.Dispose();
            // Only IOException is ignored when deleting the file.
            try { File.Delete(arquivoPdf); } catch (IOException) { }
        }
        return null;
    }

    private async Task SincronizarAsync()
    {
        // Sends every pending order, then refreshes the counter before showing the summary.
        var resultado = await _sync.EnviarAsync();
        _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync();
        var (titulo, texto) = DescreverSincronizacao(resultado);
        await AvisoWindow.MostrarAsync(_janela, texto, titulo, true);
    }

    /// <summary>Texto e título do aviso do <see cref="SincronizarAsync"/>, sem janela nem I/O, só a decisão sobre o resultado.</summary>
    public static (string Titulo, string Texto) DescreverSincronizacao(ResultadoEnvioOrdemServico r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // With nothing pending, the title is plain and the text is the error when there is one.
        if (r.Pendentes == 0) return ("SINCRONIZAÇÃO", r.Erro.Length > 0 ? r.Erro : "Nenhuma ordem de serviço pendente para sincronizar.");

        var texto = $"Ordens de serviço pendentes no início: {r.Pendentes}\nSincronizadas: {r.Enviados}";
        // Counts orders that were neither sent nor failed. Example: Pendentes 5, Enviados 3,
        // Falhas 1 adds one such line and, because of the failure, gives the INCOMPLETA title.
        // Pendentes 4, Enviados 4, Falhas 0 with no error gives CONCLUÍDA. A zero or negative
        // count adds no line.
        var indefinidas = r.Pendentes - r.Enviados - r.Falhas;
        if (indefinidas > 0) texto += $"\nJá não estavam pendentes e não precisaram de envio: {indefinidas}";
        if (r.Falhas > 0 || r.Erro.Length > 0)
        {
            texto += $"\nContinuam pendentes desta tentativa: {r.Falhas}";
            if (r.Erro.Length > 0) texto += "\n\nMotivo: " + r.Erro;
            return ("SINCRONIZAÇÃO INCOMPLETA", texto);
        }
        return ("SINCRONIZAÇÃO CONCLUÍDA", texto);
    }

    private async Task ImportarAsync()
    {
        // Reloads when needed so the screen lists exist before an order is loaded.
        if (!_carregado) await CarregarAsync();

        var caixa = _faturamento;
        // With no invoicing cashier there is no block to check.
        var bloqueio = caixa?.MotivoDoBloqueio();
        if (bloqueio is not null) throw new InvalidOperationException(bloqueio);
        // Confirmation is asked only when the screen has items; answering no cancels the import.
        if (_vm.TemItens && !await ConfirmacaoWindow.PerguntarAsync(
            _janela, "Confirmacao", "Tem uma OS em andamento sem salvar, caso queira continuar as alterações serão perdidas, deseja continuar?")) return;

        // Pushes the pending queue; its failures are swallowed.
        await EmpurrarFilaAsync();
        // The vehicle repository is passed only when the screen shows vehicles.
        var importacao = new ImportacaoOrdemServico(_repo, _sync, _vm.MostraVeiculo ? _veiculos : null);
        // Each search checks the online state again and passes the order currently being edited.
        // Preparar loads the chosen order with its customer and products.
        var janela = new ImportarOrdemServicoWindow
        {
            DataContext = new ImportarOrdemServicoViewModel(DateTime.Today) { Oficina = _vm.MostraVeiculo },
            BuscarVeiculos = async texto => (await importacao.BuscarVeiculosAsync(texto)).Cast<object>(),
            BuscarClientes = _janela.BuscarClientes,
            Buscar = async (filtro, ct) => await importacao.BuscarAsync(filtro, await OnlineAsync(), _vm.CodOsEmEdicao, ct),
            Preparar = (escolhida, ct) => PrepararEdicaoAsync(importacao, escolhida, ct)
        };
        // Customer registration opens on top of the import window and does not use the new id.
        janela.CadastrarCliente = () => new ClientesOrquestrador(_fabrica, _api, _usuario, _caixa).AbrirCadastroAsync(janela, null);
        // Fechada sem escolha, o modal devolve nulo; o contador de pendentes é atualizado de todo modo.
        var escolhida = await DialogoModal.MostrarAsync<OrdemServicoParaEditar?>(janela, _janela);
        // Refreshed whether or not an order was picked, since the queue may have been pushed
        // above.
        try { _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync(); } catch (Exception erro) when (erro is not OutOfMemoryException) { }
        if (escolhida is null) return;

        // Na oficina, o veículo da OS vem do cadastro local.
        VeiculoOficina? veiculoDaOs = _vm.MostraVeiculo && escolhida.Ordem.Resumo.CodVeiculo > 0
            ? await _veiculos.PorIdAsync(escolhida.Ordem.Resumo.CodVeiculo) : null;
        // BloquearVendedor comes from the parameter read in PrepararEdicaoAsync.
        _vm.CarregarEdicao(escolhida.Ordem, escolhida.Cliente, escolhida.Cadastros, escolhida.BloquearVendedor);
        _vm.MostrarVeiculoDaOs(veiculoDaOs);
        // A OS importada não leva o cupom do caixa: salvá-la não o esvazia.
        _esvaziarCupom = null;
        // The window gets the start and forecast dates of the loaded order.
        _janela.PrepararEdicao(_vm.Inicio, _vm.Previsao);
    }

    /// <summary>
    /// Prepara a OS escolhida para edição: o cliente, o cadastro de cada produto e o parâmetro que trava o vendedor.
    /// </summary>
    private async Task<OrdemServicoParaEditar> PrepararEdicaoAsync(ImportacaoOrdemServico importacao,
        OrdemServicoResumo escolhida, CancellationToken ct)
    {
        // The online state is checked again at preparation time.
        var os = await importacao.PrepararAsync(escolhida, await OnlineAsync(), ct);
        // The customer is fetched only for a positive code.
        var cliente = os.Resumo.CodCliente > 0 ? await _clientesFinanceiros.BuscarClientePorCodigoAsync(os.Resumo.CodCliente, ct) : null;
        var cadastros = new Dictionary<long, ProdutoParaVenda>();
        // Products that are no longer active are left out of the map.
        foreach (var plu in os.Itens.Select(i => i.CodPlu).Distinct())
        {
            var produto = await _produtos.BuscarAtivoPorPluAsync(plu, ct);
            if (produto is not null) cadastros[plu] = produto;
        }
        var parametros = await new ParametroRepositorio(_fabrica, new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _caixa)).ObterParametrosAsync(ct);
        // The flag defaults to false when the parameter is absent.
        return new OrdemServicoParaEditar(os, cliente, cadastros, parametros.Flag("flg_nao_permitir_alterar_vendedor_orcamento_prevenda", false));
    }

    private async Task<bool> OnlineAsync()
    {
        // Short-circuit evaluation: the API is probed only when there is network and a token.
        var online = NetworkInterface.GetIsNetworkAvailable() && !string.IsNullOrWhiteSpace(_api.Token)
                     && await _api.SondarAsync(DateTime.Now);
        return online;
    }

    /// <summary>
    /// Manda a fila de pendentes antes de consultar o ERP; uma falha aqui não impede a consulta.
    /// </summary>
    private async Task EmpurrarFilaAsync()
    {
        if (!NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(_api.Token)) return;
        // The previous status is saved and restored in finally, after success or a swallowed
        // failure alike.
        var antes = _vm.Situacao;
        try
        {
            _vm.Situacao = "Aguarde, sincronizando…";
            await new ServicoEnvioPendentes(_api, _fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _usuario.Id)
                .EnviarAsync();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException) { }
        finally { _vm.Situacao = antes; }
    }

    /// <summary>
    /// Confirma antes de fechar a tela.
    /// </summary>
    private async Task VoltarAsync()
    {
        // Answering no keeps the screen open.
        if (!await ConfirmacaoWindow.PerguntarAsync(_janela, "Confirmacao",
            "Voce tem certeza que deseja fechar a tela de Ordem de Serviços?")) return;
        _janela.Concluir();
    }

    /// <summary>
    /// Grava a OS como faturada, como no <see cref="SalvarAsync"/> mas sem imprimir, e abre a finalização
    /// da venda com os itens desta ordem.
    /// </summary>
    private async Task FaturarAsync()
    {
        // Does nothing without an invoicing cashier.
        if (_faturamento is not { } caixa) return;
        if (!_carregado) await CarregarAsync();

        // faturar: true marks the saved order as invoiced.
        var documento = _vm.MontarDocumento(faturar: true);
        _vm.Situacao = "Gravando a ordem de serviço…";
        OrdemServicoGravada gravada;
        try
        {
            gravada = await _repo.GravarAsync(documento);
        }
        catch (Exception erroGravar) when (erroGravar is not OutOfMemoryException)
        {
            _vm.Situacao = _vm.ModoTexto;
            throw;
        }
        _vm.CodOsEmEdicao = gravada.CodOs;

        // Como no Salvar: a ordem já está gravada, então a limpeza do cupom vira aviso.
        var avisos = new List<string>();

        // The block state is captured before the cart is emptied, to decide later whether notices
        // are shown.
        var bloqueioAntes = caixa.MotivoDoBloqueio();

        if (_esvaziarCupom is { } esvaziar)
        {
            _esvaziarCupom = null;
            try { await esvaziar(); }
            catch (Exception erroEsvaziar) when (erroEsvaziar is not OutOfMemoryException)
            {
                avisos.Add(MsgLimpezaTemporariaFalhou + erroEsvaziar.Message);
            }
        }

        _vm.Situacao = "Aguarde: enviando a ordem de serviço ao ERP…";
        // The push happens before the detail read, as in SalvarAsync.
        await EmpurrarAgoraAsync(gravada.CodOs);

        OrdemServicoDetalhe os;
        try
        {
            // The detail is read back from the local database; a null result is treated as an
            // error.
            os = await _repo.DetalharAsync(gravada.CodOs)
                ?? throw new InvalidOperationException(MsgOsSumiu);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // When the read fails, the number shown is NumOs if positive, otherwise "PROV-" plus
            // CodOs. Example: NumOs 0 and CodOs 42 show PROV-42.
            _vm.NumeroEmEdicao = gravada.NumOs > 0
                ? gravada.NumOs.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "PROV-" + gravada.CodOs.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _vm.Situacao = _vm.ModoTexto;
            throw;
        }
        _vm.NumeroEmEdicao = os.Resumo.NumeroExibicao;
        _vm.Situacao = _vm.ModoTexto;
        // A failure while refreshing the pending counter is ignored.
        try { _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync(); } catch (Exception erro) when (erro is not OutOfMemoryException) { }

        // Os avisos só ficam calados quando o caixa passou a ficar bloqueado depois da gravação.
        if (bloqueioAntes is not null || caixa.MotivoDoBloqueio() is null)
            foreach (var aviso in avisos) await AvisoWindow.MostrarAsync(_janela, aviso, "ATENÇÃO", true);

        // The notices above are skipped only when there was no block before and there is one now.
        // Either way, a current block stops invoicing here, with its reason as the error.
        var bloqueioAgora = caixa.MotivoDoBloqueio();
        if (bloqueioAgora is not null) throw new InvalidOperationException(bloqueioAgora);
        var cadastros = new Dictionary<long, ProdutoParaVenda>();
        var fiscais = new Dictionary<long, FiscalDoItem>();
        // Inactive products are skipped, so CarrinhoDaOrdemServico.Montar receives only the
        // products found. Tax data are fetched only for a positive CodImposto.
        foreach (var plu in os.Itens.Select(i => i.CodPlu).Distinct())
        {
            var produto = await _produtos.BuscarAtivoPorPluAsync(plu);
            if (produto is null) continue;
            cadastros[plu] = produto;
            // Sem imposto cadastrado, o item segue com o fiscal padrão da finalização.
            if (produto.CodImposto > 0)
                fiscais[plu] = await _produtos.FiscalDoItemAsync(produto.CodImposto, _config.UfLoja, produto.FlgDerivadoCombustivel, 0);
        }
        var carrinho = CarrinhoDaOrdemServico.Montar(os.Itens, cadastros, fiscais);

        var resumo = os.Resumo;
        var concluida = false;
        try
        {
            // OrigemOrdemServico links the sale to this order. VendaDuplicada carries the order's
            // seller, customer and note, with empty lists.
            concluida = await FinalizacaoOsOrquestrador.AbrirAsync(_janela, _fabrica, _api, _usuario, _caixa,
                carrinho, _config, new ImpressaoDeCupom(_fabrica, _usuario, _caixa),
                new VendaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _caixa, _usuario.Id),
                caixa.BloquearVenda, new OrigemOrdemServico(resumo.CodOs, resumo.CodOsErp, resumo.NumOs),
                new VendaDuplicada(resumo.CodOs, resumo.CodVendedor, resumo.CodCliente, [],
                    [], resumo.Observacao));
        }
        finally
        {
            // Always told whether finalisation completed, even when it threw; in that case
            // concluida stays false.
            await caixa.FinalizacaoFechou(concluida);
        }
        // Caixa bloqueado depois da finalização: a tela começa uma ordem nova.
        if (caixa.MotivoDoBloqueio() is not null)
        {
            // When the cashier is blocked after finalisation, the screen resets even if the sale
            // did not complete.
            _vm.LimparParaNovo();
            _janela.PrepararProximo();
            _vm.Situacao = _vm.ModoTexto;
            try { _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync(); } catch (Exception erro) when (erro is not OutOfMemoryException) { }
            return;
        }

        // When the sale did not complete and the cashier is not blocked, the order stays on screen
        // for further editing.
        if (!concluida) return;

        // A tela começa a ordem seguinte, como no Salvar.
        _vm.LimparParaNovo();
        _janela.PrepararProximo();
        try { _vm.QtdPendentes = await _repo.PendentesDeEnvioAsync(); } catch (Exception erro) when (erro is not OutOfMemoryException) { }
        _vm.Situacao = _vm.ModoTexto;
    }
}
