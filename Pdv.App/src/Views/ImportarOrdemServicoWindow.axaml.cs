using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

/// <summary>
///     Busca as ordens de serviço por cliente, período, número e, na oficina, veículo, e devolve a
///     escolhida já preparada para a venda.
/// </summary>
public partial class ImportarOrdemServicoWindow : Window
{
    private CancellationTokenSource? _consulta;
    /// <summary>
    ///     Esc fechando a lista de um dos campos: sem isto, ao fechar ela avança para o próximo campo
    ///     como se a escolha estivesse feita.
    /// </summary>
    private bool _fechandoComEsc;
    /// <summary>O Enter no veículo veio com a lista aberta: é escolha, não busca.</summary>
    private bool _enterComListaDoVeiculo;
    /// <summary>A lista fechou por um Enter escolhendo um veículo, então vale buscar.</summary>
    private bool _escolhaDoVeiculoPeloEnter;
    /// <summary>
    ///     A seta para baixo ou o botão de listar pediram a lista de veículos mesmo com o campo em
    ///     branco. Consumido pelo populador em seguida.
    /// </summary>
    private bool _listarVeiculos;

    /// <summary>Fornecida por quem abre a janela: lê as ordens que correspondem ao filtro.</summary>
    public Func<FiltroOrdensServico, CancellationToken, Task<BuscaOrdensServico>>? Buscar { get; set; }

    /// <summary>Prepara a venda a partir da ordem escolhida.</summary>
    public Func<OrdemServicoResumo, CancellationToken, Task<OrdemServicoParaEditar>>? Preparar { get; set; }

    /// <summary>Clientes pelo texto digitado no campo.</summary>
    public Func<string, Task<IEnumerable<object>>>? BuscarClientes { get; set; }
    /// <summary>Abre o cadastro de cliente.</summary>
    public Func<Task>? CadastrarCliente { get; set; }
    /// <summary>Veículos pelo texto digitado no campo.</summary>
    public Func<string, Task<IEnumerable<object>>>? BuscarVeiculos { get; set; }

    private ImportarOrdemServicoViewModel Vm => (ImportarOrdemServicoViewModel)DataContext!;

    public ImportarOrdemServicoWindow()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            // Below 1100 pixels wide the "estreita" class switches the compact layout for columns
            // and filters.
            Classes.Set("estreita", e.NewSize.Width < 1100);
            foreach (Grid grade in this.GetVisualDescendants().OfType<Grid>().Where(g => g.Classes.Contains("colunas")))
            {
                AtualizarColunas(grade);
            }

            AjustarFiltroVeiculo();
        };
        DataContextChanged += (_, _) => AjustarFiltroVeiculo();

        CalendarioOrcamento.Configurar(BotaoCalendarioInicial, CalendarioInicial, CampoDataInicial);
        CalendarioOrcamento.Configurar(BotaoCalendarioFinal, CalendarioFinal, CampoDataFinal);
        CalendarioOrcamento.LigarMascara(CampoDataInicial);
        CalendarioOrcamento.LigarMascara(CampoDataFinal);

        CampoCliente.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        CampoCliente.AsyncPopulator = async (texto, _) =>
        {
            if (BuscarClientes is null)
            {
                return [];
            }

            string? escolhido = (CampoCliente.SelectedItem as ClienteAmigavel)?.Nome;
            if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoCliente.IsDropDownOpen))
            {
                // Throwing the cancellation makes the box drop this round and keep its current
                // items: text that merely echoes the chosen client must not start a new lookup
                // that would replace the choice.
                throw new TaskCanceledException();
            }

            IEnumerable<object> clientes = await BuscarClientes(texto ?? "");
            // The text changed or an item was chosen while the lookup ran, so this result is stale
            // and is dropped rather than overwriting the newer state.
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
            {
                throw new TaskCanceledException();
            }

            return clientes;
        };
        // A escolha já feita fica guardada ao abrir a lista.
        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoCliente);

        CampoVeiculo.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        CampoVeiculo.AsyncPopulator = async (texto, _) =>
        {
            // The request flag is read and reset before any early return, so it serves exactly one
            // population and never leaks into a later keystroke.
            bool listar = _listarVeiculos;
            _listarVeiculos = false;
            if (BuscarVeiculos is null)
            {
                return [];
            }

            VeiculoOficina? escolhido = CampoVeiculo.SelectedItem as VeiculoOficina;
            // Same rule as the client field: the echo of the chosen vehicle's description does not
            // start a lookup.
            if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido?.Descricao, CampoVeiculo.IsDropDownOpen))
            {
                throw new TaskCanceledException();
            }

            // When the text is exactly the chosen description, the lookup runs with an empty
            // filter so the full list shows, not just the one match.
            bool mostraEscolhido = escolhido is not null && (texto ?? "") == escolhido.Descricao;
            if (!mostraEscolhido && !listar && (texto ?? "").Trim().Length == 0)
            {
                // O campo em branco não lista os veículos, a não ser que a lista tenha sido pedida.
                return Array.Empty<object>();
            }

            // An empty string is passed in place of null so the lookup always gets a string.
            IEnumerable<object> veiculos = await BuscarVeiculos(mostraEscolhido ? "" : texto ?? "");
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoVeiculo.Text, CampoVeiculo.SelectedItem))
            {
                throw new TaskCanceledException();
            }

            if (!mostraEscolhido)
            {
                return veiculos;
            }

            // O escolhido vem primeiro, para a lista não ficar sem ele.
            var lista = new List<object> { escolhido! };
            // Drops the duplicate of the chosen vehicle by description; items that are not
            // VeiculoOficina are always kept.
            lista.AddRange(veiculos.Where(v => v is not VeiculoOficina o || o.Descricao != escolhido!.Descricao));
            return lista;
        };
        // A escolha já feita fica guardada ao abrir a lista.
        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoVeiculo, item => (item as VeiculoOficina)?.Descricao);

        Opened += (_, _) => CampoCliente.Focus();
        Closing += (_, _) => _consulta?.Cancel();

        CampoCliente.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !CampoCliente.IsDropDownOpen)
            {
                e.Handled = true;
                FocarDataInicial();
            }
        };
        // DropDownClosed is also raised when Esc closes the list; the flag keeps that from moving
        // focus as if an item had been picked.
        CampoCliente.DropDownClosed += (_, _) => { if (!_fechandoComEsc) { AvancarAposEscolha(); } };
        CampoDataInicial.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                FocarTexto(CampoDataFinal);
            }
        };
        CampoDataFinal.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                FocarTexto(CampoNumero);
            }
        };
        // Só dígitos: o número da ordem é inteiro.
        CampoNumero.AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Text) && !e.Text.All(char.IsDigit))
            {
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        CampoNumero.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            // Only the workshop has the vehicle filter; elsewhere, or with it disabled, Enter on
            // the number searches at once.
            if (Vm.Oficina && CampoVeiculo.IsEffectivelyEnabled)
            {
                CampoVeiculo.Focus();
            }
            else
            {
                await BuscarAsync();
            }
        };
        // Tunnel routing sees the key before the box handles it. By the time the bubbling KeyDown
        // runs, Enter may already have closed the list, so whether it was open is recorded here.
        CampoVeiculo.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Down && !CampoVeiculo.IsDropDownOpen)
            {
                _listarVeiculos = true;
            }

            if (e.Key == Key.Enter)
            {
                _enterComListaDoVeiculo = CampoVeiculo.IsDropDownOpen;
                _escolhaDoVeiculoPeloEnter = _enterComListaDoVeiculo;
            }
        }, RoutingStrategies.Tunnel);
        CampoVeiculo.KeyDown += async (_, e) =>
        {
            // An Enter that picked an item from the list, or one with the list still open, belongs
            // to the box; only a plain Enter searches.
            if (e.Key != Key.Enter || _enterComListaDoVeiculo || CampoVeiculo.IsDropDownOpen)
            {
                return;
            }

            e.Handled = true;
            await BuscarAsync();
        };
        CampoVeiculo.DropDownClosed += (_, _) =>
        {
            // The flag is read and cleared on every close, so a later mouse close is not taken as
            // an Enter choice.
            bool peloEnter = _escolhaDoVeiculoPeloEnter;
            _escolhaDoVeiculoPeloEnter = false;
            if (!_fechandoComEsc)
            {
                AvancarAposEscolherVeiculo(peloEnter);
            }
        };
        // O Enter para confirmar acompanha o duplo clique: o item a confirmar é o selecionado.
        ListaOrdens.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || Vm.Ocupado)
            {
                return;
            }

            e.Handled = true;
            // The task is discarded here; ConfirmarAsync reports its own failures.
            _ = ConfirmarAsync();
        }, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            // While a calendar flyout is open, the window's shortcuts are off; Esc only closes the
            // flyout and returns, so it never also closes the window.
            if (BotaoCalendarioInicial.Flyout?.IsOpen == true || BotaoCalendarioFinal.Flyout?.IsOpen == true)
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
                // This guarded case must stay above the plain Escape case, or Esc with a list open
                // would close the window.
                case Key.Escape when CampoCliente.IsDropDownOpen || CampoVeiculo.IsDropDownOpen:
                    e.Handled = true;
                    _fechandoComEsc = true;
                    // The finally clears the flag even if closing throws, otherwise every later
                    // close would be treated as an Esc close.
                    try
                    {
                        EscolhaNoCombo.FecharSemEscolher(CampoCliente);
                        EscolhaNoCombo.FecharSemEscolher(CampoVeiculo);
                    }
                    finally
                    {
                        _fechandoComEsc = false;
                    }
                    break;
                case Key.Escape:
                    e.Handled = true;
                    Close(null);
                    break;
                case Key.F10:
                    e.Handled = true;
                    await ConfirmarAsync();
                    break;
                case Key.F4:
                    e.Handled = true;
                    Limpar();
                    break;
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    ///     Com um cliente escolhido e o foco ainda no campo ou na lista dele, leva o foco à Data
    ///     Inicial.
    /// </summary>
    private void AvancarAposEscolha() =>
        Dispatcher.UIThread.Post(
            () =>
            {
                if (CampoCliente.SelectedItem is null)
                {
                    return;
                }

                // O foco já saiu do campo e da lista: não há o que avançar.
                if (!CampoCliente.IsKeyboardFocusWithin && !EscolhaNoCombo.FocoNaLista(CampoCliente))
                {
                    return;
                }

                FocarDataInicial();
            },
            DispatcherPriority.Background);

    /// <summary>
    ///     Com o veículo escolhido pelo Enter da lista, a busca segue em seguida; a escolha feita
    ///     pelo mouse leva o foco ao Buscar.
    /// </summary>
    private void AvancarAposEscolherVeiculo(bool peloEnter) =>
        Dispatcher.UIThread.Post(
            async () =>
            {
                // A code of zero or below means no vehicle is chosen, so nothing moves.
                if (!IsVisible || Vm.CodVeiculoEscolhido <= 0)
                {
                    return;
                }

                // O foco já saiu do campo e da lista (o cliente segue a mesma regra).
                if (!CampoVeiculo.IsKeyboardFocusWithin && !EscolhaNoCombo.FocoNaLista(CampoVeiculo))
                {
                    return;
                }

                if (peloEnter)
                {
                    await BuscarAsync();
                }
                else
                {
                    BotaoBuscar.Focus();
                }
            },
            DispatcherPriority.Background);

    private void FocarDataInicial()
    {
        if (CampoDataInicial.IsEffectivelyEnabled)
        {
            FocarTexto(CampoDataInicial);
        }
        else
        {
            FocarTexto(CampoNumero);
        }
    }

    private static void FocarTexto(TextBox campo)
    {
        if (!campo.IsEffectivelyEnabled)
        {
            return;
        }

        campo.Focus();
        campo.SelectAll();
    }

    /// <summary>
    ///     Leva o foco ao primeiro dos candidatos habilitado e visível nesta janela, selecionando o
    ///     texto quando é um campo de texto.
    /// </summary>
    private void VoltarAoFiltro(params Control?[] candidatos)
    {
        Control? destino = candidatos.FirstOrDefault(c =>
            c is not null && c.IsEffectivelyEnabled && c.IsEffectivelyVisible
            && TopLevel.GetTopLevel(c) == this);
        if (destino is null)
        {
            return;
        }

        destino.Focus();
        if (destino is TextBox campo)
        {
            campo.SelectAll();
        }
    }

    private void FocarGrade() =>
        // O foco vai à linha selecionada, ou à lista se a linha ainda não existe.
        Dispatcher.UIThread.Post(
            () =>
            {
                if (!IsVisible || Vm.Ordens.Count == 0)
                {
                    return;
                }

                // SelectedIndex is -1 with nothing selected; that becomes the first row.
                int indice = Math.Max(0, ListaOrdens.SelectedIndex);
                // The row container can be null when it has not been realized yet, hence the
                // fallback to the list itself.
                Control? linha = ListaOrdens.ContainerFromIndex(indice);
                if (linha is not null)
                {
                    linha.Focus();
                }
                else
                {
                    ListaOrdens.Focus();
                }
            },
            DispatcherPriority.Background);

    private void Limpar()
    {
        // Clearing is ignored while a search or preparation runs, so the fields stay consistent
        // with the pending work.
        if (Vm.Ocupado)
        {
            return;
        }

        Vm.LimparPesquisa();
        CampoCliente.SelectedItem = null;
        CampoCliente.Text = "";
        CampoVeiculo.IsDropDownOpen = false;
        CampoVeiculo.SelectedItem = null;
        CampoVeiculo.Text = "";
        CampoNumero.Text = "";
        CampoDataInicial.Text = "";
        CampoDataFinal.Text = "";
        CampoCliente.Focus();
    }

    private async Task ConfirmarAsync()
    {
        if (Vm.Ocupado)
        {
            return;
        }

        // Sem ordens na lista, ou sem quem prepare a venda, volta ao painel com null.
        if (Vm.Ordens.Count == 0 || Preparar is null)
        {
            Close(null);
            return;
        }

        LinhaOrdemServicoImportar? ordem = Vm.Atual;
        if (ordem is null)
        {
            return;
        }

        Vm.TextoOcupado = "Buscando os itens da OS…";
        Vm.Ocupado = true;
        string? falha = null;
        // The source is exposed through _consulta so closing the window cancels the pending
        // preparation.
        using var consulta = new CancellationTokenSource();
        try
        {
            _consulta = consulta;
            OrdemServicoParaEditar resultado = await Preparar(ordem.Ordem, consulta.Token);
            // The window may have been closed during the await; in that case it is not closed a
            // second time with the result.
            if (consulta.IsCancellationRequested || !IsVisible)
            {
                return;
            }

            // Busy is cleared before Close so the window does not close in the busy state; the
            // finally clears it again on the other paths.
            Vm.Ocupado = false;
            Close(resultado);
        }
        catch (OperationCanceledException) when (consulta.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            falha = ex.Message;
        }
        finally
        {
            _consulta = null;
            Vm.Ocupado = false;
        }

        // The warning is shown after the finally, so busy is already off and the list can take
        // focus again.
        if (IsVisible && falha is not null)
        {
            await AvisoWindow.MostrarAsync(this, falha, "ATENÇÃO", true);
            FocarGrade();
        }
    }

    private async void AoDuploClique(object? s, Avalonia.Input.TappedEventArgs e)
    {
        // Double taps outside a row, such as on headers or empty space, do nothing.
        if (e.Source is not Visual origem || origem.FindAncestorOfType<ListBoxItem>(true) is null)
        {
            return;
        }

        e.Handled = true;
        await ConfirmarAsync();
    }

    private void AoOrdenar(object? s, RoutedEventArgs e)
    {
        if (Vm.Ocupado || s is not Button botao || botao.Tag is not string coluna)
        {
            return;
        }

        switch (coluna)
        {
            case "numero":
                // Number first, with the code breaking ties between orders that share a number.
                Vm.Ordenar(l => (l.Ordem.NumOs, l.Ordem.CodOs));
                break;
            case "status":
                Vm.Ordenar(l => l.Status);
                break;
            case "inicio":
                Vm.Ordenar(l => l.Ordem.DataInicio);
                break;
            case "cliente":
                Vm.Ordenar(l => l.Cliente);
                break;
            case "equipamento":
                Vm.Ordenar(l => l.Equipamento);
                break;
            case "responsavel":
                Vm.Ordenar(l => l.Responsavel);
                break;
            case "vendedor":
                Vm.Ordenar(l => l.Vendedor);
                break;
            case "total":
                Vm.Ordenar(l => l.Ordem.ValTotal);
                break;
        }
    }

    private void AoCarregarColunas(object? s, RoutedEventArgs e)
    {
        if (s is Grid grade)
        {
            AtualizarColunas(grade);
        }
    }

    /// <summary>
    ///     Na janela estreita, com a oficina, o filtro do veículo desce para uma segunda linha dos
    ///     filtros e ocupa as quatro colunas; fora disso, fica na quarta coluna da primeira linha.
    /// </summary>
    private void AjustarFiltroVeiculo()
    {
        bool oficina = DataContext is ImportarOrdemServicoViewModel vm && vm.Oficina;
        bool mostrarVeiculo = oficina && Classes.Contains("estreita");
        // Rows are replaced only when their count changes, so resizing does not rebuild the grid
        // each time.
        if (LinhaDosFiltros.RowDefinitions.Count != (mostrarVeiculo ? 2 : 1))
        {
            LinhaDosFiltros.RowDefinitions = new RowDefinitions(mostrarVeiculo ? "Auto,Auto" : "Auto");
        }

        Grid.SetRow(FiltroVeiculo, mostrarVeiculo ? 1 : 0);
        Grid.SetColumn(FiltroVeiculo, mostrarVeiculo ? 0 : 3);
        Grid.SetColumnSpan(FiltroVeiculo, mostrarVeiculo ? 4 : 1);
    }

    /// <summary>
    /// The narrow layout gives the seventh column a width of zero, which hides it while keeping
    /// eight columns for the cell indexes.
    /// </summary>
    private void AtualizarColunas(Grid grid) =>
        grid.ColumnDefinitions = new ColumnDefinitions(Classes.Contains("estreita")
            ? "64,84,84,*,*,110,0,90"
            : "80,96,92,*,*,130,120,100");

    private async void AoBuscar(object? s, RoutedEventArgs e) => await BuscarAsync();

    private void AoLimpar(object? s, RoutedEventArgs e) => Limpar();

    private async void AoCadastrarCliente(object? s, RoutedEventArgs e)
    {
        if (Vm.Ocupado || CadastrarCliente is null)
        {
            return;
        }

        await CadastrarCliente();
        CampoCliente.Focus();
    }

    /// <summary>
    ///     O botão de listar leva o foco ao campo do veículo: com texto escrito, só o esvazia; em
    ///     branco, abre a lista inteira de veículos.
    /// </summary>
    private void AoListarVeiculos(object? s, RoutedEventArgs e)
    {
        if (Vm.Ocupado || !Vm.PodeFiltrar)
        {
            return;
        }

        CampoVeiculo.Focus();
        // Com texto no campo, o botão só o esvazia.
        if (!string.IsNullOrEmpty(CampoVeiculo.Text))
        {
            // The emptied text repopulates without the list flag, so the blank field shows no
            // list.
            CampoVeiculo.Text = "";
            return;
        }

        if (!CampoVeiculo.IsDropDownOpen)
        {
            // The flag lets the blank field list every vehicle on this one opening.
            _listarVeiculos = true;
            CampoVeiculo.IsDropDownOpen = true;
        }
    }

    private async void AoConfirmar(object? s, RoutedEventArgs e) => await ConfirmarAsync();

    private void AoVoltar(object? s, RoutedEventArgs e)
    {
        if (!Vm.Ocupado)
        {
            Close(null);
        }
    }
}
