namespace Pdv.Nucleo.Venda;

// Quantidade, preco e total de uma etiqueta, aplicada sobre o preco vigente.
// QtdForaDaFormula: a quantidade veio direto da etiqueta, fora da formula de balanca.
public sealed record ValoresDaEtiqueta(decimal Qtd, decimal PrecoUnitario, decimal? TotalFixo, bool QtdForaDaFormula = false);
