/*
 * Handles part of a pre-sale window: opening customer registration, removing items, running an
 * action after committing the edit in a focused item cell, and building a row showing a customer's
 * initials badge and name. Cell-bound actions go through ComCelulaAplicadaAsync, which runs
 * EditarCampo on the focused item TextBox, skips the action if a modal opened or editing stopped,
 * and calls VoltarACelula with the same item either way.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.Auth;
using Pdv.App.Dialogos;
using Pdv.App.Servicos;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class PreVendaWindow : Window
{
    private async Task AbrirCadastroCliente()
    {
        await Executar(CadastrarCliente);
        // Focus returns to the customer field only if the window is still shown and editable after
        // the registration call.
        if (IsVisible && Vm?.PodeEditar == true)
            CampoCliente.Focus();
    }

    private async void AplicarCelula_Click(object? sender, RoutedEventArgs e) =>
        await ComCelulaAplicadaAsync(ConcluirEdicao);

    private async void RemoverItem_Click(object? s, RoutedEventArgs e)
    {
        if (Vm?.PodeEditar != true || s is not Control { DataContext: ItemOrcamentoTela i })
            return;

        // With no Remover delegate set, the view model removes the item directly; otherwise the
        // delegate runs through Executar.
        if (Remover == null)
            Vm.Remover(i);
        else
            await Executar(() => Remover(i));

        CampoProduto.Focus();
    }

    private async Task ComCelulaAplicadaAsync(Func<Task> acao)
    {
        if (Travada || _modalAberto)
            return;

        // Finds the item-bound TextBox holding keyboard focus in the item list; if focus is
        // elsewhere, campo and item stay null, no edit is applied, and acao still runs.
        var campo = ListaItens.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(t => t.IsKeyboardFocusWithin && t.DataContext is ItemOrcamentoTela);
        var item = campo?.DataContext as ItemOrcamentoTela;
        var desconto = campo?.Classes.Contains("descontoItem") ?? false;

        if (campo != null && Vm?.PodeEditar == true)
        {
            // The modal count is taken before the edit, so a different count afterward means the
            // edit opened a dialog and acao is skipped.
            var modais = DialogoModal.ModaisJaAbertos(this);
            await EditarCampo(campo, desconto);
            if (DialogoModal.ModaisJaAbertos(this) != modais || !IsVisible || Vm?.PodeEditar != true)
            {
                VoltarACelula(item, desconto);
                return;
            }
        }

        await acao();
        VoltarACelula(item, desconto);
    }

    private static Control CriarLinhaComSelo()
    {
        var linha = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Avalonia.Thickness(0, 2, 0, 2)
        };

        var selo = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new Avalonia.CornerRadius(13)
        };
        // Brushes come from resource observables, so the badge follows changes to those resources.
        selo.Bind(Border.BackgroundProperty, selo.GetResourceObservable("PdvRosaSuave"));

        var textoSelo = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // These bindings resolve against the row's DataContext, which must expose Iniciais and
        // Cliente.Nome.
        textoSelo.Bind(TextBlock.TextProperty, new Binding("Iniciais"));
        textoSelo.Bind(TextBlock.ForegroundProperty, textoSelo.GetResourceObservable("PdvMarcaRosa"));
        selo.Child = textoSelo;
        linha.Children.Add(selo);

        var legenda = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        legenda.Bind(TextBlock.TextProperty, new Binding("Cliente.Nome"));
        linha.Children.Add(legenda);

        return linha;
    }
}
