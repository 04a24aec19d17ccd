namespace Pdv.Perifericos;

/// <summary>Transporte da porta serial da balança; <see cref="PortaSerialSystem"/> é o de verdade.</summary>
public interface IPortaSerial : IDisposable
{
    string Nome { get; }
    bool Aberta { get; }
    /// <summary>Relógio em milissegundos usado nos prazos de leitura.</summary>
    long AgoraMs { get; }
    void Abrir();
    void Fechar();
    /// <summary>Descarta o que estiver nos buffers de entrada e saída.</summary>
    void Limpar();
    void Escrever(byte[] dados);
    /// <summary>O que chegar em até <paramref name="timeoutMs"/>; vazio se nada chegou.</summary>
    byte[] Ler(int timeoutMs);
    void Aguardar(int ms);
}
