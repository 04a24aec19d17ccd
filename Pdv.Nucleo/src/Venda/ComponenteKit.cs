namespace Pdv.Nucleo.Venda;

// Registro de um componente de um kit.
// Read-only. Valor fiscal puro.
public sealed record ComponenteKit(
    string CodEan,
    string CodInterno,
    decimal ValVenda,
    // Quantidade do componente por kit.
    decimal QtdItem);
