// Stand-in for the cloud card terminals of the TEF providers (SuperTEF, SmartTEF, Mercado Pago Point, Voti TEF):
// one route set per provider under /tef/{provedor}, the shape the PDV's ProvedorNuvemTef speaks.
// The rule: a payment waits for the card on its first query and is decided on the next one;
// an amount whose cents end in 99 is refused, any other is approved. Payments are kept in memory
// and confirmations, cancellations, reversals and queries answer from what was kept.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Pdv.Stubs;

public static class RotasTef
{
    private static readonly ConcurrentDictionary<string, Pagamento> Pagamentos = new();
    private static long _sequencia;

    public static void Mapear(WebApplication app)
    {
        var grupo = app.MapGroup("/tef/{provedor}/pagamentos");
        // Any non-empty bearer token or cliente_chave header gets through, whereas the providers'
        // real services check the token against the store's account.
        grupo.AddEndpointFilter(async (contexto, proximo) =>
        {
            var cabecalhos = contexto.HttpContext.Request.Headers;
            var token = cabecalhos.Authorization.ToString().Replace("Bearer", "", StringComparison.OrdinalIgnoreCase).Trim();
            if (token.Length == 0) token = cabecalhos["cliente_chave"].ToString().Trim();
            return token.Length == 0 ? Results.Json(Erro("Token da loja ausente."), statusCode: 401) : await proximo(contexto);
        });

        grupo.MapPost("", (string provedor, PedidoPagamento pedido) =>
        {
            if (pedido.Valor <= 0 || pedido.Tipo is not ("credito" or "debito" or "pix" or "voucher"))
                return Results.Json(Erro("Pedido de pagamento inválido."), statusCode: 400);
            var numero = Interlocked.Increment(ref _sequencia);
            var pagamento = new Pagamento
            {
                Id = $"{provedor}-{numero:D8}",
                Valor = pedido.Valor,
                Tipo = pedido.Tipo,
                Parcelas = Math.Max(pedido.Parcelas, 1),
                Numero = numero,
            };
            Pagamentos[pagamento.Id] = pagamento;
            return Results.Json(pagamento.Resposta(), statusCode: 201);
        });

        grupo.MapGet("{id}", (string id) => Operar(id, p =>
        {
            if (p.Situacao == "pendente" && p.Consultas++ > 0)
                Decidir(p);
            return null;
        }));
        grupo.MapPost("{id}/confirmar", (string id) => Operar(id, p =>
            p.Situacao is "aprovado" or "confirmado" ? Mudar(p, "confirmado") : "Só um pagamento aprovado é confirmado."));
        grupo.MapPost("{id}/cancelar", (string id) => Operar(id, p =>
            p.Situacao is "pendente" or "aprovado" or "cancelado" ? Mudar(p, "cancelado") : $"Pagamento {p.Situacao} não é cancelado: estorne."));
        grupo.MapPost("{id}/estornar", (string id) => Operar(id, p =>
            p.Situacao is "aprovado" or "confirmado" or "estornado" ? Mudar(p, "estornado") : $"Pagamento {p.Situacao} não é estornado."));
    }

    private static void Decidir(Pagamento p)
    {
        // The amount alone decides refusal here, where a real terminal gets the decision from the
        // card issuer: R$ 10,99 gives 1099 cents and 1099 % 100 = 99, so it is refused, while R$
        // 10,995 rounds away from zero to 1100 and is approved.
        var centavos = (long)decimal.Round(p.Valor * 100, 0, MidpointRounding.AwayFromZero);
        if (centavos % 100 == 99)
        {
            p.Situacao = "recusado";
            p.Mensagem = "Transação negada: saldo insuficiente.";
            return;
        }

        p.Situacao = "aprovado";
        p.Nsu = p.Numero.ToString("D9", CultureInfo.InvariantCulture);
        // The NSU and authorization code come from the local sequence number rather than from an
        // acquirer: number 3 gives NSU 000000003 and code 3 × 7919 = 023757.
        p.Autorizacao = (p.Numero * 7919 % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        p.Bandeira = p.Tipo == "pix" ? "PIX" : "VISA";
        p.Mensagem = "Transação aprovada.";
        p.Comprovante = $"COMPROVANTE {p.Tipo.ToUpperInvariant()}\nVALOR R$ {p.Valor.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"))}\nNSU {p.Nsu} AUT {p.Autorizacao}\n";
    }

    private static string? Mudar(Pagamento p, string situacao)
    {
        p.Situacao = situacao;
        return null;
    }

    private static IResult Operar(string id, Func<Pagamento, string?> acao)
    {
        if (!Pagamentos.TryGetValue(id, out var pagamento))
            return Results.Json(Erro("Pagamento não encontrado."), statusCode: 404);
        lock (pagamento)
        {
            var recusa = acao(pagamento);
            return recusa is null ? Results.Json(pagamento.Resposta()) : Results.Json(Erro(recusa), statusCode: 409);
        }
    }

    private static object Erro(string mensagem) => new { mensagem };

    public sealed record PedidoPagamento(
        [property: JsonPropertyName("valor")] decimal Valor,
        [property: JsonPropertyName("tipo")] string Tipo,
        [property: JsonPropertyName("parcelas")] int Parcelas,
        [property: JsonPropertyName("referencia")] string? Referencia);

    private sealed class Pagamento
    {
        public string Id = "";
        public decimal Valor;
        public string Tipo = "";
        public int Parcelas;
        public long Numero;
        public int Consultas;
        public string Situacao = "pendente";
        public string Nsu = "", Autorizacao = "", Bandeira = "", Mensagem = "", Comprovante = "";

        public object Resposta() => new
        {
            id = Id, situacao = Situacao, valor = Valor, parcelas = Parcelas, nsu = Nsu,
            autorizacao = Autorizacao, bandeira = Bandeira, comprovante = Comprovante, mensagem = Mensagem,
        };
    }
}
