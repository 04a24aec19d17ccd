/*
 * Shows a person lookup for a balance query. The autocomplete field CampoCliente gets its
 * suggestions from the Buscador delegate. Picking a person stores it on the view model and then
 * awaits PessoaEscolhida. Enter prints and Escape closes the window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ConsultaSaldoWindow : Window
{
    public Func<string, Task<IEnumerable<object>>>? Buscador { get; set; }

    public Func<Task>? PessoaEscolhida { get; set; }

    public ConsultaSaldoWindow()
    {
        InitializeComponent();

        Opened += (_, _) => CampoCliente.Focus();
        KeyDown += AoTeclar;

        // O eco do texto da pessoa já escolhida não dispara uma nova busca.
        CampoCliente.AsyncPopulator = async (texto, ct) =>
        {
            // With no Buscador set, the field gets no suggestions.
            if (Buscador is null) return [];
            string? escolhido = (CampoCliente.SelectedItem as PessoaAmigavel)?.Pessoa.Nome;
            if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoCliente.IsDropDownOpen))
            {
                // Throwing cancels this population, so the echoed text of the chosen person starts
                // no search.
                throw new TaskCanceledException();
            }
            var resultados = await Buscador(texto ?? "");
            // Busca que chegou depois de uma escolha no combo não sobrescreve a
            // pessoa selecionada.
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text,
                CampoCliente.SelectedItem))
            {
                // The results are thrown away when the field has changed while the search awaited.
                throw new TaskCanceledException();
            }
            return resultados;
        };
    }

    private ConsultaSaldoViewModel? Vm => DataContext as ConsultaSaldoViewModel;

    private async void AoEscolherPessoa(object? r, SelectionChangedEventArgs e)
    {
        if (Vm is null || CampoCliente.SelectedItem is not PessoaAmigavel escolhido) return;

        // The flag is cleared before the new person is set, so the previous person's balance is
        // not taken as loaded.
        Vm.TemSaldoCarregado = false;
        Vm.Pessoa = escolhido.Pessoa;

        if (PessoaEscolhida is not null) await PessoaEscolhida();
    }

    private async void AoImprimir(object? r, RoutedEventArgs e)
        => await (Vm?.PedirImpressaoAsync() ?? Task.CompletedTask);

    private void ImprimirPeloEnter(KeyEventArgs e)
    {
        // Enter prints only when the field still shows the chosen person's exact name. Edited or
        // half-typed text does nothing.
        if (Vm is not { PodeImprimir: true } || CampoCliente.Text != Vm.NomePessoa) return;
        // The key is marked handled even for auto-repeats, so holding Enter prints once.
        e.Handled = true;
        if (Pdv.App.Teclado.TeclasPresas.EhRepeticao(e)) return;
        AoImprimir(this, e);
    }

    private void AoVoltar(object? r, RoutedEventArgs e) => Close();

    private void AoListarTodos(object? r, RoutedEventArgs e)
    {
        // An empty field just opens the list; otherwise the text is cleared.
        if (string.IsNullOrEmpty(CampoCliente.Text))
        {
            CampoCliente.IsDropDownOpen = true;
        }
        else
        {
            CampoCliente.Text = "";
        }
    }

    private void AoTeclar(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ImprimirPeloEnter(e);
            return;
        }

        if (e.Key != Key.Escape) return;
        Close();
        // Only Escape reaches here; other keys are left unhandled.
        e.Handled = true;
    }
}
