namespace Pdv.Nucleo.Login;

/// <summary>Situação da licença da loja.</summary>
public sealed record LicencaDaApi(
    bool Cancelada,
    bool Bloqueada,
    bool BloqueadaPelaRevenda,
    bool Inadimplente,
    string TipoLicenca,
    string VencimentoTrial,
    int CodEmpresa,
    int CodLoja,
    DateTime? DataDoServidor,
    int? CodRevenda = null);

/// <summary>Desfecho da consulta à licença.</summary>
/// <param name="Falha">Motivo da falha; vazio por padrão.</param>
public readonly record struct ConsultaLicenca(LicencaDaApi Licenca, string Falha = "");
