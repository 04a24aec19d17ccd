namespace Pdv.Perifericos;

/// <summary>Abertura de gaveta de dinheiro pela porta RJ12 da impressora.</summary>
public static class Gaveta
{
    /// <summary>
    /// Pino 2: ESC p 0 25 250 (50 ms ligado, 500 ms desligado).
    /// </summary>
    private static readonly byte[] Comando = [27, 112, 0, 25, 250];

    /// <summary>Comanda a abertura pela impressora. Retorna a falha ou null se enviou.</summary>
    public static string? Abrir(string impressora) => ImpressoraRaw.Enviar(impressora, Comando, "Abertura de gaveta");
}
