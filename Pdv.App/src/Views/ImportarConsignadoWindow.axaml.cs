/*
 * A window for searching consigned entries, listing the results, and returning the chosen rows as
 * its close result. The caller supplies three delegates: Buscar runs the search, BuscarClientes
 * feeds the client autocomplete, and CadastrarCliente opens a client registration; when any of
 * them is null, the related action does nothing. Enter moves focus from client to start date, then
 * to end date, then runs the search, which parses both dates into the view model before calling
 * Buscar. A tunnelled window handler maps Escape, F10 to confirm and F4 to clear. _consulta holds
 * the running search's token source so that Closing can cancel it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Pdv.App.Views
{
    public partial class ImportarConsignadoWindow : Window
    {
        /// <summary>
        /// Non-null only while BuscarAsync is awaiting Buscar; Closing cancels it so that a late
        /// response is dropped silently.
        /// </summary>
        private CancellationTokenSource? _consulta;
        /// <summary>
        /// True only during FecharSemEscolher, so that the DropDownClosed handler does not move
        /// focus when Escape dismisses the list.
        /// </summary>
        private bool _fechandoComEsc;

        /// <summary>
        /// Receives the view model with Inicio and Fim already parsed, plus a token that is
        /// cancelled when the window closes.
        /// </summary>
        public Func<ImportarConsignadoViewModel, CancellationToken, Task<IReadOnlyList<OrcamentoResumo>>>? Buscar { get; set; }
        public Func<string, Task<IEnumerable<object>>>? BuscarClientes { get; set; }
        public Func<Task>? CadastrarCliente { get; set; }

        /// <summary>
        /// Casts DataContext on every access, so it throws if DataContext is not an
        /// ImportarConsignadoViewModel.
        /// </summary>
        private ImportarConsignadoViewModel Vm => (ImportarConsignadoViewModel)DataContext!;

        public ImportarConsignadoWindow()
        {
            InitializeComponent();

            SizeChanged += (_, e) =>
            {
                // For example, a width of 1000 adds the "estreita" class, and the loop then gives
                // every "colunas" grid the narrower column widths.
                Classes.Set("estreita", e.NewSize.Width < 1100);
                foreach (var grade in this.GetVisualDescendants().OfType<Grid>().Where(g => g.Classes.Contains("colunas")))
                {
                    AtualizarColunas(grade);
                }
            };

            CalendarioOrcamento.Configurar(BotaoCalendarioInicial, CalendarioInicial, CampoDataInicial);
            CalendarioOrcamento.Configurar(BotaoCalendarioFinal, CalendarioFinal, CampoDataFinal);
            CalendarioOrcamento.LigarMascara(CampoDataInicial);
            CalendarioOrcamento.LigarMascara(CampoDataFinal);

            CampoCliente.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
            // Throwing TaskCanceledException makes the box discard this population and keep its
            // current list.
            CampoCliente.AsyncPopulator = async (texto, _) =>
            {
                if (BuscarClientes is null) return Array.Empty<object>();
                string? ecoDaEscolha = (CampoCliente.SelectedItem as PessoaLinha)?.Nome;
                // Ao fechar com Enter o combo repovoa com o texto da escolha
                // e descartaria a consulta antes de abrir o campo.
                if (EscolhaNoCombo.EcoDaEscolha(texto, ecoDaEscolha, CampoCliente.IsDropDownOpen))
                {
                    throw new TaskCanceledException();
                }
                IEnumerable<object> resposta = await BuscarClientes(texto ?? "");
                // Drops a response whose text no longer matches the box or that arrives after an
                // item was selected, so a stale list never replaces the choice.
                if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
                {
                    throw new TaskCanceledException();
                }
                return resposta;
            };
            Opened += (_, _) => CampoCliente.Focus();
            // TopLevel.Closing não é roteado: ouve-se no próprio alvo.
            Closing += (_, _) => _consulta?.Cancel();

            // With the list open, Enter is left to the combo to pick an item; with it closed,
            // Enter only moves on to the start date.
            CampoCliente.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && !CampoCliente.IsDropDownOpen)
                {
                    e.Handled = true;
                    FocarTexto(CampoDataInicial);
                }
            };
            CampoCliente.DropDownClosed += (_, _) => { if (!_fechandoComEsc) AvancarAposEscolha(CampoCliente, CampoDataInicial); };
            EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoCliente, item => (item as PessoaLinha)?.Nome);

            // Tunnels ahead of the TextBox, so typed text that contains any non-digit is swallowed
            // before it reaches the field.
            CampoCupom.AddHandler(InputElement.TextInputEvent, (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Text) && !e.Text.All(char.IsDigit))
                {
                    e.Handled = true;
                }
            }, RoutingStrategies.Tunnel);
            // A coupon number alone is enough to search; without one, Enter continues to the date
            // filters.
            CampoCupom.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                if (Vm.NumeroCupom.HasValue)
                {
                    await BuscarAsync();
                }
                else
                {
                    FocarTexto(CampoDataInicial);
                }
            };
            CampoDataInicial.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { e.Handled = true; FocarTexto(CampoDataFinal); }
            };
            CampoDataFinal.KeyDown += async (_, e) =>
            {
                if (e.Key == Key.Enter) { e.Handled = true; await BuscarAsync(); }
            };
            // Auto-repeat from a held Enter is ignored, so one press starts at most one search.
            CampoSemCliente.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                if (TeclasPresas.EhRepeticao(e)) return;
                await BuscarAsync();
            }, RoutingStrategies.Tunnel);

            // Tunnelled so that Space toggles the current row's mark before the list handles the
            // key itself; it is ignored while a search runs.
            ListaConsignados.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Space || Vm.Ocupado) return;
                e.Handled = true;
                Vm.AlternarMarcacaoDaAtual();
            }, RoutingStrategies.Tunnel);

            // Sees every key before any control. While either calendar flyout is open, only Escape
            // is acted on, and it closes the flyouts rather than the window.
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if ((BotaoCalendarioInicial.Flyout?.IsOpen ?? false)
                    || (BotaoCalendarioFinal.Flyout?.IsOpen ?? false))
                {
                    if (e.Key == Key.Escape)
                    {
                        BotaoCalendarioInicial.Flyout?.Hide();
                        BotaoCalendarioFinal.Flyout?.Hide();
                        e.Handled = true;
                    }
                    return;
                }
                switch (e.Key)
                {
                    case Key.Escape when CampoCliente.IsDropDownOpen:
                        e.Handled = true;
                        _fechandoComEsc = true;
                        // The finally block resets the flag even if closing the list throws, so
                        // later closes still advance focus.
                        try { EscolhaNoCombo.FecharSemEscolher(CampoCliente); }
                        finally { _fechandoComEsc = false; }
                        break;
                    case Key.Escape:
                        e.Handled = true;
                        Close();
                        break;
                    // F10 and F4 are not handled while busy, so they pass on unchanged.
                    case Key.F10 when !Vm.Ocupado:
                        e.Handled = true;
                        Confirmar();
                        break;
                    case Key.F4 when !Vm.Ocupado:
                        e.Handled = true;
                        Limpar();
                        break;
                }
            }, RoutingStrategies.Tunnel);
        }

        private static void AvancarAposEscolha(AutoCompleteBox campo, Control proximo)
        {
            // Posted at Background priority so it runs after the combo has finished applying the
            // selection and its text.
            Dispatcher.UIThread.Post(() =>
            {
                if (campo.SelectedItem is null || !proximo.IsEffectivelyEnabled) return;
                // Pertinência ao foco, sobre superfície que o próprio método
                // documenta: FocusWithin troca o texto da caixa pelo da escolha.
                if (!campo.IsKeyboardFocusWithin && !EscolhaNoCombo.FocoNaLista(campo)) return;
                proximo.Focus();
                if (proximo is TextBox texto) { texto.SelectAll(); }
            }, DispatcherPriority.Background);
        }

        private void FocarGrade()
        {
            // Posted so that the list's item containers exist after the results are applied. A
            // SelectedIndex of -1 becomes row 0, and if that row has no container, the list itself
            // takes focus.
            Dispatcher.UIThread.Post(() =>
            {
                if (!IsVisible || Vm.Consignados.Count == 0) return;
                int indice = Math.Max(0, ListaConsignados.SelectedIndex);
                if (ListaConsignados.ContainerFromIndex(indice) is Control linha) linha.Focus();
                else ListaConsignados.Focus();
            }, DispatcherPriority.Background);
        }

        private static void FocarTexto(TextBox campo)
        {
            if (!campo.IsEffectivelyEnabled) return;
            campo.Focus();
            campo.SelectAll();
        }

        private async Task BuscarAsync()
        {
            // Ocupado blocks a second concurrent search; Consultado blocks re-running a search
            // once a result is applied, until Limpar resets the view model.
            if (Vm.Ocupado || Vm.Consultado || Buscar is null) return;
            // Remembers the focused control so that an error can return focus to where the search
            // was triggered.
            var origem = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
            TextBox? campoDoErro = null;
            string? erro = null;
            Vm.Ocupado = true;
            bool vazio = false;
            using var consulta = new CancellationTokenSource();
            _consulta = consulta;
            try
            {
                Vm.Aviso = "";
                // campoDoErro tracks which date is being parsed, so a parse failure from Ler sends
                // focus back to that field; for example, a start date of 10/05 and an end date of
                // 01/05 ends on the start date.
                campoDoErro = CampoDataInicial;
                Vm.Inicio = CalendarioOrcamento.Ler(CampoDataInicial, "Data inicial");
                campoDoErro = CampoDataFinal;
                Vm.Fim = CalendarioOrcamento.Ler(CampoDataFinal, "Data final");
                if (Vm.Inicio is { } de && Vm.Fim is { } ate && de > ate)
                {
                    campoDoErro = CampoDataInicial;
                    throw new InvalidOperationException("Data inicial não pode ser posterior à data final.");
                }
                campoDoErro = null;
                IReadOnlyList<OrcamentoResumo> lista = await Buscar(Vm, consulta.Token);
                // Covers a delegate that finishes without observing the token: a window closed
                // mid-search lands in the first catch and shows nothing.
                consulta.Token.ThrowIfCancellationRequested();
                // A false return is treated as an empty result and shown as "no records".
                if (Vm.AplicarResultado(lista))
                {
                    FocarGrade();
                    return;
                }
                vazio = true;
            }
            catch (OperationCanceledException) when (consulta.IsCancellationRequested)
            {
                // Janela fechada: ninguém mais recebe a resposta.
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Parse errors and failures inside Buscar end here; OutOfMemoryException is not
                // caught and propagates.
                Vm.Situacao = "Consulta não concluída.";
                erro = e.Message;
            }
            finally
            {
                _consulta = null;
                // Runs before any dialog is shown, so the busy state never lasts through an
                // awaited message box.
                Vm.Ocupado = false;
            }
            if (erro is not null)
            {
                if (!IsVisible) return;
                await AvisoWindow.MostrarAsync(this, erro, "ATENÇÃO", true);
                // Focus goes to the failing field, else the control that started the search, else
                // the end date, else the coupon field.
                if (IsVisible) VoltarAoFiltro(campoDoErro, origem, CampoDataFinal, CampoCupom);
            }
            else if (vazio && IsVisible)
            {
                await AvisoWindow.MostrarAsync(this, "Nenhum registro encontrado, conforme criterios de pesquisa", "ATENÇÃO", true);
                Limpar();
            }
        }

        private void VoltarAoFiltro(params Control?[] candidatos)
        {
            // The TopLevel check drops candidates that now belong to another window, such as a
            // control in the closed dialog.
            var destino = candidatos.FirstOrDefault(c => c is not null
                && c.IsEffectivelyEnabled && c.IsEffectivelyVisible
                && TopLevel.GetTopLevel(c) == this!);
            if (destino is null) return;
            destino.Focus();
            if (destino is TextBox texto) texto.SelectAll();
        }

        private void Limpar()
        {
            // Does nothing while a search runs, so the fields are not cleared under an active
            // query.
            if (Vm.Ocupado) return;
            Vm.LimparPesquisa();
            CampoCliente.SelectedItem = null;
            CampoCliente.Text = "";
            CampoCupom.Text = "";
            CampoDataInicial.Text = "";
            CampoDataFinal.Text = "";
            CampoCliente.Focus();
        }

        private void AoDuploClique(object? s, Avalonia.Input.TappedEventArgs e)
        {
            // Double taps on a checkbox only toggle the mark, and taps outside any row, such as on
            // headers or blank space, do not confirm.
            if (e.Source is not Avalonia.Visual visual) return;
            if (visual.FindAncestorOfType<CheckBox>(true) is not null) return;
            if (visual.FindAncestorOfType<ListBoxItem>(true) is null) return;
            e.Handled = true;
            Confirmar();
        }

        private void Confirmar()
        {
            // With no rows listed, the window closes with no result. Marked rows take precedence
            // over the current row, which is returned as a one-element array; with neither, the
            // window stays open.
            if (Vm.Ocupado) return;
            if (Vm.Consignados.Count == 0)
            {
                Close();
                return;
            }
            IReadOnlyList<OrcamentoResumo>? marcados = Vm.Marcados;
            if (marcados is not null && marcados.Count > 0)
            {
                Close(marcados);
                return;
            }
            if (Vm.Atual is { } linha)
            {
                Close(new[] { linha.Consignado });
            }
        }

        private void AoOrdenar(object? s, RoutedEventArgs e)
        {
            // The button's Tag names the column, and an unrecognised tag does nothing.
            if (Vm.Ocupado || s is not Button { Tag: string coluna }) return;
            switch (coluna)
            {
                case "cupom": Vm.Ordenar(c => c.NumOrcamento); break;
                case "caixa": Vm.Ordenar(c => c.NumCaixa); break;
                case "data": Vm.Ordenar(c => c.DataOrcamento); break;
                case "cpf": Vm.Ordenar(c => c.CpfCliente); break;
                case "cliente": Vm.Ordenar(c => c.NomeCliente); break;
                case "total": Vm.Ordenar(c => c.ValTotal); break;
                case "obs": Vm.Ordenar(c => c.Observacao); break;
            }
        }

        private void AoCarregarColunas(object? s, RoutedEventArgs e)
        {
            if (s is Grid grid) AtualizarColunas(grid);
        }

        private void AtualizarColunas(Grid grid)
        {
            // Eight columns: the two star columns share the remaining width, and the narrow set
            // shrinks the six fixed ones.
            grid.ColumnDefinitions = new ColumnDefinitions(Classes.Contains("estreita")
                ? "34,66,46,105,115,*,95,*"
                : "34,80,52,125,135,*,110,*");
        }

        private async void AoBuscar(object? s, RoutedEventArgs e) => await BuscarAsync();
        private void AoLimpar(object? s, RoutedEventArgs e) => Limpar();
        private void AoConfirmar(object? s, RoutedEventArgs e) => Confirmar();
        /// <summary>
        /// Returns only when idle, whereas Escape closes even during a search and relies on Closing
        /// to cancel it.
        /// </summary>
        private void AoVoltar(object? s, RoutedEventArgs e) { if (!Vm.Ocupado) Close(); }

        private async void AoCadastrarCliente(object? s, RoutedEventArgs e)
        {
            if (CadastrarCliente is null) return;
            // After registration, the client search is rerun with the current text, so the new
            // client can appear in the list.
            await CadastrarCliente();
            if (BuscarClientes is null) return;
            var escolhido = Vm.Cliente;
            var clientes = (await BuscarClientes(CampoCliente.Text ?? "")).OfType<PessoaLinha>().ToList();
            CampoCliente.ItemsSource = clientes;
            // Re-selects the customer by code from the fresh list, since the previous item instance
            // is no longer in ItemsSource.
            CampoCliente.SelectedItem = clientes.FirstOrDefault(p => p.CodPessoa == escolhido?.CodPessoa);
            // The text follows the re-selected item, and is cleared when the previous client is
            // not in the new list.
            CampoCliente.Text = (CampoCliente.SelectedItem as PessoaLinha)?.Nome ?? "";
            CampoCliente.Focus();
        }
    }
}
