/*
 * Immutable record carrying a number, due date and value, all as already-formatted text for
 * display.
 */
namespace Pdv.App.ViewModels;

public sealed record DuplicataNfeTela(string Numero, string VencimentoTexto, string ValorTexto);
