/*
 * Handles Escape in the NFe window one layer at a time: the screen state can close the window,
 * cancel an update or ignore the key; otherwise an open calendar flyout or a per-field undo takes
 * it, and only then does the window go back.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class NfeWindow : Window {
    private async Task EscAsync(NfeViewModel vm) {
        // Set before the state switch so the flag is recorded even when a branch below returns
        // early.
        if (_esperandoCepNoF9) {
            _escNaEsperaDoF9 = true;
        }
        switch (vm.Estado) {
            case EstadoTelaNfe.Carregando:
                // Cancels the pending load before closing.
                _carga?.Cancel();
                Fechar(ResultadoTelaNfe.Voltou(null));
                return;
            case EstadoTelaNfe.ErroContexto:
                Fechar(ResultadoTelaNfe.Voltou(null));
                return;
            case EstadoTelaNfe.AtualizandoContexto:
                vm.CancelarAtualizacao();
                return;
            case EstadoTelaNfe.Emitindo:
                // Escape is ignored while emitting.
                return;
        }

        var flyout = BotaoCalendario.Flyout;
        if (flyout != null && flyout.IsOpen) {
            flyout.Hide();
            // Moves focus back to the output field once the flyout closes.
            CampoSaida.Focus();
            return;
        }
        var celula = CelulaFocada();
        // Each undo helper reports whether it changed anything; only a false result lets Escape
        // fall through to the next check.
        if (celula != null && celula.DataContext is ItemNfeTela item && vm.DesfazerCfop(item)) {
            return;
        }
        if (CampoCidade.IsKeyboardFocusWithin && vm.RestaurarCidade()) {
            return;
        }
        if (CampoEntregaCidade.IsKeyboardFocusWithin && vm.RestaurarCidadeEntrega()) {
            return;
        }
        if (CampoTransportadora.IsKeyboardFocusWithin && vm.LimparTransportadora()) {
            return;
        }
        await VoltarAsync();
    }

    /// <summary>
    /// Binds Text by path to the current DataContext and trims overflow with an ellipsis.
    /// </summary>
    private static TextBlock CriarTextoTruncado(string caminho) => new TextBlock {
        [!TextBlock.TextProperty] = new Binding(caminho),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
}
