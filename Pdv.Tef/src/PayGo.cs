namespace Pdv.Tef;

/// <summary>Provedor destino do protocolo TEF no roteador.</summary>
public enum ProvedorTef
{
    /// <summary>
    /// Sem provedor TEF.
    /// </summary>
    Nenhum = 0,

    /// <summary>
    /// Zero stays Nenhum so an unset value never routes to a provider.
    /// </summary>
    PayGo = 1,
    SmartTef = 2,
    SuperTef = 3,
    SiTef = 4,
    MercadoPago = 5,
    VotiTef = 6,
}

/// <summary>
/// Tipo de cobrança no fechamento da venda.
/// </summary>
public enum TipoCobrancaTef
{
    /// <summary>Sem cliente TEF externo.</summary>
    Nenhum = 0,

    /// <summary>
    /// Values start at 3; 1 and 2 are not used.
    /// </summary>
    Credito = 3,
    Debito = 4,
    Pix = 5,
    Voucher = 6,

    /// <summary>Consulta administrativa.</summary>
    Administrativa = 90,
}

/// <summary>Situação retornada pela operação TEF.</summary>
public enum SituacaoTef
{
    /// <summary>
    /// Same numbering as ClassificacaoCliSiTef, so a value can pass between them unchanged.
    /// </summary>
    Aprovada = 0,
    Negada = 1,
    Indeterminada = 2,
}

/// <summary>Posição da transação na sequência PayGo.</summary>
public enum EstadoTransacaoTef
{
    /// <summary>
    /// Order follows the PayGo sequence, and a transaction only moves forward through it.
    /// </summary>
    Solicitada = 0,
    Aprovada = 1,
    Confirmada = 2,
    Concluida = 3,
}

/// <summary>Destino operacional apurado na venda.</summary>
public enum DesfechoTef
{
    /// <summary>
    /// Zero means no outcome has been set yet.
    /// </summary>
    Nenhum = 0,
    VinculadaVenda = 1,
    Negada = 2,
    Desfeita = 3,
    Estornada = 4,
    DescartadaManual = 5,
    AdministrativaConcluida = 6,
}

/// <summary>Desfecho de uma tela TEF.</summary>
public enum DesfechoTelaTef
{
    Respondeu = 0,
    Cancelou = 1,
    Voltou = 2,
}

/// <summary>Tipo de entrada do campo digitado (PayGo Web C.3.1.3).</summary>
public enum TipoEntradaCampoTef
{
    /// <summary>Sem entrada, apenas exibe (aceita qualquer resposta).</summary>
    SomenteLeitura = 0,

    /// <summary>Apenas algarismos.</summary>
    Numerico = 1,

    /// <summary>Apenas letras.</summary>
    Alfabetico = 2,

    /// <summary>Letras e algarismos.</summary>
    AlfaNumerico = 3,

    /// <summary>Qualquer caractere ASCII imprimível.</summary>
    Livre = 7,
}
