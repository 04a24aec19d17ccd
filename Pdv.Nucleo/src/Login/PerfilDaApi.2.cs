/*
 * Profile flags for cash-register screens, plus a decimal TempoOcioso value.
 */
namespace Pdv.Nucleo.Login;

public sealed record PerfilDaApi(
    int CodPerfil,
    bool AccCaixaUsuarios,
    bool AccCaixaFechamentos,
    bool AccCaixaFinanceiro,
    bool AccPosicaoCaixa,
    decimal TempoOcioso);
