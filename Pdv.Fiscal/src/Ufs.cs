namespace Pdv.Fiscal;

/// <summary>Códigos IBGE das UFs (cUF da chave de acesso).</summary>
public static class Ufs
{
    private static readonly Dictionary<string, int> Codigos = new(StringComparer.Ordinal)
    {
        ["RO"] = 11, ["AC"] = 12, ["AM"] = 13, ["RR"] = 14, ["PA"] = 15, ["AP"] = 16, ["TO"] = 17,
        ["MA"] = 21, ["PI"] = 22, ["CE"] = 23, ["RN"] = 24, ["PB"] = 25, ["PE"] = 26, ["AL"] = 27,
        ["SE"] = 28, ["BA"] = 29, ["MG"] = 31, ["ES"] = 32, ["RJ"] = 33, ["SP"] = 35, ["PR"] = 41,
        ["SC"] = 42, ["RS"] = 43, ["MS"] = 50, ["MT"] = 51, ["GO"] = 52, ["DF"] = 53,
    };

    /// <summary>O código da UF pela sigla; InvalidOperationException para uma sigla desconhecida.</summary>
    public static int CodigoIbge(string sigla) =>
        Codigos.TryGetValue((sigla ?? "").Trim().ToUpperInvariant(), out var codigo)
            ? codigo
            : throw new InvalidOperationException($"UF desconhecida: '{sigla}'.");
}

/// <summary>Os tipos de emissão (tpEmis) que o PDV usa.</summary>
public static class CanalEmissao
{
    /// <summary>Contingência off-line da NFC-e.</summary>
    public const int Offline = 9;
}
