namespace Pdv.Perifericos;
/// <summary>
/// Um título cuja quitação o recibo relaciona — o número, o cliente e o valor.
/// </summary>
public sealed record TituloDoReciboFolha(long Numero, string Cliente, decimal Valor);
/// <summary>
/// Uma forma de pagamento e o valor pago com ela.
/// </summary>
public sealed record FormaValor(string Forma, decimal Valor);
/// <summary>
/// A forma de pagamento de uma venda, o código do tipo da forma e o valor.
/// </summary>
public sealed record VendaFechamento(string Forma, int TpoForma, decimal Valor);
/// <summary>
/// O motivo de uma sangria ou de um suprimento e o valor, em reais.
/// </summary>
public sealed record MotivoValor(string Motivo, decimal Valor);
