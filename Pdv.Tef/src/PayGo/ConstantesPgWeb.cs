using System;
using System.Collections.Generic;
using System.Globalization;

namespace Pdv.Tef.PayGo;

/// <summary>
/// Constantes do PGWeb.dll: retornos, modos de digitação, operações, campos de
/// informação e configuração de aprovação.
/// </summary>
public static class ConstantesPgWeb
{
    // ------------------------------------------------------------------
    // Códigos de retorno das funções do PGWeb
    // ------------------------------------------------------------------

    public const short PWRET_OK             = 0;
    /// <summary>
    /// Every return code in this block is also listed in NomeRetorno. A new code left out of that
    /// switch is logged as a bare number.
    /// </summary>
    public const short PWRET_FROMHOSTPENDTRN  = -2599; // Há uma transação pendente
    public const short PWRET_FROMHOSTPOSAUTHERR = -2598; // Erro na autenticação do POS
    public const short PWRET_FROMHOST       = -2596; // Erro proveniente do Host
    public const short PWRET_HOSTCONNUNK    = -2592; // Não foi possível contatar o Host
    public const short PWRET_INTERNALERR    = -2591; // Erro interno da Automação
    public const short PWRET_BLOCKED        = -2590; // Automação bloqueada
    public const short PWRET_FROMHOSTTRNNFOUND = -2589; // Transação não encontrada no Host
    public const short PWRET_HOSTTIMEOUT    = -2585; // Timeout no contato com o host
    public const short PWRET_CONFIGREQUIRED = -2584; // Necessário executar Config()

    /// <summary>Falha de comunicação com o Host.</summary>
    public const short PWRET_HOSTCONNERR    = -2583;
    public const short PWRET_HOSTCONNLOST   = -2582; // Comunicação com o host interrompida

    public const short PWRET_PINPADERR      = -2580; // Pin-pad com problema
    public const short PWRET_SSLCERTERR     = -2577; // erro de autenticação do certificado

    /// <summary>Cartão negado por falha no EMV.</summary>
    public const short PWRET_EMVDENIEDCARD  = -2574;

    public const short PWRET_EMVDENIEDHOST  = -2573;
    public const short PWRET_QRCODEERR      = -2556;
    public const short PWRET_INVPARAM       = -2499; // Parâmetro inválido
    public const short PWRET_NOTINST        = -2498; // Função não instalada no PGWeb
    public const short PWRET_MOREDATA       = -2497; // Mais chamadas GetInfo()
    public const short PWRET_NODATA         = -2496; // Sem informação

    /// <summary>Comando enviado p/ Display no loopback.</summary>
    public const short PWRET_DISPLAY        = -2495;

    public const short PWRET_INVCALL        = -2494; // Função chamada fora de hora
    public const short PWRET_NOTHING        = -2493; // Nada a fazer

    /// <summary>PWINFO_RCPTPRN excedido.</summary>
    public const short PWRET_BUFOVFLW       = -2492;

    public const short PWRET_CANCEL         = -2491; // Operação cancelada pelo POS
    public const short PWRET_TIMEOUT        = -2490; // Nenhuma informação digitada
    public const short PWRET_PPNOTFOUND     = -2489; // Pin-pad não encontrado
    public const short PWRET_TRNNOTINIT     = -2488; // Transação não inicializada
    public const short PWRET_DLLNOTINIT     = -2487; // PGWeb.DLL não inicializada
    public const short PWRET_FALLBACK       = -2486;
    public const short PWRET_WRITERR        = -2485; // Erro escrita arquivo de LOG
    public const short PWRET_PPCOMERR       = -2484; // Problema comunicação c/ PinPad
    public const short PWRET_NOMANDATORY    = -2483; // Campos obrigatórios não informados
    public const short PWRET_INVALIDTRN    = -2482;  // Não é possível efetuar transação
    public const short PWRET_NOPINPAD      = -2432;  // Pinpad não presente (só PWINFO_USINGPINPAD)

    /// <summary>Timeout na entrada de dados nos PinPads (-400).</summary>
    public const short PWRET_PPS_TIMEOUT    = -2112;

    /// <summary>Cancelamento na entrada de dados nos PinPads (-402).</summary>
    public const short PWRET_PPS_CANCEL     = -2113;

    /// <summary>
    /// NomeRetorno labels both -2112 and this -400 form as PPS_TIMEOUT. Code that compares raw
    /// return values must check both forms.
    /// </summary>
    public const short PWRET_PPS_TIMEOUT2   = -400;
    /// <summary>
    /// Like the timeout pair, -2113 and -402 both get the PPS_CANCEL label, so raw comparisons must
    /// check both.
    /// </summary>
    public const short PWRET_PPS_CANCEL2    = -402;

    // ------------------------------------------------------------------
    // Tipos de GetInfo (PWINFO_NEXTTYPE / formato)
    // ------------------------------------------------------------------

    public const byte PWDAT_NONE  = 0; // Nenhuma informação retornada
    public const byte PWDAT_MENU  = 1; // Menu de múltipla escolha
    public const byte PWDAT_TYPED = 2; // Dado digitado
    public const byte PWDAT_CARDINF = 3; // Cartão lido
    public const byte PWDAT_PPENTRY = 5; // PINpad – informação digitada
    public const byte PWDAT_PPENCPIN = 6; // PINpad – PIN criptografado
    public const byte PWDAT_CARDOFF = 9;  // Cartão digitado
    public const byte PWDAT_CARDONL = 10; // Cartão presente (transação em ON LINE)
    public const byte PWDAT_PPCONF   = 11; // PINpad Config
    public const byte PWDAT_BARCODE  = 12; // Código de barras lido
    public const byte PWDAT_PPREMCRD = 13; // PINpad – retira cartão (EMV)
    public const byte PWDAT_PPGENCMD = 14; // PINpad – comando genérico (MAG/CT branco/Nav.Menu)
    public const byte PWDAT_PPDATAPOSCNF = 16; // PINpad – ação pós comando

    /// <summary>Tipo 17: Autenticação de usuario.</summary>
    public const byte PWDAT_USERAUTH        = 17;

    /// <summary>Tipo 18: Exibição de checkout.</summary>
    public const byte PWDAT_DSPCHECKOUT     = 18;

    /// <summary>Tipo 19: Tecla digitada na pinpad.</summary>
    public const byte PWDAT_TSTKEY          = 19;

    /// <summary>Tipo 20: Exibição de QR Code.</summary>
    public const byte PWDAT_DSPQRCODE       = 20;

    // ------------------------------------------------------------------
    // Tipos de campo numérico (PWVAL_*)
    // ------------------------------------------------------------------

    public const byte PWVAL_Nenhuma  = 0; // Sem validação
    public const byte PWVAL_NaoVazio = 1; // Não pode ser vazio
    public const byte PWVAL_Modulo10 = 2; // Número de cartão de crédito
    public const byte PWVAL_CPF_CNPJ = 3; // CPF ou CNPJ válido
    public const byte PWVAL_MMAA     = 4; // Data no formato MM/AA
    public const byte PWVAL_DDMMAA   = 5; // Data no formato DD/MM/AA
    public const byte PWVAL_DuplaDigitacao = 6;// Dupla Digitação

    // ------------------------------------------------------------------
    // Tipos de campo alfanumérico (PWTYP_*)
    // ------------------------------------------------------------------

    public const byte PWTYP_ReadOnly = 0;  // "Somente leitura"
    public const byte PWTYP_Numerico = 1;  // "Numérico"
    public const byte PWTYP_Alfabetico = 2;  // "Alfabético"
    public const byte PWTYP_AlfaNume = 3;  // "Alfa Numérico"
    public const byte PWTYP_AlfaNumEsp = 7;  // "AlfaNumérico + Espaços"

    // ------------------------------------------------------------------
    // Operações (PWOPER_*)
    // ------------------------------------------------------------------

    public const byte PWOPER_NULL = 0; // Reservado
    public const byte PWOPER_INSTALL = 1; // Instalação ou Atualização
    public const byte PWOPER_PARAMUPD = 2; // Download de parâmetros
    public const byte PWOPER_REPRINT = 16;  // Reimpressão de último CNF
    public const byte PWOPER_RPTTRUNC = 17;  // Relatório gerencial - resumido
    public const byte PWOPER_RPTDETAIL = 18;  // Relatório gerencial - detalhado
    public const byte PWOPER_REPRNTNTRANSACTION = 19;  // Reimpressão de comprovantes
    public const byte PWOPER_COMMTEST = 20;  // Teste Comunicação
    public const byte PWOPER_ADMIN = 32;  // Administrativo
    public const byte PWOPER_SALE = 33;  // Transação Financeira - débito/crédito
    public const byte PWOPER_SALEVOID = 34;  // Transação Financeira - Cancela débito-crédito
    public const byte PWOPER_PREPAID = 35;  // Transação Financeira - prepaid
    public const byte PWOPER_CHECKINQ = 36;  // Transação Financeira - consulta cheque
    public const byte PWOPER_CRDBALINQ = 38;  // Transação Financeira - consulta saldo
    public const byte PWOPER_PREAUTH = 41;  // Transação Financeira - pré-autorização
    public const byte PWOPER_VOID = 57;  // Transação Financeira - cancelamento
    public const byte PWOPER_VERSION = 252; // Versão
    public const byte PWOPER_CONFIG = 253; // Configuração
    public const byte PWOPER_MAINTENANCE = 254; // Manutenção

    // ------------------------------------------------------------------
    // Aprovação de transação (vai em PWINFO_CNFREQ na Confirmacao)
    // ------------------------------------------------------------------

    public const uint PWCNF_CNF_AUTO      = 0b_0000_0001_0010_0001;
    /// <summary>
    /// These are whole values that go unchanged into PWINFO_CNFREQ. This class never combines them
    /// with bitwise operators, so each one stands for a complete approval choice.
    /// </summary>
    public const uint PWCNF_CNF_MANU_AUT  = 0b_0011_0010_0010_0001;
    public const uint PWCNF_REV_MANU_AUT  = 0b_0011_0010_0011_0001;
    public const uint PWCNF_REV_PRN_AUT   = 0b_1_0011_0001_0011_0001;
    public const uint PWCNF_REV_DISP_AUT  = 0b_10_0011_0001_0011_0001;
    public const uint PWCNF_REV_COMM_AUT  = 0b_11_0011_0001_0011_0001;
    public const uint PWCNF_REV_ABORT     = 0b_100_0011_0001_0011_0001;
    public const uint PWCNF_REV_OTHER_AUT = 0b_111_0011_0001_0011_0001;
    public const uint PWCNF_REV_PWR_AUT   = 0b_1000_0011_0001_0011_0001;
    public const uint PWCNF_REV_FISC_AUT  = 0b_1001_0011_0001_0011_0001;

    // ------------------------------------------------------------------
    // Campos de entrada/saída de informação (PWINFO_*)
    // ------------------------------------------------------------------

    public const ushort PWINFO_OPERATION     = 2;   // Tipo de operação
    public const ushort PWINFO_POSID         = 17;  // Estação – Identificação
    public const ushort PWINFO_AUTNAME       = 21;  // Automação – Identificação
    public const ushort PWINFO_AUTVER        = 22;  // Automação – Versão
    public const ushort PWINFO_AUTDEV        = 23;  // Automação – Fabricante
    /// <summary>
    /// The primary host destination is in neither list, so it is never logged through the filter or
    /// read back as a result.
    /// </summary>
    public const ushort PWINFO_DESTTCPIP     = 27;  // Host – Destino Primário (via @)
    /// <summary>
    /// The merchant CNPJ/CPF is part of InfosDoResultado but not the loggable set. A result that is
    /// logged without going through ValorPodeIrParaOLog would expose it.
    /// </summary>
    public const ushort PWINFO_MERCHCNPJCPF  = 28;  // Loja – CNPJ/CPF
    public const ushort PWINFO_AUTCAP        = 36;  // Automação – Capacidades
    public const ushort PWINFO_TOTAMNT       = 37;  // Valor Total da transação
    public const ushort PWINFO_CURRENCY      = 38;  // Moeda
    public const ushort PWINFO_CURREXP       = 39;  // Expoente de Moeda
    /// <summary>
    /// The fiscal document is a result field but is not in the loggable set.
    /// </summary>
    public const ushort PWINFO_FISCALREF     = 40;  // Documento Fiscal
    public const ushort PWINFO_CARDTYPE      = 41;  // Tipo de Cartão
    public const ushort PWINFO_PRODUCTNAME   = 42;  // Nome do Produto
    public const ushort PWINFO_DATETIME      = 49;  // Data e Hora
    public const ushort PWINFO_REQNUM        = 50;  // Número da solicitação
    public const ushort PWINFO_AUTHSYST      = 53;  // Identificação do Sistema Primário
    public const ushort PWINFO_VIRTMERCH     = 54;  // Estabelecimento Virtual
    /// <summary>
    /// The merchant id is a result field but is not loggable, while the virtual merchant id (54) is
    /// both.
    /// </summary>
    public const ushort PWINFO_AUTMERCHID    = 56;  // Identificação do Estabelecimento
    public const ushort PWINFO_FINTYPE       = 59;  // ID da transação FINANCIAL dentro da receita
    public const ushort PWINFO_INSTALLMENTS  = 60;  // Quantidade de parcelas
    /// <summary>
    /// The first due date is collected as a result but is not loggable, even though the installment
    /// count is.
    /// </summary>
    public const ushort PWINFO_INSTALLMDATE  = 61;  // Data do primeiro vencimento
    public const ushort PWINFO_RESULTMSG     = 66;  // Mensagem do resultado da transação
    public const ushort PWINFO_CNFREQ        = 67;  // Indica Confirmação no PWCNF
    public const ushort PWINFO_AUTLOCREF     = 68;  // Autenticação - Referência Local
    public const ushort PWINFO_AUTEXTREF     = 69;  // Autenticação - Referência Externa
    public const ushort PWINFO_AUTHCODE      = 70;  // Autorização - Código
    public const ushort PWINFO_AUTRESPCODE   = 71;  // Autorização - Código de Resposta
    public const ushort PWINFO_AUTDATETIME   = 72;  // Autorização - Timestamp do Host
    public const ushort PWINFO_DISCOUNTAMT   = 73;  // Desconto Aplicado
    public const ushort PWINFO_CASHBACKAMT   = 74;  // Valor do saque
    public const ushort PWINFO_CARDNAME      = 75;  // Nome da Bandeira
    /// <summary>
    /// The full and per-copy receipts, from 82 to 85, are collected as results but are not
    /// loggable. Only PWINFO_RCPTPRN is in both lists.
    /// </summary>
    public const ushort PWINFO_RCPTFULL      = 82;  // Recibo completo
    public const ushort PWINFO_RCPTMERCH     = 83;  // Via do Estabelecimento
    public const ushort PWINFO_RCPTCHOLDER   = 84;  // Via do Cliente
    public const ushort PWINFO_RCPTCHSHORT   = 85;  // Via do Cliente - reduzido
    /// <summary>
    /// The original transaction's date, NSU, amount and authorization fields are results that the
    /// log filter rejects. Only the pending-table fields from 32516 upward are loggable.
    /// </summary>
    public const ushort PWINFO_TRNORIGDATE   = 87;  // Transação a Confirmar/Cancelar - Data
    public const ushort PWINFO_TRNORIGNSU    = 88;  // Transação a Confirmar/Cancelar - NSU
    public const ushort PWINFO_TRNORIGAMNT   = 96;  // Transação a Confirmar/Cancelar - Valor
    public const ushort PWINFO_TRNORIGAUTH   = 98;  // Transação a Confirmar/Cancelar - Cod. Aut.
    public const ushort PWINFO_PROCESSMSG    = 111; // Caixa de diálogo com o PDV
    public const ushort PWINFO_TRNORIGREQNUM = 114; // Transação a Confirmar/Cancelar - Número de requisição
    public const ushort PWINFO_TRNORIGTIME   = 115; // Transação a Confirmar/Cancelar - Hora
    public const ushort PWINFO_CNCDSPMSG     = 116; // Mensagem que foi considerada cancelamento
    public const ushort PWINFO_CNCPPMSG      = 117; // Mensagem que foi considerada cancelamento
    public const ushort PWINFO_TRNORIGLOCREF = 120; // Referência local transação a confirmar
    /// <summary>
    /// The card entry mode and standard card-brand name are results that ValorPodeIrParaOLog does
    /// not allow.
    /// </summary>
    public const ushort PWINFO_CARDENTMODE    = 192; // Modo de entrada do cartão
    /// <summary>
    /// The full card number is in neither ValorPodeIrParaOLog nor InfosDoResultado. The log filter
    /// rejects it, and the result list does not collect it.
    /// </summary>
    public const ushort PWINFO_CARDFULLPAN    = 193; // Número completo de cartão
    /// <summary>
    /// The typed expiry date is also absent from both lists, so it is neither logged through the
    /// filter nor gathered as a result.
    /// </summary>
    public const ushort PWINFO_CARDEXPDATE    = 194; // Data de validade do Cartão digitado
    public const ushort PWINFO_CARDNAMESTD    = 196; // Nome da bandeira
    /// <summary>
    /// The partial PAN is collected as a result but is not loggable, so result values must be
    /// filtered before they are logged.
    /// </summary>
    public const ushort PWINFO_CARDPARCPAN    = 200; // Número parcial do PAN
    public const ushort PWINFO_BARCODENTMODE = 233; // Modo de entrada do código de barras
    public const ushort PWINFO_BARCODE        = 234; // Dados do código de barras
    public const ushort PWINFO_MERCHADDDATA4 = 243; // Via de costumer – via única para impr. gerenc.
    /// <summary>
    /// This field is in both InfosDoResultado and ValorPodeIrParaOLog, so it is one of the few
    /// receipt fields that gets logged.
    /// </summary>
    public const ushort PWINFO_RCPTPRN       = 244; // Recibo aberto
    /// <summary>
    /// The admin and technical user ids are in neither list, so the log filter rejects them.
    /// </summary>
    public const ushort PWINFO_AUTHMNGTUSER  = 245; // Usuário administrativo (Id)
    public const ushort PWINFO_AUTHTECHUSER  = 246; // Usuário técnico(Id)
    public const ushort PWINFO_TRNORIGAUTHCODE = 254; // Código de autorização
    public const ushort PWINFO_PAYMNTTYPE      = 7969; // Forma de pagamento
    /// <summary>
    /// The cardholder name is in the result list but not the loggable set, so it must pass through
    /// ValorPodeIrParaOLog before any logging.
    /// </summary>
    public const ushort PWINFO_CHOLDERNAME     = 7992; // Nome do portador do cartão
    public const ushort PWINFO_MERCHNAMEPDC    = 7993; // Nome do estabelecimento conforme o PDC
    /// <summary>
    /// The unmasked partial PAN is a result field that the log filter rejects, so it must not be
    /// logged directly.
    /// </summary>
    public const ushort PWINFO_DEFAULTCARDPARCPAN = 8002; // Número parcial do PAN sem mascara
    /// <summary>
    /// The QR code content is collected as a result but is not in the loggable set.
    /// </summary>
    public const ushort PWINFO_AUTHPOSQRCODE      = 8055; // Código do QR-Code, formato EMV.
    /// <summary>
    /// PINpad presence and COM port are loggable but are not in InfosDoResultado, so they do not
    /// appear in an operation's result.
    /// </summary>
    public const ushort PWINFO_USINGPINPAD   = 32513; // Presença de PINpad
    public const ushort PWINFO_PPCOMMPORT    = 32514; // Nro. Porta COM PINpad
    public const ushort PWINFO_IDLEPROCTIME  = 32516; // Indentificação Pendências - Timeout OnLine
    public const ushort PWINFO_PNDAUTHSYST     = 32517; // Indentificação Pendências - Identificação do Sistema
    public const ushort PWINFO_PNDVIRTMERCH    = 32518; // Indentificação Pendências - Estabelecimento
    public const ushort PWINFO_PNDREQNUM       = 32519; // Indentificação Pendências - Solicitação
    public const ushort PWINFO_PNDAUTLOCREF    = 32520; // Indentificação Pendências - Referência Local
    public const ushort PWINFO_PNDAUTEXTREF    = 32521; // Indentificação Pendências - Referência Externa
    public const ushort PWINFO_SERVERPND       = 32523; // Identificação da Tabela de Pendências
    /// <summary>
    /// The PINpad information field is in neither list, so the log filter rejects it and it is not
    /// collected as a result.
    /// </summary>
    public const ushort PWINFO_PPINFO       = 32533; // Informação específica do PINpad 32 bytes String
    public const ushort PWINFO_DSPQRPREF    = 32592; //Prefixo de mensagem para exibição de QR Code.

    /// <summary>Infos cujo valor é seguro para logar (estruturais, sem PAN/track/chave/valor).</summary>
    public static bool ValorPodeIrParaOLog(ushort info) => info switch
    {
        PWINFO_OPERATION
        or PWINFO_POSID       or PWINFO_AUTNAME      or PWINFO_AUTVER
        or PWINFO_AUTDEV      or PWINFO_AUTCAP       or PWINFO_TOTAMNT
        or PWINFO_CURRENCY    or PWINFO_CURREXP      or PWINFO_CARDTYPE
        or PWINFO_PRODUCTNAME or PWINFO_DATETIME     or PWINFO_REQNUM
        or PWINFO_AUTHSYST    or PWINFO_VIRTMERCH    or PWINFO_FINTYPE
        or PWINFO_INSTALLMENTS or PWINFO_RESULTMSG   or PWINFO_CNFREQ
        or PWINFO_AUTLOCREF
        or PWINFO_AUTEXTREF   or PWINFO_AUTHCODE     or PWINFO_AUTRESPCODE
        or PWINFO_AUTDATETIME or PWINFO_DISCOUNTAMT  or PWINFO_CASHBACKAMT
        or PWINFO_CARDNAME    or PWINFO_PROCESSMSG   or PWINFO_CNCDSPMSG
        or PWINFO_CNCPPMSG    or PWINFO_MERCHADDDATA4
        or PWINFO_RCPTPRN     or PWINFO_PAYMNTTYPE   or PWINFO_USINGPINPAD
        or PWINFO_PPCOMMPORT  or PWINFO_IDLEPROCTIME or PWINFO_PNDAUTHSYST
        or PWINFO_PNDVIRTMERCH or PWINFO_PNDREQNUM   or PWINFO_PNDAUTLOCREF
        or PWINFO_PNDAUTEXTREF or PWINFO_SERVERPND   or PWINFO_DSPQRPREF => true,
        _ => false,
    };

    /// <summary>
    /// Builds a label for logs that always starts with the numeric code and adds the short name
    /// when the code is known. For example, -2491 gives "-2491 CANCEL", and an unlisted code such
    /// as -1 gives just "-1".
    /// </summary>
    public static string NomeRetorno(short retorno)
    {
        // Switch arms must be distinct constant values, so a new constant that equals an existing
        // code fails to compile here. Codes that are not listed fall through to the empty string.
        var nome = retorno switch
        {
            PWRET_OK => "OK",
            PWRET_FROMHOSTPENDTRN => "FROMHOSTPENDTRN",
            PWRET_FROMHOSTPOSAUTHERR => "FROMHOSTPOSAUTHERR",
            PWRET_FROMHOST => "FROMHOST",
            PWRET_HOSTCONNUNK => "HOSTCONNUNK",
            PWRET_INTERNALERR => "INTERNALERR",
            PWRET_BLOCKED => "BLOCKED",
            PWRET_FROMHOSTTRNNFOUND => "FROMHOSTTRNNFOUND",
            PWRET_HOSTTIMEOUT => "HOSTTIMEOUT",
            PWRET_CONFIGREQUIRED => "CONFIGREQUIRED",
            PWRET_HOSTCONNERR => "HOSTCONNERR",
            PWRET_HOSTCONNLOST => "HOSTCONNLOST",
            PWRET_PINPADERR => "PINPADERR",
            PWRET_SSLCERTERR => "SSLCERTERR",
            PWRET_EMVDENIEDCARD => "EMVDENIEDCARD",
            PWRET_EMVDENIEDHOST => "EMVDENIEDHOST",
            PWRET_QRCODEERR => "QRCODEERR",
            PWRET_INVPARAM => "INVPARAM",
            PWRET_NOTINST => "NOTINST",
            PWRET_MOREDATA => "MOREDATA",
            PWRET_NODATA => "NODATA",
            PWRET_DISPLAY => "DISPLAY",
            PWRET_INVCALL => "INVCALL",
            PWRET_NOTHING => "NOTHING",
            PWRET_BUFOVFLW => "BUFOVFLW",
            PWRET_CANCEL => "CANCEL",
            PWRET_TIMEOUT => "TIMEOUT",
            PWRET_PPNOTFOUND => "PPNOTFOUND",
            PWRET_TRNNOTINIT => "TRNNOTINIT",
            PWRET_DLLNOTINIT => "DLLNOTINIT",
            PWRET_FALLBACK => "FALLBACK",
            PWRET_WRITERR => "WRITERR",
            PWRET_PPCOMERR => "PPCOMERR",
            PWRET_NOMANDATORY => "NOMANDATORY",
            PWRET_INVALIDTRN => "INVALIDTRN",
            PWRET_NOPINPAD => "NOPINPAD",
            PWRET_PPS_TIMEOUT or PWRET_PPS_TIMEOUT2 => "PPS_TIMEOUT",
            PWRET_PPS_CANCEL or PWRET_PPS_CANCEL2 => "PPS_CANCEL",
            _ => ""
        };
        // InvariantCulture keeps the minus sign and digits the same on every machine culture, so
        // log lines read the same on every station.
        var codigo = retorno.ToString(CultureInfo.InvariantCulture);
        // An empty name marks an unknown code, so no trailing space or label is added.
        return nome.Length > 0 ? $"{codigo} {nome}" : codigo;
    }

    /// <summary>
    /// Infos que compõem o resultado de uma operação.
    /// </summary>
    public static readonly IReadOnlyList<ushort> InfosDoResultado =
    [
        PWINFO_OPERATION, PWINFO_POSID, PWINFO_MERCHCNPJCPF, PWINFO_TOTAMNT,
        PWINFO_CURRENCY, PWINFO_CURREXP, PWINFO_FISCALREF, PWINFO_CARDTYPE,
        PWINFO_PRODUCTNAME, PWINFO_DATETIME, PWINFO_REQNUM, PWINFO_AUTHSYST,
        PWINFO_VIRTMERCH, PWINFO_AUTMERCHID, PWINFO_FINTYPE, PWINFO_INSTALLMENTS,
        PWINFO_INSTALLMDATE, PWINFO_RESULTMSG, PWINFO_CNFREQ, PWINFO_AUTLOCREF,
        PWINFO_AUTEXTREF, PWINFO_AUTHCODE, PWINFO_AUTRESPCODE, PWINFO_AUTDATETIME,
        PWINFO_DISCOUNTAMT, PWINFO_CASHBACKAMT, PWINFO_CARDNAME, PWINFO_RCPTFULL,
        PWINFO_RCPTMERCH, PWINFO_RCPTCHOLDER, PWINFO_RCPTCHSHORT, PWINFO_TRNORIGDATE,
        PWINFO_TRNORIGNSU, PWINFO_TRNORIGAMNT, PWINFO_TRNORIGAUTH,
        PWINFO_TRNORIGREQNUM, PWINFO_TRNORIGTIME,
        PWINFO_CNCDSPMSG, PWINFO_CNCPPMSG, PWINFO_TRNORIGLOCREF, PWINFO_CARDENTMODE,
        PWINFO_CARDNAMESTD,
        PWINFO_CARDPARCPAN, PWINFO_RCPTPRN, PWINFO_TRNORIGAUTHCODE,
        PWINFO_PAYMNTTYPE, PWINFO_CHOLDERNAME, PWINFO_MERCHNAMEPDC,
        PWINFO_DEFAULTCARDPARCPAN, PWINFO_AUTHPOSQRCODE, PWINFO_IDLEPROCTIME,
        PWINFO_PNDAUTHSYST, PWINFO_PNDVIRTMERCH, PWINFO_PNDREQNUM,
        PWINFO_PNDAUTLOCREF, PWINFO_PNDAUTEXTREF, PWINFO_SERVERPND
    ];
}
