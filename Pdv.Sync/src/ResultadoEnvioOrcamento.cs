/*
 * Immutable record with value equality, holding three integer counts and optional error text.
 */
namespace Pdv.Sync.Api;

/// <summary>
/// Erro defaults to an empty string when callers omit it.
/// </summary>
public sealed record ResultadoEnvioOrcamento(int Pendentes, int Enviados, int Falhas, string Erro = "");
