namespace Pdv.Tef.SiTef;

/// <summary>Classificação devolvida por ConcluirTransacaoCliSiTef.</summary>
public enum ClassificacaoCliSiTef
{
    /// <summary>
    /// Numeric values cross the native boundary, so keep them as written.
    /// </summary>
    Aprovada = 0,
    Negada = 1,
    /// <summary>
    /// The outcome stays open until the post-check on reconnection resolves it.
    /// </summary>
    IndeterminadaAtePosChecagem = 2,
}

/// <summary>Desfecho conhecido na reconexão automática com ConfirmaTransacao=2.</summary>
public enum DesfechoPosChecagem
{
    /// <summary>
    /// Only meaningful after an automatic reconnection with ConfirmaTransacao=2.
    /// </summary>
    NadaPendente = 0,
    DesfezSobra = 1,
    Impossivel = 2,
}

/// <summary>Como uma resposta aprovada se aplica à transação pai que o payload informou.</summary>
public enum CasamentoPagamentoSiTef
{
    /// <summary>
    /// Ambiguo means more than one parent payment could match the approved response.
    /// </summary>
    Nenhum = 0,
    Unico = 1,
    Ambiguo = 2,
}

/// <summary>Falha técnica tipada fora da resposta já mapeada do appliance.</summary>
public enum FalhaCliSiTef
{
    /// <summary>
    /// Nenhuma is zero, so a default value means no technical failure.
    /// </summary>
    Nenhuma = 0,
    Indisponivel = 1,
    Configuracao = 2,
    NaoRespondeu = 3,
    Excecao = 4,
    Encerrada = 5,
}

/// <summary>Função SiTef usada por Inicia. Valores file-bound nos headers CliSiTef.</summary>
public enum FuncaoCliSiTef
{
    // CliSiTef.h, funções válidas de
    // ContinuaFuncaoSiTefInterativo.
    Pagamento = 0,
    /// <summary>
    /// Values are passed to Inicia as they stand; 1 and 4 are not defined here.
    /// </summary>
    Debito = 2,
    Credito = 3,
    CartaoBeneficio = 5,
    MenuGerencial = 110,
    TesteComunicacao = 111,
    MenuReimpressao = 112,
    ReimpressaoEspecifica = 113,
    ReimpressaoUltimo = 114,
    VendaCarteiraDigital = 122,
    CancelamentoCarteiraDigital = 123,
    PendenciasDoTerminal = 130,
    PendenciasDoDocumento = 131,

    // CliSiTef.h, funções válidas de
    // ContinuaFuncaoSiTefInterativo2.
    Cancelamento = 200,
    /// <summary>
    /// Cancellation functions from 200 up belong to the second continuation entry point, not the
    /// first.
    /// </summary>
    CancelamentoCredito = 210,
    CancelamentoDebito = 211,

    // 699 é TLS. Fica reservada.
    RegistroTerminalTls = 699,

    /// <summary>Retorno -13 da contagem: o documento não tem pendência.</summary>
    SemPendencias = -13,
}

/// <summary>Códigos CMD do CliSiTef.h.</summary>
public enum ComandoCliSiTef
{
    /// <summary>
    /// Command codes compared against comando returned by Continua; gaps are intentional.
    /// </summary>
    GuardarDado = 0,
    MensagemOperador = 1,
    MensagemCliente = 2,
    MensagemOperadorECliente = 3,
    TituloMenu = 4,
    RemoverMensagemOperador = 11,
    RemoverMensagemCliente = 12,
    RemoverMensagemOperadorECliente = 13,
    RemoverTituloMenu = 14,
    CabecalhoAdicional = 15,
    RemoverCabecalhoAdicional = 16,
    PerguntaSimNao = 20,
    Menu = 21,
    AguardarTecla = 22,
    Interromper = 23,
    ColetaSemOperador = 29,
    Campo = 30,
    Cheque = 31,
    ValorMonetario = 34,
    CodigoDeBarras = 35,
    CampoMascarado = 41,
    MenuIdentificado = 42,
    ExibirQrCode = 50,
    RemoverQrCode = 51,
    RodapeQrCode = 52,
}
