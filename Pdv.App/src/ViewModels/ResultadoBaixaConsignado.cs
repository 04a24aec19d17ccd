using System.Collections.Generic;

namespace Pdv.App.ViewModels;

/// <summary>Resultado do diálogo de faturar os itens de uma venda consignada.</summary>
/// <param name="Itens">Uma baixa por linha: o código do item e a quantidade que fica na venda nova;
/// o que sobra do saldo volta para o estoque.</param>
public sealed record ResultadoBaixaConsignado(IReadOnlyList<Nucleo.Venda.BaixaItemConsignado> Itens);
