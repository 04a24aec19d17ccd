/*
 * Builds, in code instead of markup, the visual for one row of the service-order list. The row is
 * a bordered eight-column grid, and its text, tooltip, chip visibility and chip style all come
 * from bindings against the row's data context. CriarLinhaOrdemServico assembles the row and uses
 * CriarColuna for each plain text cell. The grid's Loaded event is routed to AoCarregarColunas in
 * the same window class.
 */
namespace Pdv.App.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class ImportarOrdemServicoWindow : Window {

        /// <summary>
        /// Returns a new, unattached control on each call, so every row gets its own tree. Every
        /// binding resolves against whatever DataContext the host assigns to the returned border.
        /// </summary>
        private Control CriarLinhaOrdemServico() {
            var linha = new Border();
            linha.Classes.Add("linha");
            linha.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

            var colunas = new Grid();
            linha.Child = colunas;
            colunas.Classes.Add("colunas");
            // The six fixed columns total 618 px, and the seven 12 px gaps add 84, so 702 px are
            // fixed. The two star columns split the rest equally: a 1000 px row leaves 149 px each
            // for the OperadorCriacao and TelefoneCliente cells.
            colunas.ColumnDefinitions = new ColumnDefinitions {
                new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(96, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(92, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)),
            };
            // Because handledEventsToo is false, AoCarregarColunas is not called if Loaded has
            // already been marked handled.
            colunas.AddHandler(Control.LoadedEvent, new EventHandler<RoutedEventArgs>(AoCarregarColunas), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            colunas.ColumnSpacing = 12;

            var titulo = CriarColuna(0, "Titulo");
            titulo.FontSize = 13;
            titulo.FontWeight = FontWeight.SemiBold;
            titulo.TextTrimming = TextTrimming.CharacterEllipsis;
            titulo.VerticalAlignment = VerticalAlignment.Center;
            colunas.Children.Add(titulo);

            // Column 1 holds a vertical stack rather than a single text cell, so it is placed by
            // hand instead of through CriarColuna.
            var chips = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4,
            };
            Grid.SetColumn(chips, 1);
            colunas.Children.Add(chips);

            var chipGrade = new Border();
            chipGrade.Classes.Add("chipGrade");
            // Adds the "recusado" class while GradeRecusada is true, so styles can recolor the
            // chip without a second control.
            chipGrade.BindClass("recusado", new Binding("GradeRecusada"), null);
            var textoGrade = new TextBlock {
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            textoGrade.Bind(TextBlock.TextProperty, new Binding("GradeTexto"));
            chipGrade.Child = textoGrade;
            chips.Children.Add(chipGrade);

            var chipNaoEnviada = new Border();
            chipNaoEnviada.Classes.Add("chipGrade");
            chipNaoEnviada.Classes.Add("naoEnviada");
            // Hidden unless HasPedidoPendente is true. Its tooltip and text are fixed rather than
            // bound.
            chipNaoEnviada.Bind(Visual.IsVisibleProperty, new Binding("HasPedidoPendente"));
            ToolTip.SetTip(chipNaoEnviada, "Alteração deste caixa que ainda não subiu ao ERP");
            chipNaoEnviada.Child = new TextBlock { Text = "NÃO ENVIADA" };
            chips.Children.Add(chipNaoEnviada);

            var dataEntrada = CriarColuna(2, "DataEntradaTexto");
            dataEntrada.FontSize = 11.5;
            dataEntrada.VerticalAlignment = VerticalAlignment.Center;
            colunas.Children.Add(dataEntrada);

            var operador = CriarColuna(3, "OperadorCriacao");
            operador.FontSize = 12.5;
            operador.FontWeight = FontWeight.SemiBold;
            operador.TextTrimming = TextTrimming.CharacterEllipsis;
            operador.VerticalAlignment = VerticalAlignment.Center;
            colunas.Children.Add(operador);

            var telefone = CriarColuna(4, "TelefoneCliente");
            telefone.FontSize = 11.5;
            telefone.TextTrimming = TextTrimming.CharacterEllipsis;
            telefone.VerticalAlignment = VerticalAlignment.Center;
            colunas.Children.Add(telefone);

            var observacoes = CriarColuna(5, "Observacoes");
            observacoes.FontSize = 11.5;
            observacoes.TextTrimming = TextTrimming.CharacterEllipsis;
            observacoes.VerticalAlignment = VerticalAlignment.Center;
            colunas.Children.Add(observacoes);

            var dataAgendada = CriarColuna(6, "DataAgendadaTexto");
            dataAgendada.FontSize = 11.5;
            dataAgendada.TextTrimming = TextTrimming.CharacterEllipsis;
            dataAgendada.VerticalAlignment = VerticalAlignment.Center;
            colunas.Children.Add(dataAgendada);

            var total = CriarColuna(7, "TotalTexto");
            total.Classes.Add("numero");
            total.FontWeight = FontWeight.Bold;
            // Binding to the resource observable makes the color follow later changes to
            // PdvTotalNumero instead of reading it once.
            total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("PdvTotalNumero"));
            colunas.Children.Add(total);

            return linha;
        }

        /// <summary>
        /// Only positions and binds the cell. Callers must still add it to the grid and apply their
        /// own font and trimming settings.
        /// </summary>
        private static TextBlock CriarColuna(int coluna, string caminho) {
            var texto = new TextBlock();
            Grid.SetColumn(texto, coluna);
            texto.Bind(TextBlock.TextProperty, new Binding(caminho));
            return texto;
        }
    }
}
