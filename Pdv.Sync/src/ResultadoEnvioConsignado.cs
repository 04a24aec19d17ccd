/*
 * Counts of pending, sent and failed items, with optional error and warning text.
 */
namespace Pdv.Sync.Api;

public sealed record ResultadoEnvioConsignado(
    int Pendentes,
    int Enviados,
    int Falhas,
    string Erro = "",
    string Aviso = "");
