/*
 * Wraps a .NET SerialPort behind IPortaSerial for a printer or display, turning the integer codes
 * of ConfigPortaSerial into SerialPort settings and mapping COM names to /dev paths off Windows.
 * It also renders text as a square black-and-white QR bitmap, returned as a SkiaSharp bitmap,
 * ESC/POS raster bytes through LogoEscPos.RasterDoBitmap, or PNG. Records at the end carry the
 * data of a customer payment receipt. The port is configured in the constructor but opened only by
 * Abrir, and reads and writes on a SerialPort need it open.
 */
using System.IO.Ports;
using SkiaSharp;
using QRCoder;

namespace Pdv.Perifericos;

/// <summary>
/// Configuração de porta serial de impressora/visor.
/// </summary>
/// <param name="Porta">COMn no Windows; o equivalente ao Linux (ttyS.../USB serial) se vier assim.</param>
/// <param name="BaudRate">Elgin I9: 38400.</param>
/// <param name="DataBits">Elgin I9: 8.</param>
/// <param name="Paridade">0=none, 1=odd, 2=even, 3=mark, 4=space.</param>
/// <param name="StopBits">0=one, 1=one and a half, 2=two.</param>
/// <param name="Handshake">0=none, 1=XON/XOFF, 2=RTS/CTS.</param>
/// <param name="TimeoutEscritaMs">Timeout de escrita na serial.</param>
public sealed record ConfigPortaSerial(
    string Porta,
    int BaudRate = 2400,
    int DataBits = 8,
    int Paridade = 0,
    int StopBits = 0,
    int Handshake = 0,
    int TimeoutEscritaMs = 2000);

/// <summary>Implementação com <see cref="SerialPort"/> do .NET.</summary>
public sealed class PortaSerialSystem : IPortaSerial
{
    private readonly SerialPort _porta;

    public PortaSerialSystem(ConfigPortaSerial config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Validation runs before the SerialPort is built, so a bad speed or data-bit count fails
        // with a message naming the value.
        Validar(config);

        // Example: "com3" becomes /dev/ttyS2 off Windows; on Windows the trimmed name is used as
        // given.
        _porta = new SerialPort(NomeNoSistema(config.Porta, OperatingSystem.IsWindows()))
        {
            // ReadTimeout is only a starting value because Ler overwrites it on each call;
            // WriteTimeout is clamped so a zero or negative setting becomes 1 ms.
            BaudRate = config.BaudRate,
            DataBits = config.DataBits,
            Parity = ParidadeDe(config.Paridade),
            StopBits = StopBitsDe(config.StopBits),
            Handshake = HandshakeDe(config.Handshake),
            DtrEnable = true,
            ReadTimeout = 500,
            WriteTimeout = Math.Max(1, config.TimeoutEscritaMs),
        };
        // RTS is raised by hand only when the handshake does not drive it, since SerialPort
        // rejects setting RtsEnable under RTS/CTS handshaking.
        if (_porta.Handshake != Handshake.RequestToSend && _porta.Handshake != Handshake.RequestToSendXOnXOff)
        {
            _porta.RtsEnable = true;
        }
    }

    public string Nome => _porta.PortName;

    public bool Aberta => _porta.IsOpen;

    /// <summary>
    /// Monotonic milliseconds, unaffected by wall-clock changes, suited to measuring elapsed time.
    /// </summary>
    public long AgoraMs => Environment.TickCount64;

    public void Abrir()
    {
        // Opening an already open SerialPort throws, so a repeated call returns early.
        if (_porta.IsOpen)
        {
            return;
        }
        _porta.Open();
        // Bytes left in the driver buffers are dropped so the first read sees only new replies.
        _porta.DiscardInBuffer();
        _porta.DiscardOutBuffer();
    }

    public void Fechar()
    {
        if (_porta.IsOpen)
        {
            _porta.Close();
        }
    }

    public void Limpar()
    {
        _porta.DiscardInBuffer();
        _porta.DiscardOutBuffer();
    }

    public void Escrever(byte[] dados)
    {
        _porta.Write(dados, 0, dados.Length);
    }

    /// <summary>
    /// Returns whatever a single Read delivers, at most 4096 bytes and possibly only part of a
    /// reply; a timeout yields an empty array instead of an exception.
    /// </summary>
    public byte[] Ler(int timeoutMs)
    {
        _porta.ReadTimeout = Math.Max(1, timeoutMs);
        byte[] buffer = new byte[4096];
        try
        {
            int n = _porta.Read(buffer, 0, buffer.Length);
            return buffer.AsSpan(0, n).ToArray();
        }
        catch (TimeoutException)
        {
            return [];
        }
    }

    public void Aguardar(int ms)
    {
        // Negative waits become zero.
        Thread.Sleep(Math.Max(0, ms));
    }

    public void Dispose()
    {
        _porta.Dispose();
    }

    /// <summary>Confere os parâmetros da porta.</summary>
    public static void Validar(ConfigPortaSerial config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Speeds from 50 to 4,000,000 and data bits from 5 to 8 are accepted; parity, stop-bit and
        // handshake codes are not checked, since unknown ones fall back to defaults below.
        if (config.BaudRate < 50 || config.BaudRate > 4_000_000)
        {
            throw new ArgumentException($"velocidade da porta inválida ({config.BaudRate}).");
        }
        if (config.DataBits is < 5 or > 8)
        {
            throw new ArgumentException($"bits de dados inválidos ({config.DataBits}).");
        }
    }

    /// <summary>
    /// Aceita "COMn" (case-insensitive) no Windows e caminhos tipo /dev/ttyS0/USB na Linux.<br/>
    /// "COM1".."COMn" vira /dev/ttySn-1 e caminhos sem prefixo viram /dev/.
    /// </summary>
    public static string NomeNoSistema(string porta, bool windows)
    {
        string p = (porta ?? "").Trim();
        // Null becomes empty; Windows names, empty input and absolute paths pass through trimmed.
        if (windows || p.Length == 0 || p.StartsWith('/'))
        {
            return p;
        }
        // NumberStyles.None rejects signs and spaces, so "COM 1", "COM+1" and "COM0" fall through
        // and become /dev/COM 1, /dev/COM+1, /dev/COM0; "ttyUSB0" becomes /dev/ttyUSB0.
        if (p.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(p.AsSpan(3), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n)
            && n >= 1)
        {
            return "/dev/ttyS" + (n - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return "/dev/" + p;
    }

    /// <summary>
    /// Codes outside the listed values map to Parity.None, StopBits.One and Handshake.None.
    /// </summary>
    private static Parity ParidadeDe(int valor) => valor switch
    {
        1 => Parity.Odd,
        2 => Parity.Even,
        3 => Parity.Mark,
        4 => Parity.Space,
        _ => Parity.None,
    };

    private static StopBits StopBitsDe(int valor) => valor switch
    {
        1 => StopBits.OnePointFive,
        2 => StopBits.Two,
        _ => StopBits.One,
    };

    private static Handshake HandshakeDe(int valor) => valor switch
    {
        1 => Handshake.XOnXOff,
        2 => Handshake.RequestToSend,
        _ => Handshake.None,
    };
}

public static class QrEscPos
{
    /// <summary>Desenha o QR code do cupom em um bitmap preto-e-branco quadrado.</summary>
    public static SKBitmap? Desenhar(string conteudo, int alvo = 300)
    {
        // Blank or whitespace-only content produces no image.
        if (conteudo.Trim().Length == 0)
        {
            return null;
        }
        try
        {
            using QRCodeGenerator gerador = new();
            using QRCodeData dados = gerador.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.M);
            var modulos = dados.ModuleMatrix;
            int tamanho = modulos.Count;
            if (tamanho == 0)
            {
                return null;
            }
            // Integer division keeps modules whole, so the image can fall short of alvo: a
            // 37-module side with alvo 300 gives 8 px per module and a 296 px square; a side wider
            // than alvo gets 1 px each and exceeds it.
            int modulo = Math.Max(1, alvo / tamanho);
            var bmp = new SKBitmap(tamanho * modulo, tamanho * modulo, false);
            using var canvas = new SKCanvas(bmp);
            canvas.Clear(SKColors.White);
            using var tinta = new SKPaint { Color = SKColors.Black, IsAntialias = false };
            for (int y = 0; y < tamanho; y++)
            {
                for (int x = 0; x < tamanho; x++)
                {
                    if (modulos[y][x])
                    {
                        canvas.DrawRect(SKRect.Create(x * modulo, y * modulo, modulo, modulo), tinta);
                    }
                }
            }
            return bmp;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>O bitmap do QR já em bytes raster.</summary>
    public static byte[]? Raster(string conteudo, int alvo = 300)
    {
        // The bitmap is disposed once converted; a null drawing gives null bytes.
        using var bmp = Desenhar(conteudo, alvo);
        return bmp == null ? null : LogoEscPos.RasterDoBitmap(bmp);
    }

    /// <summary>O bitmap do QR em PNG.</summary>
    public static byte[]? Png(string conteudo, int alvo = 300)
    {
        using var bmp = Desenhar(conteudo, alvo);
        if (bmp == null)
        {
            return null;
        }
        using var imagem = SKImage.FromBitmap(bmp);
        using var dados = imagem.Encode(SKEncodedImageFormat.Png, 100);
        // A failed encode leaves dados null, so the method returns null.
        return dados?.ToArray();
    }
}

/// <summary>
/// Uma parcela paga listada no recibo.
/// </summary>
public sealed record ParcelaRecibo(
    int NumParcela,
    int QtdMeses,
    DateTime DtaVencimento,
    decimal ValRecebido);

/// <summary>
/// Dados do recibo de pagamento de cliente.
/// </summary>
public sealed record DadosRecibo(
    long CodVenda,
    int NumCaixa,
    string Operador,
    string NomeCliente,
    string CpfCnpjCliente,
    long CodInternoCliente,
    EnderecoClienteCupom EnderecoCliente,
    IReadOnlyList<ParcelaRecibo> Parcelas,
    decimal SaldoCreditoAnterior,
    bool ImprimeLimiteCredito);
