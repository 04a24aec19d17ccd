/*
 * Reseller branding data: name, phone, maximum discount and an optional logo.
 */
namespace Pdv.Nucleo.Login;

public sealed record MarcaDaRevenda(
    string Nome,
    string Telefone,
    decimal DescontoMaximo,
    string? Logo
);
