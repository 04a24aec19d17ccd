namespace Pdv.Tef;

/// <summary>Configuracao TEF do caixa.</summary>
public sealed record ConfiguracaoTef
{
    /// <summary>Configuracao sem TEF.</summary>
    public static ConfiguracaoTef Desligado { get; } = new();

    /// <summary>
    /// Only its sign matters for provider choice: at or below zero yields Nenhum regardless of
    /// TpoTef.
    /// </summary>
    public int ModeloTef { get; init; }
    /// <summary>
    /// Values 1 to 5 pick a provider; 0 without a SmartTef token, and any other value, falls back
    /// to PayGo.
    /// </summary>
    public int TpoTef { get; init; }

    /// <summary>
    /// Blank by default; when TpoTef is 0, a non-blank token here (after trimming) selects SmartTef
    /// instead of PayGo.
    /// </summary>
    public string SmartTokenLoja { get; init; } = "";
    public string SuperTefClienteChave { get; init; } = "";
    public string MercadoPagoTokenLoja { get; init; } = "";
    public string VotiTefTokenLoja { get; init; } = "";
    /// <summary>
    /// Forms 10 and 17 become Pix only when this is set; otherwise they map to Nenhum like unknown
    /// forms.
    /// </summary>
    public bool UtilizaPixTef { get; init; }
    public bool MultiplosCartoes { get; init; }
    public int NumeroMaximoCartoes { get; init; }
    public decimal TrocoMaximo { get; init; }
    /// <summary>
    /// Order of checks matters: ModeloTef is tested first, and the token test only applies when
    /// TpoTef is exactly 0.
    /// </summary>
    public int ExibicaoQrCode { get; init; }

    public bool ImprimirViaClienteReduzida { get; init; }
    public bool SuportaViasDiferenciadas { get; init; }
    public bool VisualizaImpressaoTef { get; init; }
    public string ArqLog { get; init; } = "";

    // Parametros legados do CliSiTef, ainda lidos da base.
    public string IpServidorTef { get; init; } = "";
    public string NumeroLogicoTef { get; init; } = "";
    public string NumeroLojaTef { get; init; } = "";
    public string ParametrosTef { get; init; } = "";
    public string MensagemPinpadTef { get; init; } = "";
    public string PontoCaptura { get; init; } = "";
    public string PortaTef { get; init; } = "";
    public string CnpjEstabelecimento { get; init; } = "";

    /// <summary>Numero do caixa.</summary>
    public int NumCaixa { get; init; }
    public string Operador { get; init; } = "";

    /// <summary>
    /// Any positive model turns TEF on; zero or negative means no provider and every charge type
    /// maps to Nenhum.
    /// </summary>
    public bool PossuiTef => ModeloTef > 0;

    /// <summary>Provedor decidido pelo modelo e pelo tipo do TEF.</summary>
    public ProvedorTef Provedor => EscolherProvedor(ModeloTef, TpoTef, SmartTokenLoja);

    /// <summary>
    /// Recomputed on every read from ModeloTef, TpoTef and SmartTokenLoja, so it always follows the
    /// current settings.
    /// </summary>
    public bool UsaTefNuvem => Provedor.EhNuvem();

    /// <summary>Escolhe o provedor pelo modelo do TEF e seu tipo.</summary>
    public static ProvedorTef EscolherProvedor(int modeloTef, int tpoTef, string smartTokenLoja) =>
        modeloTef <= 0 ? ProvedorTef.Nenhum
        : tpoTef is 2 ? ProvedorTef.SuperTef          // API web SuperTEF
        : tpoTef is 4 ? ProvedorTef.SiTef             // ClientSiTef
        : tpoTef is 5 ? ProvedorTef.MercadoPago       // Mercado Pago Point
        : tpoTef is 3 ? ProvedorTef.VotiTef           // Voti TEF
        : tpoTef is 1 || (tpoTef == 0 && (smartTokenLoja ?? "").Trim().Length > 0) ? ProvedorTef.SmartTef
        : ProvedorTef.PayGo;

    /// <summary>Tipo de cobranca de uma modalidade, derivado do tpoFormaPagamento e do uso de Pix pelo TEF.</summary>
    public static TipoCobrancaTef TipoCobranca(int tpoForma, bool utilizaPixTef) => tpoForma switch
    {
        2 => TipoCobrancaTef.Credito,
        3 => TipoCobrancaTef.Debito,
        10 or 17 when utilizaPixTef => TipoCobrancaTef.Pix,
        12 => TipoCobrancaTef.Voucher,
        _ => TipoCobrancaTef.Nenhum,
    };

    /// <summary>Atalho para a configuracao desta instancia.</summary>
    public TipoCobrancaTef TipoCobranca(int tpoForma) => PossuiTef ? TipoCobranca(tpoForma, UtilizaPixTef) : TipoCobrancaTef.Nenhum;
}
