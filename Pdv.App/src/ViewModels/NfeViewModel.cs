/*
 * Drives the screen that issues the NF-e for a sale. CarregarAsync fetches the fiscal context
 * through an injected delegate, and Aplicar copies it into the bindable fields. AplicarCalculo
 * then rebuilds an EscolhasNfe from those fields, runs the calculation and refreshes items, totals
 * and pendencies. Change hooks on the selection fields route through AoMudarEscolha to Recalcular,
 * and ConferirUf may start AtualizarContextoAsync to reload the context when the effective UF
 * changes. EmitirAsync transmits the last assembled choices and, unless the outcome closes the
 * screen, keeps the reserved number for later attempts. The _aplicando flag suppresses
 * recalculation during bulk assignment, and the _atualizacao and _buscaCep token sources mark
 * which async operation is the newest.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>Tela de emissão da NF-e de uma venda: carrega o contexto fiscal do ERP,
/// recalcula o rascunho a cada escolha do operador e transmite; o número reservado
/// na transmissão continua o mesmo nas tentativas seguintes.</summary>
public sealed partial class NfeViewModel : ViewModelBase
{
    /// <summary>
    /// Texts for Etapa. EtapaCarregando is its initial value and is restored by CarregarAsync.
    /// EtapaEmitindo is set by EmitirAsync before any progress report from the emission replaces
    /// it.
    /// </summary>
    public const string EtapaCarregando = "BUSCANDO OS DADOS DA NF-e NO ERP…";
    public const string EtapaEmitindo = "CONSULTANDO A SEFAZ…";
    /// <summary>
    /// TextoEmitir switches between these two texts depending on whether a number is already
    /// reserved.
    /// </summary>
    public const string TextoEmitirNfe = "EMITIR NF-E (F9)";
    public const string TextoTransmitirDeNovo = "TRANSMITIR DE NOVO (F9)";
    public const string TituloPendencias = "NF-E COM PENDÊNCIAS";
    public const string TituloDesistir = "DESISTIR DA NF-e";
    /// <summary>
    /// Shown through MensagemCepEntrega when BuscarCepAsync ends with no address. A failing lookup
    /// also ends up here, because its exception is turned into a null result.
    /// </summary>
    public const string MensagemCepNaoEncontrado = "CEP não encontrado — preencha o endereço.";

    // Limites dos campos do endereço de entrega: 60 / 50 caracteres.
    private const int MaxEnderecoEntrega = 60;
    /// <summary>
    /// Cortar applies these limits after trimming. A 70-character street comes out as its first 60
    /// characters, with any trailing spaces removed.
    /// </summary>
    private const int MaxBairroEntrega = 50;

    /// <summary>
    /// All parsing and formatting go through this culture, with comma decimals and dot thousands.
    /// For example, 1234.5 formatted with "#,##0.00" reads "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    // Formatos aceitos na data e hora de saída.
    private static readonly string[] FormatosSaida = ["dd/MM/yyyy HH:mm", "d/M/yyyy H:mm", "dd/MM/yyyy H:mm", "d/M/yyyy HH:mm"];

    /// <summary>
    /// Shared empty map. It is the fallback when the base choices carry no CfopPorItem, and it is
    /// the neutral value MesmasEscolhas swaps in so that record equality does not compare
    /// dictionary references.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> SemCfop = new Dictionary<int, string>();

    /// <summary>
    /// Called with null on the first load and with a UF sign when the context must be refetched for
    /// another UF. A null result is treated as missing data.
    /// </summary>
    private readonly Func<string?, CancellationToken, Task<DadosTelaNfe?>> _carregarContexto;
    /// <summary>
    /// Synchronous calculation of the draft. AplicarCalculo catches its exceptions and turns them
    /// into the blocking TELA_CALCULO pendency.
    /// </summary>
    private readonly Func<EscolhasNfe, CalculoTelaNfe> _calcular;
    /// <summary>
    /// Receives the choices and a progress sink that writes Etapa. Any exception it throws becomes
    /// an indeterminate closing outcome in EmitirAsync.
    /// </summary>
    private readonly Func<EscolhasNfe, IProgress<string>, CancellationToken, Task<EmissaoTelaNfe>> _emitir;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<CidadeNfeAmigavel>>> _buscarCidades;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<TransportadoraAmigavel>>> _buscarTransportadoras;
    /// <summary>
    /// The optional delegates switch features off when null: cadastro editing, the ERP withdrawal,
    /// client search and CEP lookup. Each caller checks its delegate before using it.
    /// </summary>
    private readonly Func<Task<bool>>? _editarCadastroCliente;
    private readonly Func<NumeracaoNfe, CancellationToken, Task<ResultadoTelaNfe>>? _desistir;
    /// <summary>
    /// Injectable clock. It decides which payments show a due date and whether the departure typed
    /// by the operator is already in the past.
    /// </summary>
    private readonly Func<DateTimeOffset> _agora;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<ClienteAmigavel>>>? _buscarClientes;
    private readonly Func<string, CancellationToken, Task<EnderecoCepNfe?>>? _buscarCep;

    /// <summary>
    /// _contexto is replaced on every successful refresh. _venda is set only in Aplicar.
    /// </summary>
    private ContextoFiscalNfe? _contexto;
    private VendaNfe? _venda;

    /// <summary>As escolhas derivadas do contexto — a base para remontar.</summary>
    private EscolhasNfe? _escolhasBase;

    /// <summary>O destinatário derivado do cliente do ERP: a base das escolhas do destinatário.</summary>
    private DestinatarioNfe? _destinatarioBase;
    /// <summary>
    /// Last choices assembled from the screen. AplicarCalculo replaces it only when MesmasEscolhas
    /// reports a difference, and it is what EmitirAsync sends.
    /// </summary>
    private EscolhasNfe? _ultimasEscolhas;
    /// <summary>
    /// Last successful calculation. When a later calculation throws, this value is kept, so items,
    /// totals and refusals still show the previous result.
    /// </summary>
    private CalculoTelaNfe? _calculo;
    /// <summary>
    /// Number reserved in the ERP by a transmission. While it is set, the client cannot be swapped
    /// and the texts switch to the "transmit again" wording.
    /// </summary>
    private NumeracaoNfe? _reserva;
    /// <summary>
    /// Rejection text of the last transmission. MontarPendencias lists it first, and only while a
    /// reservation exists.
    /// </summary>
    private string? _rejeicao;
    /// <summary>
    /// Picks the wording of that rejection: the SEFAZ form names the reserved number, while the
    /// other form shows the text as is.
    /// </summary>
    private bool _rejeicaoDaSefaz;
    /// <summary>
    /// Set when the emission reports that the number was adjusted. It stays set while later
    /// attempts keep the same series and number, and it clears when there is no reservation.
    /// </summary>
    private bool _numeroAjustado;
    /// <summary>
    /// Message of the last failed context refresh. A successful refresh or a new load clears it,
    /// and MontarPendencias lists it last.
    /// </summary>
    private string? _falhaAtualizacao;
    /// <summary>
    /// UF the current context was requested for. ConferirUf compares the effective UF against it so
    /// that the same UF is not fetched twice.
    /// </summary>
    private string _ufPedida = "";
    /// <summary>
    /// True while code assigns many fields at once. AoMudarEscolha skips recalculation during that
    /// time, and the city hooks do not overwrite the remembered chosen city. Every setter of this
    /// flag restores it in a finally block.
    /// </summary>
    private bool _aplicando;
    /// <summary>
    /// City last picked from the list or loaded from the ERP. RestaurarCidade reverts to it, and
    /// MontarEscolhas uses it when the typed text does not match the selected city.
    /// </summary>
    private CidadeNfeAmigavel? _cidadeEscolhida;
    /// <summary>
    /// Token source of the newest context refresh. Only the task whose source is still stored here
    /// may put the screen back into editing.
    /// </summary>
    private CancellationTokenSource? _atualizacao;
    /// <summary>
    /// Carrier list downloaded once, with an empty filter, by BuscarTransportadorasAsync. It stays
    /// null after a failed download so that a later search retries.
    /// </summary>
    private IReadOnlyList<TransportadoraAmigavel>? _transportadoras;
    private CidadeNfeAmigavel? _entregaCidadeEscolhida;
    /// <summary>
    /// Token source of the newest CEP lookup. BuscarCepAsync compares references to tell whether a
    /// newer lookup has taken over.
    /// </summary>
    private CancellationTokenSource? _buscaCep;
    /// <summary>
    /// Screen validation pendencies from the last MontarEscolhas run inside AplicarCalculo.
    /// _pendenciasDaEmissao holds the refusals returned by the last EmitirAsync.
    /// </summary>
    private IReadOnlyList<PendenciaTela> _pendenciasDeTela = [];
    private readonly List<PendenciaTela> _pendenciasDaEmissao = [];

    // Último CEP buscado + endereço/bairro/cidade que a busca preencheu: o CEP só
    // busca quando MUDA e um campo só é sobrescrito se ainda for o que a busca deixou.
    private string _ultimoCepEntrega = "";
    /// <summary>
    /// The recorded values are compared with the current fields. If the lookup wrote "RUA A" and
    /// the operator then typed "RUA B", the next lookup leaves "RUA B" untouched.
    /// </summary>
    private (string Endereco, string Bairro, string Cidade) _preenchidoPeloCep = ("", "", "");

    /// <summary>
    /// The five required delegates throw ArgumentNullException when null. The optional ones may be
    /// null and disable their features.
    /// </summary>
    public NfeViewModel(
        Func<string?, CancellationToken, Task<DadosTelaNfe?>> carregarContexto,
        Func<EscolhasNfe, CalculoTelaNfe> calcular,
        Func<EscolhasNfe, IProgress<string>, CancellationToken, Task<EmissaoTelaNfe>> emitir,
        Func<string, CancellationToken, Task<IReadOnlyList<CidadeNfeAmigavel>>> buscarCidades,
        Func<string, CancellationToken, Task<IReadOnlyList<TransportadoraAmigavel>>> buscarTransportadoras,
        Func<Task<bool>>? editarCadastroCliente = null,
        Func<NumeracaoNfe, CancellationToken, Task<ResultadoTelaNfe>>? desistir = null,
        Func<DateTimeOffset>? agora = null,
        Func<string, CancellationToken, Task<IReadOnlyList<ClienteAmigavel>>>? buscarClientes = null,
        Func<string, CancellationToken, Task<EnderecoCepNfe?>>? buscarCep = null)
    {
        _carregarContexto = carregarContexto ?? throw new ArgumentNullException(nameof(carregarContexto));
        _calcular = calcular ?? throw new ArgumentNullException(nameof(calcular));
        _emitir = emitir ?? throw new ArgumentNullException(nameof(emitir));
        _buscarCidades = buscarCidades ?? throw new ArgumentNullException(nameof(buscarCidades));
        _buscarTransportadoras = buscarTransportadoras ?? throw new ArgumentNullException(nameof(buscarTransportadoras));
        _editarCadastroCliente = editarCadastroCliente;
        _desistir = desistir;
        // Without an injected clock, the local system time is used.
        _agora = agora ?? (static () => DateTimeOffset.Now);
        _buscarClientes = buscarClientes;
        _buscarCep = buscarCep;
        // SemItens and TituloItens are computed from Itens, so every add, remove or clear raises
        // their change notifications here.
        Itens.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(SemItens)); OnPropertyChanged(nameof(TituloItens)); };
    }

    // Estado e visão.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ocupado))]
    [NotifyPropertyChangedFor(nameof(PodeEditar))]
    [NotifyPropertyChangedFor(nameof(PodeEmitir))]
    [NotifyPropertyChangedFor(nameof(PodeVoltar))]
    [NotifyPropertyChangedFor(nameof(MostraEspera))]
    [NotifyPropertyChangedFor(nameof(MostraErroContexto))]
    [NotifyPropertyChangedFor(nameof(StatusRodape))]
    [NotifyPropertyChangedFor(nameof(PodeAplicarCfop))]
    public partial EstadoTelaNfe Estado { get; private set; } = EstadoTelaNfe.Carregando;

    /// <summary>
    /// Busy during the three transient states, which MostraEspera mirrors. Editing and emitting are
    /// allowed only in Editando, so each of those states locks the form.
    /// </summary>
    public bool Ocupado => Estado is EstadoTelaNfe.Carregando or EstadoTelaNfe.Emitindo or EstadoTelaNfe.AtualizandoContexto;
    public bool PodeEditar => Estado == EstadoTelaNfe.Editando;

    /// <summary>Pode-se emitir (ou transmitir de novo) com a tela em edição.</summary>
    public bool PodeEmitir => Estado == EstadoTelaNfe.Editando;

    /// <summary>Pode-se voltar à venda enquanto a emissão não começou (o erro do contexto
    /// também deixa voltar).</summary>
    public bool PodeVoltar => Estado is EstadoTelaNfe.Carregando or EstadoTelaNfe.Editando or EstadoTelaNfe.ErroContexto;

    public bool MostraEspera => Ocupado;
    public bool MostraErroContexto => Estado == EstadoTelaNfe.ErroContexto;

    [ObservableProperty] public partial string Etapa { get; private set; } = EtapaCarregando;
    [ObservableProperty] public partial string ErroContexto { get; private set; } = "";

    /// <summary>Resultado da tela para quem a abriu, ao fechar: a emissão concluída, a
    /// troca de cliente ou a desistência. Nulo enquanto a tela não fecha.</summary>
    public ResultadoTelaNfe? Fechamento { get; private set; }

    /// <summary>A última atualização do contexto fiscal no ERP (troca de UF ou do
    /// cadastro), para quem precisa aguardá-la.</summary>
    public Task? AtualizacaoContexto { get; private set; }

    /// <summary>Texto da barra de status: pronto para emitir ou a contagem das recusas.</summary>
    public string StatusRodape
    {
        // Empty outside editing. Inside editing the text depends on the blocking count: 0 gives
        // the ready text (which differs once a number is reserved), 1 gives the singular form, and
        // 3 gives "3 pendências impedem a emissão".
        get
        {
            if (Estado != EstadoTelaNfe.Editando)
            {
                return "";
            }

            var qtd = QtdRecusas;
            return qtd switch
            {
                0 => NumeroReservado ? "Pronto para transmitir de novo" : "Pronto para emitir",
                1 => "1 pendência impede a emissão",
                _ => $"{qtd} pendências impedem a emissão",
            };
        }
    }

    /// <summary>
    /// Not generated as an observable property, so DefinirReserva raises its notification by hand.
    /// </summary>
    public string TextoEmitir => NumeroReservado ? TextoTransmitirDeNovo : TextoEmitirNfe;

    [ObservableProperty] public partial string Subtitulo { get; private set; } = "Confira os dados e emita a nota do cliente";

    /// <summary>Série e número da NF-e: o reservado ou o previsto.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemNumeracao))]
    public partial string NumeracaoTexto { get; private set; } = "";

    /// <summary>
    /// False until AtualizarNumeracao writes either the reserved or the expected number.
    /// </summary>
    public bool TemNumeracao => NumeracaoTexto.Length > 0;
    [ObservableProperty] public partial bool Homologacao { get; private set; }

    /// <summary>
    /// Computed from _reserva. DefinirReserva raises the notifications of this property and of
    /// every other one derived from it.
    /// </summary>
    public bool NumeroReservado => _reserva is not null;

    /// <summary>O número reservado no ERP; nulo enquanto não há reserva.</summary>
    public NumeracaoNfe? Reserva => _reserva;

    // Objetivo da emissão.
    public ObservableCollection<NaturezaTela> Naturezas { get; } = [];

    /// <summary>
    /// Generated properties. The change hooks near the end of the class call AoMudarEscolha for the
    /// natureza and the other selection fields. The text fields take effect the next time
    /// MontarEscolhas runs.
    /// </summary>
    [ObservableProperty] private NaturezaTela? naturezaSelecionada;
    [ObservableProperty] private string saidaTexto = "";

    /// <summary>O comprador retira o produto na loja: a UF efetiva passa a ser a da loja.</summary>
    [ObservableProperty] private bool retiradaNaLoja;

    /// <summary>
    /// Radio-button adapter. Setting it to false does nothing, so the button that is being
    /// unchecked cannot undo the choice just made by the other one. OnRetiradaNaLojaChanged
    /// notifies both adapters.
    /// </summary>
    public bool RetiradaSim
    {
        get => RetiradaNaLoja;
        set { if (value) { RetiradaNaLoja = true; } }
    }

    public bool RetiradaNao
    {
        get => !RetiradaNaLoja;
        set { if (value) { RetiradaNaLoja = false; } }
    }

    // Cliente desta NF-e: por padrão o destinatário vem do cadastro do ERP.
    [ObservableProperty] public partial string ClienteNome { get; private set; } = "";

    /// <summary>Código do cliente atual do contexto; 0 sem contexto.</summary>
    public long CodCliente => _contexto?.Cliente.CodCliente ?? 0;

    /// <summary>
    /// When no editor delegate was given, AtualizarCadastroAsync returns false at once.
    /// </summary>
    public bool PodeEditarCadastro => _editarCadastroCliente is not null;

    /// <summary>Troca do cliente liberada: há busca ligada e a NF-e ainda não tem número
    /// reservado.</summary>
    public bool PodeTrocarCliente => _buscarClientes is not null && _reserva is null;

    /// <summary>Dica sob o nome do cliente: como trocá-lo, ou por que não pode.</summary>
    public string DicaCliente
    {
        // Three cases. Without client search the screen is a resumed NF-e. Without a reservation
        // the hint explains how to swap the client. With a reservation it names the number and
        // says that only the fields can be corrected.
        get
        {
            if (_buscarClientes is null)
            {
                return "Retomada da NF-e: o cliente é o da venda que ficou pendente.";
            }

            var reserva = _reserva;
            return reserva is null
                ? "Digite o código, o nome ou o CPF/CNPJ para trocar o cliente; a NF-e é refeita com o cadastro dele."
                : $"Com o nº {reserva.NumNF} reservado, o cliente não pode ser trocado: corrija os dados nos campos abaixo.";
        }
    }

    // Destinatário.
    public IReadOnlyList<OpcaoNfeTela> TiposPessoa { get; } =
    [
        new OpcaoNfeTela("F", "Pessoa física"),
        new OpcaoNfeTela("J", "Pessoa jurídica"),
        new OpcaoNfeTela("P", "Produtor rural")
    ];

    /// <summary>
    /// AplicarDestinatario matches these codes against the trimmed ERP value, and TiposPessoa
    /// against the trimmed, upper-cased one. An unmatched value leaves the selection null, and
    /// MontarEscolhas then keeps the base code.
    /// </summary>
    public IReadOnlyList<OpcaoNfeTela> IndicadoresIe { get; } =
    [
        new OpcaoNfeTela("1", "1 - Contribuinte"),
        new OpcaoNfeTela("2", "2 - Contribuinte isento"),
        new OpcaoNfeTela("9", "9 - Não contribuinte")
    ];

    /// <summary>
    /// Every text here is trimmed when MontarEscolhas copies it into the destinatário. A blank
    /// SUFRAMA becomes null, and the other blanks stay empty strings.
    /// </summary>
    [ObservableProperty] private OpcaoNfeTela? tipoPessoa;
    [ObservableProperty] private string cpfCnpj = "";
    [ObservableProperty] private OpcaoNfeTela? indicadorIe;
    [ObservableProperty] private string ie = "";
    [ObservableProperty] private bool consumidorFinal = true;

    /// <summary>
    /// Same adapter pattern as RetiradaSim: only the true value written by a checked button changes
    /// ConsumidorFinal.
    /// </summary>
    public bool ConsumidorFinalSim
    {
        get => ConsumidorFinal;
        set { if (value) { ConsumidorFinal = true; } }
    }

    public bool ConsumidorFinalNao
    {
        get => !ConsumidorFinal;
        set { if (value) { ConsumidorFinal = false; } }
    }

    [ObservableProperty] private string cep = "";
    [ObservableProperty] private string endereco = "";
    [ObservableProperty] private string numero = "";
    [ObservableProperty] private string bairro = "";
    [ObservableProperty] private string complemento = "";
    /// <summary>
    /// A city counts only while CidadeTexto equals Cidade.ToString(). Otherwise MontarEscolhas
    /// falls back to _cidadeEscolhida and adds a blocking pendency.
    /// </summary>
    [ObservableProperty] private CidadeNfeAmigavel? cidade;
    [ObservableProperty] private string cidadeTexto = "";
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string suframa = "";

    // Local de entrega: vale quando o comprador quer o produto em outro endereço.
    [ObservableProperty]
    private bool entregaEmOutroEndereco;

    /// <summary>
    /// Checking this adapter enables the delivery address. OnEntregaEmOutroEnderecoChanged then
    /// clears RetiradaNaLoja, so the two options never stay on together through the screen.
    /// </summary>
    public bool EntregaSim
    {
        get => EntregaEmOutroEndereco;
        set { if (value) { EntregaEmOutroEndereco = true; } }
    }

    public bool EntregaNao
    {
        get => !EntregaEmOutroEndereco;
        set { if (value) { EntregaEmOutroEndereco = false; } }
    }

    [ObservableProperty] private string entregaNome = "";
    [ObservableProperty] private string entregaDocumento = "";
    [ObservableProperty] private string entregaCep = "";
    /// <summary>
    /// True while BuscarCepAsync waits. It also hides the magnifier through MostraLupaCepEntrega.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostraLupaCepEntrega))]
    public partial bool BuscandoCepEntrega { get; private set; }

    /// <summary>
    /// Task of the last lookup started by BuscarCepEntregaAsync, kept so that callers can await it.
    /// </summary>
    public Task? BuscaCepEntrega { get; private set; }

    // Aviso do CEP de entrega não encontrado, exibido na tela.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemMensagemCepEntrega))]
    public partial string MensagemCepEntrega { get; private set; } = "";

    /// <summary>
    /// Cleared by OnEntregaCepChanged as soon as the CEP is edited.
    /// </summary>
    public bool TemMensagemCepEntrega => MensagemCepEntrega.Length > 0;

    /// <summary>Há busca de CEP ligada: sem ela a lupa some.</summary>
    public bool PodeBuscarCepEntrega => _buscarCep is not null;

    /// <summary>A lupa some enquanto a busca responde.</summary>
    public bool MostraLupaCepEntrega => PodeBuscarCepEntrega && !BuscandoCepEntrega;

    /// <summary>
    /// SemTransporte depends on this value. A null selection counts as code 9.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SemTransporte))]
    private OpcaoNfeTela? modalidade;

    [ObservableProperty] private string entregaEndereco = "";
    [ObservableProperty] private string entregaNumero = "";
    [ObservableProperty] private string entregaBairro = "";
    [ObservableProperty] private string entregaComplemento = "";
    [ObservableProperty] private CidadeNfeAmigavel? entregaCidade;
    [ObservableProperty] private string entregaCidadeTexto = "";

    /// <summary>
    /// AplicarTransporte falls back to the "9" entry when the ERP code matches none of these.
    /// </summary>
    public IReadOnlyList<OpcaoNfeTela> Modalidades { get; } =
    [
        new OpcaoNfeTela("0", "0 - Por conta do emitente"),
        new OpcaoNfeTela("1", "1 - Por conta do destinatário"),
        new OpcaoNfeTela("2", "2 - Por conta de terceiros"),
        new OpcaoNfeTela("3", "3 - Próprio por conta do remetente"),
        new OpcaoNfeTela("4", "4 - Próprio por conta do destinatário"),
        new OpcaoNfeTela("9", "9 - Sem transporte")
    ];

    /// <summary>Transportadora escolhida na lista; nula quando não há.</summary>
    [ObservableProperty] private TransportadoraAmigavel? transportadora;
    /// <summary>
    /// Must equal Transportadora.ToString() for the carrier to be used. Other non-empty text yields
    /// the blocking TELA_TRANSPORTADORA_DIGITADA pendency.
    /// </summary>
    [ObservableProperty] private string transportadoraTexto = "";
    [ObservableProperty] private string placa = "";
    [ObservableProperty] private string ufVeiculo = "";
    /// <summary>
    /// Volume and weight texts are parsed by NumeroInt and NumeroDec. Empty text means 0, and text
    /// that does not parse adds a blocking pendency aimed at its field.
    /// </summary>
    [ObservableProperty] private string qtdVolumesTexto = "";
    [ObservableProperty] private string especie = "";
    [ObservableProperty] private string marca = "";
    [ObservableProperty] private string numVolumesTexto = "";
    [ObservableProperty] private string pesoLiquidoTexto = "";
    [ObservableProperty] private string pesoBrutoTexto = "";
    [ObservableProperty] private string observacao = "";

    /// <summary>Modalidade 9 (ou nenhuma): a NF-e sai sem transporte.</summary>
    public bool SemTransporte => (Modalidade?.Codigo ?? "9") == "9";

    /// <summary>
    /// Rebuilt or updated in place by AtualizarItens. While it is empty, MontarEscolhas uses the
    /// base CFOPs.
    /// </summary>
    public ObservableCollection<ItemNfeTela> Itens { get; } = [];

    public bool SemItens => Itens.Count == 0;

    /// <summary>
    /// For example, three items give "ITENS (3)".
    /// </summary>
    public string TituloItens => Itens.Count == 0 ? "ITENS" : $"ITENS ({Itens.Count})";

    /// <summary>
    /// Only digits count. "5.102" reduces to "5102", which has four digits and enables the
    /// apply-to-all action.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeAplicarCfop))]
    private string cfopParaTodos = "";

    /// <summary>
    /// Requires editing mode as well, so the action is off during loading, emission and refresh.
    /// </summary>
    public bool PodeAplicarCfop => PodeEditar && SoDigitos(CfopParaTodos).Length == 4;
    /// <summary>
    /// Pagamentos is filled once per load by AplicarPagamentos. Duplicatas is rebuilt after each
    /// calculation by AtualizarTotais.
    /// </summary>
    public ObservableCollection<PagamentoNfeTela> Pagamentos { get; } = [];
    public ObservableCollection<DuplicataNfeTela> Duplicatas { get; } = [];

    /// <summary>
    /// Set by AtualizarTotais after it rebuilds Duplicatas.
    /// </summary>
    [ObservableProperty]
    public partial bool TemDuplicatas { get; private set; }

    /// <summary>
    /// Empty when the draft has no change to give back. That empty value hides the change line
    /// through TemTroco.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemTroco))]
    public partial string TrocoTexto { get; private set; } = "";

    public bool TemTroco => TrocoTexto.Length > 0;
    /// <summary>
    /// Every total is rendered by Moeda, that is rounded to two places away from zero and formatted
    /// with PtBr.
    /// </summary>
    [ObservableProperty] public partial string ProdutosTexto { get; private set; } = "0,00";
    [ObservableProperty] public partial string DescontoTexto { get; private set; } = "0,00";
    [ObservableProperty] public partial string OutrasTexto { get; private set; } = "0,00";
    [ObservableProperty] public partial string BaseIcmsTexto { get; private set; } = "0,00";
    [ObservableProperty] public partial string IcmsTexto { get; private set; } = "0,00";
    [ObservableProperty] public partial string PisTexto { get; private set; } = "0,00";
    [ObservableProperty] public partial string CofinsTexto { get; private set; } = "0,00";

    [ObservableProperty] public partial string IbsTexto { get; private set; } = "0,00";
    [ObservableProperty] public partial string CbsTexto { get; private set; } = "0,00";
    /// <summary>
    /// Set from the presence of the draft's VNfTot, so the IBS and CBS amounts are hidden when it
    /// is null.
    /// </summary>
    [ObservableProperty] public partial bool MostraIbsCbs { get; private set; }

    [ObservableProperty] public partial string TributosTexto { get; private set; } = "0,00";
    /// <summary>
    /// Only the NF-e total carries the "R$ " prefix. The paid text adds "Pago R$ " and stays empty
    /// for zero.
    /// </summary>
    [ObservableProperty] public partial string TotalNfeTexto { get; private set; } = "R$ 0,00";
    [ObservableProperty] public partial string TotalPagoTexto { get; private set; } = "";

    // Recusas do cálculo, da emissão e da tela, mais os avisos, na barra de status.
    public ObservableCollection<PendenciaTela> Pendencias { get; } = [];

    /// <summary>
    /// Only blocking entries count, and warnings do not. These derived properties are not
    /// observable themselves, so MontarPendencias raises their notifications after each rebuild.
    /// </summary>
    public int QtdRecusas => Pendencias.Count(p => p.Bloqueia);

    public bool TemPendencias => Pendencias.Count > 0;

    public string ResumoPendencias => $"PENDÊNCIAS ({Pendencias.Count})";

    /// <summary>
    /// Empty text when there are no pendencies at all.
    /// </summary>
    public string TextoPrimeiraPendencia => Pendencias.FirstOrDefault()?.Texto ?? "";

    /// <summary>
    /// Reflects the Erro flag of the entries, which is separate from Bloqueia.
    /// </summary>
    public bool PendenciasComErro => Pendencias.Any(p => p.Erro);

    /// <summary>
    /// First blocking entry that points at a field or item, so the view can move focus to it.
    /// PrimeiroAlvo returns only its target.
    /// </summary>
    public PendenciaTela? PrimeiraRecusaComAlvo =>
        Pendencias.FirstOrDefault(p => p.Bloqueia && p.Alvo is not null);

    public AlvoPendencia? PrimeiroAlvo =>
        Pendencias.FirstOrDefault(p => p.Bloqueia && p.Alvo is not null)?.Alvo;

    /// <summary>As últimas escolhas montadas da tela. Nulo até a carga terminar.</summary>
    public EscolhasNfe? Escolhas => _ultimasEscolhas;

    /// <summary>
    /// Loads the screen from scratch. A cancellation requested by the caller returns silently and
    /// leaves the state as Carregando. An ErroTelaNfe shows its own message, and other exceptions
    /// get a prefix. OutOfMemoryException is not caught.
    /// </summary>
    public async Task CarregarAsync(CancellationToken ct = default)
    {
        Estado = EstadoTelaNfe.Carregando;
        Etapa = EtapaCarregando;
        ErroContexto = "";
        DadosTelaNfe? dados;
        try
        {
            dados = await _carregarContexto(null, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (ErroTelaNfe erro)
        {
            FalharCarga(erro.Message);
            return;
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            FalharCarga("Não foi possível buscar os dados da NF-e no ERP: " + erro.Message);
            return;
        }

        // Even when the delegate returns normally, a cancellation requested meanwhile discards the
        // data.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        if (dados is null)
        {
            FalharCarga("O ERP não mandou os dados da NF-e. Avise o suporte.");
            return;
        }

        // Aplicar already runs a calculation. The state must become Editando before ConferirUf,
        // which returns early in any other state.
        Aplicar(dados);
        Estado = EstadoTelaNfe.Editando;
        ConferirUf();
    }

    /// <summary>
    /// Simply a full reload, using the same path as the first load.
    /// </summary>
    public Task TentarDeNovoAsync(CancellationToken ct = default) => CarregarAsync(ct);

    /// <summary>Recalcula o rascunho com as escolhas atuais; só roda com a tela em edição
    /// e o contexto carregado.</summary>
    public void Recalcular()
    {
        // Guards every hook-driven recalculation: nothing runs while loading, emitting, refreshing
        // or after a load error.
        if (Estado != EstadoTelaNfe.Editando || _contexto is null)
        {
            return;
        }

        // porEdicao lets a change to the choices drop the refusals of the previous emission.
        AplicarCalculo(porEdicao: true);
        // Runs after the calculation because it reads the _ultimasEscolhas just refreshed.
        ConferirUf();
    }

    /// <summary>Confirma o CFOP digitado num item e recalcula — só CFOP diferente do
    /// confirmado recalcula. Devolve se confirmou.</summary>
    public bool ConfirmarCfop(ItemNfeTela item)
    {
        // Compares digits only. If the item shows "5.102" and "5102" is already confirmed, the
        // text is normalized and false is returned. If "5405" was confirmed, "5102" is confirmed
        // and the draft recalculated.
        ArgumentNullException.ThrowIfNull(item);
        var cfop = SoDigitos(item.Cfop);
        if (cfop == item.CfopConfirmado)
        {
            if (item.Cfop != cfop)
            {
                item.Cfop = cfop;
            }
            return false;
        }

        item.Confirmar(cfop);
        Recalcular();
        return true;
    }

    /// <summary>Esc no campo do item: desfaz só a edição pendente (a digitada desde a
    /// última confirmação).</summary>
    public bool DesfazerCfop(ItemNfeTela item)
    {
        // Nothing to undo when the typed text already matches the confirmed CFOP.
        ArgumentNullException.ThrowIfNull(item);
        if (!item.TemEdicaoPendente)
        {
            return false;
        }

        item.Cfop = item.CfopConfirmado;
        return true;
    }

    /// <summary>Um único evento de recálculo aplica o mesmo CFOP a todos os itens.</summary>
    public void AplicarCfopATodos()
    {
        // All items are confirmed first, then a single Recalcular runs, instead of one
        // recalculation per item.
        if (!PodeAplicarCfop)
        {
            return;
        }

        var cfop = SoDigitos(CfopParaTodos);
        foreach (var item in Itens)
        {
            item.Confirmar(cfop);
        }

        Recalcular();
    }

    /// <summary>Volta a cidade do destinatário à última escolhida na lista quando o texto
    /// digitado não casa com ela.</summary>
    public bool RestaurarCidade()
    {
        // Nothing changes when the text and the selection already match the remembered city.
        // Otherwise both are reset under _aplicando, so the hooks neither recalculate nor alter
        // _cidadeEscolhida, and one explicit Recalcular follows. With no remembered city, the text
        // is emptied.
        var atual = _cidadeEscolhida?.ToString() ?? "";
        if ((CidadeTexto ?? "") == atual && Equals(Cidade, _cidadeEscolhida))
        {
            return false;
        }

        _aplicando = true;
        try
        {
            Cidade = _cidadeEscolhida;
            CidadeTexto = atual;
        }
        finally
        {
            _aplicando = false;
        }

        Recalcular();
        return true;
    }

    /// <summary>Tira a transportadora escolhida e o texto dela.</summary>
    public bool LimparTransportadora()
    {
        // OnTransportadoraChanged ignores null, so the explicit Recalcular below is what drops the
        // carrier from the choices.
        if (Transportadora is null && (TransportadoraTexto ?? "").Length == 0)
        {
            return false;
        }

        _aplicando = true;
        try
        {
            Transportadora = null;
            TransportadoraTexto = "";
        }
        finally
        {
            _aplicando = false;
        }

        Recalcular();
        return true;
    }

    /// <summary>Volta a cidade do local de entrega à última escolhida na lista quando o
    /// texto digitado não casa com ela.</summary>
    public bool RestaurarCidadeEntrega()
    {
        // Same steps as RestaurarCidade, applied to the delivery city and its remembered choice.
        var atual = _entregaCidadeEscolhida?.ToString() ?? "";
        if ((EntregaCidadeTexto ?? "") == atual && Equals(EntregaCidade, _entregaCidadeEscolhida))
        {
            return false;
        }

        _aplicando = true;
        try
        {
            EntregaCidade = _entregaCidadeEscolhida;
            EntregaCidadeTexto = atual;
        }
        finally
        {
            _aplicando = false;
        }

        Recalcular();
        return true;
    }

    /// <summary>Preenche o local de entrega pelo CEP: só com 8 dígitos e, sem
    /// <paramref name="forcar"/>, só quando o CEP mudou desde a última busca.</summary>
    public Task BuscarCepEntregaAsync(bool forcar = false)
    {
        // No lookup without the delegate or with the delivery address off. "01310-100" reduces to
        // eight digits and is searched. The same eight digits as the last lookup are skipped
        // unless forcar is set.
        if (_buscarCep is null || !EntregaEmOutroEndereco)
        {
            return Task.CompletedTask;
        }

        var cep = SoDigitos(EntregaCep);
        if (cep.Length != 8 || (!forcar && cep == _ultimoCepEntrega))
        {
            return Task.CompletedTask;
        }

        // The task is stored before it is returned, so BuscaCepEntrega can also be awaited by
        // whoever did not start it.
        BuscaCepEntrega = BuscarCepAsync(cep);
        return BuscaCepEntrega;
    }

    /// <summary>Cancela a busca de CEP em curso.</summary>
    public void CancelarBuscaCepEntrega() => _buscaCep?.Cancel();

    /// <summary>Cancela a atualização do contexto em curso.</summary>
    public void CancelarAtualizacao() => _atualizacao?.Cancel();

    /// <summary>
    /// Any cancellation is rethrown so that the caller's autocomplete can drop the request. Other
    /// failures return an empty list, and typing again retries.
    /// </summary>
    public async Task<IReadOnlyList<CidadeNfeAmigavel>> BuscarCidadesAsync(string texto, CancellationToken ct = default)
    {
        try
        {
            return await _buscarCidades(texto ?? "", ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Falha transitória: lista vazia; digitar de novo tenta outra vez.
            return [];
        }
    }

    /// <summary>Busca o cliente no ERP por código, CPF/CNPJ ou nome; lista vazia quando
    /// não acha ou não há busca ligada.</summary>
    public async Task<IReadOnlyList<ClienteAmigavel>> BuscarClientesAsync(string texto, CancellationToken ct = default)
    {
        // Without client search this always answers with an empty list.
        if (_buscarClientes is null)
        {
            return [];
        }

        try
        {
            return await _buscarClientes(texto ?? "", ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Mesma regra das cidades: falha transitória vira lista vazia.
            return [];
        }
    }

    /// <summary>Escolheu outro cliente da busca: a tela fecha com a troca de cliente e as
    /// escolhas atuais. Escolher o cliente que já está na tela devolve nulo (nada muda).</summary>
    public ResultadoTelaNfe? TrocarCliente(ClienteAmigavel? novo)
    {
        // Refused when nothing was picked, when the swap is locked, outside editing, for a
        // non-positive code, or when the code is the current client's. The state is left
        // unchanged. The caller closes the screen with Fechamento.
        if (novo is null || !PodeTrocarCliente || Estado != EstadoTelaNfe.Editando
            || novo.Cliente.CodPessoa <= 0 || novo.Cliente.CodPessoa == CodCliente)
        {
            return null;
        }

        // The current choices are assembled with a throwaway pendency list, so screen validation
        // problems do not stop the swap. They are null if nothing was ever loaded.
        var anteriores = _escolhasBase is null ? null : MontarEscolhas([]);
        var trocado = ResultadoTelaNfe.TrocouCliente(novo, anteriores);
        Fechamento = trocado;
        return trocado;
    }

    /// <summary>Busca a transportadora pelo nome ou pelo CPF/CNPJ na lista do ERP, baixada
    /// uma vez e filtrada aqui.</summary>
    /// <param name="texto">Vazio devolve a lista inteira.</param>
    public async Task<IReadOnlyList<TransportadoraAmigavel>> BuscarTransportadorasAsync(string texto, CancellationToken ct = default)
    {
        // The first call downloads the whole list with an empty filter and caches it. Later calls
        // filter only in memory.
        if (_transportadoras is null)
        {
            try
            {
                _transportadoras = await _buscarTransportadoras("", ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                // Transitório à lista vazia; a cache NÃO é preenchida na falha (continua null)
                // para tentar de novo depois.
                return [];
            }
        }

        // Both sides are normalized, so "são josé" matches a stored "SAO JOSE". When the filter
        // contains digits, such as "12.345", the digits "12345" are also searched within each
        // carrier's CPF/CNPJ.
        var filtro = Normalizar(texto);
        if (filtro.Length == 0)
        {
            return _transportadoras;
        }

        var digitos = SoDigitos(filtro);
        List<TransportadoraAmigavel> achados =
        [
            .. _transportadoras.Where(t => Normalizar(t.Nome).Contains(filtro, StringComparison.Ordinal)
                || (digitos.Length > 0 && SoDigitos(t.CpfCnpj).Contains(digitos, StringComparison.Ordinal))),
        ];
        return achados;
    }

    /// <summary>O operador corrige o cadastro do cliente: se salvou, a tela recarrega o
    /// contexto e refaz o destinatário. Devolve se o cadastro foi salvo.</summary>
    public async Task<bool> AtualizarCadastroAsync()
    {
        // Returns false without the editor, outside editing or before a load. An exception from
        // the editor also gives false, and OutOfMemoryException is not caught.
        if (_editarCadastroCliente is null || Estado != EstadoTelaNfe.Editando || _contexto is null)
        {
            return false;
        }

        bool salvou;
        try
        {
            salvou = await _editarCadastroCliente();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            return false;
        }

        // A tela pode ter saído da edição enquanto o cadastro estava aberto.
        if (!salvou || Estado != EstadoTelaNfe.Editando)
        {
            return false;
        }

        // The refresh keeps the current effective UF. When none is known, null is passed, and the
        // refresh then adopts the UF of the returned IBPT data.
        var uf = UfEfetivaAtual();
        AtualizacaoContexto = AtualizarContextoAsync(uf.Length > 0 ? uf : null, cadastro: true);
        // Awaited here, so the caller sees the screen back in editing with the new destinatário
        // applied.
        await AtualizacaoContexto;
        return true;
    }

    /// <summary>Confirmação do botão de emitir (ou transmitir de novo): número, cliente e
    /// total. Nulo quando há recusas ou nada calculado.</summary>
    public string? MensagemDaConfirmacao()
    {
        // Built from the last successful calculation. Blocking pendencies, or no calculation yet,
        // give null.
        var calculoAtual = _calculo;
        if (QtdRecusas > 0 || calculoAtual is null || _contexto is null)
        {
            return null;
        }

        var reserva = _reserva;
        var total = Moeda(calculoAtual.Rascunho.Totais.ValVnf);
        return reserva is null
            ? $"Emitir NF-e nº previsto {_contexto.Certificado.NumPrevisto} para {ClienteNome}, total R$ {total}?"
            : $"Transmitir de novo a NF-e nº {reserva.NumNF} para {ClienteNome}, total R$ {total}?";
    }

    public string TituloDaConfirmacao => NumeroReservado ? "TRANSMITIR NF-e" : "EMITIR NF-e";

    public string? MensagemDasRecusas()
    {
        // At most five bullets. With seven refusals, five are listed and "e mais 2." is appended.
        // With none, only the header line is returned.
        var recusadas = Pendencias.Where(p => p.Bloqueia).ToList();
        var texto = new StringBuilder("Corrija antes de emitir:");
        foreach (var linha in recusadas.Take(5))
        {
            texto.Append('\n').Append("• ").Append(linha.Texto);
        }

        if (recusadas.Count > 5)
        {
            texto.Append('\n').Append($"e mais {recusadas.Count - 5}.");
        }

        return texto.ToString();
    }

    /// <summary>
    /// Interpolates the reserved number, so it is meant for use while a reservation exists.
    /// </summary>
    public string? MensagemDaDesistencia() =>
        $"O número {_reserva?.NumNF} já foi reservado no ERP. Se voltar, ele ficará para inutilizar no ERP " +
        "(fale com o contador). Voltar mesmo assim?";

    /// <summary>
    /// Throws unless the screen is in editing and has assembled choices at least once.
    /// </summary>
    public async Task<EmissaoTelaNfe> EmitirAsync(CancellationToken ct = default)
    {
        if (Estado != EstadoTelaNfe.Editando || _ultimasEscolhas is null)
        {
            throw new InvalidOperationException("A NF-e só é emitida com a tela pronta para edição.");
        }

        var escolhas = _ultimasEscolhas;
        Etapa = EtapaEmitindo;
        Estado = EstadoTelaNfe.Emitindo;
        EmissaoTelaNfe desfecho;
        try
        {
            // A null outcome is turned into an exception. That exception, like any other,
            // including cancellation, ends in the indeterminate closing outcome below.
            desfecho = await _emitir(escolhas, new ProgressoDaTela(this), ct)
                ?? throw new InvalidOperationException("A emissão não devolveu desfecho.");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            desfecho = EmissaoTelaNfe.Fechar(ResultadoTelaNfe.Indeterminada(
                "Situação da NF-e indeterminada. NÃO emita de novo nesta sessão. Feche o PDV e abra " +
                "novamente para a conciliação com a SEFAZ. Detalhe: " + erro.Message));
        }

        // A closing outcome only records Fechamento. The state stays Emitindo, so the form remains
        // locked.
        if (desfecho.Fecha)
        {
            Fechamento = desfecho.Fechamento;
            return desfecho;
        }

        var numeroAnterior = _reserva;
        var numeroAtual = desfecho.NumeroReservado;
        var mesmoNumero = numeroAnterior is not null && numeroAtual is not null
            && numeroAnterior.NumNF == numeroAtual.NumNF && numeroAnterior.Serie == numeroAtual.Serie;
        // Attempt 1 returns number 15 flagged as adjusted, so the flag is set. Attempt 2 returns
        // 15 without the flag, and it stays set. Attempt 3 returns 16 without the flag, and it
        // clears. A null number always clears it.
        _numeroAjustado = numeroAtual is not null && (desfecho.NumeroAjustado || (_numeroAjustado && mesmoNumero));

        // The reservation is stored before the recalculation so that the pendency texts and the
        // number line show the new number.
        DefinirReserva(numeroAtual);
        _rejeicao = desfecho.Rejeicao;
        _rejeicaoDaSefaz = desfecho.RecusadaPelaSefaz;
        // The refusals of this attempt replace those of the previous one, and the recalculation
        // then merges them with the calculation's own refusals.
        _pendenciasDaEmissao.Clear();
        _pendenciasDaEmissao.AddRange(desfecho.Recusas.Select(PendenciaTela.DaRecusa));
        // Back to editing before the recalculation, so the status texts computed during it read
        // the editing state.
        Estado = EstadoTelaNfe.Editando;
        // porEdicao is false, so the emission refusals stored just above survive this
        // recalculation.
        AplicarCalculo(porEdicao: false);
        return desfecho;
    }

    public async Task<ResultadoTelaNfe> DesistirAsync(CancellationToken ct = default)
    {
        // Without a reservation there is nothing to undo. Without the ERP delegate, the result
        // tells that the number is left to be voided in the ERP.
        var reserva = _reserva;
        if (reserva is null)
        {
            return ResultadoTelaNfe.Voltou(null);
        }

        if (_desistir is null)
        {
            return ResultadoTelaNfe.Voltou(
                $"O número {reserva.NumNF} da série {reserva.Serie} ficou para inutilizar no ERP.");
        }

        return await _desistir(reserva, ct);
    }

    private async Task BuscarCepAsync(string cep)
    {
        // The new source is stored before the old one is cancelled. When the older lookup resumes,
        // it sees a different source in _buscaCep and returns without touching any state.
        var anterior = _buscaCep;
        var cts = new CancellationTokenSource();
        _buscaCep = cts;
        anterior?.Cancel();

        // Recorded before awaiting, so BuscarCepEntregaAsync skips the same CEP while the lookup
        // is in flight.
        _ultimoCepEntrega = cep;
        MensagemCepEntrega = "";
        BuscandoCepEntrega = true;
        EnderecoCepNfe? achado;
        try
        {
            // Failures and cancellation alike give null. The checks below decide what to show.
            achado = await _buscarCep!(cep, cts.Token);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            achado = null;
        }

        // Uma busca mais nova assumiu: esta não aplica nada.
        if (!ReferenceEquals(_buscaCep, cts))
        {
            return;
        }

        _buscaCep = null;
        BuscandoCepEntrega = false;
        // A lookup cancelled through CancelarBuscaCepEntrega shows nothing. _ultimoCepEntrega
        // keeps this CEP, so only a forced call searches it again.
        if (cts.IsCancellationRequested)
        {
            return;
        }

        // The CEP field changed during the lookup, so the result is dropped. Clearing
        // _ultimoCepEntrega makes the next call search again, even for this same CEP.
        if (SoDigitos(EntregaCep) != cep)
        {
            _ultimoCepEntrega = "";
            return;
        }

        if (achado is null)
        {
            MensagemCepEntrega = MensagemCepNaoEncontrado;
            return;
        }

        // Reached only when the lookup is still the newest, was not cancelled, matches the current
        // CEP and found an address.
        PreencherPeloCep(achado);
    }

    private void PreencherPeloCep(EnderecoCepNfe achado)
    {
        // A field is overwritten only when DaBusca considers it owned by the lookup. The writes
        // happen under _aplicando so that each one does not recalculate, and a single Recalcular
        // runs at the end.
        var logradouro = Cortar(achado.Logradouro, MaxEnderecoEntrega);
        var bairro = Cortar(achado.Bairro, MaxBairroEntrega);
        var cidadeNome = achado.Cidade?.ToString() ?? "";

        _aplicando = true;
        try
        {
            if (DaBusca(EntregaEndereco, _preenchidoPeloCep.Endereco))
            {
                EntregaEndereco = logradouro;
            }

            if (DaBusca(EntregaBairro, _preenchidoPeloCep.Bairro))
            {
                EntregaBairro = bairro;
            }

            if (DaBusca(EntregaCidadeTexto, _preenchidoPeloCep.Cidade))
            {
                // A cidade da busca passa a ser a escolhida.
                _entregaCidadeEscolhida = achado.Cidade;
                // Under _aplicando, OnEntregaCidadeChanged does not update
                // _entregaCidadeEscolhida, which is why it is set explicitly first. A null city
                // makes the hook return early and leaves the text empty.
                EntregaCidade = achado.Cidade;
                EntregaCidadeTexto = cidadeNome;
            }
        }
        finally
        {
            _aplicando = false;
        }

        // Records what the lookup would have written, even for fields that were kept. A field
        // whose text later equals these values is treated as owned by the lookup.
        _preenchidoPeloCep = (logradouro, bairro, cidadeNome);
        Recalcular();
    }

    /// <summary>O campo é da busca enquanto vazio ou intacto desde a última busca — o que o
    /// operador digitou ou o ERP já trouxe mandam.</summary>
    private static bool DaBusca(string? atual, string anterior)
    {
        // "  " counts as empty and may be filled. "RUA A" matching the last lookup may be
        // replaced. Any other text is kept.
        var limpo = (atual ?? "").Trim();
        return limpo.Length == 0 || limpo == anterior;
    }

    private static string Cortar(string? texto, int maximo)
    {
        var limpo = texto?.Trim() ?? "";
        // For example, with a maximum of 5, " ABC DEF " trims to "ABC DEF", cuts to "ABC D" and is
        // returned as is, while "AB CD" cut to 3 gives "AB".
        return limpo.Length > maximo ? limpo[..maximo].TrimEnd() : limpo;
    }

    private void FalharCarga(string mensagem)
    {
        // The message is written before the state, so the error panel shows the text already set.
        ErroContexto = mensagem;
        Estado = EstadoTelaNfe.ErroContexto;
    }

    private void Aplicar(DadosTelaNfe dados)
    {
        // Every field is assigned under _aplicando, so the hooks do not recalculate piecemeal, and
        // a single AplicarCalculo runs afterwards. All per-load state is reset here, and the
        // carrier cache is kept.
        _aplicando = true;
        try
        {
            _contexto = dados.Contexto;
            _venda = dados.Venda;
            _escolhasBase = dados.Escolhas;
            _destinatarioBase = dados.Escolhas.Destinatario;
            _ultimasEscolhas = null;
            _calculo = null;
            _rejeicao = null;
            _numeroAjustado = false;
            _falhaAtualizacao = null;
            _pendenciasDaEmissao.Clear();
            _pendenciasDeTela = [];
            // A resumed NF-e can arrive with a number already reserved, and DefinirReserva updates
            // every text that depends on it.
            DefinirReserva(dados.NumeroReservado);

            var escolhas = dados.Escolhas;
            Homologacao = dados.Homologacao;
            Subtitulo = $"Venda do caixa {dados.Venda.NumCaixa} · confira e emita a nota do cliente";

            Naturezas.Clear();
            foreach (var natureza in dados.Contexto.Naturezas)
            {
                Naturezas.Add(new NaturezaTela(natureza.CodNatureza, natureza.DesNatureza ?? ""));
            }

            // Null when the code is not in the list. MontarEscolhas then falls back to the base
            // natureza.
            NaturezaSelecionada = Naturezas.FirstOrDefault(n => n.CodNatureza == escolhas.CodNatureza);
            // Written in the first accepted format, so it parses back unchanged.
            SaidaTexto = escolhas.DhSaiEnt?.ToString("dd/MM/yyyy HH:mm", PtBr) ?? "";
            RetiradaNaLoja = escolhas.RetiradaNaLoja;
            AplicarDestinatario(escolhas.Destinatario);
            AplicarCliente(dados.Contexto.Cliente, escolhas.Destinatario);
            AplicarEntrega(escolhas.LocalEntrega);
            AplicarTransporte(escolhas.Transporte);
            Observacao = escolhas.ObservacaoOperador ?? "";
            // Items are cleared, so the next calculation rebuilds them, and MontarEscolhas uses
            // the base CFOPs in the meantime.
            Itens.Clear();
            CfopParaTodos = "";
            AplicarPagamentos(dados.Venda);

            // The UF the context was computed for is preferred. Otherwise the effective UF of the
            // base choices is used. This keeps the ConferirUf after the load from fetching the
            // same UF again.
            var ufDoIbpt = Sigla(dados.Contexto.Ibpt?.Uf);
            _ufPedida = ufDoIbpt.Length > 0 ? ufDoIbpt : Sigla(UfEfetiva(escolhas.RetiradaNaLoja, escolhas.Destinatario.Uf));
        }
        finally
        {
            _aplicando = false;
        }

        AplicarCalculo(porEdicao: false);
    }

    private void AplicarDestinatario(DestinatarioNfe d)
    {
        // An unmatched ERP code leaves the selection null, and MontarEscolhas then keeps the base
        // destinatário's value.
        TipoPessoa = TiposPessoa.FirstOrDefault(t => t.Codigo == (d.TpoPessoa ?? "").Trim().ToUpperInvariant());
        CpfCnpj = d.NumCpf ?? "";
        IndicadorIe = IndicadoresIe.FirstOrDefault(i => i.Codigo == (d.TpoInscricaoEstadual ?? "").Trim());
        Ie = d.NumRg ?? "";
        ConsumidorFinal = d.FlgConsumidorFinal;
        Cep = d.NumCep ?? "";
        Endereco = d.DesEndereco ?? "";
        Numero = d.NumEndereco ?? "";
        Bairro = d.DesBairro ?? "";
        Complemento = d.DesComplemento ?? "";
        Email = d.DesEmail ?? "";
        Suframa = d.NumInscricaoSuframa ?? "";

        // A city exists when it has a code or a non-blank name. A missing code becomes 0 in the
        // list entry.
        var semCidade = d.CodCidade is null && (d.DesCidade ?? "").Trim().Length == 0;
        _cidadeEscolhida = semCidade ? null : new CidadeNfeAmigavel(d.CodCidade ?? 0, d.DesCidade ?? "", d.Uf ?? "", d.CodIbge);
        Cidade = _cidadeEscolhida;
        CidadeTexto = _cidadeEscolhida?.ToString() ?? "";
    }

    private void AplicarEntrega(LocalEntregaNfe? e)
    {
        // Runs inside Aplicar's _aplicando, so the delivery hook does not clear RetiradaNaLoja
        // during a load.
        EntregaEmOutroEndereco = e is not null;
        EntregaNome = e?.DesNome ?? "";
        EntregaDocumento = e?.NumCpfCnpj ?? "";
        EntregaCep = e?.NumCep ?? "";
        EntregaEndereco = e?.DesEndereco ?? "";
        EntregaNumero = e?.NumEndereco ?? "";
        EntregaBairro = e?.DesBairro ?? "";
        EntregaComplemento = e?.DesComplemento ?? "";
        MensagemCepEntrega = "";

        // Nenhum CEP buscado ainda e nada preenchido pela busca.
        _ultimoCepEntrega = "";
        // The lookup state is reset, so the first lookup after a load may fill any field that is
        // empty.
        _preenchidoPeloCep = ("", "", "");

        var semCidade = e is null || (e.CodCidade is null && (e.DesCidade ?? "").Trim().Length == 0);
        _entregaCidadeEscolhida = semCidade ? null : new CidadeNfeAmigavel(e!.CodCidade ?? 0, e.DesCidade ?? "", e.Uf ?? "", e.CodIbge);
        EntregaCidade = _entregaCidadeEscolhida;
        EntregaCidadeTexto = _entregaCidadeEscolhida?.ToString() ?? "";
    }

    private void AplicarCliente(ClienteErpNfe cliente, DestinatarioNfe destinatario)
    {
        var nome = (cliente.DesNome ?? "").Trim();
        // The ERP client name wins, and the destinatário name is used only when it is blank.
        // CodCliente is computed from _contexto, so its notification is raised here.
        ClienteNome = nome.Length > 0 ? nome : (destinatario.DesNome ?? "").Trim();
        OnPropertyChanged(nameof(CodCliente));
    }

    private void AplicarTransporte(TransporteNfe t)
    {
        var modalidade = Modalidades.FirstOrDefault(m => m.Codigo == (t.NumModFrete ?? "").Trim());
        // Unknown or blank codes fall back to "9".
        Modalidade = modalidade ?? Modalidades.First(m => m.Codigo == "9");

        // Built only when the transport carries a carrier code. Null codes and texts become 0 and
        // empty strings.
        Transportadora = t.CodTransportadora is null ? null :
            new TransportadoraAmigavel(t.CodTransportadora ?? 0, t.DesNome ?? "", t.NumCpfCnpj ?? "", t.NumIe ?? "", t.DesEndereco ?? "", t.CodCidade, t.DesCidade ?? "", t.DesUf ?? "");
        TransportadoraTexto = Transportadora?.ToString() ?? "";

        Placa = t.DesPlaca ?? "";
        UfVeiculo = t.DesUfVeiculo ?? "";
        // Zero is shown as an empty field, which NumeroInt and NumeroDec read back as 0. A weight
        // of 1234.567 shows as "1.234,567".
        QtdVolumesTexto = t.QtdVolume == 0 ? "" : t.QtdVolume.ToString(PtBr);
        NumVolumesTexto = t.NumVolume == 0 ? "" : t.NumVolume.ToString(PtBr);
        Especie = t.DesEspecie ?? "";
        Marca = t.DesMarca ?? "";
        PesoLiquidoTexto = t.ValPesoLiquido == 0 ? "" : t.ValPesoLiquido.ToString("#,##0.###", PtBr);
        PesoBrutoTexto = t.ValPesoBruto == 0 ? "" : t.ValPesoBruto.ToString("#,##0.###", PtBr);
    }

    private void AplicarPagamentos(VendaNfe venda)
    {
        // Detalhe de cada pagamento: bandeira e autorização do cartão, ou o vencimento.
        Pagamentos.Clear();
        var agora = _agora();
        // Today is taken from the local date of the injected clock.
        var hoje = DateOnly.FromDateTime(agora.LocalDateTime);
        foreach (var pagamento in venda.Pagamentos)
        {
            string detalhe;
            // The card authorization falls back to the transaction number. With both a card brand
            // and an authorization the text is "brand · AUT. 123". With only the authorization it
            // is "AUT. 123".
            var autorizacao = (pagamento.CodAutorizacaoCartao ?? "").Trim();
            if (autorizacao.Length == 0)
            {
                autorizacao = (pagamento.NumTransacao ?? "").Trim();
            }

            var bandeira = (pagamento.Bandeira ?? "").Trim();
            if (bandeira.Length > 0 || autorizacao.Length > 0)
            {
                detalhe = string.Join(" · ", new[] { bandeira, autorizacao.Length > 0 ? "AUT. " + autorizacao : "" }
                    .Where(x => x.Length > 0));
            }
            else if (pagamento.NumDias > 0 || pagamento.DtaVencimento > hoje)
            {
                // Payments with days of term, or due after today, show their due date. Payments
                // due today or earlier show no detail.
                detalhe = "VENC. " + pagamento.DtaVencimento.ToString("dd/MM/yyyy", PtBr);
            }
            else
            {
                detalhe = "";
            }

            Pagamentos.Add(new PagamentoNfeTela(
                (pagamento.DesForma ?? "").Trim(),
                Moeda(pagamento.ValPagamento),
                detalhe));
        }
    }

    /// <summary>Os totais, o troco e as duplicatas do rascunho calculado.</summary>
    private void AtualizarTotais(NfeRascunho rascunho)
    {
        // Every value goes through Moeda. For example, 1234.5 shows as "1.234,50".
        var t = rascunho.Totais;
        ProdutosTexto = Moeda(t.VProd);
        DescontoTexto = Moeda(t.VDesc);
        OutrasTexto = Moeda(t.VOutro);
        BaseIcmsTexto = Moeda(t.ValVbc);
        IcmsTexto = Moeda(t.ValIcms);
        PisTexto = Moeda(t.ValPis);
        CofinsTexto = Moeda(t.ValCofins);
        // IBS/CBS only show when some item carries the group (vNFTot present).
        MostraIbsCbs = t.VNfTot is not null;
        IbsTexto = Moeda(t.VIbs);
        CbsTexto = Moeda(t.VCbs);
        TributosTexto = Moeda(t.VTotTrib);
        TotalNfeTexto = "R$ " + Moeda(t.ValVnf);
        TotalPagoTexto = t.ValTotalPago > 0 ? "Pago R$ " + Moeda(t.ValTotalPago) : "";
        TrocoTexto = rascunho.VTroco > 0 ? "R$ " + Moeda(rascunho.VTroco) : "";
        Duplicatas.Clear();
        // Rebuilt on every calculation. Without billing data, Duplicatas ends up empty.
        foreach (var d in rascunho.Cobranca?.Duplicatas ?? [])
            Duplicatas.Add(new DuplicataNfeTela(d.NDup, d.DVenc.ToString("dd/MM/yyyy", PtBr), Moeda(d.VDup)));
        TemDuplicatas = Duplicatas.Count > 0;
    }

    /// <summary>Quando a UF efetiva das escolhas muda, atualiza o contexto fiscal no ERP
    /// para a UF nova.</summary>
    private void ConferirUf()
    {
        // Only in editing with a loaded context and assembled choices. During a refresh the state
        // is AtualizandoContexto, so nested calls do nothing.
        if (Estado != EstadoTelaNfe.Editando || _contexto is null || _ultimasEscolhas is null)
        {
            return;
        }

        var uf = UfEfetivaAtual();
        // Sem UF, exterior ou a UF já pedida: nada a atualizar.
        if (uf.Length == 0 || uf == "EX" || uf == _ufPedida)
        {
            return;
        }

        // Not awaited here. The task is kept in AtualizacaoContexto for whoever needs to wait for
        // it.
        AtualizacaoContexto = AtualizarContextoAsync(uf, cadastro: false);
    }

    private string UfEfetivaAtual()
    {
        var escolhas = _ultimasEscolhas;
        // Empty until the first choices are assembled, and upper-cased and trimmed by Sigla.
        return escolhas is not null
            ? Sigla(UfEfetiva(escolhas.RetiradaNaLoja, escolhas.Destinatario.Uf))
            : "";
    }

    /// <summary>Na retirada vale a UF da loja; senão, a do destinatário.</summary>
    private string UfEfetiva(bool retiradaNaLoja, string? ufDestinatario) =>
        retiradaNaLoja ? _contexto?.Loja.Uf ?? "" : ufDestinatario ?? "";

    /// <summary>Recarrega o contexto fiscal do ERP para a UF pedida (ou, no cadastro, refaz
    /// o destinatário e o cliente) e devolve a tela à edição no fim; uma atualização nova
    /// cancela a anterior.</summary>
    private Task AtualizarContextoAsync(string? uf, bool cadastro)
    {
        // Cancela a atualização anterior: só a mais nova aplica o resultado.
        var anterior = _atualizacao;
        // The new source is stored before the old one is cancelled, so the older task's finally
        // block fails the reference check and leaves the state alone.
        var cts = new CancellationTokenSource();
        _atualizacao = cts;
        anterior?.Cancel();

        // A null UF (cadastro refresh without a UF) keeps the UF previously requested, until the
        // IBPT data of the answer replaces it.
        if (uf is not null)
        {
            _ufPedida = uf;
        }

        // While the state is AtualizandoContexto, editing, emitting and going back are disabled.
        Etapa = cadastro ? "ATUALIZANDO O CADASTRO DO CLIENTE…" : $"ATUALIZANDO OS TRIBUTOS PARA {uf}…";
        Estado = EstadoTelaNfe.AtualizandoContexto;
        return Atualizar();

        async Task Atualizar()
        {
            try
            {
                // Cancellation is checked again after the await, because the ERP may answer
                // normally after a newer refresh has started.
                var novo = await _carregarContexto(uf, cts.Token);
                // A null answer applies nothing, and the finally block still returns the screen to
                // editing.
                if (cts.IsCancellationRequested || novo is null)
                {
                    // Cancelada ou sem dados: nada a aplicar.
                    return;
                }

                // Only the context changes. _venda and _escolhasBase stay those of the original
                // load.
                _contexto = novo.Contexto;
                _falhaAtualizacao = null;
                Homologacao = novo.Homologacao;
                if (uf is null)
                {
                    var ufDoIbpt = Sigla(novo.Contexto.Ibpt?.Uf);
                    if (ufDoIbpt.Length > 0)
                    {
                        _ufPedida = ufDoIbpt;
                    }
                }

                // After a cadastro edit, the destinatário is rebuilt from the new context and the
                // sale's emitente, and then copied into the fields under _aplicando. Delivery,
                // transport and the other choices are not touched.
                if (cadastro && _venda is not null)
                {
                    _destinatarioBase = EscolhasNfePadrao.Destinatario(novo.Contexto, _venda.Emitente);
                    _aplicando = true;
                    try
                    {
                        AplicarDestinatario(_destinatarioBase);
                        AplicarCliente(novo.Contexto.Cliente, _destinatarioBase);
                    }
                    finally
                    {
                        _aplicando = false;
                    }
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                // Shown as a pendency. The screen returns to editing with the previous context.
                _falhaAtualizacao = $"Não foi possível atualizar os dados do ERP: {erro.Message}";
            }
            finally
            {
                // Only the newest refresh runs this block. It refreshes the expected number,
                // reopens editing, recalculates, and may chain another refresh if the effective UF
                // changed meanwhile.
                if (ReferenceEquals(_atualizacao, cts))
                {
                    // Só a atualização mais nova devolve a tela à edição.
                    _atualizacao = null;
                    AtualizarNumeracao();
                    Estado = EstadoTelaNfe.Editando;
                    AplicarCalculo(porEdicao: false);
                    ConferirUf();
                }
            }
        }
    }

    /// <summary>
    /// Requires a loaded context, sale and base choices. The state is not checked, so Aplicar can
    /// call this while still loading.
    /// </summary>
    private void AplicarCalculo(bool porEdicao)
    {
        if (_contexto is null || _venda is null || _escolhasBase is null)
        {
            return;
        }

        // Collects the screen pendencies found while the choices are assembled.
        var telaLocal = new List<PendenciaTela>();
        var escolhas = MontarEscolhas(telaLocal);

        // As escolhas só são trocadas quando mudaram desde o último cálculo.
        var mudou = _ultimasEscolhas is null || !MesmasEscolhas(_ultimasEscolhas, escolhas);
        if (mudou)
        {
            _ultimasEscolhas = escolhas;
        }

        // When nothing changed, the previous instance is reused, so Escolhas keeps the same
        // reference across recalculations.
        var escolhasDerivadas = _ultimasEscolhas!;
        CalculoTelaNfe? resultado;
        try
        {
            resultado = _calcular(escolhasDerivadas);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            resultado = null;
            // The calculation failure is placed first among the screen pendencies, and it blocks.
            telaLocal.Insert(0, PendenciaTela.DaTela("TELA_CALCULO",
                $"Não foi possível calcular a NF-e ({erro.Message}). Avise o suporte.", null, bloqueia: true));
        }

        // Uma edição que mudou as escolhas descarta as recusas da emissão anterior; a
        // rejeição some quando o cálculo novo não tem recusas.
        if (porEdicao && mudou)
        {
            _pendenciasDaEmissao.Clear();
            if (resultado is not null && resultado.SemRecusas && !telaLocal.Any(p => p.Bloqueia))
            {
                _rejeicao = null;
            }
        }

        // On failure, _calculo and the items and totals keep the previous result.
        if (resultado is not null)
        {
            _calculo = resultado;
            AtualizarItens(resultado.Rascunho, escolhasDerivadas);
            AtualizarTotais(resultado.Rascunho);
        }

        _pendenciasDeTela = telaLocal;
        MontarPendencias();
    }

    private EscolhasNfe MontarEscolhas(List<PendenciaTela> tela)
    {
        // _destinatarioBase is preferred, because a cadastro refresh replaces it. Fields the
        // screen does not edit come from there.
        var b = _escolhasBase!;
        var dest = _destinatarioBase ?? b.Destinatario;

        DateTimeOffset? saida = null;
        var textoSaida = (SaidaTexto ?? "").Trim();
        if (textoSaida.Length > 0)
        {
            // The formats accept one- or two-digit day, month and hour, always with two-digit
            // minutes. Any other text adds the blocking TELA_SAIDA_INVALIDA pendency and leaves
            // the departure null.
            if (DateTime.TryParseExact(textoSaida, FormatosSaida, PtBr, DateTimeStyles.None, out var naiveSaida))
            {
                // The text is read as local time, with the offset in force at that moment.
                saida = new DateTimeOffset(naiveSaida, TimeZoneInfo.Local.GetUtcOffset(naiveSaida));
                var agoraUtc = _agora().UtcDateTime;
                // The current time is truncated to the minute. At 14:37:45 the cut is 14:37:00, so
                // a departure of 14:37 is not flagged as past.
                var minutoAgora = new DateTime(agoraUtc.Ticks - agoraUtc.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
                if (saida.Value.UtcDateTime < minutoAgora)
                {
                    // Saída no passado é só aviso; a inválida bloqueia.
                    tela.Add(PendenciaTela.DaTela("TELA_SAIDA_PASSADA",
                        "A saída informada já passou: a NF-e sairá com a data e a hora da emissão.",
                        new AlvoPendencia(Campo: "SAIDA")));
                }
            }
            else
            {
                tela.Add(PendenciaTela.DaTela("TELA_SAIDA_INVALIDA",
                    "Data e hora de saída inválidas: use dd/mm/aaaa hh:mm ou deixe em branco.",
                    new AlvoPendencia(Campo: "SAIDA"), bloqueia: true));
            }
        }

        var textoCidade = (CidadeTexto ?? "").Trim();
        CidadeNfeAmigavel? cidadeEscolhida;
        // The selected city is used while its text matches. An empty text means no city. Other
        // text falls back to the last chosen city and adds a blocking pendency, so the calculation
        // still runs.
        if (Cidade is not null && textoCidade == Cidade.ToString())
        {
            cidadeEscolhida = Cidade;
        }
        else if (textoCidade.Length == 0)
        {
            cidadeEscolhida = null;
        }
        else
        {
            cidadeEscolhida = _cidadeEscolhida;
            tela.Add(PendenciaTela.DaTela("TELA_CIDADE_DIGITADA", "Escolha a cidade na lista.",
                new AlvoPendencia(Campo: "CIDADE"), bloqueia: true));
        }

        // A with-copy: properties not listed keep the base destinatário's values.
        var destinatarioNovo = dest with
        {
            TpoPessoa = TipoPessoa?.Codigo ?? dest.TpoPessoa,
            NumCpf = (CpfCnpj ?? "").Trim(),
            NumRg = (Ie ?? "").Trim(),
            TpoInscricaoEstadual = IndicadorIe?.Codigo ?? dest.TpoInscricaoEstadual,
            FlgConsumidorFinal = ConsumidorFinal,
            NumCep = (Cep ?? "").Trim(),
            DesEndereco = (Endereco ?? "").Trim(),
            NumEndereco = (Numero ?? "").Trim(),
            DesBairro = (Bairro ?? "").Trim(),
            DesComplemento = (Complemento ?? "").Trim(),
            CodCidade = cidadeEscolhida?.CodCidade,
            CodIbge = cidadeEscolhida?.CodIbge,
            DesCidade = cidadeEscolhida?.Nome ?? "",
            Uf = cidadeEscolhida?.Uf ?? "",
            DesEmail = (Email ?? "").Trim(),
            NumInscricaoSuframa = string.IsNullOrWhiteSpace(Suframa) ? null : Suframa.Trim()
        };

        // Sem itens na tela valem os CFOPs das escolhas derivadas; com itens, os confirmados.
        IReadOnlyDictionary<int, string> cfops;
        // With items shown, only non-empty confirmed CFOPs are sent. An item without a confirmed
        // CFOP has no entry, and the calculation decides its CFOP.
        if (Itens.Count == 0)
        {
            cfops = _escolhasBase!.CfopPorItem ?? SemCfop;
        }
        else
        {
            var confirmados = new Dictionary<int, string>();
            foreach (var item in Itens)
            {
                var confirmado = (item.CfopConfirmado ?? "").Trim();
                if (confirmado.Length > 0)
                {
                    confirmados[item.NumItem] = confirmado;
                }
            }

            cfops = confirmados;
        }

        // A transportadora vale só se escolhida na lista; texto alterado depois dela é pendência.
        var textoTransportadora = (TransportadoraTexto ?? "").Trim();
        TransportadoraAmigavel? transportadoraEscolhida;
        if (Transportadora is not null && textoTransportadora == Transportadora.ToString())
        {
            transportadoraEscolhida = Transportadora;
        }
        else if (textoTransportadora.Length == 0)
        {
            transportadoraEscolhida = null;
        }
        else
        {
            transportadoraEscolhida = null;
            tela.Add(PendenciaTela.DaTela("TELA_TRANSPORTADORA_DIGITADA",
                "Escolha a transportadora na lista ou apague o texto.",
                new AlvoPendencia(Campo: "TRANSPORTADORA"), bloqueia: true));
        }

        // The carrier fields come only from a carrier chosen in the list. Otherwise they become
        // null, with NumIe set to an empty string. Plate and vehicle UF are upper-cased.
        var transporteNovo = b.Transporte with
        {
            NumModFrete = Modalidade?.Codigo ?? b.Transporte.NumModFrete,
            CodTransportadora = transportadoraEscolhida?.CodPessoa,
            NumCpfCnpj = transportadoraEscolhida?.CpfCnpj,
            NumIe = transportadoraEscolhida?.Ie ?? "",
            DesNome = transportadoraEscolhida?.Nome,
            DesEndereco = transportadoraEscolhida?.Endereco,
            CodCidade = transportadoraEscolhida?.CodCidade,
            DesCidade = transportadoraEscolhida?.Cidade,
            DesUf = transportadoraEscolhida?.Uf,
            DesPlaca = (Placa ?? "").Trim().ToUpperInvariant(),
            DesUfVeiculo = string.IsNullOrWhiteSpace(UfVeiculo) ? null : UfVeiculo.Trim().ToUpperInvariant(),
            QtdVolume = NumeroInt(QtdVolumesTexto, "QTD. VOLUMES", "QTD_VOLUMES", tela),
            NumVolume = NumeroInt(NumVolumesTexto, "Nº VOLUMES", "NUM_VOLUMES", tela),
            DesEspecie = (Especie ?? "").Trim(),
            DesMarca = (Marca ?? "").Trim(),
            ValPesoLiquido = NumeroDec(PesoLiquidoTexto, "PESO LÍQUIDO", "PESO_LIQUIDO", tela),
            ValPesoBruto = NumeroDec(PesoBrutoTexto, "PESO BRUTO", "PESO_BRUTO", tela)
        };

        // LocalEntrega is set through the initializer, which is null when delivery to another
        // address is off.
        return new EscolhasNfe(
            CodNatureza: NaturezaSelecionada?.CodNatureza ?? b.CodNatureza,
            RetiradaNaLoja: RetiradaNaLoja,
            DhSaiEnt: saida,
            Destinatario: destinatarioNovo,
            CfopPorItem: cfops,
            Transporte: transporteNovo,
            ObservacaoOperador: Observacao ?? "")
        {
            LocalEntrega = MontarEntrega(tela)
        };
    }

    /// <summary>O local de entrega só existe quando marcado; a cidade vale só se escolhida
    /// na lista (texto alterado depois dela é pendência).</summary>
    private LocalEntregaNfe? MontarEntrega(List<PendenciaTela> tela)
    {
        // Returns null when delivery to another address is unchecked, and then no delivery
        // pendency is raised either.
        if (!EntregaEmOutroEndereco)
        {
            return null;
        }

        var textoCidade = (EntregaCidadeTexto ?? "").Trim();
        CidadeNfeAmigavel? cidadeEntrega;
        if (EntregaCidade is not null && textoCidade == EntregaCidade.ToString())
        {
            cidadeEntrega = EntregaCidade;
        }
        else if (textoCidade.Length == 0)
        {
            cidadeEntrega = null;
        }
        else
        {
            // Same fallback as the destinatário's city: the last chosen delivery city is used,
            // together with a blocking pendency.
            cidadeEntrega = _entregaCidadeEscolhida;
            tela.Add(PendenciaTela.DaTela("TELA_CIDADE_ENTREGA_DIGITADA",
                "Escolha a cidade do local de entrega na lista.",
                new AlvoPendencia(Campo: "ENTREGA_CIDADE"), bloqueia: true));
        }

        return new LocalEntregaNfe
        {
            DesNome = (EntregaNome ?? "").Trim(),
            NumCpfCnpj = (EntregaDocumento ?? "").Trim(),
            NumCep = (EntregaCep ?? "").Trim(),
            DesEndereco = (EntregaEndereco ?? "").Trim(),
            NumEndereco = (EntregaNumero ?? "").Trim(),
            DesComplemento = (EntregaComplemento ?? "").Trim(),
            DesBairro = (EntregaBairro ?? "").Trim(),
            CodCidade = cidadeEntrega?.CodCidade,
            CodIbge = cidadeEntrega?.CodIbge,
            DesCidade = cidadeEntrega?.Nome ?? "",
            Uf = cidadeEntrega?.Uf ?? ""
        };
    }

    /// <summary>
    /// The CFOP map is replaced by SemCfop on both sides, so the record equality compares
    /// everything else. The maps are then compared by content, so {1:"5102"} equals another
    /// {1:"5102"} even when the instances differ.
    /// </summary>
    private static bool MesmasEscolhas(EscolhasNfe a, EscolhasNfe b) =>
        a with { CfopPorItem = SemCfop } == b with { CfopPorItem = SemCfop } && a.CfopPorItem.Count == b.CfopPorItem.Count
        && a.CfopPorItem.All(p => b.CfopPorItem.TryGetValue(p.Key, out var outro) && outro == p.Value);

    /// <summary>Atualiza o grid item a item quando a grade não mudou (preserva a seleção);
    /// reconstrói quando a quantidade ou os números dos itens mudaram.</summary>
    private void AtualizarItens(NfeRascunho rascunho, EscolhasNfe escolhas)
    {
        // Existing rows are indexed by item number, so rows can be matched without relying on
        // their position.
        var porNumero = new Dictionary<int, ItemNfeTela>();
        foreach (var item in Itens)
        {
            porNumero[item.NumItem] = item;
        }

        // The grid is rebuilt when the count differs or when any calculated number has no row. For
        // example, rows 1 and 2 against calculated items 1 and 3 trigger a rebuild.
        var gradeMudou = Itens.Count != rascunho.Itens.Count || rascunho.Itens.Any(c => !porNumero.ContainsKey(c.NumItem));
        if (gradeMudou)
        {
            Itens.Clear();
            for (var indice = 0; indice < rascunho.Itens.Count; indice++)
            {
                var calculado = rascunho.Itens[indice];
                var cfop = escolhas.CfopPorItem.TryGetValue(calculado.NumItem, out var confirmado) ? confirmado : "";
                // Every second row (index 1, 3, …) is marked Par, which alternates the row
                // shading.
                var item = new ItemNfeTela(calculado.NumItem, cfop) { Par = indice % 2 == 1 };
                Preencher(item, calculado);
                Itens.Add(item);
            }
        }
        else
        {
            foreach (var calculado in rascunho.Itens)
            {
                // Updated in place, so the row instances, the selection and any CFOP typed but not
                // confirmed survive.
                Preencher(porNumero[calculado.NumItem], calculado);
            }
        }
    }

    /// <summary>
    /// For Subtotal 100, ValDesconto 5 and ValAcrescimo 2, the total is 97. The shown discount adds
    /// the line discount from ItemVenda.DescontoDaLinha to the rounded 5.
    /// </summary>
    private static void Preencher(ItemNfeTela item, ItemNfeCalculado c)
    {
        var qtd = Quantidade(c.QtdItem);
        var unitario = Unitario(c.ValUnitario);
        var desconto = Pdv.Nucleo.Venda.ItemVenda.DescontoDaLinha(Dec(c.QtdItem), Dec(c.ValDescontoItem)) + Arred(c.ValDesconto);
        var acrescimo = Arred(c.ValAcrescimo);
        var total = Arred(c.Subtotal) - Arred(c.ValDesconto) + acrescimo;

        item.Descricao = c.DesDescricaoProduto ?? "";
        // Empty parts are dropped. Code 123 with only a unit gives "CÓD 123 · UN".
        item.LinhaCodigos = string.Join(" · ", new[]
            {
                Prefixo("CÓD ", c.CodInternoProduto),
                Prefixo("NCM ", c.NumNcm),
                Prefixo("CST ", c.NumCst),
                (c.DesUnidadeProduto ?? "").Trim()
            }
            .Where(p => p.Length > 0));
        item.QtdTexto = qtd;
        item.UnitarioTexto = unitario;
        item.DescontoTexto = Formatar(desconto);
        item.TotalTexto = Formatar(total);
        // For example, "2 × 50,00 − 5,00 + 2,00". The discount and surcharge parts appear only
        // when they are positive.
        item.LinhaValores = qtd + " × " + unitario
            + (desconto > 0 ? " − " + Formatar(desconto) : "") + (acrescimo > 0 ? " + " + Formatar(acrescimo) : "");
        item.CfopRegra = c.NumCfopRegra ?? "";
    }

    private void MontarPendencias()
    {
        // Order: rejection, calculation refusals, emission refusals not already listed, draft
        // warnings, blocking screen items, other screen items, adjusted number, refresh failure.
        var lista = new List<PendenciaTela>();

        // A rejeição da última transmissão vem primeiro.
        if (_rejeicao is not null && _reserva is not null)
        {
            lista.Add(PendenciaTela.DaTela("TELA_REJEITADA", _rejeicaoDaSefaz
                ? $"A SEFAZ recusou a NF-e nº {_reserva.NumNF}: {_rejeicao.Trim().TrimEnd('.')}. "
                    + "Corrija e transmita de novo; o número continua o mesmo."
                : _rejeicao.Trim()));
        }

        // As recusas do cálculo, e as da emissão que não repetem uma delas.
        var recusas = _calculo?.Recusas.Select(PendenciaTela.DaRecusa).ToList() ?? [];
        lista.AddRange(recusas);
        // An emission refusal with the same code and text as a calculation refusal is listed only
        // once.
        lista.AddRange(_pendenciasDaEmissao.Where(p => !recusas.Any(r => r.Codigo == p.Codigo && r.Texto == p.Texto)));

        if (_calculo is not null)
        {
            lista.AddRange(_calculo.Rascunho.Avisos.Select(PendenciaTela.DoAviso));
        }

        lista.AddRange(_pendenciasDeTela.Where(p => p.Bloqueia));
        lista.AddRange(_pendenciasDeTela.Where(p => !p.Bloqueia));

        if (_numeroAjustado && _reserva is not null)
        {
            lista.Add(PendenciaTela.DaTela("TELA_NUMERO_AJUSTADO", $"Número ajustado: a NF-e sairá com o nº {_reserva.NumNF}."));
        }

        if (_falhaAtualizacao is not null)
        {
            lista.Add(PendenciaTela.DaTela("TELA_ATUALIZACAO", _falhaAtualizacao));
        }

        // The list is cleared and refilled, so bound views see the new order.
        Pendencias.Clear();
        foreach (var pendencia in lista)
        {
            Pendencias.Add(pendencia);
        }

        // Marca nos itens as recusas e os avisos que apontam para eles.
        foreach (var item in Itens)
        {
            // An item is marked refused for any blocking entry aimed at its number, CFOP-refused
            // when that entry's field is CFOP, and warned for non-blocking entries.
            item.Recusado = lista.Any(p => p.Bloqueia && p.Alvo?.NItem == item.NumItem);
            item.CfopRecusado = lista.Any(p => p.Bloqueia && p.Alvo is { Campo: "CFOP" } a && a.NItem == item.NumItem);
            item.Avisado = lista.Any(p => !p.Bloqueia && p.Alvo?.NItem == item.NumItem);
        }

        // These derived properties are not observable, so their notifications are raised by hand
        // after each rebuild.
        OnPropertyChanged(nameof(QtdRecusas));
        OnPropertyChanged(nameof(TemPendencias));
        OnPropertyChanged(nameof(ResumoPendencias));
        OnPropertyChanged(nameof(TextoPrimeiraPendencia));
        OnPropertyChanged(nameof(PendenciasComErro));
        OnPropertyChanged(nameof(PrimeiraRecusaComAlvo));
        OnPropertyChanged(nameof(StatusRodape));
        OnPropertyChanged(nameof(PrimeiroAlvo));
    }

    /// <summary>
    /// Clearing the reservation also clears the adjusted flag. Every property computed from
    /// _reserva is notified by hand.
    /// </summary>
    private void DefinirReserva(NumeracaoNfe? reserva)
    {
        _reserva = reserva;
        if (reserva is null)
        {
            _numeroAjustado = false;
        }

        AtualizarNumeracao();
        OnPropertyChanged(nameof(NumeroReservado));
        OnPropertyChanged(nameof(Reserva));
        OnPropertyChanged(nameof(TextoEmitir));
        OnPropertyChanged(nameof(StatusRodape));
        OnPropertyChanged(nameof(TituloDaConfirmacao));
        OnPropertyChanged(nameof(PodeTrocarCliente));
        OnPropertyChanged(nameof(DicaCliente));
    }

    /// <summary>
    /// With a reservation the text reads "SÉRIE 1 · Nº 15". Without one it shows the context's
    /// series and expected number. Before any load it is empty.
    /// </summary>
    private void AtualizarNumeracao()
    {
        if (_reserva is NumeracaoNfe reservado)
        {
            NumeracaoTexto = $"SÉRIE {reservado.Serie} · Nº {reservado.NumNF}";
        }
        else if (_contexto is ContextoFiscalNfe contexto)
        {
            NumeracaoTexto = $"SÉRIE {contexto.Certificado.NumSerie} · Nº PREVISTO {contexto.Certificado.NumPrevisto}";
        }
        else
        {
            NumeracaoTexto = "";
        }
    }

    /// <summary>
    /// Bulk assignment and any state other than editing skip the recalculation.
    /// </summary>
    private void AoMudarEscolha()
    {
        if (_aplicando || Estado != EstadoTelaNfe.Editando)
        {
            return;
        }

        Recalcular();
    }

    private static string Sigla(string? uf) => (uf ?? "").Trim().ToUpperInvariant();
    /// <summary>
    /// Keeps only ASCII digits 0–9. "01.310-100" becomes "01310100".
    /// </summary>
    private static string SoDigitos(string? texto) => new((texto ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>Prefixo e valor só se houver texto.</summary>
    private static string Prefixo(string prefixo, string? valor) =>
        (valor ?? "").Trim().Length > 0 ? prefixo + valor!.Trim() : "";

    /// <summary>Para comparar nomes e documentos da transportadora: caixa-alta e sem acentos.</summary>
    private static string Normalizar(string? texto)
    {
        // FormD splits accented letters into a base letter and combining marks. Dropping the marks
        // and recomposing turns "Ações" into "ACOES".
        var limpo = (texto ?? "").Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
        StringBuilder sb = new(limpo.Length);
        foreach (var c in limpo)
        {
            if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// NaN, infinities and magnitudes of 1e15 or more become 0 instead of throwing on the decimal
    /// cast.
    /// </summary>
    private static decimal Dec(double valor) =>
        double.IsFinite(valor) && Math.Abs(valor) < 1e15 ? (decimal)valor : 0m;

    /// <summary>
    /// Halves round away from zero: 2.345 becomes 2.35, and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Arred(double valor) => Math.Round(Dec(valor), 2, MidpointRounding.AwayFromZero);

    private static string Formatar(decimal valor) => valor.ToString("#,##0.00", PtBr);
    private static string Moeda(double valor) => Formatar(Arred(valor));
    /// <summary>
    /// Quantities keep up to three places (1.5 shows "1,5"). Unit prices keep two to four places
    /// (3.5 shows "3,50", 1.23456 shows "1,2346").
    /// </summary>
    private static string Quantidade(double valor) => Math.Round(Dec(valor), 3, MidpointRounding.AwayFromZero).ToString("#,##0.###", PtBr);
    private static string Unitario(double valor) => Math.Round(Dec(valor), 4, MidpointRounding.AwayFromZero).ToString("#,##0.00##", PtBr);

    private static int NumeroInt(string? texto, string rotulo, string campo, List<PendenciaTela> tela)
    {
        var limpo = (texto ?? "").Trim();
        if (limpo.Length == 0)
        {
            return 0;
        }

        // A sign and dot thousands are allowed, so "1.000" parses as 1000. "1,5" fails and adds a
        // blocking pendency.
        if (int.TryParse(limpo, NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, PtBr, out var valor))
        {
            return valor;
        }

        tela.Add(PendenciaTela.DaTela("TELA_NUMERO_INVALIDO", $"Campo {rotulo} inválido: use só números.",
            new AlvoPendencia(Campo: campo), bloqueia: true));
        return 0;
    }

    private static double NumeroDec(string? texto, string rotulo, string campo, List<PendenciaTela> tela)
    {
        var limpo = (texto ?? "").Trim();
        if (limpo.Length == 0)
        {
            return 0;
        }

        // Parsed in pt-BR, so "1.234,5" becomes 1234.5. The value passes through decimal before
        // being converted to double.
        if (decimal.TryParse(limpo, NumberStyles.Number, PtBr, out var valor))
        {
            return (double)valor;
        }

        tela.Add(PendenciaTela.DaTela("TELA_NUMERO_INVALIDO", $"Campo {rotulo} inválido: use só números.",
            new AlvoPendencia(Campo: campo), bloqueia: true));
        return 0;
    }

    /// <summary>
    /// The generated setters call these hooks only when the value really changes, so assigning the
    /// same value does not recalculate.
    /// </summary>
    partial void OnNaturezaSelecionadaChanged(NaturezaTela? value) => AoMudarEscolha();

    /// <summary>
    /// Notifies both radio adapters before the recalculation.
    /// </summary>
    partial void OnRetiradaNaLojaChanged(bool value)
    {
        OnPropertyChanged(nameof(RetiradaSim));
        OnPropertyChanged(nameof(RetiradaNao));
        AoMudarEscolha();
    }

    partial void OnTipoPessoaChanged(OpcaoNfeTela? value) => AoMudarEscolha();
    partial void OnIndicadorIeChanged(OpcaoNfeTela? value) => AoMudarEscolha();

    partial void OnConsumidorFinalChanged(bool value)
    {
        OnPropertyChanged(nameof(ConsumidorFinalSim));
        OnPropertyChanged(nameof(ConsumidorFinalNao));
        AoMudarEscolha();
    }

    /// <summary>
    /// A null city is ignored, so clearing the selection keeps the typed text. Otherwise the text
    /// is synchronized so MontarEscolhas sees a match, and only an operator's pick updates
    /// _cidadeEscolhida.
    /// </summary>
    partial void OnCidadeChanged(CidadeNfeAmigavel? value)
    {
        if (value is null)
        {
            return;
        }

        // Quem aplica já posicionou a cidade escolhida; só a escolha do operador a troca.
        if (!_aplicando)
        {
            _cidadeEscolhida = value;
        }

        CidadeTexto = value.ToString();
        AoMudarEscolha();
    }

    partial void OnEntregaEmOutroEnderecoChanged(bool value)
    {
        OnPropertyChanged(nameof(EntregaSim));
        OnPropertyChanged(nameof(EntregaNao));
        // Turning delivery on clears pickup at the store. The nested change runs under _aplicando,
        // so only the single AoMudarEscolha below recalculates.
        if (value && RetiradaNaLoja && !_aplicando)
        {
            _aplicando = true;
            try
            {
                RetiradaNaLoja = false;
            }
            finally
            {
                _aplicando = false;
            }
        }

        AoMudarEscolha();
    }

    /// <summary>
    /// Any edit of the CEP hides the not-found message. The lookup itself is started elsewhere.
    /// </summary>
    partial void OnEntregaCepChanged(string value)
    {
        if (MensagemCepEntrega.Length > 0)
        {
            MensagemCepEntrega = "";
        }
    }

    /// <summary>
    /// Same rules as OnCidadeChanged, applied to the delivery city.
    /// </summary>
    partial void OnEntregaCidadeChanged(CidadeNfeAmigavel? value)
    {
        if (value is null)
        {
            return;
        }

        if (!_aplicando)
        {
            _entregaCidadeEscolhida = value;
        }

        EntregaCidadeTexto = value.ToString();
        AoMudarEscolha();
    }

    partial void OnModalidadeChanged(OpcaoNfeTela? value) => AoMudarEscolha();

    /// <summary>
    /// Null is ignored, which is why LimparTransportadora recalculates on its own. A pick writes
    /// the carrier's text, which keeps the carrier valid for MontarEscolhas.
    /// </summary>
    partial void OnTransportadoraChanged(TransportadoraAmigavel? value)
    {
        if (value is null)
        {
            return;
        }

        TransportadoraTexto = value.ToString();
        AoMudarEscolha();
    }

    /// <summary>
    /// Captures the synchronization context of the thread that creates it (EmitirAsync's caller).
    /// Reports from other threads are posted there, blank reports are ignored, and reports on the
    /// same thread write Etapa directly.
    /// </summary>
    private sealed class ProgressoDaTela(NfeViewModel vm) : IProgress<string>
    {
        private readonly SynchronizationContext? _contexto = SynchronizationContext.Current;

        public void Report(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (_contexto is null || SynchronizationContext.Current == _contexto)
            {
                vm.Etapa = value;
                return;
            }

            _contexto.Post(_ => vm.Etapa = value, null);
        }
    }
}
