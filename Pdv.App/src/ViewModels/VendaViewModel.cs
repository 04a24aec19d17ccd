/*
 * Holds the state of the sale screen for data binding: header fields, the item being entered, the
 * item grid, totals, warning strips for NFC-e and NF-e, imported-document and loyalty-customer
 * chips, and the bar of shortcut buttons. Most fields are source-generated observable properties,
 * and their NotifyPropertyChangedFor attributes keep the derived read-only properties refreshing
 * along with them. A key press goes to Processar, which resolves it through MapaAtalhos against
 * the live screen state and hands any resolved action to RegistrarAcao. RegistrarAcao shows a "not
 * implemented" message for actions outside Implementadas. The Aplicar methods set several related
 * properties from one input, so the bound view changes them together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pdv.Nucleo.Atalhos;

namespace Pdv.App.ViewModels;

public partial class VendaViewModel : ViewModelBase
{
    /// <summary>
    /// The custom clock format takes its "/" date separator and ":" time separator from this
    /// culture, not from the machine's culture.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Actions outside this set still get a button and still resolve from keys, but Criar flags
    /// their buttons and RegistrarAcao answers them with a "not implemented" message.
    /// </summary>
    private static readonly HashSet<AcaoPdv> Implementadas =
    [
        AcaoPdv.ClienteFidelidade,
        AcaoPdv.Finalizar,
        AcaoPdv.FinalizarPreVenda,
        AcaoPdv.LimpaCampos,
        AcaoPdv.Consignado,
        AcaoPdv.OrdemServico,
        AcaoPdv.SalvarVendaEmEspera,
        AcaoPdv.CampoAnterior,
        AcaoPdv.ListarProdutos,
        AcaoPdv.ListaProdutosFavoritos,
        AcaoPdv.Vendas,
        AcaoPdv.CancelarCupom,
        AcaoPdv.SalvarOrcamento,
        AcaoPdv.FuncoesCaixa,
        AcaoPdv.PreVenda,
        AcaoPdv.Troca,
    ];

    [ObservableProperty]
    private string razaoSocial = "";
    [ObservableProperty]
    private string cnpj = "";
    [ObservableProperty]
    private string caixa = "CAIXA —";
    [ObservableProperty]
    private string operador = "";
    [ObservableProperty]
    private string dataHora = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemAtividade))]
    private string atividade = "";

    /// <summary>
    /// Whitespace-only text counts as no activity.
    /// </summary>
    public bool TemAtividade => Atividade.Trim().Length > 0;

    /// <summary>
    /// The badge text, the dot brush and CaixaFechado are all notified from this one field, so the
    /// view never shows a mix of open and closed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CaixaFechado))]
    [NotifyPropertyChangedFor(nameof(EstadoCaixa))]
    [NotifyPropertyChangedFor(nameof(PontoCaixa))]
    private bool caixaAberto;

    public bool CaixaFechado => !CaixaAberto;
    public string EstadoCaixa => CaixaAberto ? "ABERTO" : "FECHADO";
    /// <summary>
    /// A new brush is parsed on every read, one for open and another for closed.
    /// </summary>
    public IBrush PontoCaixa => CaixaAberto ? Brush.Parse("#4ade80") : Brush.Parse("#fbbf24");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemNfceContingencia))]
    [NotifyPropertyChangedFor(nameof(TextoNfceContingencia))]
    [NotifyPropertyChangedFor(nameof(DicaFaixaContingencia))]
    private int nfceEmContingencia;

    public string DicaFaixaContingencia => TextoNfceContingencia + " Clique para abrir a tela de NFC-e em contingência.";
    public bool TemNfceContingencia => NfceEmContingencia > 0;
    /// <summary>
    /// The wording depends on the count: 1 gives the singular sentence, and 3 gives "3 NFC-e ...
    /// foram enviadas". At 0 the strip is hidden through TemNfceContingencia.
    /// </summary>
    public string TextoNfceContingencia => NfceEmContingencia == 1
        ? "1 NFC-e em contingência ainda não foi enviada para a SEFAZ."
        : $"{NfceEmContingencia} NFC-e em contingência ainda não foram enviadas para a SEFAZ.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemNfeSemRegistro))]
    [NotifyPropertyChangedFor(nameof(DicaFaixaNfe))]
    private string textoNfeSemRegistro = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DicaFaixaNfe))]
    private bool nfeSemRegistroAbreVendas = true;

    public string DicaFaixaNfe
    {
        get
        {
            // No warning text means no tooltip, so the click hint never shows on its own.
            if (TextoNfeSemRegistro.Length == 0)
            {
                return "";
            }
            return NfeSemRegistroAbreVendas
                ? TextoNfeSemRegistro + " Clique para abrir a tela de Vendas (F10) e conferir as NF-e."
                : TextoNfeSemRegistro;
        }
    }

    [ObservableProperty]
    private bool nfeSemRegistroErro;

    public bool TemNfeSemRegistro => TextoNfeSemRegistro.Trim().Length > 0;

    /// <summary>
    /// A null or blank text clears the strip and forces erro to false and abreVendas to true, so
    /// the next warning starts from those defaults. For example, ("  ", true, false) gives text "",
    /// erro false, abreVendas true. Non-blank text is stored trimmed.
    /// </summary>
    public void AplicarAvisoNfe(string texto, bool erro, bool abreVendas = true)
    {
        TextoNfeSemRegistro = (texto ?? "").Trim();
        NfeSemRegistroErro = TextoNfeSemRegistro.Length > 0 && erro;
        NfeSemRegistroAbreVendas = TextoNfeSemRegistro.Length == 0 || abreVendas;
    }

    /// <summary>
    /// The owner of this view model sets this callback. While it is null, the strip command does
    /// nothing.
    /// </summary>
    public Func<Task>? AbrirVendasPelaFaixaNfe { get; set; }

    /// <summary>
    /// Because concurrent executions are allowed, the generated command stays enabled while an
    /// earlier call is still pending, so repeated clicks can start overlapping calls.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task AbrirVendasDaFaixaNfeAsync()
    {
        if (!NfeSemRegistroAbreVendas)
        {
            return Task.CompletedTask;
        }
        return AbrirVendasPelaFaixaNfe?.Invoke() ?? Task.CompletedTask;
    }

    [ObservableProperty]
    private string codigo = "";
    [ObservableProperty]
    private string descricaoAtual = "";
    /// <summary>
    /// Item entry values are kept as text with a comma decimal separator, the way they are shown in
    /// the entry boxes.
    /// </summary>
    [ObservableProperty]
    private string quantidadeAtual = "1,000";
    [ObservableProperty]
    private string unitarioAtual = "0,00";
    [ObservableProperty]
    private string descontoItemAtual = "0,00";
    [ObservableProperty]
    private string totalItemAtual = "0,00";
    [ObservableProperty]
    private string unidadeAtual = "UN";
    [ObservableProperty]
    private string modoBusca = "Auto";

    [ObservableProperty]
    private bool precoSobreposto;
    [ObservableProperty]
    private bool podeEditarPreco;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RotuloTipoDesconto))]
    private bool descontoEmPercentual;

    public string RotuloTipoDesconto => DescontoEmPercentual ? "%" : "R$";
    public string RotuloFavoritos => "Produtos Favoritos (F11)";
    public string RotuloTabela => "Tabela Produto (F12)";

    /// <summary>
    /// Each processing flag marks an operation in progress. Any flag that is true turns off sale
    /// interaction through InteracaoVendaHabilitada.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoFavoritos;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoTabelaProdutos;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoTroca;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoVendas;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoOrcamento;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoPreVenda;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoKit;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoOperacaoVenda;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoConsignado;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoOrdemServico;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoTrocaCaixa;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoSaida;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteracaoVendaHabilitada))]
    private bool processandoFechamentoCaixa;

    /// <summary>
    /// This is true only when all thirteen processing flags are false. A new flag needs both its
    /// NotifyPropertyChangedFor attribute and a term here, or the screen will not lock while that
    /// flag is set.
    /// </summary>
    public bool InteracaoVendaHabilitada =>
        !ProcessandoFavoritos && !ProcessandoTabelaProdutos && !ProcessandoTroca && !ProcessandoVendas
        && !ProcessandoOrcamento && !ProcessandoPreVenda && !ProcessandoConsignado && !ProcessandoOrdemServico
        && !ProcessandoKit && !ProcessandoOperacaoVenda && !ProcessandoTrocaCaixa && !ProcessandoSaida
        && !ProcessandoFechamentoCaixa;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemMensagem))]
    private string mensagem = "";

    public bool TemMensagem => !string.IsNullOrWhiteSpace(Mensagem);

    /// <summary>
    /// RegistrarAcao leaves an error message in place when an implemented action is pressed, and it
    /// clears only non-error messages.
    /// </summary>
    [ObservableProperty]
    private bool mensagemEhErro;

    [ObservableProperty]
    private LinhaItem? linhaSelecionada;

    public ObservableCollection<LinhaItem> Linhas { get; } = [];

    /// <summary>
    /// Each optional column is visible only when the user chose to show it and its SemEspaco flag
    /// is off. For example, MostrarColunaEan true with EanSemEspaco true hides the EAN column.
    /// Unidade and Desconto have no SemEspaco flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaCodigoVisivel))]
    private bool mostrarColunaCodigo = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaEanVisivel))]
    private bool mostrarColunaEan = true;

    [ObservableProperty]
    private bool mostrarColunaUnidade = true;

    [ObservableProperty]
    private bool mostrarColunaDesconto = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaTamanhoVisivel))]
    private bool mostrarColunaTamanho = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaCorVisivel))]
    private bool mostrarColunaCor = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaMarcaVisivel))]
    private bool mostrarColunaMarca = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaEanVisivel))]
    private bool eanSemEspaco;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaMarcaVisivel))]
    private bool marcaSemEspaco;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaCorVisivel))]
    private bool corSemEspaco;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaTamanhoVisivel))]
    private bool tamanhoSemEspaco;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColunaCodigoVisivel))]
    private bool codigoSemEspaco;

    public bool ColunaCodigoVisivel => MostrarColunaCodigo && !CodigoSemEspaco;
    public bool ColunaEanVisivel => MostrarColunaEan && !EanSemEspaco;
    public bool ColunaTamanhoVisivel => MostrarColunaTamanho && !TamanhoSemEspaco;
    public bool ColunaCorVisivel => MostrarColunaCor && !CorSemEspaco;
    public bool ColunaMarcaVisivel => MostrarColunaMarca && !MarcaSemEspaco;

    /// <summary>
    /// Only the five SemEspaco flags are carried over from the other instance. The user's Mostrar
    /// column choices are not copied. A null argument throws before anything changes.
    /// </summary>
    public void CopiarEspacoDasColunas(VendaViewModel anterior)
    {
        ArgumentNullException.ThrowIfNull(anterior);
        EanSemEspaco = anterior.EanSemEspaco;
        MarcaSemEspaco = anterior.MarcaSemEspaco;
        CorSemEspaco = anterior.CorSemEspaco;
        TamanhoSemEspaco = anterior.TamanhoSemEspaco;
        CodigoSemEspaco = anterior.CodigoSemEspaco;
    }

    public ObservableCollection<DocumentoImportadoNoCupom> DocumentosImportados { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemDocumentosImportados))]
    private int qtdDocumentosImportados;

    public bool TemDocumentosImportados => QtdDocumentosImportados > 0;

    [ObservableProperty]
    private string chipDocumentosTexto = "";

    [ObservableProperty]
    private string tituloDocumentosImportados = "";

    /// <summary>
    /// The existing collection is refilled rather than replaced, so views bound to
    /// DocumentosImportados keep their binding. A null list throws before the collection is
    /// cleared. An empty list sets the count to 0, which hides the chip through
    /// TemDocumentosImportados.
    /// </summary>
    public void AplicarDocumentosImportados(IReadOnlyList<DocumentoImportadoNoCupom> docs)
    {
        ArgumentNullException.ThrowIfNull(docs);
        DocumentosImportados.Clear();
        foreach (var doc in docs)
        {
            DocumentosImportados.Add(doc);
        }
        QtdDocumentosImportados = docs.Count;
        ChipDocumentosTexto = DocumentosDoCupom.TextoDoChip(docs);
        TituloDocumentosImportados = DocumentosDoCupom.TituloDoFlyout(docs);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemClienteFidelidade))]
    private string clienteFidelidadeNome = "";

    [ObservableProperty]
    private string chipClienteFidelidadeTexto = "INFORMAR CLIENTE";

    [ObservableProperty]
    private string chipClienteFidelidadeNome = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemDescontoFidelidade))]
    private string chipClienteFidelidadePercentual = "";

    [ObservableProperty]
    private string clienteFidelidadeDetalhe = "";

    public bool TemClienteFidelidade => ClienteFidelidadeNome.Length > 0;
    public bool TemDescontoFidelidade => ChipClienteFidelidadePercentual.Length > 0;

    /// <summary>
    /// A blank name clears the percentage and the detail, so both TemClienteFidelidade and
    /// TemDescontoFidelidade become false. The chip text is still built from the untrimmed name.
    /// codInterno and cpf are used only for the flyout detail.
    /// </summary>
    public void AplicarClienteFidelidade(string nome, long codInterno, string cpf, decimal percentual)
    {
        ClienteFidelidadeNome = (nome ?? "").Trim();
        ChipClienteFidelidadeTexto = ClienteFidelidadeDoCupom.TextoDoChip(nome ?? "", percentual);
        ChipClienteFidelidadeNome = ClienteFidelidadeNome.ToUpperInvariant();
        ChipClienteFidelidadePercentual = ClienteFidelidadeNome.Length == 0 ? "" : ClienteFidelidadeDoCupom.PercentualDoChip(percentual);
        ClienteFidelidadeDetalhe = ClienteFidelidadeNome.Length == 0 ? "" : ClienteFidelidadeDoCupom.DetalheDoFlyout(codInterno, cpf ?? "", percentual);
    }

    [ObservableProperty]
    private string qtdUnidades = "0";

    [ObservableProperty]
    private bool emPromocao;

    [ObservableProperty]
    private string subtotal = "0,00";
    [ObservableProperty]
    private string totalVenda = "0,00";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemDesconto))]
    private string descontoAcumulado = "0,00";

    /// <summary>
    /// Only the exact texts "0,00", "" and "0" count as no discount, so another zero spelling such
    /// as "0,0" still shows the discount.
    /// </summary>
    public bool TemDesconto => DescontoAcumulado is not ("0,00" or "" or "0");

    [ObservableProperty]
    private string ultimaCargaProduto = "nunca";
    [ObservableProperty]
    private string ultimaCargaCliente = "nunca";
    [ObservableProperty]
    private string ultimaCargaConfiguracao = "nunca";
    [ObservableProperty]
    private string ultimaCargaBalanca = "nunca";
    [ObservableProperty]
    private string versao = VersaoDoPdv.Rotulo;

    [ObservableProperty]
    private int ramoAtividade;

    /// <summary>
    /// Button resolution depends on RamoAtividade, so the bar is rebuilt whenever it changes. The
    /// generated hook runs only when the new value differs from the old one.
    /// </summary>
    partial void OnRamoAtividadeChanged(int value) => Botoes = MontarBotoes(value);

    /// <summary>
    /// This flag switches the F6 chip between saving the current cupom and listing the sales on
    /// hold.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChipEsperaTexto))]
    [NotifyPropertyChangedFor(nameof(ChipEsperaDica))]
    private bool temItensNaVenda;
    public string ChipEsperaTexto => TemItensNaVenda ? "SALVAR EM ESPERA" : "VENDAS EM ESPERA";
    public string ChipEsperaDica => TemItensNaVenda
        ? "Guardar este cupom em espera e limpar a tela (F6)"
        : "Ver as vendas em espera deste caixa (F6)";

    /// <summary>
    /// The initial bar is built for ramo 0, which matches the default of ramoAtividade, because the
    /// change hook does not run for the default.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<BotaoComando> botoes = MontarBotoes(0);

    /// <summary>
    /// The third EstadoTela argument (has items) is fixed to true and the fourth (search or grid
    /// focus) to false. So the bar shows the has-items mapping whether or not items exist, while
    /// Processar uses the live values. F2 is appended last as Finalizar, outside the map.
    /// </summary>
    private static IReadOnlyList<BotaoComando> MontarBotoes(int ramoAtividade)
    {
        // This array sets the order of the buttons on the bar, not their key order. Keys for which
        // the map returns Nenhuma are dropped rather than shown as blank buttons.
        var atalhos = new[]
        {
            TeclaFisica.F4, TeclaFisica.F8, TeclaFisica.F9, TeclaFisica.F11, TeclaFisica.F10,
            TeclaFisica.F7, TeclaFisica.F5, TeclaFisica.F6,
        };

        var estado = new EstadoTela(ContextoTela.Venda, ramoAtividade, true, false);
        var resultado = new List<BotaoComando>();
        foreach (var atalho in atalhos)
        {
            var acao = MapaAtalhos.Resolver(new TeclaPdv(atalho, false), estado);
            if (acao != AcaoPdv.Nenhuma)
            {
                resultado.Add(Criar(atalho.ToString(), acao));
            }
        }

        resultado.Add(Criar("F2", AcaoPdv.Finalizar));
        return resultado;
    }

    /// <summary>
    /// The last argument is true for actions missing from Implementadas, so the button can show
    /// that the action is not ready. Label, colour and icon come from AparenciaAcao.
    /// </summary>
    private static BotaoComando Criar(string atalho, AcaoPdv acao) => new(
        atalho,
        AparenciaAcao.Rotulo(acao),
        AparenciaAcao.Cor(acao),
        AparenciaAcao.Icone(acao),
        acao,
        !Implementadas.Contains(acao));

    /// <summary>
    /// Nothing here repeats this call, so the clock only moves when the owner calls it. The format
    /// puts two spaces between the date and the time.
    /// </summary>
    public void AtualizarRelogio() => DataHora = DateTime.Now.ToString("dd/MM/yyyy  HH:mm:ss", PtBr);

    /// <summary>
    /// The view sets this property and CelulaDaGradeEmFoco. Either one being true changes how
    /// Processar resolves keys, so typing in the search box or in a grid cell can map keys
    /// differently.
    /// </summary>
    public bool BuscaProdutoAberta { get; set; }
    public bool CelulaDaGradeEmFoco { get; set; }

    /// <summary>
    /// The state is built from the live ramo, item and focus values on each key press. An unmapped
    /// key returns Nenhuma without touching the message.
    /// </summary>
    public AcaoPdv Processar(TeclaPdv tecla)
    {
        var estado = new EstadoTela(ContextoTela.Venda, RamoAtividade, TemItensNaVenda, BuscaProdutoAberta || CelulaDaGradeEmFoco);
        var acao = MapaAtalhos.Resolver(tecla, estado);
        if (acao != AcaoPdv.Nenhuma)
        {
            RegistrarAcao(Rotulo(tecla), acao);
        }
        return acao;
    }

    /// <summary>
    /// An implemented action clears only a non-error message, so an error stays visible until
    /// something else replaces it. Any other action shows a non-error message such as "F9 —
    /// &lt;label&gt; (ainda não implementado)".
    /// </summary>
    public void RegistrarAcao(string atalho, AcaoPdv acao)
    {
        if (Implementadas.Contains(acao))
        {
            if (!MensagemEhErro)
            {
                Mensagem = "";
            }
            return;
        }
        MensagemEhErro = false;
        Mensagem = atalho + " — " + AparenciaAcao.Rotulo(acao) + " (ainda não implementado)";
    }

    /// <summary>
    /// A Ctrl combination is shown with a prefix, for example "Ctrl+F5". A plain key shows only its
    /// name, for example "F5".
    /// </summary>
    private static string Rotulo(TeclaPdv tecla) => tecla.Ctrl ? $"Ctrl+{tecla.Tecla}" : tecla.Tecla.ToString();
}
