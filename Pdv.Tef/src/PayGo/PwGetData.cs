/*
 * Decodes the native PW_GetData array that PW_iExecTransac fills, a flat byte buffer of 11
 * fixed-size structures, into immutable objects. NovoVetor allocates the zeroed buffer that the
 * caller hands to ExecTransac. Ler then cuts out the requested element and reads each field at a
 * fixed offset. Multi-byte numbers are read little-endian, and text goes through TextoTef.DeAnsi.
 * The offsets below must match the native layout byte for byte, or every later field is read from
 * the wrong place.
 */
using System.Buffers.Binary;

namespace Pdv.Tef.PayGo;

/// <summary>
///     Estrutura <c>PW_GetData</c> de interação PDV⇄PGWebLib — um dos 11 elementos do vetor
///     passado a <c>PW_iExecTransac</c>.
/// </summary>
/// <remarks>
///     Tamanho nativo de cada estrutura: 12500 bytes.
/// </remarks>
public sealed class PwGetData
{
    /// <summary>
    /// Element i starts at i * 12500; for example, index 2 starts at byte 25000.
    /// </summary>
    public const int Tamanho = 12500;

    /// <summary>
    /// The buffer always holds 11 slots, while ExecTransac caps the count it reports to the library
    /// at Capacidade (10).
    /// </summary>
    public const int TamanhoVetor = 11;

    /// <summary>
    ///     Número máximo de estruturas informado a <c>PW_iExecTransac</c>; valores maiores são
    ///     reduzidos a este.
    /// </summary>
    public const short Capacidade = 10;

    /// <summary>Teto de opções de menu lidas de uma estrutura <c>PW_GetData</c>.</summary>
    public const int MaximoOpcoesMenu = 40;

    public const int OffIdentificador = 0;
    public const int OffTipoDeDado = 2;
    public const int OffPrompt = 3;

    /// <summary>
    /// Menu texts take 41 bytes per option from 88, so 40 options end at 88 + 40*41 = 1728, exactly
    /// where values begin. Values take 256 bytes each, so they end at 1728 + 40*256 = 11968, where
    /// the mask starts.
    /// </summary>
    public const int OffNumOpcoesMenu = 87;
    public const int OffTextoMenu = 88;
    public const int TamTextoMenu = 41;
    public const int OffValorMenu = 1728;
    public const int TamValorMenu = 256;

    /// <summary>
    /// 11968 + 41 = 12009, the next field, so the mask is exactly TamMascara wide.
    /// </summary>
    public const int OffMascara = 11968; // TamMask = 41
    public const int OffTiposEntrada = 12009;
    public const int OffTamanhoMinimo = 12010;
    public const int OffTamanhoMaximo = 12011;
    /// <summary>
    /// The two uint32 limits occupy 12012–12015 and 12016–12019, which is why OffOcultar is 12020.
    /// </summary>
    public const int OffValorMinimo = 12012; // uint32
    public const int OffValorMaximo = 12016; // uint32
    public const int OffOcultar = 12020;
    public const int OffValidacao = 12021;
    public const int OffAceitaNulo = 12022;
    public const int OffValorInicial = 12023; // TamValorInicial = 41

    public const int OffTeclasDeAtalho = 12064;
    /// <summary>
    /// The four messages are packed back to back at 84 bytes each: 12065, 12149, 12233, 12317,
    /// ending at 12401.
    /// </summary>
    public const int OffMsgValidacao = 12065; // TamMensagem = 84
    public const int OffMsgConfirmacao = 12149;
    public const int OffMsgDadoMaior = 12233;
    public const int OffMsgDadoMenor = 12317;

    /// <summary>
    /// Bytes 12402–12403 are not decoded; TipoEntradaCartao is a uint32 spanning 12404–12407.
    /// </summary>
    public const int OffCapturarVencimento = 12401;
    public const int OffTipoEntradaCartao = 12404; // uint32
    public const int OffItemInicial = 12408;
    public const int OffNumeroCapturas = 12409;
    /// <summary>
    /// MsgPrevia runs 12410 + 84 = 12494, where the single-byte flags begin.
    /// </summary>
    public const int OffMsgPrevia = 12410;

    public const int OffTipoCodigoBarras = 12494;
    public const int OffOmiteMsgAlerta = 12495;
    public const int OffIniciaPelaEsquerda = 12496;
    public const int OffNotificarCancelamento = 12497;
    public const int OffAlinhaPelaDireita = 12498;

    public const int TamPrompt = 84;
    public const int TamMascara = 41;
    public const int TamValorInicial = 41;
    public const int TamMensagem = 84;

    public ushort Identificador { get; init; }
    public byte TipoDeDado { get; init; }
    public string Prompt { get; init; } = "";
    public byte NumOpcoesMenu { get; init; }
    public IReadOnlyList<string> TextosMenu { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ValoresMenu { get; init; } = Array.Empty<string>();
    public string MascaraDeCaptura { get; init; } = "";
    public byte TiposEntradaPermitidos { get; init; }
    public byte TamanhoMinimo { get; init; }
    public byte TamanhoMaximo { get; init; }
    public uint ValorMinimo { get; init; }
    public uint ValorMaximo { get; init; }
    public byte OcultarDadosDigitados { get; init; }
    public byte ValidacaoDado { get; init; }
    public byte AceitaNulo { get; init; }
    public string ValorInicial { get; init; } = "";
    public byte TeclasDeAtalho { get; init; }
    public string MsgValidacao { get; init; } = "";
    public string MsgConfirmacao { get; init; } = "";
    public string MsgDadoMaior { get; init; } = "";
    public string MsgDadoMenor { get; init; } = "";
    public byte CapturarDataVencCartao { get; init; }
    public uint TipoEntradaCartao { get; init; }
    public byte ItemInicial { get; init; }
    public byte NumeroCapturas { get; init; }
    public string MsgPrevia { get; init; } = "";
    public byte TipoEntradaCodigoBarras { get; init; }
    public byte OmiteMsgAlerta { get; init; }
    public byte IniciaPelaEsquerda { get; init; }
    public byte NotificarCancelamento { get; init; }
    public byte AlinhaPelaDireita { get; init; }

    /// <summary>Vetor zerado com as 11 estruturas — entrada típica do primeiro <c>ExecTransac</c>.</summary>
    public static byte[] NovoVetor()
    {
        // 12500 * 11 = 137500 zero bytes.
        return new byte[Tamanho * TamanhoVetor];
    }

    /// <summary>Decodifica o elemento <paramref name="indice" /> de um vetor <c>PW_GetData</c>.</summary>
    public static PwGetData Ler(ReadOnlySpan<byte> vetor, int indice)
    {
        // Valid indices are 0 through 10.
        if (indice < 0 || indice >= TamanhoVetor)
        {
            throw new ArgumentOutOfRangeException(nameof(indice));
        }

        // The buffer only needs to reach the end of the requested element; index 10 requires at
        // least 137500 bytes.
        if (vetor.Length < (indice + 1) * Tamanho)
        {
            throw new ArgumentException("Vetor PW_GetData menor que o esperado.", nameof(vetor));
        }

        var estrutura = vetor.Slice(indice * Tamanho, Tamanho);
        // The count byte is clamped to 40 so the option loop stays inside the text and value
        // regions; a raw 255 becomes 40.
        var numOpcoes = Math.Min((int)estrutura[OffNumOpcoesMenu], MaximoOpcoesMenu);

        var textos = new string[numOpcoes];
        var valores = new string[numOpcoes];
        // Option i has its text at 88 + 41i and its value at 1728 + 256i; for i = 1 that is 129
        // and 1984.
        for (var i = 0; i < numOpcoes; i++)
        {
            textos[i] = Texto(estrutura, OffTextoMenu + (i * TamTextoMenu), TamTextoMenu);
            valores[i] = Texto(estrutura, OffValorMenu + (i * TamValorMenu), TamValorMenu);
        }

        // NumOpcoesMenu receives the clamped count, so it always equals the length of TextosMenu
        // and ValoresMenu.
        return new PwGetData
        {
            Identificador = BinaryPrimitives.ReadUInt16LittleEndian(estrutura[..]),
            TipoDeDado = estrutura[OffTipoDeDado],
            Prompt = Texto(estrutura, OffPrompt, TamPrompt),
            NumOpcoesMenu = (byte)numOpcoes,
            TextosMenu = textos,
            ValoresMenu = valores,
            MascaraDeCaptura = Texto(estrutura, OffMascara, TamMascara),
            TiposEntradaPermitidos = estrutura[OffTiposEntrada],
            TamanhoMinimo = estrutura[OffTamanhoMinimo],
            TamanhoMaximo = estrutura[OffTamanhoMaximo],
            ValorMinimo = BinaryPrimitives.ReadUInt32LittleEndian(estrutura[OffValorMinimo..]),
            ValorMaximo = BinaryPrimitives.ReadUInt32LittleEndian(estrutura[OffValorMaximo..]),
            OcultarDadosDigitados = estrutura[OffOcultar],
            ValidacaoDado = estrutura[OffValidacao],
            AceitaNulo = estrutura[OffAceitaNulo],
            ValorInicial = Texto(estrutura, OffValorInicial, TamValorInicial),
            TeclasDeAtalho = estrutura[OffTeclasDeAtalho],
            MsgValidacao = Texto(estrutura, OffMsgValidacao, TamMensagem),
            MsgConfirmacao = Texto(estrutura, OffMsgConfirmacao, TamMensagem),
            MsgDadoMaior = Texto(estrutura, OffMsgDadoMaior, TamMensagem),
            MsgDadoMenor = Texto(estrutura, OffMsgDadoMenor, TamMensagem),
            CapturarDataVencCartao = estrutura[OffCapturarVencimento],
            TipoEntradaCartao = BinaryPrimitives.ReadUInt32LittleEndian(estrutura[OffTipoEntradaCartao..]),
            ItemInicial = estrutura[OffItemInicial],
            NumeroCapturas = estrutura[OffNumeroCapturas],
            MsgPrevia = Texto(estrutura, OffMsgPrevia, TamMensagem),
            TipoEntradaCodigoBarras = estrutura[OffTipoCodigoBarras],
            OmiteMsgAlerta = estrutura[OffOmiteMsgAlerta],
            IniciaPelaEsquerda = estrutura[OffIniciaPelaEsquerda],
            NotificarCancelamento = estrutura[OffNotificarCancelamento],
            AlinhaPelaDireita = estrutura[OffAlinhaPelaDireita]
        };
    }

    /// <summary>
    /// Each text field is decoded from its full fixed-width slot, and TextoTef.DeAnsi decides where
    /// the text ends. An offset plus width past 12500 throws from Slice.
    /// </summary>
    private static string Texto(ReadOnlySpan<byte> estrutura, int offset, int tamanho)
    {
        return TextoTef.DeAnsi(estrutura.Slice(offset, tamanho));
    }
}
