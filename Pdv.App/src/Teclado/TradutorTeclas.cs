using Avalonia.Input;
using Pdv.Nucleo.Atalhos;

namespace Pdv.App.Teclado;

/// <summary>
/// A tecla física do Avalonia como o mapa de atalhos a vê. Só a tecla única ou com Ctrl é
/// atalho (a letra F, só com Ctrl); as demais, e qualquer combinação com Alt, Shift ou Meta, saem como Nenhuma.
/// </summary>
public static class TradutorTeclas
{
    public static TeclaPdv Traduzir(KeyEventArgs e)
    {
        if ((e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Shift | KeyModifiers.Meta)) != 0)
            return new TeclaPdv(TeclaFisica.Nenhuma);
        bool ctrl = (e.KeyModifiers & KeyModifiers.Control) != 0;
        var tecla = e.Key switch
        {
            Key.Escape => TeclaFisica.Escape,
            Key.Up => TeclaFisica.SetaCima,
            Key.F when ctrl => TeclaFisica.Letra_F,
            >= Key.F1 and <= Key.F12 => TeclaFisica.F1 + (e.Key - Key.F1),
            _ => TeclaFisica.Nenhuma,
        };
        return new TeclaPdv(tecla, ctrl);
    }
}
