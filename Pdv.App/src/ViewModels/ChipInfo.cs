using Avalonia.Media;

namespace Pdv.App.ViewModels;

/// <summary>
/// Um chip: o rótulo, o texto e as cores de fundo e de frente.
/// </summary>
public sealed record ChipInfo(string Rotulo, string Texto, IBrush Fundo, IBrush Frente);
