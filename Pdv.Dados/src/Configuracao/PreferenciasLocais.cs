using System.Text.Json;

namespace Pdv.Dados.Configuracao;

/// <summary>
/// As preferências do próprio terminal, num arquivo da máquina (não vão ao banco).
/// </summary>
public sealed class PreferenciasLocais
{
    private static readonly string Arquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv", "preferencias.json");

    public bool ArredondarParcelas { get; set; }
    public int IndicadorPresenca { get; set; } = 1;
    public int RateioOs { get; set; }
    public bool? RemoverEan { get; set; }

    /// <summary>Sem arquivo, ou com um arquivo ilegível, valem os padrões.</summary>
    public static PreferenciasLocais Ler()
    {
        try
        {
            if (File.Exists(Arquivo))
                return JsonSerializer.Deserialize<PreferenciasLocais>(File.ReadAllText(Arquivo)) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        return new();
    }

    public void Gravar()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
        File.WriteAllText(Arquivo, JsonSerializer.Serialize(this));
    }
}
