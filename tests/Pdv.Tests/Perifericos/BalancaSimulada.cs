using System.Globalization;
using Pdv.Perifericos;

namespace Pdv.Tests.Perifericos;

/// <summary>
/// Stand-in for the checkout scale on its serial port (a device these machines lack), handed to
/// <see cref="BalancaCaixa"/> through <see cref="IPortaSerial"/>. On the poll (ENQ, or 'P'/'W' for
/// Magna and Magellan) it answers STX + the weight in grams (5 digits) + ETX, "IIIII" while
/// unstable, or nothing when it has no weight. Time is its own clock, moved by waits and reads.
/// </summary>
internal sealed class BalancaSimulada : IPortaSerial
{
    private readonly Queue<byte> _saida = new();

    public decimal? Peso { get; set; }
    public bool Estavel { get; set; } = true;

    public string Nome => "simulada";
    public bool Aberta { get; private set; }
    public long AgoraMs { get; private set; }
    public void Abrir() => Aberta = true;
    public void Fechar() => Aberta = false;
    public void Limpar() => _saida.Clear();
    public void Aguardar(int ms) => AgoraMs += Math.Max(0, ms);
    public void Dispose() => Aberta = false;

    public void Escrever(byte[] dados)
    {
        if (Peso is not { } peso || !dados.Any(b => b is 5 or (byte)'P' or (byte)'W')) return;
        var corpo = Estavel ? ((int)(peso * 1000)).ToString("00000", CultureInfo.InvariantCulture) : "IIIII";
        foreach (var b in System.Text.Encoding.ASCII.GetBytes("\u0002" + corpo + "\u0003")) _saida.Enqueue(b);
    }

    public byte[] Ler(int timeoutMs)
    {
        if (_saida.Count == 0)
        {
            AgoraMs += Math.Max(1, timeoutMs);
            return [];
        }
        var lido = _saida.ToArray();
        _saida.Clear();
        return lido;
    }
}
