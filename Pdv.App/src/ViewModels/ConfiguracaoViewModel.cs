/*
 * The view model behind the machine setup screen. Carregar copies a ConfigMaquina into string and
 * combo fields. The user edits those fields, and ConfirmarAsync parses them back into a new
 * ConfigMaquina. It then checks the caixa and the sync minimum, runs the optional
 * ValidarAntesDeGravar hook, writes through the repository when one was given, and raises Salvou.
 * The scale test builds the same scale snapshot with ComABalancaDaTela, but over _lida, and passes
 * it to the TestarBalanca delegate without saving. CarregarCaixas should run before Carregar,
 * because Carregar looks for the stored caixa in CaixasDisponiveis. Every warning goes through
 * AvisarAsync.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Npgsql;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos;
using Pdv.Tef;

namespace Pdv.App.ViewModels;

public partial class ConfiguracaoViewModel : ViewModelBase
{
    /// <summary>
    /// Shown when Confirmar is pressed while a scale test is still reading, because saving is
    /// refused until TestandoBalanca goes back to false.
    /// </summary>
    private const string AguardeOTeste = "Aguarde o teste da balança terminar.";
    /// <summary>
    /// The lower bound for both sync intervals. It is also the fallback when a minutes field does
    /// not parse or is not positive, and the value Minutos shows when the stored milliseconds are
    /// zero or negative.
    /// </summary>
    private const int MinutosMinimos = 10;
    /// <summary>
    /// The upper cap in minutes. Milissegundos clamps to it, so the largest stored interval is 1440
    /// × 60000 = 86,400,000 ms.
    /// </summary>
    private const int MinutosMaximos = 1440;

    /// <summary>
    /// Null when the parameterless constructor is used. Confirmar then skips the write and only
    /// raises Salvou.
    /// </summary>
    private readonly ConfigMaquinaRepositorio? _repositorio;
    /// <summary>
    /// The config last passed to Carregar. It starts as an empty ConfigMaquina, so
    /// ComABalancaDaTela and the scale test still have a base before any load. It supplies the
    /// timeout and digit count that the screen does not edit.
    /// </summary>
    private ConfigMaquina _lida = new();

    /// <summary>
    /// Gives every bound string a non-null starting value and fills each combo from its label list.
    /// It then lists the system printers and ports and starts watching the Confirmar command.
    /// </summary>
    public ConfiguracaoViewModel()
    {
        NumCaixa = "";
        RazaoSocial = "";
        Cnpj = "";
        Impressora1 = "";
        Impressora2 = "";
        Impressora3 = "";
        LarguraBobina = "280";
        // Margins use a comma as the decimal mark because Decimal parses with pt-BR. "1,00"
        // becomes 1.00m.
        MargemEsquerda = "1,00";
        MargemDireita = "0,20";
        ViasAbertura = "1";
        ViasSuprimento = "1";
        ViasSangria = "1";
        ViasFechamento = "1";
        ViasRecebimento = "1";
        ViasVenda = "1";
        ViasOrcamento = "1";
        ViasPreVenda = "1";
        ViasConsignado = "1";
        ViasOs = "1";

        // Rótulos por extenso.
        FormatosDisponiveis = [.. FormatoDePapel.Rotulos];
        // Each routine's paper format starts on the first label of FormatoDePapel.Rotulos. On
        // save, the label is turned back into a code with FormatoDePapel.Codigo.
        FormatoAbertura = FormatoDePapel.Rotulos[0];
        FormatoSuprimento = FormatoDePapel.Rotulos[0];
        FormatoSangria = FormatoDePapel.Rotulos[0];
        FormatoFechamento = FormatoDePapel.Rotulos[0];
        FormatoRecebimento = FormatoDePapel.Rotulos[0];
        FormatoVenda = FormatoDePapel.Rotulos[0];
        FormatoOrcamento = FormatoDePapel.Rotulos[0];
        FormatoPreVenda = FormatoDePapel.Rotulos[0];
        FormatoConsignado = FormatoDePapel.Rotulos[0];
        // The service order has its own label set, read from FormatoDaOrdemServico rather than
        // FormatoDePapel.
        FormatosDaOs = [.. FormatoDaOrdemServico.Rotulos];
        FormatoOs = "Bobina";

        // Destinations are labels from ImpressoraDaRotina. On save they become the Impressora*
        // codes of the config.
        DestinosDisponiveis = [.. ImpressoraDaRotina.Rotulos];
        DestinoAbertura = ImpressoraDaRotina.Rotulos[0];
        DestinoSuprimento = ImpressoraDaRotina.Rotulos[0];
        DestinoSangria = ImpressoraDaRotina.Rotulos[0];
        DestinoFechamento = ImpressoraDaRotina.Rotulos[0];
        DestinoRecebimento = ImpressoraDaRotina.Rotulos[0];
        DestinoVenda = ImpressoraDaRotina.Rotulos[0];
        DestinoOrcamento = ImpressoraDaRotina.Rotulos[0];
        DestinoPreVenda = ImpressoraDaRotina.Rotulos[0];
        DestinoConsignado = ImpressoraDaRotina.Rotulos[0];
        DestinoOs = ImpressoraDaRotina.Rotulos[0];

        FocoNoCodigo = true;
        WhatsAppPelaApi = true;
        MinutosSyncPendentes = "10";
        MinutosSyncCadastro = "10";

        // The spread copies the standard brands into a new collection, so Carregar can insert a
        // stored brand that is missing without changing BalancaCaixa.Marcas.
        MarcasDeBalanca = [.. BalancaCaixa.Marcas];
        BalancaMarca = "";
        BalancaPorta = "";
        // These defaults (2400 baud, 8 data bits, 2000 interval) are the same fallbacks that
        // ComABalancaDaTela passes to Numero.
        BalancaBaudRate = "2400";
        DataBitsDaBalanca = [.. SerialDaBalanca.DataBits];
        ParidadesDaBalanca = [.. SerialDaBalanca.Paridades];
        StopBitsDaBalanca = [.. SerialDaBalanca.StopBits];
        HandshakesDaBalanca = [.. SerialDaBalanca.Handshakes];
        BalancaDataBits = "8";
        BalancaParidade = SerialDaBalanca.Paridades[0];
        BalancaStopBits = SerialDaBalanca.StopBits[0];
        BalancaHandshake = SerialDaBalanca.Handshakes[0];
        BalancaIntervalo = "2000";
        ResultadoTesteBalanca = "";
        Erro = "";

        // System printers and serial ports are listed once, here. Carregar later adds any stored
        // path that is missing from these lists.
        CarregarListasDoSistema();
        // Watches IsRunning on Confirmar so the scale test button is re-evaluated when saving
        // starts and ends. See AoMudarConfirmar.
        ConfirmarCommand.PropertyChanged += AoMudarConfirmar;
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the defaults and the subscription are set up
    /// before the repository is stored.
    /// </summary>
    public ConfiguracaoViewModel(ConfigMaquinaRepositorio repositorio) : this() => _repositorio = repositorio;

    // --- Identificação da máquina ---

    /// <summary>Caixas que esta máquina pode assumir; só os ativos.</summary>
    public ObservableCollection<PdvCadastrado> CaixasDisponiveis { get; } = [];

    /// <summary>O caixa que esta máquina usa, escolhido entre os cadastrados.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PodeEscolherDaLista))]
    public partial PdvCadastrado? CaixaSelecionado { get; set; }

    /// <summary>Há caixas em PDV_CADASTRADOS para escolher; senão digita-se o número.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PrecisaDigitarCaixa))]
    public partial bool PodeEscolherDaLista { get; set; }

    /// <summary>
    /// Worked example: NumCaixa "7" gives "CAIXA 7". "0", "" or "abc" give "CAIXA NÃO DEFINIDO".
    /// The text concatenates NumCaixa as typed, without trimming.
    /// </summary>
    public string CaixaTitulo => TemCaixa ? "CAIXA " + NumCaixa : "CAIXA NÃO DEFINIDO";

    /// <summary>
    /// Uses the same test as CaixaTitulo. Without a valid caixa the series title is empty.
    /// </summary>
    public string SerieTitulo => TemCaixa ? "SÉRIE " + NumCaixa : "";

    /// <summary>
    /// True only for a positive integer after trimming. The attributes on NumCaixa refresh this
    /// property and both titles whenever the number changes.
    /// </summary>
    public bool TemCaixa => int.TryParse(NumCaixa?.Trim(), out var n) && n > 0;

    /// <summary>Quando a máquina está em PDV_CADASTRADOS o caixa é escolhido na lista e o número some da tela.</summary>
    public bool PrecisaDigitarCaixa => !PodeEscolherDaLista;

    /// <summary>NUM_CAIXA. Referência ao PDV_CADASTRADOS.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CaixaTitulo))]
    [NotifyPropertyChangedFor(nameof(SerieTitulo)), NotifyPropertyChangedFor(nameof(TemCaixa))]
    public partial string NumCaixa { get; set; }

    // --- Dados do estabelecimento ---

    [ObservableProperty]
    public partial string RazaoSocial { get; set; }

    /// <summary>Só para exibição.</summary>
    [ObservableProperty]
    public partial string Cnpj { get; set; }

    // --- Impressora não fiscal ---

    public ObservableCollection<string> ImpressorasDisponiveis { get; } = [];

    /// <summary>
    /// Printer fields hold names or paths. They are trimmed on save, and null becomes "".
    /// </summary>
    [ObservableProperty]
    public partial string Impressora1 { get; set; }

    [ObservableProperty]
    public partial string Impressora2 { get; set; }

    [ObservableProperty]
    public partial string Impressora3 { get; set; }

    /// <summary>
    /// Saved through Inteiro, so zero, a negative or text that does not parse becomes 280.
    /// </summary>
    [ObservableProperty]
    public partial string LarguraBobina { get; set; }

    /// <summary>
    /// Saved through Decimal with a fallback of 1. The right margin falls back to 0.2. Negative
    /// values are not rejected there.
    /// </summary>
    [ObservableProperty]
    public partial string MargemEsquerda { get; set; }

    [ObservableProperty]
    public partial string MargemDireita { get; set; }

    /// <summary>
    /// Every Vias field is saved through Vias: clamped to 0..9, with 1 when the text does not parse
    /// or is negative.
    /// </summary>
    [ObservableProperty]
    public partial string ViasAbertura { get; set; }

    [ObservableProperty]
    public partial string ViasSuprimento { get; set; }

    [ObservableProperty]
    public partial string ViasSangria { get; set; }

    [ObservableProperty]
    public partial string ViasFechamento { get; set; }

    [ObservableProperty]
    public partial string ViasRecebimento { get; set; }

    [ObservableProperty]
    public partial string ViasVenda { get; set; }

    /// <summary>Os rótulos do combo saem de FormatoDePapel, que também converte de e para o código gravado.</summary>
    public ObservableCollection<string> FormatosDisponiveis { get; }

    /// <summary>
    /// Each Formato field holds a label, not the stored code. Carregar and ConfirmarAsync convert
    /// in both directions.
    /// </summary>
    [ObservableProperty]
    public partial string FormatoAbertura { get; set; }

    [ObservableProperty]
    public partial string FormatoSuprimento { get; set; }

    [ObservableProperty]
    public partial string FormatoSangria { get; set; }

    [ObservableProperty]
    public partial string FormatoFechamento { get; set; }

    [ObservableProperty]
    public partial string FormatoRecebimento { get; set; }

    [ObservableProperty]
    public partial string FormatoVenda { get; set; }

    [ObservableProperty]
    public partial string ViasOrcamento { get; set; }

    [ObservableProperty]
    public partial string FormatoOrcamento { get; set; }

    [ObservableProperty]
    public partial string ViasPreVenda { get; set; }

    [ObservableProperty]
    public partial string FormatoPreVenda { get; set; }

    [ObservableProperty]
    public partial string ViasConsignado { get; set; }

    [ObservableProperty]
    public partial string FormatoConsignado { get; set; }

    [ObservableProperty]
    public partial string ViasOs { get; set; }

    public ObservableCollection<string> FormatosDaOs { get; }

    [ObservableProperty]
    public partial string FormatoOs { get; set; }

    // --- Destino das rotinas de caixa e da venda ---

    public ObservableCollection<string> DestinosDisponiveis { get; }

    /// <summary>
    /// Destino fields also hold labels. They map one-to-one onto the Impressora* properties of the
    /// config.
    /// </summary>
    [ObservableProperty]
    public partial string DestinoAbertura { get; set; }

    [ObservableProperty]
    public partial string DestinoSuprimento { get; set; }

    [ObservableProperty]
    public partial string DestinoSangria { get; set; }

    [ObservableProperty]
    public partial string DestinoFechamento { get; set; }

    [ObservableProperty]
    public partial string DestinoRecebimento { get; set; }

    [ObservableProperty]
    public partial string DestinoVenda { get; set; }

    [ObservableProperty]
    public partial string DestinoOrcamento { get; set; }

    [ObservableProperty]
    public partial string DestinoPreVenda { get; set; }

    [ObservableProperty]
    public partial string DestinoConsignado { get; set; }

    [ObservableProperty]
    public partial string DestinoOs { get; set; }

    /// <summary>O foco inicial da venda.</summary>
    [ObservableProperty]
    public partial bool FocoNoCodigo { get; set; }

    /// <summary>
    /// Saved as TpoEnvioWhatsapp: 1 when true, 0 when false.
    /// </summary>
    [ObservableProperty]
    public partial bool WhatsAppPelaApi { get; set; }

    // --- Sincronização ---

    /// <summary>A cada quanto tempo (min) tenta enviar os pendentes.</summary>
    [ObservableProperty]
    public partial string MinutosSyncPendentes { get; set; }

    /// <summary>De quanto em quanto tempo (min) baixa o cadastro novo.</summary>
    [ObservableProperty]
    public partial string MinutosSyncCadastro { get; set; }

    /// <summary>
    /// Copied to and from the config unchanged.
    /// </summary>
    [ObservableProperty]
    public partial bool SegundaTelaAtiva { get; set; }

    // --- Balança (SERIAL_BALANCA) ---

    public ObservableCollection<string> PortasDisponiveis { get; } = [];

    /// <summary>
    /// Filled from BalancaCaixa.Marcas. A stored brand outside that list is inserted at the top by
    /// Carregar.
    /// </summary>
    public ObservableCollection<string> MarcasDeBalanca { get; }

    /// <summary>Quando desmarcado, a marca, a porta e todos os parâmetros continuam preenchidos e são gravados sem alteração.</summary>
    [ObservableProperty]
    public partial bool TemBalanca { get; set; }

    /// <summary>
    /// Nullable because the combos can clear their selection. On save and in the test, the value is
    /// trimmed and null becomes "".
    /// </summary>
    [ObservableProperty]
    public partial string? BalancaMarca { get; set; }

    [ObservableProperty]
    public partial string? BalancaPorta { get; set; }

    /// <summary>
    /// Kept as text. The test refuses to run unless it parses as an integer, but saving uses Numero
    /// and falls back to 2400.
    /// </summary>
    [ObservableProperty]
    public partial string? BalancaBaudRate { get; set; }

    public ObservableCollection<string> DataBitsDaBalanca { get; }

    public ObservableCollection<string> ParidadesDaBalanca { get; }

    public ObservableCollection<string> StopBitsDaBalanca { get; }

    public ObservableCollection<string> HandshakesDaBalanca { get; }

    /// <summary>As listas começam na primeira opção de cada campo.</summary>
    [ObservableProperty]
    public partial string? BalancaDataBits { get; set; }

    [ObservableProperty]
    public partial string? BalancaParidade { get; set; }

    [ObservableProperty]
    public partial string? BalancaStopBits { get; set; }

    [ObservableProperty]
    public partial string? BalancaHandshake { get; set; }

    /// <summary>
    /// Same rule as the baud rate: the test requires an integer, and saving falls back to 2000.
    /// </summary>
    [ObservableProperty]
    public partial string? BalancaIntervalo { get; set; }

    /// <summary>Faz a leitura com o que esta na tela e sem gravar. Nula, o teste não está disponível.</summary>
    public Func<ConfigMaquina, Task<ResultadoPesagem>>? TestarBalanca { get; set; }

    /// <summary>
    /// True only during TestarBalancaAsync. While it is set, Confirmar shows AguardeOTeste and
    /// Cancelar does nothing.
    /// </summary>
    [ObservableProperty]
    public partial bool TestandoBalanca { get; set; }

    /// <summary>
    /// Holds the last test outcome: a weight, an error text or a progress message.
    /// </summary>
    [ObservableProperty]
    public partial string? ResultadoTesteBalanca { get; set; }

    /// <summary>
    /// True only when the last test returned a quantity. It is cleared at the start of every test.
    /// </summary>
    [ObservableProperty]
    public partial bool TesteBalancaComPeso { get; set; }

    /// <summary>Avisa que a configuração foi gravada.</summary>
    public event Func<ConfigMaquina, Task>? Salvou;

    // --- Erro ---

    [ObservableProperty]
    public partial string Erro { get; set; }

    /// <summary>
    /// Set by AvisarAsync and cleared at the start of each Confirmar. Erro keeps its old text until
    /// the next warning.
    /// </summary>
    [ObservableProperty]
    public partial bool TemErro { get; set; }

    /// <summary>Checagem antes de gravar: null valida e grava, texto devolvido na tela e não grava.</summary>
    public Func<ConfigMaquina, Task<string?>>? ValidarAntesDeGravar { get; set; }

    /// <summary>Exibe o aviso também fora do campo de erro.</summary>
    public Func<string, Task>? AvisoPedido { get; set; }

    /// <summary>
    /// Raised by Cancelar, unless a scale test is running.
    /// </summary>
    public event Action? Cancelou;

    /// <summary>
    /// Reads the installed printers and serial ports through Impressoras. This runs only from the
    /// constructor.
    /// </summary>
    private void CarregarListasDoSistema()
    {
        foreach (var impressora in Impressoras.Listar())
            ImpressorasDisponiveis.Add(impressora);
        foreach (var porta in Impressoras.ListarPortasSeriais())
            PortasDisponiveis.Add(porta);
    }

    /// <summary>
    /// Enche a lista de caixas; só os ativos.
    /// </summary>
    /// <param name="caixas">Caixas disponíveis</param>
    public void CarregarCaixas(IReadOnlyList<PdvCadastrado> caixas)
    {
        // Clears the list first, so calling this again replaces the caixas instead of duplicating
        // them. Inactive caixas are left out.
        CaixasDisponiveis.Clear();
        foreach (var caixa in caixas.Where(c => c.Ativo))
            CaixasDisponiveis.Add(caixa);
        // With an empty or all-inactive input, the screen switches to typing the number
        // (PrecisaDigitarCaixa becomes true).
        PodeEscolherDaLista = CaixasDisponiveis.Count > 0;
    }

    /// <summary>
    /// Throws on null. _lida is replaced before anything else, so the scale fields rebuilt later
    /// take their timeout and digit count from this config.
    /// </summary>
    public void Carregar(ConfigMaquina config)
    {
        ArgumentNullException.ThrowIfNull(config);
        _lida = config;

        // Zero or negative is shown as empty, so TemCaixa is false and the title reads "CAIXA NÃO
        // DEFINIDO".
        NumCaixa = config.NumCaixa > 0 ? config.NumCaixa.ToString() : "";
        // Null when the stored number is not among the active caixas, or when CarregarCaixas has
        // not run yet.
        CaixaSelecionado = CaixasDisponiveis.FirstOrDefault(c => c.NumPdv == config.NumCaixa);

        Impressora1 = config.Impressora1;
        Impressora2 = config.Impressora2;
        Impressora3 = config.Impressora3;
        LarguraBobina = config.LarguraBobina.ToString();
        // Formatted with pt-BR and two decimals, matching Decimal's parsing on save. 0.2m becomes
        // "0,20".
        MargemEsquerda = config.MargemEsquerda.ToString("0.00", new CultureInfo("pt-BR"));
        MargemDireita = config.MargemDireita.ToString("0.00", new CultureInfo("pt-BR"));
        ViasAbertura = config.ViasAbertura.ToString();
        ViasSuprimento = config.ViasSuprimento.ToString();
        ViasSangria = config.ViasSangria.ToString();
        ViasFechamento = config.ViasFechamento.ToString();
        ViasRecebimento = config.ViasRecebimento.ToString();
        ViasVenda = config.ViasVenda.ToString();
        ViasOrcamento = config.ViasOrcamento.ToString();
        ViasPreVenda = config.ViasPreVenda.ToString();
        ViasConsignado = config.ViasConsignado.ToString();
        ViasOs = config.ViasOs.ToString();

        FormatoAbertura = FormatoDePapel.Rotulo(config.FormatoAbertura);
        FormatoSuprimento = FormatoDePapel.Rotulo(config.FormatoSuprimento);
        FormatoSangria = FormatoDePapel.Rotulo(config.FormatoSangria);
        FormatoFechamento = FormatoDePapel.Rotulo(config.FormatoFechamento);
        FormatoRecebimento = FormatoDePapel.Rotulo(config.FormatoRecebimento);
        FormatoVenda = FormatoDePapel.Rotulo(config.FormatoVenda);
        FormatoOrcamento = FormatoDePapel.Rotulo(config.FormatoOrcamento);
        FormatoPreVenda = FormatoDePapel.Rotulo(config.FormatoPreVenda);
        FormatoConsignado = FormatoDePapel.Rotulo(config.FormatoConsignado);
        FormatoOs = FormatoDaOrdemServico.Rotulo(config.FormatoOs);

        DestinoAbertura = ImpressoraDaRotina.Rotulo(config.ImpressoraAbertura);
        DestinoSuprimento = ImpressoraDaRotina.Rotulo(config.ImpressoraSuprimento);
        DestinoSangria = ImpressoraDaRotina.Rotulo(config.ImpressoraSangria);
        DestinoFechamento = ImpressoraDaRotina.Rotulo(config.ImpressoraFechamento);
        DestinoRecebimento = ImpressoraDaRotina.Rotulo(config.ImpressoraRecebimento);
        DestinoVenda = ImpressoraDaRotina.Rotulo(config.ImpressoraVenda);
        DestinoOrcamento = ImpressoraDaRotina.Rotulo(config.ImpressoraOrcamento);
        DestinoPreVenda = ImpressoraDaRotina.Rotulo(config.ImpressoraPreVenda);
        DestinoConsignado = ImpressoraDaRotina.Rotulo(config.ImpressoraConsignado);
        DestinoOs = ImpressoraDaRotina.Rotulo(config.ImpressoraOs);

        // Only 0 means focus on the code field. Any other stored value unchecks it, and saving
        // writes 1.
        FocoNoCodigo = config.FocoPrincipal == 0;
        WhatsAppPelaApi = config.WhatsAppPelaApi;
        // Worked example: 600000 ms gives "10" and 45000 ms rounds 0.75 up to "1". 150000 ms gives
        // 2.5, which Math.Round rounds to even, so "2". Zero gives "10".
        MinutosSyncPendentes = Minutos(config.TimerSync);
        MinutosSyncCadastro = Minutos(config.TimerSyncProduto);
        SegundaTelaAtiva = config.SegundaTelaAtiva;

        TemBalanca = config.TemBalanca;
        // A marca gravada pode não estar na lista padrão; o ComboBox só exibe item existente.
        if (!string.IsNullOrWhiteSpace(config.BalancaMarca) && !MarcasDeBalanca.Contains(config.BalancaMarca))
            MarcasDeBalanca.Insert(0, config.BalancaMarca);
        // Assigned after the insert above, so the combo already contains the stored brand when it
        // is selected.
        BalancaMarca = config.BalancaMarca;
        BalancaPorta = config.BalancaPorta;
        BalancaBaudRate = config.BalancaBaudRate.ToString();
        // For each serial parameter, a stored value missing from the options is appended before it
        // is selected, so the combo can still show it. Rotulo turns the stored code into its
        // label.
        var dataBits = config.BalancaDataBits.ToString();
        if (!DataBitsDaBalanca.Contains(dataBits))
            DataBitsDaBalanca.Add(dataBits);
        BalancaDataBits = dataBits;
        var paridade = SerialDaBalanca.Rotulo(SerialDaBalanca.Paridades, config.BalancaParity);
        if (!ParidadesDaBalanca.Contains(paridade))
            ParidadesDaBalanca.Add(paridade);
        BalancaParidade = paridade;
        var stopBits = SerialDaBalanca.Rotulo(SerialDaBalanca.StopBits, config.BalancaStopBits);
        if (!StopBitsDaBalanca.Contains(stopBits))
            StopBitsDaBalanca.Add(stopBits);
        BalancaStopBits = stopBits;
        var handshake = SerialDaBalanca.Rotulo(SerialDaBalanca.Handshakes, config.BalancaHandshaking);
        if (!HandshakesDaBalanca.Contains(handshake))
            HandshakesDaBalanca.Add(handshake);
        BalancaHandshake = handshake;
        // The interval is shown as its plain integer text.
        BalancaIntervalo = config.BalancaIntervalo.ToString();

        // A configuração gravada pode ter caminho que a listagem padrão não traz
        // (impressora de rede, por exemplo).
        foreach (var porta in new[] { config.Impressora1, config.Impressora2, config.Impressora3 })
            if (!string.IsNullOrWhiteSpace(porta) && !ImpressorasDisponiveis.Contains(porta))
                ImpressorasDisponiveis.Insert(0, porta);
        // A stored scale port that the system listing does not report is added at the top, like
        // the printer paths above.
        if (!string.IsNullOrWhiteSpace(config.BalancaPorta) && !PortasDisponiveis.Contains(config.BalancaPorta))
            PortasDisponiveis.Insert(0, config.BalancaPorta);
    }

    /// <summary>
    /// The generated ConfirmarCommand is async, and its IsRunning drives PodeTestarBalanca.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmarAsync()
    {
        // Clears the error flag on each attempt, so a warning from an earlier try does not stay
        // flagged once this one gets through.
        TemErro = false;
        if (TestandoBalanca)
        {
            // Não grava enquanto o teste da balança roda.
            await AvisarAsync(AguardeOTeste);
            return;
        }

        // The list selection wins. Without one, the typed number is parsed. With NumPdv 3
        // selected, 3 is used whatever is typed; with no selection and " 12 " typed, 12 is used.
        var caixa = CaixaSelecionado?.NumPdv ?? 0;
        if (caixa <= 0 && !int.TryParse(NumCaixa?.Trim(), out caixa))
            caixa = 0;
        // Zero, a negative or unreadable text stops the save. The message depends on whether the
        // screen offers a list or a typed field.
        if (caixa <= 0)
        {
            await AvisarAsync(PodeEscolherDaLista
                ? "Escolha o caixa deste terminal."
                : "Informe o número do caixa. Ele identifica este terminal na carga de dados.");
            return;
        }
        // Rewrites NumCaixa with the resolved number, so the titles match what will be saved.
        NumCaixa = caixa.ToString();

        // Only a number from 1 to 9 is refused. "0" and "abc" pass and become 10 minutes, and
        // "5000" passes and is capped at 1440.
        if (AbaixoDoMinimo(MinutosSyncCadastro) || AbaixoDoMinimo(MinutosSyncPendentes))
        {
            await AvisarAsync($"Não é possível deixar o tempo de sincronização menor que {MinutosMinimos} minutos.");
            return;
        }

        // A new config is built only from the screen. Apart from the timeout and digit count
        // copied from _lida in ComABalancaDaTela, nothing is carried over from the loaded config.
        // ComABalancaDaTela then overlays the scale fields with a with expression.
        var config = ComABalancaDaTela(new ConfigMaquina
        {
            NumCaixa = caixa,
            Impressora1 = Impressora1?.Trim() ?? "",
            Impressora2 = Impressora2?.Trim() ?? "",
            Impressora3 = Impressora3?.Trim() ?? "",
            LarguraBobina = Inteiro(LarguraBobina, 280),
            MargemEsquerda = Decimal(MargemEsquerda, 1m),
            MargemDireita = Decimal(MargemDireita, 0.2m),
            ViasAbertura = Vias(ViasAbertura), ViasSuprimento = Vias(ViasSuprimento),
            ViasSangria = Vias(ViasSangria), ViasFechamento = Vias(ViasFechamento),
            ViasRecebimento = Vias(ViasRecebimento), ViasVenda = Vias(ViasVenda),
            FormatoAbertura = FormatoDePapel.Codigo(FormatoAbertura),
            FormatoSuprimento = FormatoDePapel.Codigo(FormatoSuprimento),
            FormatoSangria = FormatoDePapel.Codigo(FormatoSangria),
            FormatoFechamento = FormatoDePapel.Codigo(FormatoFechamento),
            FormatoRecebimento = FormatoDePapel.Codigo(FormatoRecebimento),
            FormatoVenda = FormatoDePapel.Codigo(FormatoVenda),
            ImpressoraAbertura = ImpressoraDaRotina.Codigo(DestinoAbertura),
            ImpressoraSuprimento = ImpressoraDaRotina.Codigo(DestinoSuprimento),
            ImpressoraSangria = ImpressoraDaRotina.Codigo(DestinoSangria),
            ImpressoraFechamento = ImpressoraDaRotina.Codigo(DestinoFechamento),
            ImpressoraRecebimento = ImpressoraDaRotina.Codigo(DestinoRecebimento),
            ImpressoraVenda = ImpressoraDaRotina.Codigo(DestinoVenda),
            ViasOrcamento = Vias(ViasOrcamento),
            FormatoOrcamento = FormatoDePapel.Codigo(FormatoOrcamento),
            ImpressoraOrcamento = ImpressoraDaRotina.Codigo(DestinoOrcamento),
            ViasPreVenda = Vias(ViasPreVenda),
            FormatoPreVenda = FormatoDePapel.Codigo(FormatoPreVenda),
            ImpressoraPreVenda = ImpressoraDaRotina.Codigo(DestinoPreVenda),
            ViasConsignado = Vias(ViasConsignado),
            FormatoConsignado = FormatoDePapel.Codigo(FormatoConsignado),
            ImpressoraConsignado = ImpressoraDaRotina.Codigo(DestinoConsignado),
            ViasOs = Vias(ViasOs),
            FormatoOs = FormatoDaOrdemServico.Codigo(FormatoOs),
            ImpressoraOs = ImpressoraDaRotina.Codigo(DestinoOs),
            FocoPrincipal = FocoNoCodigo ? 0 : 1,
            TpoEnvioWhatsapp = WhatsAppPelaApi ? 1 : 0,
            TimerSync = Milissegundos(MinutosSyncPendentes),
            TimerSyncProduto = Milissegundos(MinutosSyncCadastro),
            SegundaTelaAtiva = SegundaTelaAtiva,
        });

        // Recusou gravar: fica na tela com o motivo.
        if (ValidarAntesDeGravar is not null)
        {
            // The hook sees the final config. Any non-null text is shown to the user and stops the
            // save.
            var motivo = await ValidarAntesDeGravar(config);
            if (motivo is not null)
            {
                await AvisarAsync(motivo);
                return;
            }
        }
        // The write comes before Salvou. If the write throws, Salvou is not raised. Only
        // NpgsqlException is caught here; other exceptions leave the command.
        try
        {
            // Without a repository, nothing is written, but listeners of Salvou still get the
            // config.
            if (_repositorio is not null)
                await _repositorio.GravarAsync(config);
            if (Salvou is not null)
                await Salvou(config);
        }
        catch (NpgsqlException ex)
        {
            // Falha de banco ou de rede ao gravar.
            LogCarga.Gravar("Configuração", ex);
            // The failure is logged under "Configuração" and the user stays on the screen to try
            // again.
            await AvisarAsync("Não foi possível gravar a configuração. Tente novamente; se continuar, chame o suporte.");
        }
    }

    /// <summary>
    /// Closing is ignored while the scale test runs, so its result does not land on a screen that
    /// is already closed.
    /// </summary>
    [RelayCommand]
    private void Cancelar()
    {
        // Com o teste em curso, o resultado chegaria à tela já fechada.
        if (TestandoBalanca)
            return;
        Cancelou?.Invoke();
    }

    /// <summary>
    /// The test is blocked while Confirmar is running, so a save and a serial read do not overlap.
    /// </summary>
    private bool PodeTestarBalanca() => !ConfirmarCommand.IsRunning;

    /// <summary>Reavalia o teste da balança quando Confirmar começa ou termina.</summary>
    private void AoMudarConfirmar(object? remetente, PropertyChangedEventArgs e)
    {
        // Other property changes on the command are ignored. Only the start or end of a run
        // re-evaluates CanExecute.
        if (e.PropertyName == nameof(AsyncRelayCommand.IsRunning))
            TestarBalancaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Os campos da balança na tela sobre a configuração dada. O teste usa o mesmo retrato.
    /// </summary>
    private ConfigMaquina ComABalancaDaTela(ConfigMaquina config) => config with
    {
        TemBalanca = TemBalanca,
        BalancaMarca = BalancaMarca?.Trim() ?? "",
        BalancaPorta = BalancaPorta?.Trim() ?? "",
        BalancaBaudRate = Numero(BalancaBaudRate, 2400),
        BalancaDataBits = Numero(BalancaDataBits, 8),
        BalancaParity = SerialDaBalanca.Codigo(SerialDaBalanca.Paridades, BalancaParidade),
        BalancaStopBits = SerialDaBalanca.Codigo(SerialDaBalanca.StopBits, BalancaStopBits),
        BalancaHandshaking = SerialDaBalanca.Codigo(SerialDaBalanca.Handshakes, BalancaHandshake),
        BalancaIntervalo = Numero(BalancaIntervalo, 2000),
        // Timeout e quantidade de dígitos vêm da configuração lida.
        BalancaTimeout = _lida.BalancaTimeout,
        BalancaQtdDigitos = _lida.BalancaQtdDigitos,
    };

    /// <summary>
    /// Lê um peso com o que está na tela, sem gravar e sem passar por Salvou.
    /// </summary>
    [RelayCommand(CanExecute = nameof(PodeTestarBalanca))]
    private async Task TestarBalancaAsync()
    {
        // Repeats the CanExecute check, for the case where the method is reached without going
        // through the command's gate.
        if (!PodeTestarBalanca())
            return;
        TesteBalancaComPeso = false;
        if (TestarBalanca is null)
        {
            ResultadoTesteBalanca = "O teste da balança não está disponível nesta tela.";
            return;
        }
        // Baud rate and interval must be integers before reading. Data bits fall back to 8 through
        // Numero instead of being refused.
        if (!int.TryParse(BalancaBaudRate?.Trim(), out _))
        {
            ResultadoTesteBalanca = "Informe o BAUD RATE da balança.";
            return;
        }
        if (!int.TryParse(BalancaIntervalo?.Trim(), out _))
        {
            ResultadoTesteBalanca = "Informe o INTERVALO da balança.";
            return;
        }
        // Set before the await, so Confirmar and Cancelar are blocked for the whole read.
        TestandoBalanca = true;
        ResultadoTesteBalanca = "Lendo o peso na balança…";
        try
        {
            // The base is _lida, not the form. Only the scale fields come from the screen, and
            // everything else comes from the last loaded config.
            var resultado = await TestarBalanca(ComABalancaDaTela(_lida));
            if (resultado.Quantidade is { } quantidade)
            {
                TesteBalancaComPeso = true;
                // Formatted in pt-BR with three decimals. 1234.5 is shown as "1.234,500".
                ResultadoTesteBalanca = "Peso lido " + quantidade.ToString("#,##0.000", new CultureInfo("pt-BR"));
            }
            else
            {
                // No quantity and no error text leaves the result empty.
                ResultadoTesteBalanca = resultado.Erro ?? "";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any exception other than OutOfMemoryException is logged under "Balança" and reported
            // with a generic message.
            LogCarga.Gravar("Balança", ex);
            ResultadoTesteBalanca = "Erro ao conectar a balança.";
        }
        finally
        {
            // Runs on success, error or exception, so Confirmar and Cancelar are never left
            // blocked.
            TestandoBalanca = false;
        }
    }

    /// <summary>
    /// Shows the text in Erro, raises TemErro and, when AvisoPedido is set, also waits for that
    /// outside notice.
    /// </summary>
    private async Task AvisarAsync(string texto)
    {
        Erro = texto;
        TemErro = true;
        if (AvisoPedido is not null)
            await AvisoPedido(texto);
    }

    // --- Minutos da tela em milissegundos do arquivo ---

    private static string Minutos(int milissegundos) =>
        milissegundos > 0 ? Math.Max(1, (int)Math.Round(milissegundos / 60000.0)).ToString() : MinutosMinimos.ToString();

    /// <summary>Só um número entre 1 e o mínimo é recusado; o que não converte cai no padrão ao gravar.</summary>
    private static bool AbaixoDoMinimo(string? texto) =>
        int.TryParse(texto?.Trim(), out var minutos) && minutos > 0 && minutos < MinutosMinimos;

    /// <summary>
    /// Worked example: "15" gives 900000. "0", "" or "x" give 10 × 60000 = 600000. "5000" is capped
    /// to 1440 × 60000 = 86,400,000.
    /// </summary>
    private static int Milissegundos(string? texto)
    {
        var minutos = int.TryParse(texto?.Trim(), out var v) && v > 0 ? v : MinutosMinimos;
        return Math.Min(minutos, MinutosMaximos) * 60000;
    }

    // --- Campos simples: nulo/vazio cai no padrão ---

    private static int Inteiro(string? texto, int padrao) =>
        int.TryParse(texto?.Trim(), out var v) && v > 0 ? v : padrao;

    /// <summary>
    /// Accepts zero and negative values. Only text that does not parse falls back.
    /// </summary>
    private static int Numero(string? texto, int padrao) =>
        int.TryParse(texto?.Trim(), out var v) ? v : padrao;

    /// <summary>
    /// Worked example: "3" gives 3, "12" gives 9, "0" gives 0, and "-1" or "x" give 1.
    /// </summary>
    private static int Vias(string? texto) =>
        int.TryParse(texto?.Trim(), out var v) && v >= 0 ? Math.Min(v, 9) : 1;

    /// <summary>
    /// Parses with pt-BR and NumberStyles.Any, so the comma is the decimal mark and the dot is a
    /// group separator. "0,20" gives 0.20m, while "1.5" reads as 15.
    /// </summary>
    private static decimal Decimal(string? texto, decimal padrao) =>
        decimal.TryParse(texto?.Trim(), NumberStyles.Any, new CultureInfo("pt-BR"), out var v) ? v : padrao;
}
