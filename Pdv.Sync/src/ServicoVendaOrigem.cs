using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pdv.Sync.Api;

/// <summary>Os itens de uma venda já enviada ao ERP, pelo caixa, cupom e dia (a origem de uma troca).</summary>
public sealed class ServicoVendaOrigem
{
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private readonly ClienteApi _api;

    public ServicoVendaOrigem(ClienteApi api) => _api = api ?? throw new ArgumentNullException(nameof(api));

    /// <summary>Venda que o ERP não tem vira exceção; venda sem itens, lista vazia.</summary>
    public async Task<IReadOnlyList<ItemVendaOrigemErp>> BuscarItensAsync(long cupom, int caixa, DateTime data, CancellationToken ct = default)
    {
        var resp = await _api.ObterAsync(
            $"/api/v1/auth/vendas/{caixa.ToString(CultureInfo.InvariantCulture)}/{cupom.ToString(CultureInfo.InvariantCulture)}/itens?data={data:dd-MM-yyyy}",
            TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        if (resp.Status == 404)
            throw new InvalidOperationException($"A venda {cupom} do caixa {caixa} em {data:dd/MM/yyyy} não foi encontrada no ERP.");
        if (!resp.Ok)
            throw new InvalidOperationException(resp.SemResposta
                ? "Sem conexão com o servidor."
                : $"O servidor recusou a consulta da venda (HTTP {resp.Status}).");
        return EnvelopeHal.Ler<Item>(resp.Corpo, Opcoes, "vendaItemVOes")
            .Select(i => new ItemVendaOrigemErp(i.Id, i.Produto, i.DescricaoProduto ?? "", i.Quantidade, i.ValUnitario, i.ValCusto,
                i.ValDesconto, i.ValDescontoVenda, i.ValAcrescimo, i.Subtotal))
            .ToList();
    }

    private sealed record Item(long Id, long Produto, string? DescricaoProduto, decimal Quantidade, decimal ValUnitario, decimal ValCusto,
        decimal ValDesconto, decimal ValDescontoVenda, decimal ValAcrescimo, decimal Subtotal);
}
