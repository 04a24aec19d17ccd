/*
 * Fetches the store's licence status from the ERP and turns its JSON into a LicencaDaApi.
 * BuscarAsync times one GET through ClienteApi and passes the body, with the client's
 * DataDoServidor, to the pure parser Ler. A failed call or an unreadable body yields a
 * ConsultaLicenca with a null licence and a text from ServicoAutenticacao.Descrever. The static
 * readers accept flags and numbers sent either as JSON values or as text, so missing or odd fields
 * become false, 0, null or "" instead of throwing.
 */
using Pdv.Nucleo.Login;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Pdv.Sync.Api;

/// <summary>Status da <b>licenca</b> da loja na nuvem: cancelada, bloqueada, bloqueada pela revenda, inadimplente
/// e o tipo e vencimento do trial. A data do servidor vem do cliente da API e segue junto com a licença.</summary>
public sealed class ServicoLicencaApi
{
    internal const string Recurso = "/api/v1/auth/lojas";

    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(10);

    private readonly ClienteApi _cliente;

    public ServicoLicencaApi(ClienteApi cliente)
    {
        _cliente = cliente ?? throw new ArgumentNullException(nameof(cliente));
    }

    /// <summary>
    /// On success the message is "". Otherwise the licence is null and the message says why.
    /// </summary>
    public async Task<ConsultaLicenca> BuscarAsync(CancellationToken ct = default)
    {
        // The elapsed time goes into the failure text, so the watch is stopped right after the
        // call and before parsing.
        var cronometro = Stopwatch.StartNew();

        var resposta = await _cliente.ObterAsync(Recurso, Limite, ct).ConfigureAwait(false);
        cronometro.Stop();

        if (!resposta.Ok)
            return new ConsultaLicenca(null, ServicoAutenticacao.Descrever(resposta, cronometro.Elapsed));

        // DataDoServidor is read from the client after the call finishes and is stored in the
        // licence as received.
        var licenca = Ler(resposta.Corpo, _cliente.DataDoServidor);
        return licenca is null
            ? new ConsultaLicenca(null, ServicoAutenticacao.Descrever(resposta, cronometro.Elapsed) + " (corpo nao e' o LojaVO)")
            : new ConsultaLicenca(licenca, "");
    }

    /// <summary>Lê o <c>LojaVO</c> devolvido pelo ERP. Função pura.</summary>
    internal static LicencaDaApi? Ler(string corpo, DateTime? dataDoServidor)
    {
        if (string.IsNullOrWhiteSpace(corpo)) return null;

        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var r = doc.RootElement;

            // Both ids go through Inteiro, so "12" and 12 both give 12. A missing field gives 0,
            // which makes Ler return null.
            var idLoja = Inteiro(r, "idLoja");
            var empresa = Inteiro(r, "empresa");
            if (idLoja <= 0 || empresa <= 0) return null;   // loja sem vínculo não tem licença a consultar

            return new LicencaDaApi(
                Cancelada: Booleano(r, "flgCancelado"),
                Bloqueada: Booleano(r, "flgBloqueado"),
                BloqueadaPelaRevenda: Booleano(r, "flgBloqueadoPelaRevenda"),
                Inadimplente: Booleano(r, "flgInadimplente"),
                TipoLicenca: Texto(r, "desTipoLicenca"),
                VencimentoTrial: Texto(r, "dtaVencimentoTrial"),
                CodEmpresa: empresa,
                CodLoja: idLoja,
                DataDoServidor: dataDoServidor,
                CodRevenda: RevendaOuNula(r, "idRevenda"));
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like any unusable body, and BuscarAsync then adds its "not
            // LojaVO" suffix.
            return null;
        }
    }

    /// <summary>Lê o <c>idRevenda</c> como número ou texto. Ausente, inválido, negativo ou fora de <c>int</c> vira null.</summary>
    internal static int? RevendaOuNula(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var v)) return null;

        long n;
        switch (v.ValueKind)
        {
            // NumberStyles.None after Trim rejects signs and inner spaces: " 42 " gives 42, while
            // "-3" and "4 2" give null.
            case JsonValueKind.String when long.TryParse((v.GetString() ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var s):
                n = s;
                break;
            // A fraction such as 7.5, or a value beyond long, fails TryGetInt64 and falls to the
            // default null.
            case JsonValueKind.Number when v.TryGetInt64(out var j):
                n = j;
                break;
            default:
                return null;
        }

        // A parsed long may still not fit an int: 3000000000 gives null, and so does any negative
        // JSON number.
        if (n is < 0 or > int.MaxValue) return null;
        return (int)n;
    }

    /// <summary>Aceita boolean, <c>"true"</c>, <c>"t"</c>, <c>"1"</c> ou número diferente de zero.
    /// Qualquer outra coisa vira falso.</summary>
    internal static bool Booleano(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var v)) return false;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt64(out var n) && n != 0,
            JsonValueKind.String => EhVerdadeiro(v.GetString()),
            _ => false,
        };
    }

    private static bool EhVerdadeiro(string? texto)
    {
        // The words are matched after trimming and ignoring case, so " T " and "TRUE" are true;
        // "yes", "0" and null text are false.
        var t = (texto ?? "").Trim();
        return t.Equals("true", StringComparison.OrdinalIgnoreCase)
            || t.Equals("t", StringComparison.OrdinalIgnoreCase)
            || t.Equals("1", StringComparison.Ordinal);
    }

    private static int Inteiro(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var v)) return 0;
        // A missing, boolean, null or unparsable value gives 0. A string goes through int.TryParse
        // with the current culture.
        return v.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(v.GetString(), out var s) ? s : 0,
            JsonValueKind.Number => v.TryGetInt64(out var n) ? (int)n : 0,
            _ => 0,
        };
    }

    /// <summary>
    /// Only JSON strings are read, and they are trimmed. A missing field, null or a number gives
    /// "", never null.
    /// </summary>
    internal static string Texto(JsonElement raiz, string nome)
        => raiz.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
}
