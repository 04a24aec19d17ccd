namespace Pdv.Sync.Api;

/// <summary>
/// Título de um lote: identificação, valor e se já está quitado.
/// </summary>
public sealed record TituloDoLoteErp(long IdTitulo, decimal ValTitulo, bool FlgQuitado);
