namespace Pdv.Fiscal.Nfe;

// Mapeia para o <pag> do leiaute NF-e. Um registro por forma de pagamento.
public sealed record PagamentoNfe
{
    /// <summary>
    /// One record per payment method, so several methods give several records.
    /// </summary>
    public long   CodFormaPagamento   { get; init; }
    public double ValPagamento        { get; init; }
    public double ValTroco            { get; init; }
    public DateOnly DtaVencimento     { get; init; }
    public int    NumDias             { get; init; }
    /// <summary>
    /// Defaults to 1, so a record built without setting it counts as the first instalment.
    /// </summary>
    public int    NumParcela          { get; init; } = 1;

    // CNPJ da administradora de cartao.
    public string  NumCnpjAdministradora { get; init; } = "";
    public long?   CodOperadoraCartao    { get; init; }
    public string  CodAutorizacaoCartao  { get; init; } = "";
    public string  DesTefPaymentId       { get; init; } = "";
    public int?    NumTefProvedor        { get; init; }
    /// <summary>
    /// Set on the payment line itself, so a reversed transfer stays on the record rather than being
    /// removed.
    /// </summary>
    public bool    FlgTefEstornado       { get; init; }

    public int    TpoForma            { get; init; }
    // Campos do detPag.
    public string TPag                { get; init; } = "";
    /// <summary>
    /// Unlike TPag, these strings have no default and stay null unless an initializer sets them.
    /// </summary>
    public string XPag                { get; init; }

    // 1 = integrado TEF, 2 = nao integrado.
    public int?   TpIntegra           { get; init; }
    // CNPJ da credenciadora de cartao.
    public string CnpjCredenciadora   { get; init; }
    // Codigo de autorizacao da transacao (cAut).
    public string CAut                { get; init; }
    public string CnpjReceb           { get; init; }
}
