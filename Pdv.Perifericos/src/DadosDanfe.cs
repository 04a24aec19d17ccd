namespace Pdv.Perifericos;

/// <summary>
/// Pacote IMUTAVEL de dados pra renderizar o DANFE NFC-e.
/// Reusa <see cref="ItemCupom"/> e <see cref="FormaCupom"/> pra itens e formas de pagamento.
/// </summary>
public sealed record DadosDanfe(
    CabecalhoLoja Loja,
    string InscricaoEstadual,
    IReadOnlyList<ItemCupom> Itens,
    IReadOnlyList<FormaCupom> Formas,
    decimal ValorTotal,
    decimal Desconto,
    decimal Acrescimo,
    decimal ValorAPagar,
    decimal Troco,
    string Chave,
    string UrlChave,
    string QrCode,
    long NNf,
    int Serie,
    DateTime DhEmi,
    string Protocolo,
    string? Cpf,
    decimal VTotTrib,
    bool Homologacao,
    bool Contingencia)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it is set with an object initializer or
    /// a with expression; when left unset it is an empty string, never null.
    /// </summary>
    public string MensagemFiscal { get; init; } = "";
}
