using System.Text.Json;
using Npgsql;

namespace Pdv.Dados.Configuracao;

/// <summary>
/// As configurações do PDV, lidas do appsettings.Local.json.
/// </summary>
public sealed record ConfiguracaoPdv
{
    public const string NomeArquivo = "appsettings.Local.json";

    private static readonly JsonSerializerOptions Opcoes = new() { PropertyNameCaseInsensitive = true };

    public BancoConfig Banco { get; init; } = null!;
    public ApiConfig Api { get; init; } = new();
    public WhatsAppIxbemexConfig WhatsAppIxbemex { get; init; } = new();

    private readonly WhatsAppVotiConfig? _whatsAppVoti;

    /// <summary>A seção antiga; sem ela, vale a do WhatsAppIxbemex (o mesmo serviço).</summary>
    public WhatsAppVotiConfig WhatsAppVoti { get => _whatsAppVoti ?? WhatsAppIxbemex; init => _whatsAppVoti = value; }

    public EnderecosConfig Enderecos { get; init; } = new();

    /// <summary>
    /// Sobe da pasta dada (por padrão, a do programa) até achar o appsettings.Local.json.
    /// </summary>
    public static ConfiguracaoPdv CarregarProcurandoAcima(string? pastaInicial = null)
    {
        for (var pasta = new DirectoryInfo(pastaInicial ?? AppContext.BaseDirectory); pasta != null; pasta = pasta.Parent)
        {
            var arquivo = Path.Combine(pasta.FullName, NomeArquivo);
            if (File.Exists(arquivo))
                return Carregar(arquivo);
        }
        throw new ConfiguracaoAusenteException(
            $"O arquivo {NomeArquivo} não foi encontrado na pasta do programa nem nas pastas acima dela.");
    }

    public static ConfiguracaoPdv Carregar(string arquivo)
    {
        ConfiguracaoPdv? config;
        try
        {
            config = JsonSerializer.Deserialize<ConfiguracaoPdv>(File.ReadAllText(arquivo), Opcoes);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new ConfiguracaoInvalidaException($"Não foi possível ler {arquivo}: {ex.Message}", ex);
        }
        if (config?.Banco is null)
            throw new ConfiguracaoInvalidaException($"{arquivo} não tem a seção Banco.");
        return config;
    }
}

/// <summary>A seção Banco: onde fica o PostgreSQL do PDV.</summary>
public sealed record BancoConfig
{
    public string Host { get; init; } = "127.0.0.1";
    public int Porta { get; init; } = 5432;
    public string Nome { get; init; } = "";
    public string Usuario { get; init; } = "";
    public string Senha { get; init; } = "";

    public string StringConexao => new NpgsqlConnectionStringBuilder
    {
        Host = Host,
        Port = Porta,
        Database = Nome,
        Username = Usuario,
        Password = Senha
    }.ConnectionString;
}

/// <summary>A seção Api: o endereço do ERP e o tempo de espera das chamadas.</summary>
public sealed record ApiConfig
{
    public string Endereco { get; init; } = "";
    public int TimeoutMs { get; init; } = 30000;

    /// <summary>O endereço configurado, sem espaços nas pontas.</summary>
    public string EnderecoEfetivo => Endereco.Trim();
}

/// <summary>O envio de WhatsApp pela API (nome antigo do serviço).</summary>
public class WhatsAppVotiConfig
{
    public string Endereco { get; init; } = "";
    public string ApiKey { get; init; } = "";
}

/// <summary>O envio de WhatsApp pela API.</summary>
public sealed class WhatsAppIxbemexConfig : WhatsAppVotiConfig
{
}

/// <summary>A seção Enderecos: os serviços de fora apontados para outro endereço; nulo quando ausente.</summary>
public sealed record EnderecosConfig
{
    public string? Sefaz { get; init; }
    public string? Cep { get; init; }
    public string? TefNuvem { get; init; }
}

/// <summary>Nenhum appsettings.Local.json foi achado.</summary>
public sealed class ConfiguracaoAusenteException : Exception
{
    public ConfiguracaoAusenteException(string mensagem) : base(mensagem) { }
}

/// <summary>O appsettings.Local.json existe, mas não pôde ser lido.</summary>
public sealed class ConfiguracaoInvalidaException : Exception
{
    public ConfiguracaoInvalidaException(string mensagem, Exception? causa = null) : base(mensagem, causa) { }
}
