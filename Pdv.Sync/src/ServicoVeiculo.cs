using System.Globalization;
using System.Text.Json;
using Pdv.Nucleo.Venda;

namespace Pdv.Sync.Api;

/// <summary>
/// Cadastra o <b>veículo</b> selecionado numa venda da oficina na API (POST
/// <c>/api/v1/auth/veiculos</c> — o mesmo do SP legado de cadastro de veículos).
/// <para>
/// <b>Não é um alvo offline do Outbox:</b> cadastrar veículo novo não faz sentido sem
/// internet (a consulta da oficina exige a nuvem ao vivo) e o envio da venda só começa
/// depois desse cadastro ser aceito. Chama-se com o PDV <b>online</b>, mesmo princípio do
/// lookup de CPF/CNPJ ao cliente: sem internet o botão informa e a venda espera.
/// </para>
/// <para>
/// Como no SP legado, a operação <b>cliente novo + veículo
/// novo</b> devolve o id dos dois num <b>corpo único</b>, gravado por inteiro no
/// <c>origem_erp</c> da venda (ADR-0070).
/// </para>
/// </summary>
public sealed class ServicoVeiculo
{
    /// <summary>Recurso de veículos da API em produção.</summary>
    public const string Recurso = "/api/v1/auth/veiculos";

    /// <summary>Formato das datas no payload — o mesmo do ERP na produção
    /// (<c>02-10-2024 01:26</c>, dia-mês-ano; reproduzido do SP legado).</summary>
    public const string FormatoData = "dd-MM-yyyy HH:mm";

    private readonly ClienteApi _api;

    /// <summary>Mensagem de erro do cliente HTTP quando o servidor não responde a tempo.</summary>
    private const string ErroTempoEsgotado = "Tempo esgotado ao falar com o servidor.";

    public ServicoVeiculo(ClienteApi api)
    {
        // The service cannot post without a client, so this fails at construction rather than on
        // the first registration.
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>
    /// Deriva o referencial → payload do cadastro de veículo — a inversa de
    /// <c>MapeadorApiLegado.MontarParaVendaPdv</c>. Datas no formato barrado
    /// <see cref="FormatoData"/>; empresa/loja vêm da conexão (a resposta da consulta da
    /// pista não traz <c>codigoEmpresaApi</c> para ecoar — ADR-0074). Pura e testável.
    /// </summary>
    public static Dictionary<string, object> MontarPayload(
        VeiculoParaCadastrar veiculo, int codEmpresa, int codLoja, DateTime agora)
    {
        ArgumentNullException.ThrowIfNull(veiculo);
        // The invariant culture keeps the separators fixed regardless of the till's regional
        // settings; 2 Oct 2024 at 01:26 becomes "02-10-2024 01:26".
        string agoraTxt = agora.ToString(FormatoData, CultureInfo.InvariantCulture);

        return new Dictionary<string, object>
        {
            ["anoModelo"] = veiculo.AnoModelo,
            ["chassi"] = veiculo.Chassi,
            ["cor"] = veiculo.Cor,
            ["dataAlteracao"] = agoraTxt,
            ["dataCadastro"] = agoraTxt,
            ["empresa"] = codEmpresa,
            ["idProprietario"] = veiculo.IdProprietario,
            ["km"] = veiculo.Km,
            ["loja"] = codLoja,
            ["marca"] = veiculo.Marca,
            ["modelo"] = veiculo.Modelo,
            ["placa"] = veiculo.Placa
        };
    }

    /// <summary>Diz se a resposta é o tempo esgotado do cliente HTTP (sem resposta do servidor).</summary>
    public static bool TempoEsgotado(RespostaApi resposta)
    {
        // Both checks are needed: the text alone could also appear in a server error body, but
        // only a reply with no server response counts as a timeout.
        return resposta.SemResposta
            && string.Equals(resposta.Erro, ErroTempoEsgotado, StringComparison.Ordinal);
    }

    /// <summary>Envia o cadastro do veículo (POST em <see cref="Recurso"/>, espera até 30 s).</summary>
    public Task<RespostaApi> CadastrarAsync(
        VeiculoParaCadastrar veiculo, int codEmpresa, int codLoja, DateTime agora,
        CancellationToken ct = default)
    {
        return _api.PostarAsync(
            Recurso, MontarPayload(veiculo, codEmpresa, codLoja, agora), TimeSpan.FromSeconds(30), ct);
    }

    /// <summary>
    /// A resposta é o <b>Veiculo completo — e o id está no corpo</b>, não no cabeçalho
    /// <c>Location</c>. O `code: 10` que o Swagger documenta para POST <b>não vem</b>:
    /// a rota grava e devolve o objeto com o <b>status do POST</b> (o mesmo 200 do PUT
    /// do cliente) — provado com um cadastro de verdade (ver
    /// <c>docs/superpowers/notas/2026-05-28-cadastrar-veiculo-api.md</c> §5-§6), e a
    /// leitura da 1ª rodada estava errada. Leitura <b>conservadora e nunca lançada</b>:
    /// campo esperado <c>IdVeiculo</c> + <c>IdProprietario</c> (fonte de verdade do
    /// vínculo no servidor); <c>null</c> se o corpo não trouxer um id de veículo
    /// positivo (← aí o chamador segue sem o carimbo, tolerante: a venda manda o porte
    /// «Other»). Os demais campos ecoam o enviado, com fallback no enviado se a API os
    /// omitir (o que chegar é o que gravamos — ADR-0070).
    /// </summary>
    public static VeiculoOficina? LerCadastrado(string? corpo, VeiculoParaCadastrar enviado)
    {
        ArgumentNullException.ThrowIfNull(enviado);
        // An empty or whitespace body counts as "no vehicle" rather than a parse error, so this
        // method does not throw on it.
        if (string.IsNullOrWhiteSpace(corpo)) return null;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo);
            JsonElement raiz = doc.RootElement;
            // An array or scalar root has no vehicle fields to read, so it is treated like a
            // missing id.
            if (raiz.ValueKind != JsonValueKind.Object) return null;

            long? idVeiculo = Inteiro(raiz, "idVeiculo");
            // A missing, non-numeric, zero or negative vehicle id yields null, so the caller
            // proceeds without the stamp rather than recording an unusable id.
            if (idVeiculo is null || idVeiculo <= 0) return null;

            // O vínculo de cima é fonte de verdade do servidor — sem ele, o que enviamos.
            long idProprietario = Inteiro(raiz, "idProprietario") is { } idp && idp > 0
                ? idp : enviado.IdProprietario;

            return new VeiculoOficina(
                Id: idVeiculo.Value,
                CodProprietario: idProprietario,
                Placa: Texto(raiz, "placa") ?? enviado.Placa,
                Marca: Texto(raiz, "marca") ?? enviado.Marca,
                Modelo: Texto(raiz, "modelo") ?? enviado.Modelo,
                Cor: Texto(raiz, "cor") ?? enviado.Cor,
                AnoModelo: Texto(raiz, "anoModelo") ?? enviado.AnoModelo,
                Chassi: Texto(raiz, "chassi") ?? enviado.Chassi,
                Km: Inteiro(raiz, "km") ?? enviado.Km);
        }
        catch (JsonException)
        {
            return null;   // corpo não-JSON: sem veículo, sem carimbo (tolerante)
        }
    }

    /// <summary>Resumo legível de um corpo de erro: a primeira mensagem entre
    /// <c>message</c>/<c>error</c>/<c>detail</c>; senão o corpo aparado, até 200 caracteres.</summary>
    public static string ResumoDoErro(string? corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo)) return "sem detalhes";

        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // The order sets precedence: when a body carries both "message" and "error",
                // "message" wins; blank or non-string values are skipped.
                foreach (string campo in new[] { "message", "error", "detail" })
                {
                    if (doc.RootElement.TryGetProperty(campo, out JsonElement el)
                        && el.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(el.GetString()))
                    {
                        return el.GetString()!;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // corpo não-JSON: resume o texto cru
        }

        // Reached for non-JSON bodies, JSON that is not an object, and objects without a usable
        // message; a 300-character body returns its first 200 characters.
        string texto = corpo.Trim();
        return texto.Length <= 200 ? texto : texto.Substring(0, 200);
    }

    /// <summary>Inteiro tolerante: <c>number</c> inteiro/decimal, ou <c>string</c> com
    /// dígitos; qualquer outra forma (ou ausente) devolve <c>null</c>.</summary>
    private static long? Inteiro(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out JsonElement e)) return null;

        switch (e.ValueKind)
        {
            case JsonValueKind.Number:
                if (e.TryGetInt64(out long asLong)) return asLong;
                // A decimal number such as 42.9 is truncated toward zero to 42; a value beyond the
                // long range makes ToInt64 throw OverflowException, which the JsonException catch
                // in LerCadastrado does not handle.
                if (e.TryGetDecimal(out decimal asDec)) return decimal.ToInt64(decimal.Truncate(asDec));
                return null;
            case JsonValueKind.String:
                // A string id like "123" is accepted, but "12.5" or one with spaces fails
                // NumberStyles.Integer parsing and yields null instead of a truncated value.
                return long.TryParse(e.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v)
                    ? v : null;
            default:
                return null;
        }
    }

    /// <summary>Texto simples de uma propriedade string; <c>null</c> se ausente/outra forma.</summary>
    private static string? Texto(JsonElement raiz, string nome)
    {
        // A JSON null or number under the name gives null, letting callers substitute their own
        // fallback.
        return raiz.TryGetProperty(nome, out JsonElement el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }
}
