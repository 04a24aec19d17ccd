/*
 * Defines a small immutable record that bundles three values and compares instances by value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using System;

namespace Pdv.App.Views;

/// <summary>
/// Two instances are equal when Cupom, Caixa and Data all match.
/// </summary>
public sealed record VendaOrigemSolicitada(long Cupom, int Caixa, DateTime Data);
