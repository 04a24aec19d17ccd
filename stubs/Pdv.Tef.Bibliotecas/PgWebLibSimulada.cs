// Stand-in for the PayGo Web library (PGWebLib.dll, Windows only): implements IPgWebLib as the PDV calls it.
// A sale (operation 33) asks a menu (PWINFO_FINTYPE: à vista / parcelado) and, when parcelado, a typed field
// (PWINFO_INSTALLMENTS), then is decided by the amount (PWINFO_TOTAMNT, in cents): cents ending in 99 are refused
// by the host (PWRET_FROMHOST), any other is approved and waits for PW_iConfirmation by its REQNUM.
using System.Buffers.Binary;
using System.Globalization;
using Pdv.Tef;
using Pdv.Tef.PayGo;

namespace Pdv.Tef.Bibliotecas;

/// <summary>
/// Decides each transaction in process, with no host or pin pad behind it. ExecTransac asks for
/// each missing field by returning PWRET_MOREDATA with one PW_GetData entry in the vector, and only
/// operation 33 is served. Any other operation ends the transaction with PWRET_NOTINST.
/// </summary>
public sealed class PgWebLibSimulada : IPgWebLib
{
    private readonly Dictionary<ushort, string> _parametros = [];
    private readonly Dictionary<ushort, string> _resultados = [];
    private readonly Dictionary<string, uint?> _aConfirmar = [];
    private bool _iniciada;
    private bool _emTransacao;
    private byte _operacao;
    private long _sequencia;

    /// <summary>O status que cada REQNUM recebeu no PW_iConfirmation (nulo enquanto espera).</summary>
    public IReadOnlyDictionary<string, uint?> Confirmacoes => _aConfirmar;

    /// <summary>
    /// This only sets a flag and ignores the working directory, whereas PayGo Web keeps its own
    /// files there.
    /// </summary>
    public short Init(string diretorioTrabalho)
    {
        _iniciada = true;
        return 0;
    }

    public short NewTransac(byte operacao)
    {
        if (!_iniciada) return ConstantesPgWeb.PWRET_DLLNOTINIT;
        _parametros.Clear();
        _resultados.Clear();
        _operacao = operacao;
        _emTransacao = true;
        return 0;
    }

    public short AddParam(ushort info, string valor)
    {
        if (!_emTransacao) return ConstantesPgWeb.PWRET_TRNNOTINIT;
        _parametros[info] = valor ?? "";
        return 0;
    }

    public short ExecTransac(byte[] vetorGetData, ref short numParam)
    {
        if (!_emTransacao) return ConstantesPgWeb.PWRET_TRNNOTINIT;
        if (_operacao != 33)
        {
            _emTransacao = false;
            return ConstantesPgWeb.PWRET_NOTINST;
        }

        if (!_parametros.ContainsKey(ConstantesPgWeb.PWINFO_FINTYPE))
        {
            Array.Clear(vetorGetData);
            Escrever(vetorGetData, 1, ConstantesPgWeb.PWINFO_FINTYPE, "FORMA DE PAGAMENTO", ("A VISTA", "1"), ("PARCELADO", "4"));
            numParam = 1;
            return ConstantesPgWeb.PWRET_MOREDATA;
        }

        if (_parametros[ConstantesPgWeb.PWINFO_FINTYPE] == "4" && !_parametros.ContainsKey(ConstantesPgWeb.PWINFO_INSTALLMENTS))
        {
            Array.Clear(vetorGetData);
            Escrever(vetorGetData, 2, ConstantesPgWeb.PWINFO_INSTALLMENTS, "QUANTIDADE DE PARCELAS");
            numParam = 1;
            return ConstantesPgWeb.PWRET_MOREDATA;
        }

        _emTransacao = false;
        if (!long.TryParse(_parametros.GetValueOrDefault(ConstantesPgWeb.PWINFO_TOTAMNT), NumberStyles.None, CultureInfo.InvariantCulture, out var centavos) || centavos <= 0)
            return ConstantesPgWeb.PWRET_NOMANDATORY;
        if (centavos % 100 == 99)
        {
            _resultados[ConstantesPgWeb.PWINFO_RESULTMSG] = "TRANSACAO NEGADA";
            _resultados[ConstantesPgWeb.PWINFO_CNFREQ] = "0";
            return ConstantesPgWeb.PWRET_FROMHOST;
        }

        var numero = (++_sequencia).ToString("D6", CultureInfo.InvariantCulture);
        var valor = (centavos / 100m).ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));
        var parcelas = _parametros.GetValueOrDefault(ConstantesPgWeb.PWINFO_INSTALLMENTS, "1");
        foreach (var (info, texto) in new (ushort, string)[]
        {
            (ConstantesPgWeb.PWINFO_REQNUM, "R" + numero), (ConstantesPgWeb.PWINFO_AUTLOCREF, "L" + numero),
            (ConstantesPgWeb.PWINFO_AUTEXTREF, numero), (ConstantesPgWeb.PWINFO_AUTHCODE, "A" + numero),
            (ConstantesPgWeb.PWINFO_AUTHSYST, "REDE"), (ConstantesPgWeb.PWINFO_VIRTMERCH, "V1"),
            (ConstantesPgWeb.PWINFO_CARDNAME, "VISA"), (ConstantesPgWeb.PWINFO_TOTAMNT, centavos.ToString(CultureInfo.InvariantCulture)),
            (ConstantesPgWeb.PWINFO_CURREXP, "2"), (ConstantesPgWeb.PWINFO_INSTALLMENTS, parcelas),
            (ConstantesPgWeb.PWINFO_FINTYPE, _parametros[ConstantesPgWeb.PWINFO_FINTYPE]),
            (ConstantesPgWeb.PWINFO_RESULTMSG, "TRANSACAO APROVADA"), (ConstantesPgWeb.PWINFO_CNFREQ, "1"),
            (ConstantesPgWeb.PWINFO_RCPTPRN, "3"),
            (ConstantesPgWeb.PWINFO_RCPTCHOLDER, $"VIA DO CLIENTE\nVALOR R$ {valor}\nNSU {numero}\n"),
            (ConstantesPgWeb.PWINFO_RCPTMERCH, $"VIA DO ESTABELECIMENTO\nVALOR R$ {valor}\nNSU {numero}\n"),
        })
            _resultados[info] = texto;
        _aConfirmar["R" + numero] = null;
        return 0;
    }

    /// <summary>Uma estrutura PW_GetData no vetor: menu (tipo 1) com as opções, ou campo digitado numérico (tipo 2).</summary>
    private static void Escrever(byte[] vetor, byte tipo, ushort info, string prompt, params (string Texto, string Valor)[] opcoes)
    {
        var e = vetor.AsSpan(0, PwGetData.Tamanho);
        BinaryPrimitives.WriteUInt16LittleEndian(e, info);
        e[PwGetData.OffTipoDeDado] = tipo;
        TextoTef.ParaAnsi(prompt).CopyTo(e[PwGetData.OffPrompt..]);
        e[PwGetData.OffNumOpcoesMenu] = (byte)opcoes.Length;
        for (var i = 0; i < opcoes.Length; i++)
        {
            TextoTef.ParaAnsi(opcoes[i].Texto).CopyTo(e[(PwGetData.OffTextoMenu + i * PwGetData.TamTextoMenu)..]);
            TextoTef.ParaAnsi(opcoes[i].Valor).CopyTo(e[(PwGetData.OffValorMenu + i * PwGetData.TamValorMenu)..]);
        }

        if (tipo == 2)
        {
            e[PwGetData.OffTiposEntrada] = 1;
            e[PwGetData.OffTamanhoMinimo] = 1;
            e[PwGetData.OffTamanhoMaximo] = 2;
        }
    }

    public short GetResult(ushort info, byte[] buffer)
    {
        if (!_resultados.TryGetValue(info, out var texto)) return ConstantesPgWeb.PWRET_NODATA;
        var bytes = TextoTef.ParaAnsiZ(texto);
        if (bytes.Length > buffer.Length) return ConstantesPgWeb.PWRET_BUFOVFLW;
        Array.Clear(buffer);
        bytes.CopyTo(buffer, 0);
        return 0;
    }

    public short Confirmation(uint status, string reqNum, string locRef, string extRef, string virtMerch, string authSyst)
    {
        if (!_iniciada) return ConstantesPgWeb.PWRET_DLLNOTINIT;
        if (!_aConfirmar.TryGetValue(reqNum, out var ja) || ja is not null) return ConstantesPgWeb.PWRET_INVALIDTRN;
        _aConfirmar[reqNum] = status;
        return 0;
    }

    /// <summary>
    /// Each idle and pin pad call below returns 0 at once and touches no device; the display buffer
    /// is left untouched, whereas PayGo Web drives a real pin pad through these calls.
    /// </summary>
    public short IdleProc() => 0;
    public short PPEventLoop(byte[] display) => 0;
    public short PPAbort() => 0;
    public short PPGetCard(ushort indice) => 0;
    public short PPGetPIN(ushort indice) => 0;
    public short PPGetData(ushort indice) => 0;
    public short PPGoOnChip(ushort indice) => 0;
    public short PPFinishChip(ushort indice) => 0;
    public short PPConfirmData(ushort indice) => 0;
    public short PPGenericCMD(ushort indice) => 0;
    public short PPTestKey(ushort indice) => 0;
    public short PPRemoveCard() => 0;
    public short PPDisplay(string mensagem) => 0;
    public short PPSetIdleImage(string mensagem, string imagem) => 0;

    public void End() => _iniciada = false;
}
