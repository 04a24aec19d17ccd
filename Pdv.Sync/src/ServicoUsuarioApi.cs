using System.Text.Json;
using Pdv.Nucleo.Login;

namespace Pdv.Sync.Api;

/// <summary>
/// Busca do operador por credencial no backend. O contrato:
/// <code>
/// GET /api/v1/auth/usuarios/{email}/{senhaMd5}
/// </code>
/// com o usuário em JSON na resposta — <c>idUsuario</c>/<c>nome</c>/<c>userName</c>/<c>empresa</c>/
/// <c>loja</c>/<c>perfilUsuario</c>/<c>flgStatus</c>.
/// <para>• <b>O e-mail vai com a arroba sem escape</b>: o resto passa por <c>EscapeDataString</c>,
/// mas o <c>%40</c> volta a ser <c>@</c>, que é como o servidor reconhece o usuário.</para>
/// <para>• Qualquer resposta que não seja de sucesso vale como "não deu para saber por aqui".</para>
/// </summary>
public sealed class ServicoUsuarioApi
{
    private readonly ClienteApi _cliente;

    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(10);

    /// <summary>Monta o recurso; <c>null</c> quando não há o que consultar — faltou e-mail ou
    /// senha. O chamador trata como "ninguém conhecido, segue o caminho local".</summary>
    internal static string? Trilha(string? email, string? senhaMd5)
    {
        // Null and whitespace-only both count as missing.
        var e = (email ?? "").Trim();
        var s = (senhaMd5 ?? "").Trim();
        if (e.Length == 0 || s.Length == 0)
        {
            return null;
        }

        return "/api/v1/auth/usuarios/" + Uri.EscapeDataString(e).Replace("%40", "@", StringComparison.Ordinal) + "/" + Uri.EscapeDataString(s);
    }

    public ServicoUsuarioApi(ClienteApi cliente) => _cliente = cliente ?? throw new ArgumentNullException(nameof(cliente));

    /// <summary>Uma consulta e o veredito devolvido de uma vez. Qualquer resposta que não seja de
    /// sucesso entrega <c>null</c> — sem rede, sem rota no backend, servidor fora: tudo "não deu
    /// para saber por aqui", e o caller cai no caminho local.</summary>
    public async Task<UsuarioDaApi?> BuscarPorCredencialAsync(string email, string senhaMd5, CancellationToken ct = default)
    {
        // Sem e-mail ou MD5 não há o que consultar — mesma regra do offline: fica com o que tem.
        var trilha = Trilha(email, senhaMd5);
        if (trilha is null)
        {
            return null;
        }

        var resposta = await _cliente.ObterAsync(trilha, Limite, ct).ConfigureAwait(false);
        // The untrimmed email goes on; Ler trims it only when it falls back to it.
        return resposta.Ok ? Ler(resposta.Corpo, email) : null;
    }

    /// <summary>O JSON do usuário. <c>null</c> quando falta o que para operar (id/empresa/loja) —
    /// a mesma régua da tela antiga, que não abre operador sem empresa.</summary>
    internal static UsuarioDaApi? Ler(string corpo, string emailDigitado)
    {
        // A blank body returns null here instead of reaching Parse, which would throw.
        if (string.IsNullOrWhiteSpace(corpo))
        {
            return null;
        }

        // Only JsonException becomes null; any other exception propagates.
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            var raiz = doc.RootElement;
            // An array or scalar root returns null, since TryGetProperty would throw on it.
            if (raiz.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var id = Inteiro(raiz, "idUsuario");
            var empresa = Inteiro(raiz, "empresa");
            var loja = Inteiro(raiz, "loja");
            // Inteiro gives 0 for a missing or unreadable field, so those reject the user too.
            if (id <= 0 || empresa <= 0 || loja <= 0)
            {
                return null;
            }

            // An empty userName falls back to the typed email, trimmed.
            var nome = Texto(raiz, "userName");
            if (string.IsNullOrWhiteSpace(nome))
            {
                nome = (emailDigitado ?? "").Trim();
            }

            if (string.IsNullOrWhiteSpace(nome))
            {
                return null;
            }

            // nome may be "" and perfilUsuario may be 0 when they are absent.
            return new UsuarioDaApi(id, Texto(raiz, "nome"), nome, empresa, loja, Inteiro(raiz, "perfilUsuario"), Ativo(raiz));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// An absent flag, a null or an unexpected kind counts as active. A fractional number such as
    /// 1.5 counts as inactive.
    /// </summary>
    private static bool Ativo(JsonElement raiz)
    {
        if (!raiz.TryGetProperty("flgStatus", out var el))
        {
            return true;
        }

        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt64(out var n) && n != 0,
            JsonValueKind.String => EhVerdadeiro(el.GetString()),
            _ => true,
        };
    }

    /// <summary>
    /// Empty text counts as active. Any text other than true, t or 1 is inactive, for example "S".
    /// </summary>
    private static bool EhVerdadeiro(string? texto)
    {
        var t = (texto ?? "").Trim();
        if (t.Length == 0)
        {
            return true;
        }

        return t.Equals("true", StringComparison.OrdinalIgnoreCase)
            || t.Equals("t", StringComparison.OrdinalIgnoreCase)
            || t.Equals("1", StringComparison.Ordinal);
    }

    private static int Inteiro(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var el))
        {
            return 0;
        }

        // A string outside int range fails TryParse and gives 0.
        return el.ValueKind switch
        {
            JsonValueKind.Number => el.TryGetInt64(out var n) ? (int)n : 0,
            JsonValueKind.String => int.TryParse(el.GetString(), out var n) ? n : 0,
            _ => 0,
        };
    }

    /// <summary>
    /// Numbers and other non-string values read as "".
    /// </summary>
    private static string Texto(JsonElement raiz, string nome)
        => raiz.TryGetProperty(nome, out var el) && el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "").Trim() : "";
}
