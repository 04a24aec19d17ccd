using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Fechamento is null when the till opening has not been closed yet.
/// </summary>
public sealed partial record AberturaParaReimpressao(
    DateTime Abertura, DateTime? Fechamento, int CodUsuario, string Usuario);
