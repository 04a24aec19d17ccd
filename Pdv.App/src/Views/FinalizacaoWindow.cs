/*
 * Event handlers for the sale finalization window. They move keyboard focus through seller,
 * client, CPF, notes, payment form, value, installments and due date on Enter and Up, and pass
 * grid edits, removals and price-table requests out through event callbacks. Most actions do
 * nothing while the view model reports Ocupado. The shared flags _fechandoComEsc, _escolhaNaLista,
 * _repondoCliente and _aplicandoForma make nested or side-effect events skip their reaction, such
 * as a focus move or a client confirmation caused by closing a list. Every key and pointer press
 * adds to an operator input counter, which is copied when a modal owned by this window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views
{
    public partial class FinalizacaoWindow : Window
    {
        /// <summary>
        /// Does nothing while busy. With no subscriber to PediuTabelaPreco, the fallback to a
        /// completed task makes the await a no-op.
        /// </summary>
        private async void AoTabela1(object? r, RoutedEventArgs e)
        {
            if (Vm?.Ocupado == true) return;
            await (PediuTabelaPreco?.Invoke(1) ?? Task.CompletedTask);
        }

        /// <summary>
        /// Same as AoTabela1, but requests table 2.
        /// </summary>
        private async void AoTabela2(object? r, RoutedEventArgs e)
        {
            if (Vm?.Ocupado == true) return;
            await (PediuTabelaPreco?.Invoke(2) ?? Task.CompletedTask);
        }

        // o X da linha da grade
        private void AoRemoverForma(object? r, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the grid row, so the row item is found without
            // tracking which row was clicked.
            if (Vm?.Ocupado ?? false) return;
            if ((r as Button)?.DataContext is FormaGradeItem item) PediuRemoverForma?.Invoke(item);
        }

        // aplica o que o operador digitou na grade numa das formas já lançadas
        private void AplicarForma(FormaGradeItem item)
        {
            // While FormaEditada runs, any nested call is dropped, for example a second edit event
            // raised when the grid is rebuilt. The finally block clears the flag even if a handler
            // throws.
            if (_aplicandoForma || (Vm?.Ocupado ?? false)) return;
            _aplicandoForma = true;
            try { FormaEditada?.Invoke(item); }
            finally { _aplicandoForma = false; }
        }

        private void AoEditarForma(object? r, RoutedEventArgs e)
        {
            if ((r as TextBox)?.DataContext is FormaGradeItem item) AplicarForma(item);
        }

        // ENTER grava a linha e o foco volta à mesma célula da grade
        private void AoTeclarNaGrade(object? r, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            // Enter is marked handled before the sender checks, so it never reaches other
            // handlers, even when the sender is not a grid cell.
            e.Handled = true;
            if (r is not TextBox caixa || caixa.DataContext is not FormaGradeItem item) return;

            // The index is read before applying, because applying rebuilds the grid. If Vm is null
            // or the item is not in Formas, the index is -1 and no refocus happens.
            int indice = Vm?.Formas.IndexOf(item) ?? -1;
            AplicarForma(item);
            // The TextBox Tag names the column, so focus returns to the same column in the rebuilt
            // row.
            FocarCelulaDaGrade(indice, caixa.Tag as string);
        }

        // A grade é recriada a cada interação, então não existe o "mesmo controle"; a posição do
        // item na lista é o que sobrevive. A busca desce um prato: antes do layout da repintura o
        // centro da grade é o valor antigo, e procurar agora ele não acharia nada.
        private void FocarCelulaDaGrade(int indice, string? tag)
        {
            if (indice < 0 || tag == null) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // If the row no longer exists, for example because the list got shorter, the
                // container is null and nothing gets focus.
                var linha = GradeFormas.ContainerFromIndex(indice);
                var celula = linha?.GetVisualDescendants().OfType<TextBox>()
                    .FirstOrDefault(t => t.Tag as string == tag);
                celula?.Focus();
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        private void AoFecharModal(Avalonia.Controls.Window dono)
        {
            // DialogoModal.Fechou reports every modal, so only modals owned by this window update
            // the snapshot of operator input count.
            if (!ReferenceEquals(dono, this)) return;
            _entradasNoFimDoUltimoModal = _entradasDoOperador;
        }

        /// <summary>Com a lista aberta, o Esc não pode sair da janela: ele fecha a
        /// lista sem escolher nada (veja <c>AoFecharListaVendedor</c>)</summary>
        private void AoEscNaLista(object? remetente, KeyEventArgs e)
        {
            // Escape on a closed list, or on any other control, is left alone so it keeps its
            // usual meaning.
            if (e.Key != Key.Escape || remetente is not AutoCompleteBox combo || !combo.IsDropDownOpen) return;

            e.Handled = true;
            // The flag tells the list-close and selection handlers that this close comes from
            // Escape, so they neither move focus nor confirm a client.
            _fechandoComEsc = true;
            try { EscolhaNoCombo.FecharSemEscolher(combo); }
            finally { _fechandoComEsc = false; }
        }

        /// <summary>Todo KeyDown da janela passa por aqui primeiro, antes de qualquer handler dos
        /// controles</summary>
        private event EventHandler<KeyEventArgs>? PreviewKeyDown
        {
            add => AddHandler(InputElement.KeyDownEvent, value, RoutingStrategies.Tunnel);
            remove => RemoveHandler(InputElement.KeyDownEvent, value);
        }

        /// <summary>
        /// Key.F1 through Key.F24 are consecutive in the enum, so one range test covers all
        /// function keys.
        /// </summary>
        private static bool EhTeclaDeFuncao(Key tecla) => tecla >= Key.F1 && tecla <= Key.F24;

        /// <summary>
        /// Decides whether a function key has an action right now. F4, F6 and F9 always do. F1/F2,
        /// F8 and F10 depend on view-model flags, and all three count as off when Vm is null.
        /// </summary>
        private bool TeclaComAcao(Key tecla) => tecla switch
        {
            Key.F1 or Key.F2 => Vm?.MostraTabelaPreco ?? false,
            Key.F4 or Key.F6 or Key.F9 => true,
            Key.F8 => Vm?.PermiteVendaNaoFiscal ?? false,
            Key.F10 => Vm?.PermiteNfe ?? false,
            _ => false,
        };

        /// <summary>
        /// Fecha os comboboxes sem escolher nada.
        /// </summary>
        private void FecharListasSemEscolher()
        {
            _fechandoComEsc = true;
            try
            {
                // The three AutoCompleteBoxes close through EscolhaNoCombo, while the presence box
                // simply has its dropdown closed. The flag keeps their close handlers from
                // reacting.
                foreach (var combo in new[] { CampoVendedor, CampoCliente, CampoForma })
                    EscolhaNoCombo.FecharSemEscolher(combo);
                CampoPresenca.IsDropDownOpen = false;
            }
            finally { _fechandoComEsc = false; }
        }

        private void ConfirmarCliente(bool focarFormaAoFinal)
        {
            // A close caused by Escape never confirms a client.
            if (_fechandoComEsc) return;

            // o cliente escolhido na lista pode só aparecer na seleção depois deste evento
            if (_escolhaNaLista)
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => ProcessarClienteEscolhido(focarFormaAoFinal));
            else ProcessarClienteEscolhido(focarFormaAoFinal);
        }

        /// <summary>
        /// A busca do cliente vence quando o texto do campo já não é o dela, ou quando a lista
        /// aberta ainda mostra o resultado de outra busca sem o item escolhido dentro.
        /// </summary>
        private bool BuscaDoClienteVencida(string? texto)
        {
            // A selected client that is absent from the open list's items means the list still
            // shows an older search.
            var escolhido = CampoCliente.SelectedItem as ClienteAmigavel;
            bool cabeceiraDeOutraBusca = escolhido is not null && CampoCliente.IsDropDownOpen
                && !ClienteNoCombo.ListaMostra(CampoCliente.ItemsSource, escolhido);
            // A null search text is compared as an empty string.
            return ClienteNoCombo.BuscaVencida(texto ?? "", CampoCliente.Text, escolhido, cabeceiraDeOutraBusca);
        }

        private void AoListarTodosClientes(object? r, RoutedEventArgs e)
        {
            if (Vm?.Ocupado ?? false) return;
            CampoCliente.Focus();
            // A click opens the list only when the field is empty. When the field has text, the
            // click just clears it.
            if (string.IsNullOrEmpty(CampoCliente.Text)) CampoCliente.IsDropDownOpen = true;
            else CampoCliente.Text = "";
        }

        private void AoListarTodosVendedores(object? r, RoutedEventArgs e)
        {
            if (Vm?.Ocupado ?? false) return;
            CampoVendedor.Focus();
            // Same pattern as the client button, applied to the seller field.
            if (string.IsNullOrEmpty(CampoVendedor.Text)) CampoVendedor.IsDropDownOpen = true;
            else CampoVendedor.Text = "";
        }

        private void AoListarTodasFormas(object? r, RoutedEventArgs e)
        {
            if (Vm?.Ocupado ?? false) return;
            CampoForma.Focus();
            // Same pattern, applied to the payment form field.
            if (string.IsNullOrEmpty(CampoForma.Text)) CampoForma.IsDropDownOpen = true;
            else CampoForma.Text = "";
        }

        private async void AoVoltar(object? r, RoutedEventArgs e)
        {
            if (Vm?.Ocupado ?? false) return;
            // com o TEF a meio caminho, sair apagaria a forma já lançada da venda
            if (SaidaBarradaPeloTef()) { await AvisarSaidaComTefAsync(); return; }
            // Closes with a false dialog result.
            Close(false);
        }

        private void AoMudarContexto(object? r, EventArgs e)
        {
            if (DataContext is not FinalizacaoViewModel vm) return;
            // Each new view model gets a handler that calls NotificarQuebraTef whenever the Formas
            // property changes.
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(FinalizacaoViewModel.Formas)) NotificarQuebraTef?.Invoke();
            };
        }

        private void AoAbrir(object? r, EventArgs e)
        {
            // When the window opens, the operator starts at the payment form field.
            FocarForma();
        }

        private void AoTeclarNaJanela(object? r, KeyEventArgs e)
        {
            // Every key press counts as operator input. The count is compared with
            // _entradasNoFimDoUltimoModal.
            _entradasDoOperador++;
        }

        private void AoTocarNaJanela(object? r, PointerPressedEventArgs e)
        {
            // Pointer presses count as operator input too.
            _entradasDoOperador++;
        }

        private void AoFechar(object? r, EventArgs e)
        {
            // Removes the handler from DialogoModal.Fechou so it no longer calls into the closed
            // window.
            DialogoModal.Fechou -= AoFecharModal;
        }

        private void AoTeclarNoVendedor(object? r, KeyEventArgs e)
        {
            // With the list open, Enter belongs to the list for choosing a seller, so it moves on
            // only when the list is closed.
            if (e.Key == Key.Return && !CampoVendedor.IsDropDownOpen)
            {
                e.Handled = true;
                CampoCliente.Focus();
            }
        }

        private void AoFecharListaVendedor(object? r, EventArgs e)
        {
            if (_fechandoComEsc) return;
            // Runs at Background priority so the list's choice is applied before SelectedItem is
            // read. Focus moves on only when a seller was actually chosen.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (CampoVendedor.SelectedItem != null) CampoCliente.Focus();
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        private void AoTeclarNoCliente(object? r, KeyEventArgs e)
        {
            if (e.Key == Key.Return && !CampoCliente.IsDropDownOpen)
            {
                e.Handled = true;
                CampoCpf.Focus();
            }
        }

        private void AoTeclarNoCpf(object? r, KeyEventArgs e)
        {
            // Enter goes forward to the notes field and Up goes back to the client field.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                CampoObs.Focus();
                return;
            }
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                CampoCliente.Focus();
            }
        }

        private void AoTeclarNaObs(object? r, KeyEventArgs e)
        {
            // Enter goes forward to the payment form and Up goes back to CPF.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                CampoForma.Focus();
                return;
            }
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                CampoCpf.Focus();
            }
        }

        private void AoTeclarNaForma(object? r, KeyEventArgs e)
        {
            // Enter with the list closed jumps to the value field. With the list open, Enter picks
            // a form.
            if (e.Key == Key.Return && !CampoForma.IsDropDownOpen)
            {
                e.Handled = true;
                FocarValor();
            }
        }

        private void AoFecharListaForma(object? r, EventArgs e)
        {
            if (_fechandoComEsc) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Focus moves to the value field only if closing the list left a form selected.
                if (CampoForma.SelectedItem != null) FocarValor();
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        private void AoTextoFormaMudar(object? r, Avalonia.Controls.TextChangedEventArgs e)
        {
            // Emptying the field with nothing selected clears the chosen form. The null check
            // avoids assigning when it is already clear.
            if (string.IsNullOrWhiteSpace(CampoForma.Text) && CampoForma.SelectedItem == null)
            {
                var vm = Vm;
                if (vm?.FormaSelecionada != null) vm.FormaSelecionada = null;
            }
        }

        private void AoSubirDoValor(object? r, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                // Up from the value field goes back to the payment form.
                CampoForma.Focus();
            }
        }

        private void AoSubirDasParcelas(object? r, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                // Up from the installments field goes back to the value field.
                FocarValor();
            }
        }

        private void AoSubirDoVencimento(object? r, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                // Up from the due date field goes back to installments.
                CampoParcelas.Focus();
            }
        }

        private void AoTeclarNaPresenca(object? r, KeyEventArgs e)
        {
            // With its list closed, the presence box handles keys like the value field. With the
            // list open, keys go to the list.
            if (!CampoPresenca.IsDropDownOpen) AoTeclarNoValor(r, e);
        }

        private async Task<IEnumerable<object>> BuscarClientesNoCombo(string? texto, CancellationToken cancelamento)
        {
            // Without a search function, the result is empty instead of an error.
            if (BuscadorClientes == null) return Array.Empty<object>();
            // Staleness is checked before the lookup and again after it, since the text or the
            // open list may change during the await. Throwing TaskCanceledException marks the
            // search as cancelled, so its results are not shown.
            if (BuscaDoClienteVencida(texto)) throw new TaskCanceledException();

            var encontrados = await BuscadorClientes(texto ?? "");
            if (BuscaDoClienteVencida(texto)) throw new TaskCanceledException();
            return encontrados;
        }

        /// <summary>
        /// Closing the list confirms the client and then moves focus to the payment form.
        /// </summary>
        private void AoFecharListaCliente(object? r, EventArgs e) => ConfirmarCliente(true);

        /// <summary>
        /// Losing focus confirms the client without moving focus.
        /// </summary>
        private void AoClientePerderFoco(object? r, FocusChangedEventArgs e) => ConfirmarCliente(false);

        private void AoTeclarNaListaCliente(object? r, KeyEventArgs e)
        {
            // Marks an Enter choice in the open list, so ConfirmarCliente waits one dispatcher
            // turn for the selection to land.
            if (e.Key == Key.Return && CampoCliente.IsDropDownOpen) _escolhaNaLista = true;
        }

        private void AoClicarNaListaCliente(object? r, PointerPressedEventArgs e)
        {
            if (!CampoCliente.IsDropDownOpen) return;
            // Only clicks inside a list item count as a choice. Clicks on other parts of the open
            // list do not.
            if ((e.Source as Avalonia.Visual)?.FindAncestorOfType<ListBoxItem>(true) is not null)
                _escolhaNaLista = true;
        }

        private void ZerarEscolhaNaLista(object? r, EventArgs e)
        {
            // Clears the list-choice mark so a later confirmation runs right away.
            _escolhaNaLista = false;
        }

        private void AoClienteSelecionado(object? r, SelectionChangedEventArgs e)
        {
            // Selections made while the client is being restored, while the list is open, or while
            // Escape is closing the list are handled elsewhere or ignored.
            if (_repondoCliente || CampoCliente.IsDropDownOpen) return;
            if (_fechandoComEsc) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ProcessarClienteEscolhido(true));
        }

        private void AoTextoClienteMudar(object? remetente, Avalonia.Controls.TextChangedEventArgs e)
        {
            if (_repondoCliente) return;
            // Only an empty or whitespace-only field clears the client. Partial text being typed
            // does not.
            if (!string.IsNullOrWhiteSpace(CampoCliente.Text)) return;

            _clienteProcessado = null;
            if (Vm?.Cliente is not null) LimparClienteNoCampo();
        }

        private void AoJanelaFechar(object? remetente, WindowClosingEventArgs e)
        {
            // Only closes started from the window itself are checked. Programmatic closes, such as
            // Close(false) in AoVoltar, pass straight through.
            if (e.IsProgrammatic || e.CloseReason != WindowCloseReason.WindowClosing) return;
            // Closing is refused while busy. When TEF blocks the exit, closing is refused and the
            // warning is started without awaiting it, because the closing event cannot wait for
            // it.
            if (Vm?.Ocupado ?? false) e.Cancel = true;
            else if (SaidaBarradaPeloTef()) { e.Cancel = true; _ = AvisarSaidaComTefAsync(); }
        }
    }
}
