using System.Globalization;
using Avalonia.Controls;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Caixa;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>
/// A venda do caixa: o carrinho, a entrada de produtos da tela de venda, o rascunho do carrinho em
/// tb_venda_temp e as telas que as teclas da venda abrem, cada uma pelo orquestrador que faz o trabalho.
/// </summary>
public sealed partial class VendaOrquestrador
{
    private static readonly CultureInfo PtBr = new("pt-BR");
    private const string OrigemLog = "Venda";

    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    private readonly int _numCaixa;
    private readonly VendaViewModel _tela;
    private readonly ProdutoVendaRepositorio _produtos;
    private readonly VendaRepositorio _vendas;
    private readonly MarcadorVendaTemporariaConcluida _marcador = new();
    private readonly BalancaDoCaixa _balanca;
    private readonly CarrinhoVenda _carrinho = new();
    private readonly List<DocumentoImportadoNoCupom> _documentos = [];
    private ConfiguracaoVenda _config = ConfiguracaoVenda.NaoCarregada;
    private MainWindow? _principal;
    private string? _bloqueioFiscal;
    private bool _encerrada;
    private int _emAndamento;
    private ClienteFinanceiro? _cliente;
    private VendaDuplicada? _duplicada;

    public VendaOrquestrador(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario, int numCaixa, VendaViewModel tela)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _numCaixa = numCaixa;
        _tela = tela;
        _produtos = new ProdutoVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        _vendas = new VendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
        _balanca = new BalancaDoCaixa(BalancaCaixa.DaConfiguracao, e => LogCarga.Gravar("Balança", e));
        _tela.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(VendaViewModel.QuantidadeAtual) or nameof(VendaViewModel.UnitarioAtual)
                or nameof(VendaViewModel.DescontoItemAtual)) RecalcularEntrada();
        };
    }

    /// <summary>Pede ao sincronizador uma rodada de NF-e agora, sem esperar o próximo ciclo.</summary>
    public Action? PedirRodadaNfe { get; set; }

    /// <summary>A preparação da venda na partida falhou: a venda fica bloqueada.</summary>
    public bool FalhouAoPreparar { get; private set; }

    public bool CarrinhoComItens => !_carrinho.Vazio;

    /// <summary>Os itens do cupom em andamento.</summary>
    public IReadOnlyList<ItemVenda> Itens => _carrinho.Itens;

    public bool ExigeCartaoFiscal => _config.FlgExigeCartaoFiscal;

    /// <summary>Uma janela ou operação da venda está em andamento: a tela não aceita teclas.</summary>
    public bool InteracaoVendaBloqueada => !_tela.InteracaoVendaHabilitada;

    public bool OperacaoEmAndamento => _emAndamento > 0 || !_tela.InteracaoVendaHabilitada;

    /// <summary>
    /// Prepara a venda na partida: a configuração, a balança, o rascunho do carrinho deixado pela
    /// sessão anterior e os avisos de NF-e. Qualquer falha bloqueia a venda.
    /// </summary>
    public async Task IniciarAsync(MainWindow principal)
    {
        _principal = principal;
        _tela.AbrirVendasPelaFaixaNfe = () => AbrirVendasAsync(principal);
        try
        {
            await RecarregarConfiguracaoAsync();
            await RelerAberturaDoCaixaAsync();
            await ReconfigurarBalancaAsync();
            await RestaurarRascunhoAsync();
            await AtualizarAvisoContingenciaAsync();
            await AtualizarAvisoNfeAsync();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar(OrigemLog, e);
            FalhouAoPreparar = true;
            BloquearPorPendenciaFiscal("Não foi possível preparar a venda: " + e.Message + " A venda foi bloqueada; reinicie o PDV.");
        }
        FocarPadrao();
    }

    /// <summary>
    /// O rascunho de uma venda já concluída (marcador gravado) é descartado; senão os itens voltam ao
    /// carrinho, com o fiscal e o cadastro relidos do produto.
    /// </summary>
    private async Task RestaurarRascunhoAsync()
    {
        if (_marcador.Existe(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa))
        {
            await _vendas.LimparTempAsync();
            _marcador.Remover(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa);
            return;
        }
        var salvos = await _vendas.CarregarTempAsync();
        foreach (var t in salvos)
        {
            var produto = await _produtos.BuscarAtivoPorPluAsync(t.CodPlu);
            _carrinho.Adicionar(new ItemVenda
            {
                Seq = t.Seq, CodPlu = t.CodPlu, CodPai = produto?.CodPai ?? 0, CodInterno = t.CodInterno,
                CodEan = t.CodEan, Descricao = t.DesProduto, Unidade = t.Unidade,
                DesTamanho = t.DesTamanho, DesCor = t.DesCor, DesMarca = t.DesMarca,
                Qtd = t.Qtd, ValVendaBruto = t.ValVendaBruto, ValVenda = t.ValVenda, ValTotalItem = t.ValTotalItem,
                ValDescontoItem = t.ValDescontoItem, ValDescontoProprio = t.ValDescontoItem,
                ValDescontoVenda = t.ValDescontoVenda, ValAcrescimoVenda = t.ValAcrescimoVenda,
                ValVendaPromocao = t.ValVendaPromocao, ValVenda1 = t.ValVenda1, ValVenda2 = t.ValVenda2,
                ValCusto = t.ValCusto, FlgMovimentaEstoque = t.FlgMovimentaEstoque,
                FlgDescricaoAdicional = t.FlgDescricaoAdicional, FlgDerivadoCombustivel = t.FlgDerivadoCombustivel,
                TpoRegistro = produto?.TpoRegistro ?? "", CodImposto = t.CodImposto, CodNcm = t.CodNcm,
                Ncm = t.NumNcm, CodCest = t.CodCest, Cest = t.NumCest,
                Fiscal = produto is null ? FiscalDoItem.Vazio : await FiscalDoAsync(produto),
                CodPreVendaLocal = t.CodPreVendaLocal, CodPreVendaErp = t.CodPreVendaErp,
                CodItemPreVenda = t.CodItemPreVenda, TpoPreVenda = t.TpoPreVenda, FlgTransformado = t.FlgTransformado,
            });
        }
        if (salvos.Count > 0)
        {
            _tela.MensagemEhErro = false;
            _tela.Mensagem = "A venda em andamento foi recuperada (" + salvos.Count + " item(ns)).";
        }
        AtualizarTela();
    }

    private async Task<FiscalDoItem> FiscalDoAsync(ProdutoParaVenda produto) =>
        produto.CodImposto > 0
            ? await _produtos.FiscalDoItemAsync(produto.CodImposto, _config.UfLoja, produto.FlgDerivadoCombustivel, produto.CodTabelaAnp)
            : FiscalDoItem.Vazio;

    /// <summary>Bloqueia a venda: nada entra nem se finaliza até a pendência fiscal ser resolvida.</summary>
    public void BloquearPorPendenciaFiscal(string motivo)
    {
        _bloqueioFiscal = motivo;
        _tela.MensagemEhErro = true;
        _tela.Mensagem = motivo;
    }

    /// <summary>
    /// Revisa o bloqueio posto por <paramref name="motivo"/>: <paramref name="restante"/> nulo o libera,
    /// senão passa a ser o texto do bloqueio. Devolve falso (nada muda) quando a venda está bloqueada por outro motivo.
    /// </summary>
    public bool RevisarPendenciaFiscal(string motivo, string? restante)
    {
        if (_bloqueioFiscal != motivo) return false;
        _bloqueioFiscal = restante;
        _tela.MensagemEhErro = restante is not null;
        _tela.Mensagem = restante ?? "";
        return true;
    }

    /// <summary>A venda bloqueada (ou o caixa fechado, quando a operação vende) avisa o motivo; devolve se pode seguir.</summary>
    private bool VendaLiberada(bool exigeCaixaAberto = true)
    {
        var motivo = _bloqueioFiscal ?? (_encerrada ? "A sessão do caixa foi encerrada."
            : exigeCaixaAberto && !_tela.CaixaAberto ? "O caixa está fechado: abra o caixa nas Funções do Caixa (F1) para vender." : null);
        if (motivo is null) return true;
        _tela.MensagemEhErro = true;
        _tela.Mensagem = motivo;
        return false;
    }

    /// <summary>A venda retomada na partida (NF-e concluída) sai do carrinho como uma venda finalizada.</summary>
    public Task ConcluirVendaRetomadaAsync() => ConcluirVendaAsync();

    /// <summary>Marca no disco que a venda do rascunho foi gravada, antes de o rascunho ser limpo.</summary>
    private void RegistrarVendaConcluida() => _marcador.Registrar(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa);

    /// <summary>Venda gravada: o carrinho, o rascunho, o cliente e os documentos começam de novo.</summary>
    private async Task ConcluirVendaAsync()
    {
        RegistrarVendaConcluida();
        await EsvaziarVendaAsync();
        _marcador.Remover(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa);
    }

    private async Task EsvaziarVendaAsync()
    {
        _carrinho.Esvaziar();
        _documentos.Clear();
        _duplicada = null;
        AplicarCliente(null);
        LimparCampos();
        AtualizarTela();
        await _vendas.LimparTempAsync();
    }

    public async Task RecarregarConfiguracaoAsync()
    {
        _config = await new ConfiguracaoVendaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa).CarregarAsync();
        FotosDeProduto.Ativas = _config.FlgBaixarImagemProduto;
    }

    public async Task RelerAberturaDoCaixaAsync()
    {
        var estado = await new CaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa, _usuario.Id)
            .ObterEstadoAsync();
        _tela.CaixaAberto = estado.Aberto;
    }

    public Task<ResultadoPesagem> TestarBalancaAsync(ConfigMaquina digitada) => _balanca.TestarAsync(digitada);

    /// <summary>Liga a balança da configuração da máquina; o motivo de não ligar vai para a mensagem.</summary>
    public async Task ReconfigurarBalancaAsync()
    {
        var aviso = await _balanca.ConfigurarAsync(await new ConfigMaquinaRepositorio(_fabrica).LerAsync());
        if (aviso is null) return;
        _tela.MensagemEhErro = true;
        _tela.Mensagem = aviso;
    }

    public Task DesativarBalancaAsync() => _balanca.DesativarAsync();

    /// <summary>A sessão acabou (saída ou troca de caixa): a venda não aceita mais nada.</summary>
    public void EncerrarSessao()
    {
        _encerrada = true;
        _balanca.Desativar();
    }

    /// <summary>As NF-e aguardando registro no ERP, na faixa da tela.</summary>
    public async Task AtualizarAvisoNfeAsync()
    {
        var resumo = await Task.Run(() => OutboxRegistroNfe.Resumo(PastasNfe.Padrao, _usuario.CodEmpresa, _usuario.CodLoja, DateTimeOffset.Now));
        _tela.AplicarAvisoNfe(resumo.Texto, resumo.Erro);
    }

    /// <summary>As NFC-e emitidas em contingência que ainda não foram para a SEFAZ.</summary>
    public async Task AtualizarAvisoContingenciaAsync()
    {
        _tela.NfceEmContingencia = await new ContingenciaNfce(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa).ContarAsync();
    }

    /// <summary>A entrada padrão da venda: o campo do código.</summary>
    public void FocarPadrao() => _principal?.FocarCodigo();

    /// <summary>Roda uma operação da venda com a tela ocupada; a falha vira a mensagem da venda.</summary>
    private async Task ExecutarAsync(Func<Task> acao, Action<bool>? ocupar = null)
    {
        _emAndamento++;
        (ocupar ?? (v => _tela.ProcessandoOperacaoVenda = v))(true);
        try
        {
            await acao();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar(OrigemLog, e);
            _tela.MensagemEhErro = true;
            _tela.Mensagem = e.Message;
        }
        finally
        {
            (ocupar ?? (v => _tela.ProcessandoOperacaoVenda = v))(false);
            _emAndamento--;
            // A entrada desabilitada durante a operação perdeu o foco: ele volta quando ela reabilita.
            Dispatcher.UIThread.Post(() =>
            {
                if (_principal?.FocusManager?.GetFocusedElement() is null) _principal?.FocarDeVolta();
            });
        }
    }

    /// <summary>Refaz a grade e os totais a partir do carrinho.</summary>
    private void AtualizarTela()
    {
        _tela.Linhas.Clear();
        var par = false;
        foreach (var i in _carrinho.Itens)
        {
            var documento = i.VeioDeDocumento ? TextoDoDocumento(i) : "";
            var motivo = documento.Length > 0 ? "Item de " + documento + ": não pode ser alterado na venda." : "";
            _tela.Linhas.Add(new LinhaItem(i.Seq, i.CodInterno, i.CodEan, i.Descricao, i.DesTamanho, i.DesCor, i.DesMarca,
                Qtd(i.Qtd), i.Unidade, Dinheiro(i.ValVendaBruto), Valor(i.ValDescontoItem), Dinheiro(i.ValTotalItem),
                false, par, i.CodPlu, documento,
                QuantidadeEditavel: documento.Length == 0, DescontoEditavel: documento.Length == 0 && !i.DescontoDeFaixa,
                MotivoQuantidadeBloqueada: motivo,
                MotivoDescontoBloqueado: documento.Length > 0 ? motivo : i.DescontoDeFaixa ? "Desconto da faixa de preço por quantidade." : ""));
            par = !par;
        }
        _tela.QtdUnidades = _carrinho.TotalQtdUnidades.ToString("#,##0.###", PtBr);
        _tela.Subtotal = Dinheiro(_carrinho.Itens.Sum(i => RoundAbnt.Arredondar(i.Qtd * i.ValVendaBruto, 2)));
        _tela.DescontoAcumulado = Dinheiro(_carrinho.TotalDesconto);
        _tela.TotalVenda = Dinheiro(_carrinho.TotalCupom);
        _tela.EmPromocao = _carrinho.Itens.Any(i => i.ValVendaPromocao > 0);
        _tela.TemItensNaVenda = !_carrinho.Vazio;
        _tela.AplicarDocumentosImportados(_documentos);
    }

    private string TextoDoDocumento(ItemVenda item)
    {
        var doc = _documentos.FirstOrDefault(d => d.CodLocal == item.CodPreVendaLocal);
        return doc is null
            ? DocumentosDoCupom.Tipo(item.TpoPreVenda) + " " + item.CodPreVendaLocal.ToString(PtBr)
            : doc.Tipo + " " + doc.NumeroTexto;
    }

    /// <summary>Grava o carrinho inteiro no rascunho (as faixas de preço mudam outras linhas além da editada).</summary>
    private Task SalvarRascunhoAsync() => _vendas.SalvarItensTempAsync(_carrinho.Itens);

    /// <summary>Quantidade e valor sem separador de milhar: a entrada e as células leem o texto de volta.</summary>
    private static string Qtd(decimal v) => v.ToString("0.000", PtBr);
    private static string Valor(decimal v) => v.ToString("0.00", PtBr);
    private static string Dinheiro(decimal v) => v.ToString("#,##0.00", PtBr);

    private Window Dono => _principal ?? throw new InvalidOperationException("A tela de venda ainda não abriu.");
}
