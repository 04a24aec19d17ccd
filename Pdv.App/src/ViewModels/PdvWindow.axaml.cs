using Avalonia.Media;
using Pdv.Nucleo.Atalhos;

namespace Pdv.App.ViewModels;

/// <summary>
/// Um botão da fileira de comandos do PDV. A cor de fundo vem em hexadecimal.
/// Um botão marcado como não implementado avisa isso na dica.
/// </summary>
public sealed record BotaoComando(
    string Atalho, string Rotulo, string Cor, string Icone, AcaoPdv Acao, bool NaoImplementado)
{
    /// <summary>
    /// Record equality and the with expression copy this field as well, so a copy with another Cor
    /// can keep the old brush.
    /// </summary>
    private IBrush? _pincel;

    /// <summary>Pincel do fundo do botão, analisado da cor em hexadecimal (em cache).</summary>
    public IBrush Pincel => _pincel ??= Brush.Parse(Cor);

    /// <summary>Se o botão tem atalho no teclado.</summary>
    public bool TemAtalho => !string.IsNullOrWhiteSpace(Atalho);

    /// <summary>Dica de ferramenta: rótulo, depois o atalho entre parênteses e o aviso de não implementado.</summary>
    public string Dica
    {
        get
        {
            // A blank or whitespace-only shortcut adds no parentheses: "Vender" instead of "Vender
            // ()".
            string at = TemAtalho ? " (" + Atalho + ")" : "";
            return NaoImplementado ? Rotulo + at + " — ainda não implementado" : Rotulo + at;
        }
    }
}
