/*
 * Builds the rows of a sales list in code and handles the F2 payment shortcut for the window.
 * CriarLinhaVenda wraps one row in a Border whose outer grid has a stretching summary column and a
 * 100-pixel actions column. The summary column holds two layouts of the same row data, a wide one
 * and a narrow one, stacked in the same cell and told apart only by their style classes. Small
 * static helpers create bound text blocks, cells, stacks and status chips, and each of them binds
 * to the row item inherited as DataContext.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class VendasCaixaWindow : Window
{
    public VendasCaixaWindow()
    {
        InitializeComponent();
        // The handler is registered for the tunnel phase, so the window sees key presses before
        // the focused child does, and a text box with focus cannot swallow F2 first.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The shortcut acts only when all three conditions hold: the key is F2, the DataContext is
        // the expected view model, and PodeConfirmarPagamento is true. Otherwise the key goes on
        // unhandled.
        if (e.Key == Key.F2 && DataContext is VendasCaixaViewModel vm && vm.PodeConfirmarPagamento)
        {
            // Handled must be set before the await, because after the await the event has already
            // finished routing.
            e.Handled = true;
            await vm.ConfirmarPagamentoAsync();
        }
    }

    private void AoAbrirAcoes(object? sender, RoutedEventArgs e)
    {
        // The property pattern both checks that the sender is a Button and reads its Flyout. If no
        // flyout is attached, the click does nothing.
        if (sender is Button { Flyout: FlyoutBase flyout } botao)
            AbrirAcoesVenda(flyout, botao);
    }

    private Control CriarLinhaVenda()
    {
        var linha = new Border();
        linha.Classes.Add("linhaVenda");
        // The class "par" is on while Par is true and is removed when Par becomes false.
        // "cancelada" works the same way with Cancelada.
        linha.BindClass("par", new Binding("Par"), null);
        linha.BindClass("cancelada", new Binding("Cancelada"), null);

        // The summary takes all width left over after the fixed 100-pixel actions column.
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("*,100") };
        linha.Child = grade;
        // Neither inner grid calls Grid.SetColumn, so both land in column 0, one on top of the
        // other.
        grade.Children.Add(CriarLinhaPadrao());
        grade.Children.Add(CriarLinhaEstreita());
        grade.Children.Add(CriarCelulaAcoes());
        return linha;
    }

    private static Grid CriarLinhaPadrao()
    {
        // There are eight columns, and only the client column (index 2) stretches. Each Celula
        // call below targets one of the indexes 0 to 7.
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("132,142,*,134,104,116,160,126") };
        grade.Classes.Add("linhaPadrao");

        var cupom = Texto("NumeroCupom", "Cupom {0}");
        cupom.FontWeight = FontWeight.SemiBold;
        var dataHora = Rotulo(Texto("DataHoraTexto"));
        dataHora.TextWrapping = TextWrapping.Wrap;
        // The first cell is built without the "celulaSeparada" class, unlike the seven cells after
        // it.
        grade.Children.Add(Celula(0, false, Pilha(cupom, dataHora)));

        grade.Children.Add(Celula(1, true, Pilha(Texto("OperadorNome"), Rotulo(Texto("NumeroCaixa", "Caixa {0}")))));

        var cliente = Texto("ClienteNome");
        cliente.TextTrimming = TextTrimming.CharacterEllipsis;
        cliente.FontWeight = FontWeight.SemiBold;
        grade.Children.Add(Celula(2, true, Pilha(cliente, Rotulo(Texto("ClienteDocumento")))));

        var pagamento = Texto("FormaPagamento");
        pagamento.FontSize = 10;
        // The situation chip sits under the payment method. In the narrow layout it moves to the
        // right-hand chip stack instead.
        var pilhaPagamento = Pilha(pagamento, ChipSituacao());
        pilhaPagamento.Spacing = 3;
        grade.Children.Add(Celula(3, true, pilhaPagamento));

        var itens = Texto("QuantidadeItensTexto");
        itens.HorizontalAlignment = HorizontalAlignment.Right;
        itens.VerticalAlignment = VerticalAlignment.Center;
        grade.Children.Add(Celula(4, true, itens));

        var total = Texto("TotalTexto");
        total.HorizontalAlignment = HorizontalAlignment.Right;
        total.VerticalAlignment = VerticalAlignment.Center;
        Recurso(total, "PdvTotalNumero");
        total.FontWeight = FontWeight.Bold;
        grade.Children.Add(Celula(5, true, total));

        var pilhaFiscal = Pilha(ChipFiscal(), ChipNfe());
        pilhaFiscal.Spacing = 3;
        grade.Children.Add(Celula(6, true, pilhaFiscal));

        var sincronizacao = Texto("SincronizacaoTexto");
        sincronizacao.TextTrimming = TextTrimming.CharacterEllipsis;
        var sincronizacaoDetalhe = Rotulo(Texto("SincronizacaoDetalhe"));
        sincronizacaoDetalhe.TextTrimming = TextTrimming.CharacterEllipsis;
        grade.Children.Add(Celula(7, true, Pilha(sincronizacao, sincronizacaoDetalhe)));

        return grade;
    }

    private static Grid CriarLinhaEstreita()
    {
        // The narrow layout keeps only two columns: a stretching summary and a fixed 150-pixel
        // column for the total and the chips.
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("*,150") };
        grade.Classes.Add("linhaEstreita");

        var cupom = Texto("NumeroCupom", "Cupom {0}");
        cupom.FontWeight = FontWeight.Bold;
        var dataHora = Rotulo(Texto("DataHoraTexto"));
        dataHora.VerticalAlignment = VerticalAlignment.Center;
        var cabecalho = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { cupom, dataHora }
        };

        var cliente = Texto("ClienteNome");
        cliente.TextTrimming = TextTrimming.CharacterEllipsis;

        var detalhes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children =
            {
                Rotulo(Texto("OperadorNome")),
                Rotulo(Texto("NumeroCaixa", "Caixa {0}")),
                Rotulo(Texto("FormaPagamento"))
            }
        };

        var resumo = Pilha(cabecalho, cliente, detalhes);
        resumo.Spacing = 2;
        grade.Children.Add(Celula(0, false, resumo));

        var total = Texto("TotalTexto");
        total.HorizontalAlignment = HorizontalAlignment.Right;
        Recurso(total, "PdvTotalNumero");
        total.FontWeight = FontWeight.Bold;
        total.FontSize = 13;

        var situacao = ChipSituacao();
        situacao.HorizontalAlignment = HorizontalAlignment.Right;
        var fiscal = ChipFiscal();
        fiscal.HorizontalAlignment = HorizontalAlignment.Right;
        var nfe = ChipNfe();
        nfe.HorizontalAlignment = HorizontalAlignment.Right;
        // This StackPanel keeps the default vertical orientation, so the three chips stack
        // downward in the narrow layout.
        var chips = new StackPanel { Spacing = 3, Children = { situacao, fiscal, nfe } };

        var valores = Pilha(total, chips);
        valores.HorizontalAlignment = HorizontalAlignment.Right;
        valores.Spacing = 3;
        grade.Children.Add(Celula(1, true, valores));

        return grade;
    }

    private Border CriarCelulaAcoes()
    {
        var celula = new Border();
        // The actions cell goes in column 1 of the outer grid from CriarLinhaVenda, the 100-pixel
        // column.
        Grid.SetColumn(celula, 1);
        celula.Classes.Add("celulaSeparada");

        var botao = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "AÇÕES" },
                    new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M3 6l5 5 5-5") }
                }
            }
        };
        botao.Classes.Add("acao");
        botao.Classes.Add("secundaria");
        botao.Classes.Add("acoesLinha");
        // The button's own DataContext is the row item, so it reaches PodeAbrirAcoes on the
        // window's DataContext through $parent[Window].
        botao.Bind(InputElement.IsEnabledProperty, new Binding("$parent[Window].DataContext.PodeAbrirAcoes"));
        botao.Click += AoAbrirAcoes;
        // For a NumeroCupom of 57 the tooltip reads "Ações do cupom 57".
        botao.Bind(ToolTip.TipProperty, new Binding("NumeroCupom") { StringFormat = "Ações do cupom {0}" });

        celula.Child = botao;
        return celula;
    }

    private static Border Celula(int coluna, bool separada, Control conteudo)
    {
        var celula = new Border();
        Grid.SetColumn(celula, coluna);
        celula.Classes.Add("celula");
        if (separada)
            celula.Classes.Add("celulaSeparada");
        celula.Child = conteudo;
        return celula;
    }

    private static StackPanel Pilha(params Control[] filhos)
    {
        var pilha = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        pilha.Children.AddRange(filhos);
        return pilha;
    }

    /// <summary>
    /// The indexer with ! assigns a binding instead of a value. With a null format the raw value is
    /// shown, while "Cupom {0}" turns 57 into "Cupom 57".
    /// </summary>
    private static TextBlock Texto(string caminho, string? formato = null) =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding(caminho) { StringFormat = formato } };

    private static TextBlock Rotulo(TextBlock texto)
    {
        texto.FontSize = 9.5;
        Recurso(texto, "PdvRotulo");
        return texto;
    }

    /// <summary>
    /// The brush comes from a resource observable, so the foreground follows the resource if it
    /// changes after the control is built.
    /// </summary>
    private static void Recurso(TextBlock texto, string chave) =>
        texto.Bind(TextBlock.ForegroundProperty, texto.GetResourceObservable(chave));

    private static Border Chip(TextBlock texto)
    {
        var chip = new Border();
        chip.Classes.Add("chip");
        chip.Child = texto;
        return chip;
    }

    private static Border ChipSituacao()
    {
        var chip = Chip(Texto("SituacaoTexto"));
        chip.BindClass("cancelado", new Binding("Cancelada"), null);
        return chip;
    }

    private static Border ChipFiscal()
    {
        var texto = Texto("FiscalTexto");
        texto.TextWrapping = TextWrapping.Wrap;
        var chip = Chip(texto);
        chip.BindClass("pendente", new Binding("FiscalPendente"), null);
        return chip;
    }

    private static Border ChipNfe()
    {
        var texto = Texto("NfeTexto");
        texto.TextWrapping = TextWrapping.Wrap;
        var chip = Chip(texto);
        chip.Classes.Add("chipNfe");
        chip.BindClass("pendente", new Binding("NfePendente"), null);
        chip.BindClass("cancelado", new Binding("NfeCancelada"), null);
        // Only the NF-e chip can hide; it is hidden whenever TemNfe is false. It can carry
        // "pendente" and "cancelado" at once if both source values are true.
        chip.Bind(Visual.IsVisibleProperty, new Binding("TemNfe"));
        chip.Bind(ToolTip.TipProperty, new Binding("NfeDica"));
        return chip;
    }
}
