namespace Pdv.Nucleo.Marca;

/// <summary>O que o fluxo da logo da loja fez.</summary>
public sealed record ResultadoLogoLoja(bool Gravou, bool Removeu, string Diagnostico);
