namespace Pdv.App.ViewModels;

/// <summary>
/// Opções da serial da balança: os combos gravam o CÓDIGO (índice na lista).
/// </summary>
public static class SerialDaBalanca
{
    /// <summary>0 = 5, 1 = 6, 2 = 7, 3 = 8 bits de dados.</summary>
    public static readonly string[] DataBits = { "5", "6", "7", "8" };
    /// <summary>0 = nenhuma, 1 = ímpar, 2 = par, 3 = marca, 4 = espaço.</summary>
    public static readonly string[] Paridades = { "Nenhuma (None)", "Ímpar (Odd)", "Par (Even)", "Marca (Mark)", "Espaço (Space)" };
    /// <summary>0 = 1 bit, 1 = 1,5 bits, 2 = 2 bits.</summary>
    public static readonly string[] StopBits = { "1", "1,5", "2" };
    /// <summary>0 = nenhum, 1 = XON/XOFF, 2 = RTS/CTS, 3 = DTR/DSR.</summary>
    public static readonly string[] Handshakes = { "Nenhum", "XON/XOFF", "RTS/CTS", "DTR/DSR" };

    /// <summary>Rótulo do código gravado (fora da lista, o próprio número).</summary>
    public static string Rotulo(string[] lista, int codigo) =>
        codigo >= 0 && codigo < lista.Length ? lista[codigo] : codigo.ToString();

    /// <summary>Código do rótulo escolhido (tolera número digitado).</summary>
    public static int Codigo(string[] lista, string? rotulo)
    {
        // An exact label match gives its index; otherwise a typed number is used as the code, and
        // anything unreadable becomes 0.
        var i = Array.IndexOf(lista, rotulo?.Trim());
        if (i >= 0) return i;
        // A typed number is not range-checked, so it can lie outside the list; Rotulo then shows
        // the number itself.
        return int.TryParse(rotulo?.Trim(), out var n) ? n : 0;
    }
}
