/*
 * Builds the whole quote-import window in code and wires its keyboard shortcuts. The constructor
 * runs MontarLayout, which assembles a three-row layout: a fixed header, a body with the filter
 * panel over the results grid, and a footer with status, totals and the confirm button. It then
 * registers the named controls in a NameScope. Controls get their values through Ligar, which
 * binds to view-model paths on the inherited DataContext, and through Recurso, which binds to
 * theme resources by key. Buttons, shortcuts and Enter all lead to the same few actions:
 * BuscarAsync, Limpar, Confirmar, Close and Vm.Ordenar. The control fields stay null until
 * MontarLayout assigns them, so anything that uses them must run after it, as LigarFiltros does in
 * the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Pdv.App.ViewModels;
using System;
using Path = Avalonia.Controls.Shapes.Path;

namespace Pdv.App.Views;

/// <summary>
/// Janela de importação de orçamento: filtros por cliente, vendedor e período, a grade dos
/// orçamentos encontrados e o teclado (Enter busca/confirma, F4 limpa, F10 confirma, Esc volta).
/// </summary>
public partial class ImportarOrcamentoWindow : Window
{
    /// <summary>
    /// Path geometry shared by the search button, the filter-panel title and the empty-grid
    /// placeholder, so all three draw the same icon.
    /// </summary>
    private const string IconeBusca = "M10.5 4a6.5 6.5 0 1 0 0 13a6.5 6.5 0 0 0 0-13 M15.5 15.5L21 21";
    private const string IconeCalendario = "M4 5h16v15H4Z M4 9h16 M8 3v4 M16 3v4 M8 13h3 M13 13h3 M8 16h3";

    /// <summary>
    /// Each of these fields is assigned while MontarLayout builds the tree, and each has its Name
    /// set there. The null-forgiving initialisers only hold until that point.
    /// </summary>
    private AutoCompleteBox CampoCliente = null!;
    private Button BotaoCadastrarCliente = null!;
    private AutoCompleteBox CampoVendedor = null!;
    private TextBox CampoDataInicial = null!;
    private Button BotaoCalendarioInicial = null!;
    private Calendar CalendarioInicial = null!;
    private TextBox CampoDataFinal = null!;
    private Button BotaoCalendarioFinal = null!;
    private Calendar CalendarioFinal = null!;
    private CheckBox MarcarTudo = null!;
    private ListBox ListaOrcamentos = null!;

    public ImportarOrcamentoWindow()
    {
        // The layout must exist before LigarFiltros runs, because these fields are null until
        // MontarLayout assigns them.
        MontarLayout();
        LigarFiltros();
    }

    /// <summary>
    /// The returned task is discarded so the click handler returns at once while the search keeps
    /// running.
    /// </summary>
    private void AoBuscar(object? sender, RoutedEventArgs e) => _ = BuscarAsync();

    private void AoLimpar(object? sender, RoutedEventArgs e) => Limpar();

    private void AoConfirmar(object? sender, RoutedEventArgs e) => Confirmar();

    private void AoVoltar(object? sender, RoutedEventArgs e) => Close();

    private void AoOrdenar(object? sender, RoutedEventArgs e)
    {
        // Tag carries the sort key that BotaoOrdenar stored, so the VALOR TOTAL header sends
        // "total" to Vm.Ordenar.
        if (sender is Button botao)
            Vm.Ordenar(Convert.ToString(botao.Tag) ?? "");
    }

    private void AoListarVendedores(object? sender, RoutedEventArgs e)
    {
        // Focus comes first so the drop-down opens on the focused box. MinimumPrefixLength 0 on
        // CampoVendedor lets it open with empty text and list every vendor.
        CampoVendedor.Focus();
        CampoVendedor.IsDropDownOpen = true;
    }

    /// <summary>
    /// The null-conditional call makes the click do nothing when no CadastrarCliente handler is
    /// assigned, and any returned task is discarded.
    /// </summary>
    private void AoCadastrarCliente(object? sender, RoutedEventArgs e) => _ = CadastrarCliente?.Invoke();

    /// <summary>Cabeçalho e linhas da grade com as mesmas colunas, ao carregar.</summary>
    private void AoCarregarColunas(object? sender, RoutedEventArgs e)
    {
        // Header and rows share the same nine columns.
        if (sender is Grid grade)
            grade.ColumnDefinitions = new ColumnDefinitions(Colunas);
    }

    #region Layout

    /// <summary>
    /// Builds the window in a fixed order: window properties, styles, the content tree, and then
    /// the name scope. The scope has to come last because the named controls only exist once the
    /// Montar methods have run.
    /// </summary>
    private void MontarLayout()
    {
        Title = "Importação de orçamento";
        WindowState = WindowState.Maximized;
        MinWidth = 850;
        MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Recurso keeps the background tied to the resource key, so it follows whatever value the
        // key resolves to instead of a fixed brush.
        Recurso(this, BackgroundProperty, "PdvFundoDocumento");

        Styles.Add(EstilosCompartilhados());
        // Sort headers are meant to look like plain labels. The alpha byte of the ARGB literal is
        // zero, which makes the background transparent, and the buttons stretch to fill their grid
        // cell. Focusable false keeps Tab and arrow keys from stopping on them.
        Styles.Add(new Style(s => s.OfType<Button>().Class("ordenar"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(BorderThicknessProperty, new Thickness(0)),
                new Setter(PaddingProperty, new Thickness(0)),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(FocusableProperty, false),
            }
        });
        // The hover colour is set on the ContentPresenter inside the button template, where the
        // template paints its background. It comes from a DynamicResourceExtension, so it follows
        // resource changes.
        Styles.Add(new Style(s => s.OfType<Button>().Class("ordenar").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("MarcaHover")) }
        });
        // Only headers created with direita get right-aligned content. In this file that is the
        // VALOR TOTAL column.
        Styles.Add(new Style(s => s.OfType<Button>().Class("ordenar").Class("direita"))
        {
            Setters = { new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Right) }
        });

        // The header row is 62 px and the footer row is 72 px, and the body takes the rest.
        // MontarCorpo and MontarRodape set their own rows, 1 and 2. The header sets none and falls
        // in row 0.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("62,*,72"),
            Children = { MontarCabecalho(), MontarCorpo(), MontarRodape() }
        };

        // All eleven controls have Name set when they are created, which is what makes
        // controle.Name! hold. After Complete, lookups by name on this window resolve against this
        // scope.
        var nomes = new NameScope();
        foreach (var controle in new Control[]
                 {
                     CampoCliente, BotaoCadastrarCliente, CampoVendedor, CampoDataInicial, BotaoCalendarioInicial,
                     CalendarioInicial, CampoDataFinal, BotaoCalendarioFinal, CalendarioFinal, MarcarTudo, ListaOrcamentos
                 })
            nomes.Register(controle.Name!, controle);
        NameScope.SetNameScope(this, nomes);
        nomes.Complete();
    }

    /// <summary>
    /// Header bar for grid row 0. An icon badge sits on the left, the title and subtitle fill the
    /// star column, and an F2 tag sits on the right.
    /// </summary>
    private Border MontarCabecalho()
    {
        var cabecalho = new Border
        {
            Padding = new Thickness(20, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    new Border
                    {
                        // A 38 px rounded square. Its ARGB background has a low alpha, so it
                        // appears as a translucent tint over the gradient behind it.
                        Width = 38,
                        Height = 38,
                        CornerRadius = new CornerRadius(10),
                        Background = new ImmutableSolidColorBrush(0x26FFFFFFu),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new Path
                        {
                            Width = 22,
                            Height = 22,
                            Stretch = Stretch.Uniform,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Stroke = Brushes.White,
                            StrokeThickness = 1.8,
                            StrokeLineCap = PenLineCap.Round,
                            StrokeJoin = PenLineJoin.Round,
                            Data = Geometry.Parse("M12 3v12 M7 10l5 5 5-5 M4 15v6h16v-6")
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                // The title and subtitle are white on the MarcaGradiente
                                // background, which is applied at the end of this method.
                                Text = "IMPORTAÇÃO DE ORÇAMENTO",
                                Foreground = Brushes.White,
                                FontSize = 15,
                                FontWeight = FontWeight.Bold,
                                LetterSpacing = 1.2
                            },
                            new TextBlock
                            {
                                Text = "Marque um orçamento para editar na tela, ou vários para faturar tudo numa venda",
                                Foreground = new ImmutableSolidColorBrush(0xEAFFFFFFu),
                                FontSize = 11.5
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 2,
                        CornerRadius = new CornerRadius(8),
                        Background = new ImmutableSolidColorBrush(0x24FFFFFFu),
                        Padding = new Thickness(12, 6),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "F2",
                            Foreground = Brushes.White,
                            FontSize = 11,
                            FontWeight = FontWeight.Bold
                        }
                    }
                }
            }
        };
        // Recurso returns the same border, so the bound header can be returned directly.
        return Recurso(cabecalho, Border.BackgroundProperty, "MarcaGradiente");
    }

    /// <summary>
    /// Body for grid row 1. The filters take their natural height (Auto) and the results grid takes
    /// the rest of the space.
    /// </summary>
    private Grid MontarCorpo() => new Grid
    {
        [Grid.RowProperty] = 1,
        Margin = new Thickness(16, 14),
        RowDefinitions = new RowDefinitions("Auto,*"),
        RowSpacing = 12,
        Children = { MontarFiltros(), MontarGrade() }
    };

    /// <summary>
    /// Creates the client, vendor and date fields plus the search and clear buttons, assigns their
    /// fields, and wraps them in a panel that is disabled while the view model is Ocupado.
    /// </summary>
    private Border MontarFiltros()
    {
        // Suggestions appear only after two typed characters. FilterMode None means the box does
        // not filter its items itself, so whatever the items source holds is shown as is.
        // ValueMemberBinding on Nome supplies the text written into the box when an item is
        // picked.
        CampoCliente = new AutoCompleteBox
        {
            Name = "CampoCliente",
            Classes = { "campo" },
            Padding = new Thickness(36, 0, 10, 0),
            PlaceholderText = "Nome, CPF/CNPJ, fantasia ou telefone…",
            MinimumPrefixLength = 2,
            ValueMemberBinding = new Binding("Nome"),
            FilterMode = AutoCompleteFilterMode.None,
            ItemTemplate = ModeloPessoa
        };
        // The two-way binding writes the chosen item to Cliente, and a Cliente set by the view
        // model shows up in the box.
        Ligar(CampoCliente, AutoCompleteBox.SelectedItemProperty, "Cliente", BindingMode.TwoWay);

        // This button shares a Panel with CampoCliente and sits over the box's left edge. Its left
        // margin of 6 plus width of 24 reaches 30 px, which fits inside the box's 36 px left
        // padding, so typed text starts to its right. Focusable false keeps keyboard focus in the
        // text box.
        BotaoCadastrarCliente = new Button
        {
            Name = "BotaoCadastrarCliente",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(5),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = false,
            BorderThickness = new Thickness(0),
            [ToolTip.TipProperty] = "Cadastrar cliente",
            Content = new TextBlock
            {
                Text = "+",
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, -2, 0, 0)
            }
        };
        Recurso(BotaoCadastrarCliente, BackgroundProperty, "PdvSucesso");
        // Clicking the button routes to AoCadastrarCliente, which invokes CadastrarCliente if one
        // is set.
        BotaoCadastrarCliente.Click += AoCadastrarCliente;

        // The client block is disabled whenever PodeFiltrar is false. The vendedor block has no
        // such binding and follows only the panel-wide Ocupado switch.
        var cliente = Ligar(new StackPanel
        {
            Spacing = 5,
            Children =
            {
                Rotulo("CLIENTE"),
                new Panel { Children = { CampoCliente, BotaoCadastrarCliente } }
            }
        }, IsEnabledProperty, "PodeFiltrar");

        // With MinimumPrefixLength 0 the list can open with empty text. FilterMode Contains
        // matches the typed text anywhere in an item's Nome, without regard to case, so typing
        // "sil" keeps any name that contains those letters.
        CampoVendedor = new AutoCompleteBox
        {
            Name = "CampoVendedor",
            Classes = { "campo" },
            ValueMemberBinding = new Binding("Nome"),
            MinimumPrefixLength = 0,
            FilterMode = AutoCompleteFilterMode.Contains,
            PlaceholderText = "Todos os vendedores",
            ItemTemplate = ModeloVendedor
        };
        // Unlike the client box, this items source is bound directly to Vendedores, and the
        // selection writes back two-way to Vendedor.
        Ligar(CampoVendedor, AutoCompleteBox.ItemsSourceProperty, "Vendedores");
        Ligar(CampoVendedor, AutoCompleteBox.SelectedItemProperty, "Vendedor", BindingMode.TwoWay);

        // This button shares the vendor Panel and opens the drop-down through AoListarVendedores.
        // Its look comes from the "lista" class.
        var listarVendedores = new Button
        {
            Classes = { "lista" },
            [ToolTip.TipProperty] = "Listar vendedores",
            Content = Recurso(new Path
            {
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.8,
                Data = Geometry.Parse("M6 9l6 6 6-6")
            }, Path.StrokeProperty, "PdvRotulo")
        };
        listarVendedores.Click += AoListarVendedores;

        var vendedor = new StackPanel
        {
            Spacing = 5,
            Children =
            {
                Rotulo("VENDEDOR"),
                new Panel { Children = { CampoVendedor, listarVendedores } }
            }
        };

        // Column 1 of the second filter row, 150 px wide. CampoData builds the field and assigns
        // the three out fields, which are registered by name later in MontarLayout.
        var dataInicial = Ligar(new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 5,
            Children =
            {
                Rotulo("PERÍODO · DE"),
                CampoData("CampoDataInicial", "Inicio", "BotaoCalendarioInicial", "Escolher a data inicial",
                    "CalendarioInicial", out CampoDataInicial, out BotaoCalendarioInicial, out CalendarioInicial)
            }
        }, IsEnabledProperty, "PodeFiltrar");

        // Same construction as the start date, in column 2 and bound to Fim.
        var dataFinal = Ligar(new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Spacing = 5,
            Children =
            {
                Rotulo("ATÉ"),
                CampoData("CampoDataFinal", "Fim", "BotaoCalendarioFinal", "Escolher a data final",
                    "CalendarioFinal", out CampoDataFinal, out BotaoCalendarioFinal, out CalendarioFinal)
            }
        }, IsEnabledProperty, "PodeFiltrar");

        // Bottom alignment lines the button up with the input boxes rather than with the labels
        // above them in the same row.
        var buscar = Ligar(new Button
        {
            [Grid.ColumnProperty] = 3,
            Classes = { "acao", "confirmar" },
            VerticalAlignment = VerticalAlignment.Bottom,
            MinWidth = 170,
            Content = ConteudoAcao(IconeBusca, "BUSCAR (ENTER)")
        }, IsEnabledProperty, "PodeFiltrar");
        buscar.Click += AoBuscar;

        // The clear button has no PodeFiltrar binding, so it stays usable whenever the panel
        // itself is enabled.
        var limpar = new Button
        {
            [Grid.ColumnProperty] = 4,
            Classes = { "acao", "secundario" },
            VerticalAlignment = VerticalAlignment.Bottom,
            MinWidth = 200,
            Content = ConteudoAcao("M6 6l12 12 M18 6L6 18", "LIMPAR PESQUISA (F4)")
        };
        limpar.Click += AoLimpar;

        // Layout: the section title, then the client block on its own row, then vendor, dates,
        // search and clear on a row with columns *,150,150,Auto,Auto.
        var painel = new Border
        {
            Classes = { "painel" },
            Child = new StackPanel
            {
                Children =
                {
                    TituloSecao(IconeBusca, "FILTROS DA CONSULTA"),
                    new Grid
                    {
                        Margin = new Thickness(14, 12),
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        RowSpacing = 10,
                        Children =
                        {
                            cliente,
                            new Grid
                            {
                                [Grid.RowProperty] = 1,
                                ColumnDefinitions = new ColumnDefinitions("*,150,150,Auto,Auto"),
                                ColumnSpacing = 12,
                                Children = { vendedor, dataInicial, dataFinal, buscar, limpar }
                            }
                        }
                    }
                }
            }
        };
        // The whole filter panel is disabled while Ocupado is true. This adds to the
        // PodeFiltrar bindings on the inner blocks.
        return Ligar(painel, IsEnabledProperty, "!Ocupado");
    }

    /// <summary>
    /// Builds one date field: a text box with a calendar button laid over its right side. The text
    /// box's 38 px right padding keeps typed text clear of the button. The three controls are
    /// handed back through out parameters so the caller can store and name them.
    /// </summary>
    private static Grid CampoData(string nomeCampo, string caminho, string nomeBotao, string dica, string nomeCalendario,
        out TextBox campo, out Button botao, out Calendar calendario)
    {
        campo = new TextBox
        {
            Name = nomeCampo,
            Classes = { "campo" },
            Padding = new Thickness(10, 0, 38, 0),
            PlaceholderText = "dd/mm/aaaa"
        };
        // The one-way binding shows the view-model date day-first with two-digit day and month,
        // such as 05/03/ followed by the four-digit year. Text typed into the box is not written
        // back through this binding.
        campo.Bind(TextBox.TextProperty, new Binding(caminho) { StringFormat = "{0:dd/MM/yyyy}", Mode = BindingMode.OneWay });

        // SingleDate lets only one day be selected. The calendar is not bound here and lives only
        // inside the button's flyout.
        calendario = new Calendar
        {
            Name = nomeCalendario,
            SelectionMode = CalendarSelectionMode.SingleDate,
            IsTodayHighlighted = true
        };

        // Clicking the button opens the flyout holding the calendar, placed below the button and
        // aligned to its right edge.
        botao = new Button
        {
            Name = nomeBotao,
            Classes = { "calendario" },
            [ToolTip.TipProperty] = dica,
            Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight, Content = calendario },
            Content = Recurso(new Path
            {
                Width = 17,
                Height = 17,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.7,
                Data = Geometry.Parse(IconeCalendario)
            }, Path.StrokeProperty, "MarcaSecundaria")
        };

        // Both children sit in the same single grid cell, so the button is drawn over the text
        // box.
        return new Grid { Children = { campo, botao } };
    }

    /// <summary>
    /// Results section: a column header with a select-all box and sort buttons, and under it three
    /// overlaid layers in one cell: the list, the empty-state message and the loading indicator.
    /// </summary>
    private Border MontarGrade()
    {
        // Three-state so that a null IsChecked from MarcacaoGeral can show a partly marked grid.
        // It is enabled only while TemLinhas is true.
        MarcarTudo = new CheckBox
        {
            Name = "MarcarTudo",
            IsThreeState = true,
            Focusable = false,
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "Marcar / desmarcar todos os orçamentos da grade"
        };
        Ligar(MarcarTudo, CheckBox.IsCheckedProperty, "MarcacaoGeral", BindingMode.TwoWay);
        Ligar(MarcarTudo, IsEnabledProperty, "TemLinhas");

        // The header uses the same Colunas definition as the rows. The check box has no column set
        // and falls in column 0. Each sort key passed here comes back through the button Tag in
        // AoOrdenar.
        var colunas = new Grid
        {
            Classes = { "colunas" },
            ColumnDefinitions = new ColumnDefinitions(Colunas),
            ColumnSpacing = 12,
            Margin = new Thickness(14, 0, 32, 0),
            Children =
            {
                MarcarTudo,
                BotaoOrdenar(1, "data", "DATA"),
                BotaoOrdenar(2, "cupom", "Nº CUPOM"),
                BotaoOrdenar(3, "cpf", "CPF / CNPJ"),
                BotaoOrdenar(4, "cliente", "CLIENTE"),
                BotaoOrdenar(5, "total", "VALOR TOTAL", direita: true),
                BotaoOrdenar(6, "obs", "OBSERVAÇÃO"),
                BotaoOrdenar(7, "obsInterna", "OBSERVAÇÃO INTERNA"),
                BotaoOrdenar(8, "validade", "VALIDADE")
            }
        };
        // The column definitions are set again on Loaded through the same handler that the rows
        // use.
        colunas.Loaded += AoCarregarColunas;

        // Sits in the 36 px second row of the section grid, with top and bottom borders framing
        // the header.
        var cabecalhoGrade = new Border
        {
            [Grid.RowProperty] = 1,
            BorderThickness = new Thickness(0, 1, 0, 1),
            Child = colunas
        };
        Recurso(cabecalhoGrade, Border.BackgroundProperty, "PdvCabecalhoGrade");
        Recurso(cabecalhoGrade, Border.BorderBrushProperty, "PdvBorda");

        // The list stays focusable because OnKeyDown checks IsKeyboardFocusWithin on it to decide
        // whether Enter confirms or searches.
        ListaOrcamentos = new ListBox
        {
            Name = "ListaOrcamentos",
            Classes = { "grade" },
            Focusable = true,
            ItemTemplate = ModeloOrcamento()
        };
        Ligar(ListaOrcamentos, ItemsControl.ItemsSourceProperty, "Orcamentos");
        // Atual is kept in two-way sync with the highlighted row, and the list is disabled during
        // Ocupado like the filters.
        Ligar(ListaOrcamentos, ListBox.SelectedItemProperty, "Atual", BindingMode.TwoWay);
        Ligar(ListaOrcamentos, IsEnabledProperty, "!Ocupado");

        // The empty-state message is shown only while SemResultados is true. It shares a cell with
        // the list and is drawn over it.
        var vazio = Ligar(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
            Children =
            {
                Recurso(new Border
                {
                    Width = 58,
                    Height = 58,
                    CornerRadius = new CornerRadius(29),
                    Child = Recurso(new Path
                    {
                        Width = 26,
                        Height = 26,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        StrokeThickness = 1.7,
                        StrokeLineCap = PenLineCap.Round,
                        Data = Geometry.Parse(IconeBusca)
                    }, Path.StrokeProperty, "MarcaSecundaria")
                }, Border.BackgroundProperty, "MarcaSuave"),
                new TextBlock
                {
                    Text = "Nenhum orçamento na grade",
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                Recurso(new TextBlock
                {
                    Text = "Informe os filtros e pressione ENTER na data final, ou clique em Buscar.",
                    FontSize = 11.5,
                    HorizontalAlignment = HorizontalAlignment.Center
                }, TextBlock.ForegroundProperty, "PdvRotulo")
            }
        }, IsVisibleProperty, "SemResultados");

        // The loading indicator is visible while Ocupado, the same flag that disables the list,
        // the filters and the confirm button. It is the last child, so it draws on top of the
        // other two layers.
        var carregando = Ligar(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            Children =
            {
                Recurso(new Path
                {
                    Classes = { "girando" },
                    Data = Geometry.Parse("M12 2a10 10 0 0 1 10 10"),
                    StrokeThickness = 2.4,
                    StrokeLineCap = PenLineCap.Round,
                    Stretch = Stretch.Uniform,
                    Width = 26,
                    Height = 26,
                    HorizontalAlignment = HorizontalAlignment.Center
                }, Path.StrokeProperty, "MarcaSecundaria"),
                Recurso(new TextBlock
                {
                    Text = "Consultando os orçamentos no ERP…",
                    FontSize = 12
                }, TextBlock.ForegroundProperty, "PdvRotulo")
            }
        }, IsVisibleProperty, "Ocupado");

        // Rows: the section title (Auto), the 36 px column header, and the list area, which takes
        // the remaining height.
        return new Border
        {
            [Grid.RowProperty] = 1,
            Classes = { "painel" },
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,36,*"),
                Children =
                {
                    TituloSecao("M6 3h12v18H6Z M9 8h6 M9 12h6 M9 16h4", "ORÇAMENTOS ENCONTRADOS"),
                    cabecalhoGrade,
                    new Grid
                    {
                        [Grid.RowProperty] = 2,
                        Children = { ListaOrcamentos, vazio, carregando }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Footer for grid row 2. Voltar is on the left, and the status, selection badge and selected
    /// total are in the middle column. Confirm is on the right, disabled during Ocupado.
    /// </summary>
    private Border MontarRodape()
    {
        var voltar = new Button
        {
            Classes = { "acao", "voltar" },
            Content = ConteudoAcao("M19 12H5 M12 19l-7-7 7-7", "VOLTAR (ESC)")
        };
        voltar.Click += AoVoltar;

        var status = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        // Situacao is shown as is. The badge and the total below are hidden while TemLinhas is
        // false.
        Ligar(status, TextBlock.TextProperty, "Situacao");
        Recurso(status, TextBlock.ForegroundProperty, "PdvRotulo");

        var resumo = new TextBlock { FontSize = 11.5, FontWeight = FontWeight.SemiBold };
        Ligar(resumo, TextBlock.TextProperty, "SelecaoTexto");
        Recurso(resumo, TextBlock.ForegroundProperty, "MarcaSecundaria");

        var selo = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = resumo
        };
        Recurso(selo, Border.BackgroundProperty, "MarcaSuave");
        Ligar(selo, IsVisibleProperty, "TemLinhas");

        var total = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Ligar(total, TextBlock.TextProperty, "TotalSelecionadoTexto");
        Recurso(total, TextBlock.ForegroundProperty, "PdvTotalNumero");
        Ligar(total, IsVisibleProperty, "TemLinhas");

        // The binding only gates the button. The F10 key in OnKeyDown calls Confirmar directly.
        var confirmar = Ligar(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "acao", "confirmar" },
            Height = 48,
            MinWidth = 200,
            Content = ConteudoAcao("M5 12l5 5L20 7", "CONFIRMAR (F10)")
        }, IsEnabledProperty, "!Ocupado");
        confirmar.Click += AoConfirmar;

        var rodape = new Border
        {
            [Grid.RowProperty] = 2,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(18, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 16,
                Children =
                {
                    voltar,
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 14,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { status, selo, total }
                    },
                    confirmar
                }
            }
        };
        Recurso(rodape, Border.BackgroundProperty, "PdvPainel");
        return Recurso(rodape, Border.BorderBrushProperty, "PdvBorda");
    }

    /// <summary>
    /// The Tag stores the sort key for AoOrdenar. With direita set, the extra class applies the
    /// right-aligned style added in MontarLayout.
    /// </summary>
    private Button BotaoOrdenar(int coluna, string chave, string texto, bool direita = false)
    {
        var botao = new Button
        {
            [Grid.ColumnProperty] = coluna,
            Classes = { "ordenar" },
            Tag = chave,
            Content = Rotulo(texto)
        };
        if (direita)
            botao.Classes.Add("direita");
        botao.Click += AoOrdenar;
        return botao;
    }

    /// <summary>
    /// Section title. Its look comes only from the tituloSecao, iconeSecao and secao classes in the
    /// shared styles.
    /// </summary>
    private static Border TituloSecao(string icone, string texto) => new Border
    {
        Classes = { "tituloSecao" },
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            Children =
            {
                new Border { Classes = { "iconeSecao" }, Child = new Path { Data = Geometry.Parse(icone) } },
                new TextBlock { Classes = { "secao" }, Text = texto }
            }
        }
    };

    /// <summary>
    /// Icon plus caption for action buttons. Size and colour come from the acao button styles, not
    /// from here.
    /// </summary>
    private static StackPanel ConteudoAcao(string icone, string texto) => new StackPanel
    {
        Children =
        {
            new Path { Data = Geometry.Parse(icone) },
            new TextBlock { Text = texto }
        }
    };

    private static TextBlock Rotulo(string texto) => new TextBlock { Classes = { "rotulo" }, Text = texto };

    /// <summary>
    /// Binds the property to the resource observable for the key, so the value follows the resource
    /// lookup from the control and updates when that value changes. It returns the same control so
    /// calls can be nested inside initialisers.
    /// </summary>
    private static T Recurso<T>(T controle, AvaloniaProperty propriedade, string chave) where T : Control
    {
        controle.Bind(propriedade, controle.GetResourceObservable(chave));
        return controle;
    }

    /// <summary>
    /// The path resolves against the inherited DataContext. A leading "!" negates a boolean, as in
    /// "!Ocupado". BindingMode.Default leaves the direction to the property's own default.
    /// </summary>
    private static T Ligar<T>(T controle, AvaloniaProperty propriedade, string caminho, BindingMode modo = BindingMode.Default)
        where T : Control
    {
        controle.Bind(propriedade, new Binding(caminho) { Mode = modo });
        return controle;
    }

    #endregion

    #region Teclado

    /// <summary>
    /// Window-level shortcuts. Each of the four keys handled here is marked Handled after its
    /// action runs.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs evento)
    {
        switch (evento.Key)
        {
            // Esc closes the window just like the Voltar button.
            case Key.Escape:
                Close();
                evento.Handled = true;
                break;

            case Key.F10:
                Confirmar();
                evento.Handled = true;
                break;

            // F4 runs the same Limpar as the clear button.
            case Key.F4:
                Limpar();
                evento.Handled = true;
                break;

            // Enter confirms only when focus is inside the results list and Vm.PodeConfirmar()
            // returns true. In every other case it starts a search, including Enter on the list
            // when nothing can be confirmed.
            case Key.Enter:
                // Na grade o Enter confirma; nos filtros, busca.
                if (ListaOrcamentos.IsKeyboardFocusWithin && Vm.PodeConfirmar())
                    Confirmar();
                else
                    _ = BuscarAsync();
                evento.Handled = true;
                break;
        }

        // The base handler runs for every key, whether or not it was handled above.
        base.OnKeyDown(evento);
    }

    #endregion
}
