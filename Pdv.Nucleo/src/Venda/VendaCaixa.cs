using Dapper;
using Pdv.Dados;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Resultado do cálculo dos Pagamentos TEF (NSU) de uma venda de balcão: os
/// <c>payment_id</c> candidatos e se a venda tem TEF sem payment_id (legado);
/// nesse caso a busca só pode ser por valor.
/// </summary>
public sealed record PagamentosTefVendaCaixa(
    IReadOnlyList<string> PaymentIds,
    bool TemTefSemPaymentId,
    string Impedimento)
{
    /// <summary>
    /// Shared empty result: no candidate ids, no legacy payment, empty Impedimento and
    /// OutraVendaDaOs left null.
    /// </summary>
    public static PagamentosTefVendaCaixa Nenhum { get; } =
        new(Array.Empty<string>(), false, "");

    /// <summary>
    /// True also when PaymentIds is empty but a legacy payment has no payment_id; then only a
    /// search by amount can find it.
    /// </summary>
    public bool TemTef => PaymentIds.Count > 0 || TemTefSemPaymentId;

    /// <summary>
    /// Quando os TEF desta venda foram parar em OUTRA venda da mesma OS, sem
    /// vínculo. <c>null</c> quando não é esse o caso.
    /// </summary>
    public TefDaOutraVendaDaOs? OutraVendaDaOs { get; init; }
}

/// <summary>
/// TEF de uma venda parado em OUTRA venda da mesma OS, sem vínculo aparente.
/// </summary>
public sealed record TefDaOutraVendaDaOs(
    long NumDocumento, decimal ValorTransacao, bool PorPaymentId);

/// <summary>
/// Resultado do cancelamento de uma venda. <paramref name="CanceladaAgora"/> /
/// <paramref name="JaEstavaCancelada"/> indicam se ESTA chamada é que fez a transição;
/// <paramref name="Estornos"/> traz um item por TEF da venda para a máquina estornar
/// (vazio quando não há o que estornar).
/// </summary>
public sealed record CancelamentoVendaCaixaResultado(
    long CodVenda, bool CanceladaAgora, bool JaEstavaCancelada,
    IReadOnlyList<EstornoCancelamento> Estornos)
{
    /// <summary>
    /// Shorthand for a result with no reversals to send: Estornos is an empty list, never null, so
    /// callers can iterate it without a check.
    /// </summary>
    public CancelamentoVendaCaixaResultado(
        long codVenda, bool canceladaAgora, bool jaEstavaCancelada)
        : this(codVenda, canceladaAgora, jaEstavaCancelada,
               Array.Empty<EstornoCancelamento>())
    {
    }
}
