using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace Pdv.App;

/// <summary>
/// Modelo da dica: um controle passa direto; qualquer outro conteúdo vira um <c>TextBlock</c> com
/// fonte, tamanho e espaçamento de letras próprios, e a cor vem do recurso <c>PdvDicaTexto</c>.
/// </summary>
public sealed class DicaPadrao : IDataTemplate
{
    /// <summary>
    /// Matches any data, so every tooltip content passes through Build.
    /// </summary>
    public bool Match(object? data)
        => true;

    public Control Build(object? param)
    {
        // A control is returned as is, with no text style applied.
        if (param is Control controle)
        {
            return controle;
        }
        var texto = new TextBlock
        {
            Text = param?.ToString(),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI, Inter, sans-serif"),
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            FontStyle = FontStyle.Normal,
            LetterSpacing = 0,
            IsVisible = true,
        };
        // Bound as a resource observable, so the colour follows theme changes while the tip is
        // open.
        texto.Bind(TextBlock.ForegroundProperty, texto.GetResourceObservable("PdvDicaTexto"));
        return texto;
    }
}
