using System.Data.Common;
using Dapper;
using Npgsql;

namespace Pdv.Dados.Repositorios;


/// <summary>
/// Título quitado no layout antigo, com os valores do pagamento.
/// </summary>
public sealed record QuitadoAntigo(
    TituloAbertoAntigo Dados,
    decimal ValTitulo,
    decimal ValParcela,
    decimal ValRecebido,
    string ObsTitulo,
    string DesObsPagamento);

/// <summary>Residual gerado a partir de um pagamento parcial.</summary>
public sealed record ResidualAntigo(
    TituloAbertoAntigo Origem,
    decimal Valor,
    string ObsTitulo);
