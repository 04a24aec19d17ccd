using Pdv.Nucleo.Marca;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pdv.Sync.Api;

/// <summary>Marca branca da revenda que vendeu a loja e a paleta dela.</summary>
public sealed class ServicoMarcaApi
{
    private readonly ClienteApi _cliente;

    /// <summary>Rota de leitura do ERP: a revenda da loja e a paleta dela.</summary>
    public const string RotaMarca = "/api/v1/auth/revenda/marca";

    /// <summary>Rota do logo de cadastro da loja.</summary>
    public const string RotaLogoDeCadastro = "/api/v1/auth/revenda/marca/cadastro";

    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan LimiteDaLogoDeCadastro = TimeSpan.FromSeconds(30);

    public ServicoMarcaApi(ClienteApi cliente)
    {
        _cliente = cliente ?? throw new ArgumentNullException(nameof(cliente));
    }

    /// <summary>Pede a marca da revenda da loja corrente. <c>null</c> é resposta ruim ou offline.</summary>
    public async Task<MarcaDaRevenda?> BuscarMarcaAsync(CancellationToken ct = default)
    {
        var resposta = await _cliente.ObterAsync(RotaMarca, Limite, ct).ConfigureAwait(false);
        return resposta.Ok ? Ler(resposta.Corpo) : null;
    }

    /// <summary>O logo de cadastro da loja. <c>null</c> é offline ou resposta ruim.</summary>
    public async Task<MarcaDaRevenda?> BuscarLogoDeCadastroAsync(CancellationToken ct = default)
    {
        // This route has a 30 s limit, three times the 10 s of the brand route.
        var resposta = await _cliente.ObterAsync(RotaLogoDeCadastro, LimiteDaLogoDeCadastro, ct).ConfigureAwait(false);
        return resposta.Ok ? Ler(resposta.Corpo) : null;
    }

    /// <summary>Lê o JSON da marca: <i>codRevenda</i>, <i>desFantasia</i>, as cores, os logos,
    /// <i>dtaAlteracao</i> e <i>logosPequenasLidas</i>.</summary>
    internal static MarcaDaRevenda? Ler(string? corpo)
    {
        // Any failure (empty, non-object or invalid JSON) gives null, the same as offline, so
        // callers cannot tell them apart.
        if (string.IsNullOrWhiteSpace(corpo)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var raiz = doc.RootElement;
            // Missing fields do not reject the body: codRevenda becomes 0 and texts become null,
            // so an object like {} still yields a MarcaDaRevenda.
            return new MarcaDaRevenda(Inteiro(raiz, "codRevenda"), Texto(raiz, "desFantasia"),
                Texto(raiz, "corPrimaria"), Texto(raiz, "corSecundaria"), Texto(raiz, "corLogo"),
                Texto(raiz, "logoTopbar"), Texto(raiz, "logoIcone"), Texto(raiz, "logoCadastro"),
                Texto(raiz, "dtaAlteracao"), Booleano(raiz, "logosPequenasLidas"));
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Ausente, <c>null</c> e <c>""</c> são a mesma coisa: <c>null</c>.</summary>
    private static string? Texto(System.Text.Json.JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var v) || v.ValueKind != System.Text.Json.JsonValueKind.String) return null;
        var t = (v.GetString() ?? "").Trim();
        return t.Length == 0 ? null : t;
    }

    /// <summary>Ausente ou não booleano vira <c>null</c>.</summary>
    private static bool? Booleano(System.Text.Json.JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var v)) return null;
        return v.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            _ => null,
        };
    }

    /// <summary>O <c>codRevenda</c> pode vir como número, string ou <c>null</c>;
    /// ausência, <c>null</c> ou lixo viram 0.</summary>
    private static int Inteiro(System.Text.Json.JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var v)) return 0;
        return v.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => int.TryParse(v.GetString(), out var s) ? s : 0,
            System.Text.Json.JsonValueKind.Number => v.TryGetInt64(out var n) ? (int)n : 0,
            _ => 0,
        };
    }
}
