/*
 * Dialog for searching pre-sales and returning the chosen ones to the caller. The caller supplies
 * delegates for the search, the client lookup and client registration. The constructor wires a
 * keyboard path through the fields: client, seller, order number, initial date, final date, then
 * search. BuscarAsync validates the dates, runs Buscar with a token kept in _consulta so that
 * closing the window can cancel it, and hands the rows to the view model. Confirmar closes the
 * window with the marked or current pre-sales as the dialog result. While Vm.Ocupado is set, most
 * actions are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

public partial class ImportarPreVendaWindow : Window
{
    /// <summary>
    /// Token source of the search in progress. It is set and cleared inside BuscarAsync, and
    /// Closing cancels it so that a late result is dropped.
    /// </summary>
    private CancellationTokenSource? _consulta;
    /// <summary>
    /// True only while Esc is closing the combos. The DropDownClosed handlers read it so they do
    /// not move focus as if an item had been chosen.
    /// </summary>
    private bool _fechandoComEsc;

    /// <summary>
    /// Receives the view model with Inicio and Fim already read from the date fields, plus the
    /// cancellation token. When it is null, BuscarAsync does nothing.
    /// </summary>
    public Func<ImportarPreVendaViewModel, CancellationToken, Task<IReadOnlyList<OrcamentoResumo>>>? Buscar { get; set; }
    /// <summary>
    /// Feeds the client autocomplete. When it is null, the list stays empty.
    /// </summary>
    public Func<string, Task<IEnumerable<object>>>? BuscarClientes { get; set; }
    public Func<Task>? CadastrarCliente { get; set; }

    /// <summary>
    /// The cast fails if DataContext is not an ImportarPreVendaViewModel, and every handler below
    /// goes through it.
    /// </summary>
    private ImportarPreVendaViewModel Vm => (ImportarPreVendaViewModel)DataContext!;

    public ImportarPreVendaWindow()
    {
        InitializeComponent();

        SizeChanged += (_, e) =>
        {
            // The class must be set before the loop, because AtualizarColunas reads it to pick the
            // widths.
            Classes.Set("estreita", e.NewSize.Width < 1100);
            // Rebuilds the header grid and each row grid marked "colunas", so they all switch to
            // the new widths together.
            foreach (var grid in this.GetVisualDescendants().OfType<Grid>().Where(g => g.Classes.Contains("colunas")))
                AtualizarColunas(grid);
        };

        CalendarioOrcamento.Configurar(BotaoCalendarioInicial, CalendarioInicial, CampoDataInicial);
        CalendarioOrcamento.Configurar(BotaoCalendarioFinal, CalendarioFinal, CampoDataFinal);
        CalendarioOrcamento.LigarMascara(CampoDataInicial);
        CalendarioOrcamento.LigarMascara(CampoDataFinal);

        // Os clientes vêm do servidor enquanto se digita, com espera mínima de 300ms entre as consultas.
        CampoCliente.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        // Throwing TaskCanceledException abandons this population instead of returning a list.
        CampoCliente.AsyncPopulator = async (texto, _) =>
        {
            if (BuscarClientes is null)
                return [];
            var selecionado = (CampoCliente.SelectedItem as PessoaLinha)?.Nome;
            // When EcoDaEscolha judges the text to be the selected item's name written back into
            // the box, no server query is made.
            if (EscolhaNoCombo.EcoDaEscolha(texto, selecionado, CampoCliente.IsDropDownOpen))
                throw new TaskCanceledException();
            var itens = await BuscarClientes(texto ?? "");
            // A reply whose text or selection has changed meanwhile is dropped, so an older query
            // cannot overwrite a newer list.
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
                throw new TaskCanceledException();
            return itens;
        };

        Opened += (_, _) => CampoCliente.Focus();
        // BuscarAsync then leaves through its cancellation catch without showing any notice.
        Closing += (_, _) => _consulta?.Cancel();

        // Enter com o dropdown fechado passa ao campo seguinte.
        CampoCliente.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !CampoCliente.IsDropDownOpen)
            {
                e.Handled = true;
                Focar(CampoVendedor!);
            }
        };
        // DropDownClosed fires both after a choice and after Esc, and _fechandoComEsc tells the
        // two cases apart.
        CampoCliente.DropDownClosed += (_, _) =>
        {
            if (!_fechandoComEsc)
                AvancarAposEscolha(CampoCliente, CampoVendedor);
        };

        // número do pedido: só dígitos
        CampoPedido.AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            // Handled in the tunnel phase before the TextBox inserts anything. Any input chunk
            // that holds a non-digit is rejected as a whole.
            if (!string.IsNullOrEmpty(e.Text) && !e.Text.All(char.IsDigit))
                e.Handled = true;
        }, RoutingStrategies.Tunnel);
        CampoPedido.KeyDown += async (_, e) =>
        {
            // Enter: com o número do pedido preenchido, busca; sem ele, passa à data inicial.
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            if (Vm.NumeroPedido.HasValue)
                await BuscarAsync();
            else
                FocarTexto(CampoDataInicial);
        };

        CampoVendedor.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !CampoVendedor.IsDropDownOpen)
            {
                e.Handled = true;
                FocarTexto(CampoPedido);
            }
        };
        CampoVendedor.DropDownClosed += (_, _) =>
        {
            if (!_fechandoComEsc)
                AvancarAposEscolha(CampoVendedor, CampoPedido);
        };
        // Both combos register the item's Nome, the same value the client populator passes to
        // EcoDaEscolha.
        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoCliente, item => (item as PessoaLinha)?.Nome);
        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoVendedor, item => (item as PessoaLinha)?.Nome);

        CampoDataInicial.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                FocarTexto(CampoDataFinal);
            }
        };
        CampoDataFinal.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await BuscarAsync();
            }
        };

        // Espaço marca/desmarca a pré-venda atual. Em túnel, antes do ListBox usar a tecla como seleção.
        ListaPreVendas.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Space is ignored during a search, so marks cannot change while the list is being
            // replaced.
            if (e.Key != Key.Space || Vm.Ocupado)
                return;
            e.Handled = true;
            Vm.AlternarMarcacaoDaAtual();
        }, RoutingStrategies.Tunnel);

        // Esc com calendário aberto só fecha o calendário; com combo aberto, fecha o combo sem escolher; senão fecha a janela.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // While either calendar flyout is open, every key is left to the calendar. Only Esc is
            // handled here, and it hides both flyouts.
            if ((BotaoCalendarioInicial.Flyout?.IsOpen ?? false) || (BotaoCalendarioFinal.Flyout?.IsOpen ?? false))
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
                case Key.Escape:
                    if (CampoCliente.IsDropDownOpen || CampoVendedor.IsDropDownOpen)
                    {
                        e.Handled = true;
                        // The flag stays set while both combos close, and finally resets it even
                        // if closing throws.
                        _fechandoComEsc = true;
                        try
                        {
                            EscolhaNoCombo.FecharSemEscolher(CampoCliente);
                            EscolhaNoCombo.FecharSemEscolher(CampoVendedor);
                        }
                        finally
                        {
                            _fechandoComEsc = false;
                        }
                    }
                    else
                    {
                        e.Handled = true; Close();
                    }
                    break;
                case Key.F10:
                    // While busy, F10 and F4 stay unhandled and pass on to the focused control.
                    if (Vm.Ocupado) break;
                    e.Handled = true; Confirmar(); break;
                case Key.F4:
                    if (Vm.Ocupado) break;
                    e.Handled = true; Limpar(); break;
                case Key.Enter:
                    // Enter na caixa "sem cliente" dispara a busca; a repetição de uma tecla mantida pressionada é descartada.
                    if (CampoSemCliente.IsFocused)
                    {
                        e.Handled = true;
                        // The task is discarded. BuscarAsync reports its own errors through a
                        // notice.
                        if (!Teclado.TeclasPresas.EhRepeticao(e))
                            _ = BuscarAsync();
                    }
                    break;
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Depois de uma escolha no combo, foca o próximo controle e seleciona o texto dele.</summary>
    private static void AvancarAposEscolha(AutoCompleteBox campo, Control? proximo)
    {
        // Posted at Background priority so it runs after the combo has finished closing. It stops
        // when nothing is selected, the next control is disabled, or focus has left both the box
        // and its list.
        Dispatcher.UIThread.Post(() =>
        {
            if (campo.SelectedItem is null || proximo is not { IsEffectivelyEnabled: true })
                return;
            if (!campo.IsKeyboardFocusWithin && !EscolhaNoCombo.FocoNaLista(campo))
                return;
            proximo.Focus();
            (proximo as TextBox)?.SelectAll();
        }, DispatcherPriority.Background);
    }

    private void FocarGrade()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // With no selection, SelectedIndex is -1 and Math.Max turns it into 0. If that row's
            // container is not realized, the ListBox itself takes focus.
            if (!IsVisible || Vm.PreVendas.Count == 0) return;
            var i = Math.Max(0, ListaPreVendas.SelectedIndex);
            var container = ListaPreVendas.ContainerFromIndex(i);
            if (container is not null)
                container.Focus();
            else
                ListaPreVendas.Focus();
        }, DispatcherPriority.Background);
    }

    private static void FocarTexto(TextBox campo)
    {
        if (!campo.IsEffectivelyEnabled) return;
        campo.Focus();
        campo.SelectAll();
    }

    private static void Focar(Control campo)
    {
        if (campo.IsEffectivelyEnabled)
            campo.Focus();
    }

    private async Task BuscarAsync()
    {
        // Returns at once when a search is running, when the view model reports Consultado, or
        // when no search delegate was supplied.
        if (Vm.Ocupado || Vm.Consultado || Buscar is null)
            return;
        // Remembered so that, after an error, focus can return to where the operator was.
        var origem = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
        Control? problema = null;
        string? erro = null;
        Vm.Ocupado = true;
        var vazio = false;
        // Kept in a local as well as in _consulta, so the catch and dispose below still reach it
        // after the field is cleared.
        var consulta = new CancellationTokenSource();
        try
        {
            _consulta = consulta;
            try
            {
                // problema follows the step being validated. If the final date cannot be read, for
                // example, problema is CampoDataFinal. The range check blames the initial date,
                // and problema is cleared before Buscar, so server errors fall back to origem.
                problema = CampoDataInicial;
                Vm.Inicio = CalendarioOrcamento.Ler(CampoDataInicial, "Data inicial");
                problema = CampoDataFinal;
                Vm.Fim = CalendarioOrcamento.Ler(CampoDataFinal, "Data final");
                problema = CampoDataInicial;
                if (Vm.Inicio is { } inicio && Vm.Fim is { } fim && inicio > fim)
                    throw new InvalidOperationException("Data inicial não pode ser posterior à data final.");
                problema = null;
                var resultado = await Buscar(Vm, consulta.Token);
                // Covers a cancellation that came while Buscar was finishing normally.
                consulta.Token.ThrowIfCancellationRequested();
                // A true result focuses the grid. A false one marks vazio so the "no records"
                // notice is shown.
                if (Vm.AplicarResultado(resultado))
                {
                    FocarGrade();
                    return;
                }
                vazio = true;
            }
            catch (OperationCanceledException) when (consulta.IsCancellationRequested) { return; }
            catch (Exception exc) when (exc is not OutOfMemoryException)
            {
                Vm.Situacao = "Consulta não concluída.";
                erro = exc.Message;
            }
            finally
            {
                // Cleared before the Dispose in the outer finally, so Closing never cancels a
                // disposed source.
                _consulta = null;
                Vm.Ocupado = false;
            }
        }
        finally
        {
            consulta?.Dispose();
        }

        // Notices come after Ocupado is reset, and only while the window is still visible.
        if (erro is not null)
        {
            if (!IsVisible)
                return;
            await AvisoWindow.MostrarAsync(this, erro, "ATENÇÃO", true);
            // O foco volta ao campo que causou o erro ou ao que estava em uso antes da busca.
            if (IsVisible)
                FocarDepoisDoErro(problema ?? origem);
        }
        else if (vazio && IsVisible)
        {
            await AvisoWindow.MostrarAsync(this,
                "Nenhum registro encontrado, conforme criterios de pesquisa", "ATENÇÃO", true);
            // After an empty result, the fields are reset and focus goes to the client field.
            Limpar();
        }
    }

    /// <summary>Volta o foco pro controle informado e seleciona o texto dele, para o operador corrigir de imediato.</summary>
    private void FocarDepoisDoErro(Control? campo)
    {
        // Só recupera foco que ainda pertence ao diálogo; senão vai ao campo padrão.
        if (campo is null || !campo.IsEffectivelyEnabled || !campo.IsEffectivelyVisible
            || ReferenceEquals(campo, this) || TopLevel.GetTopLevel(campo) != this)
        {
            // Fallback when the saved control is gone, disabled or outside this window: the order
            // number if one is filled, otherwise the final date.
            FocarTexto(Vm.NumeroPedido.HasValue ? CampoPedido : CampoDataFinal);
            return;
        }

        Focar(campo);

        if (campo is TextBox texto)
            texto.SelectAll();
    }

    // Limpar NÃO sai do diálogo: zera a pesquisa na tela e bota o foco no campo do cliente pra começar uma nova busca.
    private void Limpar()
    {
        // Both SelectedItem and Text are cleared, because an AutoCompleteBox can keep text without
        // a selected item.
        if (Vm.Ocupado)
            return;
        Vm.LimparPesquisa();
        CampoCliente.SelectedItem = null;
        CampoCliente.Text = "";
        CampoVendedor.SelectedItem = null;
        CampoVendedor.Text = "";
        CampoPedido.Text = "";
        CampoDataInicial.Text = "";
        CampoDataFinal.Text = "";
        CampoCliente.Focus();
    }

    private void Confirmar()
    {
        if (Vm.Ocupado)
            return;
        // With no rows, the window closes with no result. Marked pre-sales take precedence over
        // the current row. If there is no current row either, the window stays open.
        if (Vm.PreVendas.Count == 0)
        {
            Close();
            return;
        }

        var marcados = Vm.Marcados;
        if (marcados is { Count: > 0 })
        {
            Close(marcados);
            return;
        }

        if (Vm.Atual is { } a)
            Close(new[] { a.PreVenda });
    }

    private void AoOrdenar(object? s, RoutedEventArgs e)
    {
        // The sort key comes from the button's Tag. Unknown tags and non-button senders are
        // ignored.
        if (Vm.Ocupado || s is not Button { Tag: string chave }) return;
        switch (chave)
        {
            case "data": Vm.Ordenar(p => p.DataOrcamento); break;
            case "caixa": Vm.Ordenar(p => p.NumCaixa); break;
            case "pedido": Vm.Ordenar(p => p.NumOrcamento); break;
            case "prevenda": Vm.Ordenar(p => p.CodVendaErp); break;
            case "cpf": Vm.Ordenar(p => p.CpfCliente); break;
            case "cliente": Vm.Ordenar(p => p.NomeCliente); break;
            case "total": Vm.Ordenar(p => p.ValTotal); break;
            case "obs": Vm.Ordenar(p => p.Observacao); break;
        }
    }

    /// <summary>Ao carregar, cada grid de colunas ajusta os <see cref="ColumnDefinitions"/> à largura da janela.</summary>
    private void AoCarregarColunas(object? s, RoutedEventArgs e)
    {
        if (s is Grid grid)
            AtualizarColunas(grid);
    }

    private void AtualizarColunas(Grid grid)
    {
        // Cabeçalho e linhas usam as mesmas larguras, escolhidas pelo mesmo critério.
        grid.ColumnDefinitions = new ColumnDefinitions(
            Classes.Contains("estreita") ? "34,105,46,65,80,115,*,95,*" : "34,125,52,80,90,135,*,110,*");
    }

    /// <summary>
    /// async void because it is an event handler.
    /// </summary>
    private async void AoBuscar(object? s, RoutedEventArgs e) => await BuscarAsync();
    private void AoLimpar(object? s, RoutedEventArgs e) => Limpar();
    private void AoConfirmar(object? s, RoutedEventArgs e) => Confirmar();
    /// <summary>
    /// Back does nothing while a search runs.
    /// </summary>
    private void AoVoltar(object? s, RoutedEventArgs e) { if (!Vm.Ocupado) Close(); }

    /// <summary>Foca o campo do vendedor e abre a lista dele.</summary>
    private void AoListarVendedores(object? s, RoutedEventArgs e)
    {
        if (Vm.Ocupado)
            return;
        CampoVendedor.Focus();
        CampoVendedor.IsDropDownOpen = true;
    }

    /// <summary>
    /// Does nothing when the caller supplied no registration delegate.
    /// </summary>
    private async void AoCadastrarCliente(object? s, RoutedEventArgs e)
    {
        if (CadastrarCliente is not null)
            await CadastrarCliente();
    }
}
