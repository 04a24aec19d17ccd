/*
 * On confirmation, moves focus from an autocomplete box with a selected item to the next control.
 */
using Avalonia.Controls;

namespace Pdv.App.Views;

public partial class ImportarConsignadoWindow : Window
{
    private sealed partial class EscolhaNoCombo : Pdv.App.EscolhaNoCombo
    {
        public AutoCompleteBox campo = null!;
        public Control proximo = null!;

        public void Confirmar()
        {
            // Stops if nothing is selected, or if the next control or any ancestor is disabled.
            if (campo.SelectedItem == null || !proximo.IsEffectivelyEnabled)
                return;

            // Só avança com o foco no campo ou na lista de sugestões.
            if (!campo.IsKeyboardFocusWithin && !FocoNaLista(campo))
                return;
            proximo.Focus();
            // Selecting the text lets typing replace the existing value.
            if (proximo is TextBox t)
                t.SelectAll();
        }
    }
}
