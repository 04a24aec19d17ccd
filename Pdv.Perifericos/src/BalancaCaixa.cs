/*
 * Polls a serial-port scale for its weight and turns the reply into a decimal, with the request
 * byte, pause and read strategy chosen by model. LerPeso takes the lock, clears the leftover text
 * and dispatches. Some models resend until a result other than -1 or until the deadline. Libratek
 * retries until the weight is positive. Toledo 2180 and Lucas Tec read carriage-return-terminated
 * lines and accept a weight only when the last three agree. The rest send one request, pause, then
 * read one packet that InterpretacaoPeso parses. Ativar opens the port, and it, Desativar, Dispose
 * and LerPeso share one lock, so they never run at the same time.
 */
namespace Pdv.Perifericos;

/// <summary>configuração de uma balança ligada ao caixa</summary>
public sealed record ConfigBalancaCaixa(ModeloBalancaCaixa Modelo, int IntervaloMs, ConfigPortaSerial Porta);

/// <summary>
/// Balança de caixa: pede o peso à balança na porta serial, com um intervalo entre
/// as perguntas. Traduz a resposta do protocolo do fabricante em um número.
/// </summary>
public sealed class BalancaCaixa : IDisposable
{
    private const int IntervaloPadraoMs = 2000;
    private const int IntervaloMaximoMs = 10000;
    private const int PausaMs = 200;
    private const int PausaUranoPopMs = 600;
    /// <summary>
    /// Lowest read timeout per round in AguardarResposta, so the last round still waits a full
    /// second even when the deadline has nearly passed.
    /// </summary>
    private const int MinimoPorVoltaMs = 1000;
    /// <summary>
    /// Gap without bytes that LerPacote takes as the end of a packet.
    /// </summary>
    private const int SilencioMs = 50;
    /// <summary>
    /// Limit on how long LerPacote keeps adding bytes after the first ones arrive.
    /// </summary>
    private const int TetoComplementoMs = 300;
    private const byte Enq = 5;

    private readonly IPortaSerial _porta;

    /// <summary>qual modelo a marca cadastrada corresponde</summary>
    public static ModeloBalancaCaixa ModeloDaMarca(string marca) => marca switch
    {
        "Filizola" => ModeloBalancaCaixa.Filizola,
        "Toledo" => ModeloBalancaCaixa.Toledo,
        "Urano" => ModeloBalancaCaixa.Urano,
        "Toledo 2090" => ModeloBalancaCaixa.Toledo2090,
        "Toledo 2180" => ModeloBalancaCaixa.Toledo2180,
        "Toledo 9091" or "Toledo 8530" or "Toledo 8540" => ModeloBalancaCaixa.Toledo9091,
        "Lucas Tec" => ModeloBalancaCaixa.LucasTec,
        "Magna" => ModeloBalancaCaixa.Magna,
        "Digitron" => ModeloBalancaCaixa.Digitron,
        "Magellan" => ModeloBalancaCaixa.Magellan,
        "Urano POP" => ModeloBalancaCaixa.UranoPop,
        "Lider" => ModeloBalancaCaixa.Lider,
        "Rinnert" => ModeloBalancaCaixa.Rinnert,
        "Muller" => ModeloBalancaCaixa.Muller,
        "Saturno" => ModeloBalancaCaixa.Saturno,
        "AFTS" => ModeloBalancaCaixa.Afts,
        "Libratek" => ModeloBalancaCaixa.Libratek,
        "Micheletti" => ModeloBalancaCaixa.Micheletti,
        "Alfa" => ModeloBalancaCaixa.Alfa,
        _ => ModeloBalancaCaixa.Nenhum,
    };

    /// <summary>marcas de balança que o caixa reconhece</summary>
    public static IReadOnlyList<string> Marcas { get; } =
    [
        "Filizola", "Toledo", "Toledo 2090", "Toledo 2180", "Toledo 9091",
        "Toledo 8530", "Toledo 8540", "Urano", "Magna", "Lucas Tec", "Digitron",
        "Magellan", "Urano POP", "Lider", "Rinnert", "Muller", "Saturno",
        "AFTS", "Libratek", "Micheletti", "Alfa",
    ];

    /// <summary>intervalo entre perguntas à balança, limitado a 10000 ms; padrão 2000 ms</summary>
    public static int IntervaloEfetivo(int intervaloMs) =>
        intervaloMs > 0 ? Math.Min(intervaloMs, IntervaloMaximoMs) : IntervaloPadraoMs;

    /// <summary>monta a balança do PDV a partir da configuração</summary>
    public static BalancaCaixa DaConfiguracao(ConfigBalancaCaixa config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // The returned object creates the PortaSerialSystem and disposes it in Dispose.
        return new BalancaCaixa(config.Modelo, config.IntervaloMs, new PortaSerialSystem(config.Porta));
    }

    /// <summary>
    /// Held by every method that touches the port, except the Porta and Ativa properties.
    /// </summary>
    private readonly object _trava = new();
    /// <summary>
    /// Received text not yet consumed by LerLinha. It is cleared at the start of each LerPeso and
    /// each Pedir.
    /// </summary>
    private string _sobra = "";

    /// <summary>marca da balança</summary>
    public ModeloBalancaCaixa Modelo { get; }

    /// <summary>intervalo entre perguntas, já limitado ao máximo de 10 segundos</summary>
    public int IntervaloMs { get; }

    /// <summary>nome da porta em uso</summary>
    public string Porta => _porta.Nome;

    /// <summary>se a balança está ligada</summary>
    public bool Ativa => _porta.Aberta;

    /// <param name="modelo">marca da balança</param>
    /// <param name="intervaloMs">intervalo entre perguntas; até 10 segundos, padrão 2 segundos</param>
    /// <param name="porta">transporte da porta serial</param>
    public BalancaCaixa(ModeloBalancaCaixa modelo, int intervaloMs, IPortaSerial porta)
    {
        _porta = porta ?? throw new ArgumentNullException(nameof(porta));
        Modelo = modelo;
        // For example, 0 or -5 gives 2000, 15000 gives 10000, and 500 stays 500.
        IntervaloMs = IntervaloEfetivo(intervaloMs);
    }

    /// <summary>abre a porta da balança, se ainda estiver fechada</summary>
    public void Ativar()
    {
        // The check and the open happen under the lock, so two callers cannot both open the port.
        lock (_trava)
            if (!_porta.Aberta) _porta.Abrir();
    }

    /// <summary>fecha a porta da balança</summary>
    public void Desativar()
    {
        lock (_trava)
            _porta.Fechar();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_trava)
            _porta.Dispose();
    }

    /// <summary>
    /// Pede o peso à balança. Devolve -1 se ela ainda estiver instável, -9 quando a
    /// resposta falta ou a mensagem foi mal lida, e o peso nos demais casos.
    /// </summary>
    public decimal LerPeso()
    {
        lock (_trava)
        {
            _sobra = "";
            int ms = IntervaloMs;
            switch (Modelo)
            {
                case ModeloBalancaCaixa.Filizola:
                case ModeloBalancaCaixa.Urano:
                case ModeloBalancaCaixa.Rinnert:
                case ModeloBalancaCaixa.Muller:
                    // Any value other than -1 ends the loop, so -9 or a weight is returned at
                    // once. If the deadline passes while the scale is unstable, the result is -1.
                    return AguardarResposta(ms, reenviar: true);
                case ModeloBalancaCaixa.Lider:
                    return AguardarResposta(ms, reenviar: false);
                case ModeloBalancaCaixa.Libratek:
                    return LerLibratek(ms);
                case ModeloBalancaCaixa.UranoPop:
                    Pedir();
                    // Urano POP gets a longer pause than the other models before the read.
                    _porta.Aguardar(PausaUranoPopMs);
                    return LerEInterpretar(ms);
                case ModeloBalancaCaixa.Toledo2180:
                    Pedir();
                    _porta.Aguardar(PausaMs);
                    // For example, readings 1.20, 1.30, 1.25, 1.25, 1.25 give 1.25, but a last
                    // reading of 1.24 gives -1.
                    return LerLinhasIguais(ms, 5);
                case ModeloBalancaCaixa.LucasTec:
                    Pedir();
                    _porta.Aguardar(PausaMs);
                    return LerLinhasIguais(ms, 4);
                case ModeloBalancaCaixa.Nenhum:
                    // ModeloDaMarca yields Nenhum for any brand string without an exact match, so
                    // a misspelled brand ends up here as an exception rather than -9.
                    throw new InvalidOperationException("Balança sem marca configurada.");
                default:
                    Pedir();
                    _porta.Aguardar(PausaMs);
                    return LerEInterpretar(ms);
            }
        }
    }

    private void Pedir()
    {
        _sobra = "";
        switch (Modelo)
        {
            case ModeloBalancaCaixa.Toledo2090:
                // Unlike the other models, the input buffer is not cleared before the request.
                _porta.Escrever([Enq]);
                break;
            case ModeloBalancaCaixa.Magna:
                _porta.Limpar();
                _porta.Escrever([(byte)'P']);
                break;
            case ModeloBalancaCaixa.Magellan:
                _porta.Limpar();
                _porta.Escrever([(byte)'W']);
                break;
            default:
                _porta.Limpar();
                _porta.Escrever([Enq]);
                break;
        }
    }

    private decimal AguardarResposta(int ms, bool reenviar)
    {
        decimal resultado = -1;
        // The deadline is measured on the port's clock, AgoraMs.
        long prazo = _porta.AgoraMs + ms;
        while (resultado == -1 && prazo > _porta.AgoraMs)
        {
            if (reenviar)
            {
                Pedir();
                _porta.Aguardar(PausaMs);
            }
            // For example, 300 ms left becomes a 1000 ms read, so a round can run past the
            // deadline.
            int aguarde = (int)Math.Max(prazo - _porta.AgoraMs, MinimoPorVoltaMs);
            resultado = LerEInterpretar(aguarde);
        }
        return resultado;
    }

    private decimal LerLibratek(int ms)
    {
        decimal resultado = 0;
        long prazo = _porta.AgoraMs + ms;
        // Retries on 0, -1 or -9 and returns the last value, which may still be 0 or negative when
        // time runs out. The timeout is kept at 1 ms or more.
        while (resultado <= 0 && prazo > _porta.AgoraMs)
            resultado = LerEInterpretar((int)Math.Max(prazo - _porta.AgoraMs, 1));
        return resultado;
    }

    private decimal LerEInterpretar(int timeoutMs)
    {
        // Any exception from reading or parsing, except OutOfMemoryException, becomes -9.
        try
        {
            string? pacote = LerPacote(timeoutMs);
            // A null packet means no bytes arrived within timeoutMs.
            return pacote == null ? -9 : InterpretacaoPeso.Interpretar(Modelo, pacote);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return -9;
        }
    }

    private string? LerPacote(int timeoutMs)
    {
        byte[] inicio = _porta.Ler(timeoutMs);
        if (inicio.Length == 0) return null;

        List<byte> quadro = [.. inicio];
        // The limit is counted from when the first chunk arrived, not from when the request was
        // sent.
        long teto = _porta.AgoraMs + TetoComplementoMs;
        while (_porta.AgoraMs < teto)
        {
            // Each extra read waits at most 50 ms, so the packet ends at the first silent gap or
            // at the limit, whichever comes first.
            byte[] mais = _porta.Ler(SilencioMs);
            if (mais.Length == 0) break;
            quadro.AddRange(mais);
        }
        // Latin-1 maps each byte to exactly one character.
        return System.Text.Encoding.Latin1.GetString(quadro.ToArray());
    }

    private decimal LerLinhasIguais(int timeoutMs, int linhas)
    {
        // A single overall limit for all lines, independent of the per-line timeout.
        long teto = _porta.AgoraMs + IntervaloMaximoMs;
        decimal[] pesos = new decimal[linhas];
        try
        {
            for (int i = 0; i < linhas; i++)
            {
                string? linha = LerLinha(timeoutMs, teto);
                // If any line is missing, the whole reading fails with -9.
                if (linha == null) return -9;
                pesos[i] = InterpretacaoPeso.Interpretar(Modelo, linha);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return -9;
        }

        // Only the last three readings count, so linhas must be at least 3. Both callers pass 4 or
        // 5.
        return pesos[^1] == pesos[^2] && pesos[^2] == pesos[^3] ? pesos[^1] : -1;
    }

    private string? LerLinha(int timeoutMs, long teto)
    {
        while (true)
        {
            // The text before the first carriage return is returned, and the rest stays in _sobra
            // for the next line.
            int corte = _sobra.IndexOf('\r');
            if (corte >= 0)
            {
                string pronta = _sobra[..corte];
                _sobra = _sobra[(corte + 1)..];
                return pronta;
            }

            // For example, a per-line timeout of 2000 with 700 ms left before teto reads for 700
            // ms. Once teto has passed, the result is null.
            long falta = Math.Min(timeoutMs, teto - _porta.AgoraMs);
            if (falta <= 0) return null;

            byte[] recebido = _porta.Ler((int)falta);
            // An empty read means nothing arrived in time, and the line is abandoned.
            if (recebido.Length == 0) return null;
            _sobra += System.Text.Encoding.Latin1.GetString(recebido);
        }
    }
}
