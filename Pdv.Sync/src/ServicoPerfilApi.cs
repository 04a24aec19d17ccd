/*
 * Fetches one user profile by code and turns its JSON into a PerfilDaApi, returning null instead
 * of throwing when the request fails, the body is blank or not a JSON object, or the id is
 * missing, non-positive or not the one requested. BuscarPorIdAsync builds the path with Trilha,
 * calls the shared ClienteApi with a ten-second limit and passes the body to Ler. Ler reads each
 * field through lenient helpers, so a missing or oddly typed value becomes 0, an empty string or a
 * default flag rather than an error.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pdv.Nucleo.Login;

namespace Pdv.Sync.Api;

/// <summary>
/// Verbo do perfil do usuário — <c>GET /api/v1/auth/PerfilUsuario/{codPerfil}</c>.
/// As flags podem vir como booleano, número ou texto ("true", "t", "1").
/// </summary>
public sealed class ServicoPerfilApi
{
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(10);
    private readonly ClienteApi _cliente;

    public ServicoPerfilApi(ClienteApi cliente) => _cliente = cliente ?? throw new ArgumentNullException(nameof(cliente));

    /// <summary>
    /// Busca o perfil e lê só as permissões que a tela usa. Nulo quando o servidor não responde OU quando
    /// a resposta não é um perfil válido.
    /// </summary>
    public async Task<PerfilDaApi?> BuscarPorIdAsync(int codPerfil, CancellationToken ct = default)
    {
        // Non-positive codes are rejected before any request is made, matching the rule in Ler
        // that a profile id must be positive.
        if (codPerfil <= 0) return null;
        var resposta = await _cliente.ObterAsync(Trilha(codPerfil), Limite, ct).ConfigureAwait(false);
        if (!resposta.Ok) return null;
        // Um perfil com outro id não é aplicado.
        var perfil = Ler(resposta.Corpo);
        return perfil is not null && perfil.Id == codPerfil ? perfil : null;
    }

    /// <summary>
    /// InvariantCulture keeps the number in plain digits, so code 42 gives
    /// "/api/v1/auth/PerfilUsuario/42".
    /// </summary>
    internal static string Trilha(int codPerfil)
        => "/api/v1/auth/PerfilUsuario/" + codPerfil.ToString(CultureInfo.InvariantCulture);

    internal static PerfilDaApi? Ler(string corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo)) return null;
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            var raiz = doc.RootElement;
            // A root that is an array or a scalar, such as "[]" or "42", yields null rather than a
            // profile.
            if (raiz.ValueKind != JsonValueKind.Object) return null;
            var id = Inteiro(raiz, "id");
            if (id <= 0) return null;     // fora do contrato: melhor dizer "sem dados" do que inventar um perfil
            // The administrator flag defaults to false when absent or unreadable; every other
            // permission falls back to true through the default of Booleano.
            return new PerfilDaApi(
                id,
                Cortar(Texto(raiz, "desDescricao"), 80),
                Inteiro(raiz, "empresa"),
                Inteiro(raiz, "loja"),
                Booleano(raiz, "boladministrador", false),
                Booleano(raiz, "bolVenda"),
                Booleano(raiz, "bolContasPagar"),
                Booleano(raiz, "bolContasReceber"),
                Booleano(raiz, "bolPDVVisaoGeral"),
                Booleano(raiz, "bolPDVendas"),
                Booleano(raiz, "bolPDVPreVendas"),
                Booleano(raiz, "bolPDVConsignado"),
                Booleano(raiz, "bolPDVOrcamento"),
                Booleano(raiz, "bolPDVOrdemServico"),
                Booleano(raiz, "bolPDVRecebimento"),
                Booleano(raiz, "bolVendaEmEspera"),
                Booleano(raiz, "bolPedido"));
        }
        catch (JsonException) { return null; }   // HTML de erro do servidor não derruba a tela
    }

    private static bool Booleano(JsonElement raiz, string nome, bool padrao = true)
    {
        if (!raiz.TryGetProperty(nome, out var val)) return padrao;
        // A nonzero integer counts as true and zero as false; a fractional number such as 1.5
        // fails TryGetInt64 and gives false, while null, objects and arrays take the default.
        return val.ValueKind switch
        {
            JsonValueKind.True  => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => val.TryGetInt64(out var n) && n != 0,
            JsonValueKind.String => EhVerdadeiro(val.GetString(), padrao),
            _ => padrao,
        };
    }

    private static bool EhVerdadeiro(string? texto, bool padrao)
    {
        var t = (texto ?? "").Trim();
        // Blank or whitespace text keeps the default; any other text outside the accepted list,
        // such as "yes" or "false", is false.
        if (t.Length == 0) return padrao;
        return t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("t", StringComparison.OrdinalIgnoreCase) || t.Equals("1", StringComparison.Ordinal);
    }

    private static int Inteiro(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var val)) return 0;
        // The string "12" parses to 12; unparsable text, null or other kinds give 0, which Ler
        // treats as a missing id.
        return val.ValueKind switch
        {
            JsonValueKind.Number => val.TryGetInt64(out var n) ? (int)n : 0,
            JsonValueKind.String => int.TryParse(val.GetString(), out var n) ? n : 0,
            _ => 0,
        };
    }

    private static string Cortar(string texto, int limite) => texto.Length > limite ? texto[..limite] : texto;
    /// <summary>
    /// Always returns a trimmed string, never null, so Cortar can read Length safely; a
    /// 100-character description is cut to its first 80.
    /// </summary>
    private static string Texto(JsonElement raiz, string nome)
        => raiz.TryGetProperty(nome, out var val) && val.ValueKind == JsonValueKind.String ? (val.GetString() ?? "").Trim() : "";
}
