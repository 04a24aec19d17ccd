namespace Pdv.Perifericos;

// Modelo puro do cupom: uma linha do comprovante e a formatacao dela. Nao conhece ESC/POS -
// ComprovanteCaixa.GerarBytes converte este modelo em comandos de impressora.
public sealed record LinhaCupom(
    string Texto = "",
    bool Negrito = false,
    bool Dupla = false,
    bool Centrada = false,
    // Se nao nulo, vira uma "chave: valor" alinhada: prefixo em negrito
    // (ex.: "Data:         DD/MM/AAAA") + Texto como valor.
    string? RotuloNegrito = null);
