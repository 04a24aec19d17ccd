namespace Pdv.Nucleo.Venda;

/// <summary>
/// Configurações de TEF de um PDV específico: os dados de identificação
/// e conexão vêm de <c>tb_pdv</c> (número do ponto de captura e porta),
/// o CNPJ vem de <c>tb_loja</c>, enquanto modelo/tipo e os demais
/// parâmetros globais vêm de <c>tb_pdv_parametros_gerais</c> (escopo da loja).
/// </summary>
public sealed record DadosConfiguracaoTef {
    /// <summary>
    /// Shared instance returned when no row matches; all flags are false, numbers are zero and
    /// strings are empty. Because the record is immutable through init-only setters, callers can
    /// share it, and a with-expression makes a copy instead of changing it.
    /// </summary>
    public static DadosConfiguracaoTef Desligado { get; } = new();

    /// <summary>
    /// <c>par.tef_modelotef</c>.
    /// </summary>
    public int ModeloTef { get; init; }

    /// <summary>
    /// <c>par.tef_tpo_tef</c>.
    /// </summary>
    public int TpoTef { get; init; }

    /// <summary>Token da loja no SMART_ISS.</summary>
    public string SmartTokenLoja { get; init; } = "";

    /// <summary>Chave do cliente SuperTEF.</summary>
    public string SuperTefClienteChave { get; init; } = "";

    /// <summary>Token da loja no gateway Mercado Pago.</summary>
    public string MercadoPagoTokenLoja { get; init; } = "";

    /// <summary>Token da loja na API TEF do VOTI.</summary>
    public string VotiTefTokenLoja { get; init; } = "";

    /// <summary>Se o PIX também é feito pelo TEF.</summary>
    public bool UtilizaPixTef { get; init; }

    /// <summary>
    /// Se TEF múltiplos cartões está habilitado nas configurações do TEF
    /// (<c>par.tef_multiploscartoes</c>).
    /// </summary>
    public bool MultiplosCartoes { get; init; }

    /// <summary>
    /// Número máximo de cartões na venda com múltiplos cartões
    /// (<c>par.tef_numeromaximocartoes</c>).
    /// </summary>
    public int NumeroMaximoCartoes { get; init; }

    /// <summary>Valor máximo de troco no cartão | Default 0.0</summary>
    public decimal TrocoMaximo { get; init; }

    /// <summary>
    /// <c>par.tef_exibicaoqrcode</c>.
    /// </summary>
    public int ExibicaoQrCode { get; init; }

    /// <summary>
    /// When true, the customer copy of the receipt is printed in reduced form
    /// (par.tef_imprimirviaclientereduzida). Default FALSE.
    /// </summary>
    public bool ImprimirViaClienteReduzida { get; init; }

    /// <summary>
    /// Se o TEF suporta vias diferenciadas | Default FALSE.
    /// </summary>
    public bool SuportaViasDiferenciadas { get; init; }

    /// <summary>
    /// Habilita a impressão das transações nas telas de consulta TEF |
    /// Default FALSE.
    /// </summary>
    public bool VisualizaImpressaoTef { get; init; }

    /// <summary>
    /// Local onde o log do TEF é salvo.
    /// </summary>
    public string ArqLog { get; init; } = "";

    /// <summary>Endereço IP do servidor TEF | Default "".</summary>
    public string IpServidorTef { get; init; } = "";

    /// <summary>Número lógico do TEF | Default "".</summary>
    public string NumeroLogicoTef { get; init; } = "";

    /// <summary>Número da loja do TEF | Default "".</summary>
    public string NumeroLojaTef { get; init; } = "";

    /// <summary>Parâmetros utilizados pelo TEF | Default "".</summary>
    public string ParametrosTef { get; init; } = "";

    /// <summary>Mensagem que aparecerá no PinPad do TEF | Default "".</summary>
    public string MensagemPinpadTef { get; init; } = "";

    /// <summary>
    /// Ponto de captura/identificador do TEF (<c>tef_pdc</c> de
    /// <c>tb_pdv</c>) | Default "".
    /// </summary>
    public string PontoCaptura { get; init; } = "";

    /// <summary>Porta/COM do TEF (<c>tef_portatef</c> de <c>tb_pdv</c>) | Default "".</summary>
    public string PortaTef { get; init; } = "";

    /// <summary>CNPJ do estabelecimento (<c>tb_loja.num_cnpj</c>) | Default "".</summary>
    public string CnpjEstabelecimento { get; init; } = "";
}
