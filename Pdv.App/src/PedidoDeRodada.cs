namespace Pdv.App;

/// <summary>
/// Serializa os pedidos de rodada do orcamento: um pedido que chega enquanto uma rodada roda
/// fica pendente, e o atendedor refaz a rodada ao terminar. Assim a confirmacao enxerga o que
/// o usuario pos por ultimo.
/// </summary>
internal sealed class PedidoDeRodada
{
    /// <summary>
    /// Quantas rodadas seguidas com a trava ocupada o atendedor adia antes de desistir. Cada
    /// adiamento espera <see cref="EsperaComTravaOcupada"/>.
    /// </summary>
    public const int MaximoDeTentativasComTravaOcupada = 8;

    /// <summary>
    /// Not synchronized; callers are expected to use it from a single thread (the UI).
    /// </summary>
    private bool _pendente;
    private bool _encerrado;
    private bool _atendendo;

    /// <summary>Ha uma rodada pedida que o <see cref="AtenderAsync"/> ainda nao rodou.</summary>
    public bool Pendente => _pendente && !_encerrado;

    /// <summary>Os pedidos foram encerrados: nenhum pedido depois disso prossegue.</summary>
    public bool Encerrado => _encerrado;

    /// <summary>O atendedor esta rodando.</summary>
    public bool Atendendo => _atendendo;

    /// <summary>
    /// Pede uma rodada. Retorna se o pedido foi aceito (falso depois de encerrado).
    /// </summary>
    public bool Pedir()
    {
        if (_encerrado)
        {
            return false;
        }
        // Several requests before the next round collapse into one pending flag, so only the
        // latest state is run once.
        _pendente = true;
        return true;
    }

    /// <summary>Encerra os pedidos: nenhum pedido atende mais nada.</summary>
    public void Encerrar()
    {
        // Clearing pending here makes Pendente false and stops the loop at its next check.
        _encerrado = true;
        _pendente = false;
    }

    /// <summary>
    /// Drena os pedidos. <paramref name="podeRodar"/> confere, antes de cada rodada, se ainda ha
    /// o que rodar; se nao, os pedidos pendentes sao descartados. <paramref name="rodar"/> e a
    /// rodada; devolve se retornou cedo pela trava ocupada. Nesse caso, salvo encerramento, o
    /// pedido segue pendente e o atendedor espera <paramref name="esperar"/> antes de tentar de
    /// novo, ate <see cref="MaximoDeTentativasComTravaOcupada"/> vezes seguidas. Cancelar a
    /// espera encerra o atendimento. Devolve quantas rodadas rodaram.
    /// </summary>
    public async Task<int> AtenderAsync(
        Func<Task<bool>> podeRodar, Func<Task<bool>> rodar, Func<TimeSpan, Task> esperar)
    {
        ArgumentNullException.ThrowIfNull(podeRodar);
        ArgumentNullException.ThrowIfNull(rodar);
        ArgumentNullException.ThrowIfNull(esperar);

        // A call while another is draining returns 0; the running loop picks up the pending flag
        // instead.
        if (_atendendo)
        {
            return 0;
        }
        _atendendo = true;
        var rodadas = 0;
        var ocupadaSeguidas = 0;
        try
        {
            while (_pendente && !_encerrado)
            {
                // Cleared before the round so a request arriving during it sets the flag again and
                // causes one more round.
                _pendente = false;
                if (!await podeRodar())
                {
                    // Um pedido chegado durante o await da checagem nao vale.
                    _pendente = false;
                    break;
                }
                // Encerrar may have been called while podeRodar was awaited.
                if (_encerrado)
                {
                    break;
                }
                rodadas++;
                if (await rodar())
                {
                    // Trava ocupada: a rodada fica pendente e tenta de novo apos a espera,
                    // ate o teto de tentativas seguidas.
                    if (!_encerrado)
                    {
                        ocupadaSeguidas++;
                        // After 8 busy rounds in a row the flag stays false and the loop exits; a
                        // new Pedir restarts the count.
                        if (ocupadaSeguidas <= MaximoDeTentativasComTravaOcupada)
                        {
                            _pendente = true;
                            try
                            {
                                await esperar(EsperaComTravaOcupada);
                            }
                            catch (OperationCanceledException)
                            {
                                // Pendente stays true here, so a later AtenderAsync can resume the
                                // round.
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // A round that got the lock resets the count of consecutive busy retries.
                    ocupadaSeguidas = 0;
                }
            }
        }
        finally
        {
            _atendendo = false;
        }
        return rodadas;
    }

    /// <summary>
    /// Espera entre tentativas com a trava ocupada: quinze segundos.
    /// </summary>
    public static readonly TimeSpan EsperaComTravaOcupada = TimeSpan.FromSeconds(15);
}
