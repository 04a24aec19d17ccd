namespace Pdv.Tef.PayGo;

/// <summary>
///     Parâmetro nativo da <c>PGWebLib</c>: par (identificador, texto) enviado por
///     <c>PW_iAddParam</c>.
/// </summary>
public readonly record struct ParametroPgWeb(ushort Info, string? Valor);
