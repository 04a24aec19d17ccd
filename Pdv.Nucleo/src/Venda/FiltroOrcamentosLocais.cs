using System;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Filtros opcionais de busca dos orçamentos locais do PDV. Todos os campos podem
/// ser nulos (sem filtro naquele critério), o que significa "todos os orçamentos".
/// </summary>
/// <param name="Inicio">Data mínima do orçamento. Nulo = sem limite inferior.</param>
/// <param name="Fim">Data máxima do orçamento. Nulo = sem limite superior.</param>
/// <param name="CodCliente">Filtra por cliente específico. Nulo = qualquer cliente.</param>
/// <param name="CodVendedor">Filtra por vendedor específico. Nulo = qualquer vendedor.</param>
/// <param name="Numero">Filtra pelo número do orçamento. Nulo = não filtra por número.</param>
/// <param name="SemCliente">Quando verdadeiro, lista apenas orçamentos sem cliente identificado (consumidor final).</param>
public sealed record FiltroOrcamentosLocais(
    DateTime? Inicio,
    DateTime? Fim,
    long?     CodCliente,
    long?     CodVendedor,
    long?     Numero,
    bool      SemCliente = false);
