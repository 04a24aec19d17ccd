/*
 * Handles the main window's keyboard-shortcut actions and builds its operator header in code.
 * DespacharAtalhoAsync first notifies AoDespachar listeners. Unless the configuration screen is in
 * use, it then awaits the matching operation on Venda or calls the AbrirFuncoesCaixa callback.
 * Failures are shown on the sale's message strip instead of escaping. MontarCabecalhoOperador
 * builds a logo-and-text grid whose controls bind by name to TemLogo, Logo, OperadorNoCaixa and
 * Chips on the inherited DataContext.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;
using Pdv.Dados;
using Pdv.Fiscal;
using Pdv.Nucleo;
using Pdv.Nucleo.Atalhos;
using SkiaSharp;

namespace Pdv.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Being async void, callers cannot await or observe this method, so errors from the awaited
    /// operations are caught below rather than propagated.
    /// </summary>
    private async void DespacharAtalhoAsync(AcaoPdv acao)
    {
        // Listeners are notified before the configuration check, so they see every action,
        // including those pressed while configuring.
        AoDespachar?.Invoke(acao);
        // Em modo de configuração a tecla não altera a venda.
        if (_configuracaoEmUso) return;

        try
        {
            // Actions without a case do nothing, and each case is skipped when its target (Venda
            // or AbrirFuncoesCaixa) is null.
            switch (acao)
            {
                // CancelarCupom only clears the entry fields synchronously; the CancelarVenda
                // action is the one that calls CancelarCupomAsync.
                case AcaoPdv.CancelarCupom:
                    if (Venda is not null) Venda.LimparCampos();
                    break;
                case AcaoPdv.AbrirFinalizacao:
                    if (Venda is not null) await Venda.AbrirFinalizacaoAsync();
                    break;
                case AcaoPdv.FuncoesCaixa:
                    // The callback receives this window, which the Favoritos, product, exchange,
                    // sales and loyalty calls below also receive.
                    if (AbrirFuncoesCaixa is not null) await AbrirFuncoesCaixa(this);
                    break;
                case AcaoPdv.AbrirVendas:
                    if (Venda is not null) await Venda.AbrirOrcamentoAsync();
                    break;
                case AcaoPdv.PreVenda:
                    if (Venda is not null) await Venda.AbrirPreVendaAsync();
                    break;
                case AcaoPdv.AbrirConsignado:
                    if (Venda is not null) await Venda.AbrirConsignadoAsync();
                    break;
                case AcaoPdv.OrdemServico:
                    if (Venda is not null) await Venda.AbrirOrdemServicoAsync();
                    break;
                case AcaoPdv.CancelarVenda:
                    if (Venda is not null) await Venda.CancelarCupomAsync();
                    break;
                case AcaoPdv.EmEspera:
                    if (Venda is not null) await Venda.SalvarEmEsperaAsync();
                    break;
                case AcaoPdv.Favoritos:
                    if (Venda is not null) await Venda.AbrirFavoritosAsync(this);
                    break;
                case AcaoPdv.ConsultarProduto:
                    if (Venda is not null) await Venda.AbrirTabelaProdutosAsync(this);
                    break;
                case AcaoPdv.TrocaItem:
                    if (Venda is not null) await Venda.AbrirTrocaAsync(this);
                    break;
                case AcaoPdv.Vendas:
                    if (Venda is not null) await Venda.AbrirVendasAsync(this);
                    break;
                case AcaoPdv.ClienteFidelidade:
                    if (Venda is not null) await Venda.AbrirClienteFidelidadeAsync(this);
                    break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Um atalho que lança (ex.: serviço indisponível) não pode derrubar a
            // UI. Mostra a falha na faixa de mensagem da venda.
            if (DataContext is VendaViewModel vm)
            {
                // The error is written only when the DataContext is a VendaViewModel; otherwise it
                // is swallowed without any visible message.
                vm.MensagemEhErro = true;
                vm.Mensagem = "Não foi possível executar a ação: " + ex.Message;
            }
        }
    }

    // Cabeçalho do operador: logo do comércio (46×46) à esquerda e, ao lado,
    // o texto do operador seguido dos chips de status em fita.
    private Control MontarCabecalhoOperador()
    {
        // The Auto column sizes to the logo and the star column gives the remaining width to the
        // operator text and chips.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(2, 5, 2, 5),
        };

        var logo = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0),
        };
        // When TemLogo is false the border takes no space, so the Auto column collapses and its
        // 9-pixel right margin goes with it.
        logo.Bind(Visual.IsVisibleProperty, new Binding("TemLogo"));

        var imagem = new Image();
        imagem.Bind(Image.SourceProperty, new Binding("Logo"));
        // UniformToFill with the border's ClipToBounds crops the image to fill the rounded 46×46
        // square without distortion.
        imagem.Stretch = Stretch.UniformToFill;
        logo.Child = imagem;
        grade.Children.Add(logo);

        var coluna = new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 5,
        };
        Grid.SetColumn(coluna, 1);

        var operador = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        operador.Bind(TextBlock.TextProperty, new Binding("OperadorNoCaixa"));
        coluna.Children.Add(operador);

        // A WrapPanel lets the chips flow onto new rows when the column is narrow; each ChipInfo
        // item is rendered by MontarChip.
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<ChipInfo>((chip, _) => MontarChip(chip)),
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        coluna.Children.Add(chips);

        grade.Children.Add(coluna);
        return grade;
    }
}
