using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ContingenciaWindow : Window
{
    private ContingenciaViewModel? Vm => DataContext as ContingenciaViewModel;

    /// <summary>
    /// Lê as notas em contingência do banco. Quem decide o que é "pendente"
    /// e de onde os dados vêm é a quem chama — a janela só desenha.
    /// </summary>
    public Func<Task<IReadOnlyList<ContingenciaGradeItem>>>? Buscador { get; set; }

    public event Func<Task>? PediuEnviar;
    public event Func<ContingenciaGradeItem, Task>? PediuCorrigir;

    public ContingenciaWindow()
    {
        InitializeComponent();
        Opened += AoAbrir;
        KeyDown += AoTeclar;
        Closing += AoFechando;
    }

    private void AoAbrir(object? a, EventArgs b)
    {
        BotaoEnviar.Focus();
    }

    /// <summary>
    /// Relê o banco e repopula a grade.
    /// </summary>
    public async Task RecarregarAsync()
    {
        if (Vm is null || Buscador is null) return;
        try
        {
            var linhas = await Buscador();
            Vm.Linhas.Clear();
            foreach (var l in linhas) Vm.Linhas.Add(l);
            Vm.TotalTexto = linhas.Count == 0 ? "" : linhas.Count == 1 ? "1 NFC-e aguardando" : $"{linhas.Count} NFC-e aguardando";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Vm.AvisarErro("Falha ao ler as notas em contingência: " + ex.Message);
        }
    }

    private async void AoEnviar(object? r, RoutedEventArgs e) => await (PediuEnviar?.Invoke() ?? Task.CompletedTask);

    /// Duplo clique numa linha pede a correção dos itens dela.
    private async void AoDuploClique(object? r, TappedEventArgs e)
    {
        if (Grade.SelectedItem is ContingenciaGradeItem linha)
            await (PediuCorrigir?.Invoke(linha) ?? Task.CompletedTask);
    }

    private async void AoTeclar(object? r, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Fechar();
                break;
            case Key.F3:
                e.Handled = true;
                await (PediuEnviar?.Invoke() ?? Task.CompletedTask);
                break;
        }
    }

    private void AoVoltar(object? r, RoutedEventArgs e) => Fechar();

    private void Fechar()
    {
        if (Vm?.Ocupado == true)
        {
            Vm.AvisarSucesso("Aguarde o envio terminar…");
            return;
        }
        Close();
    }

    private void AoFechando(object? a, WindowClosingEventArgs e)
    {
        if (Vm?.Ocupado != true) return;
        e.Cancel = true;
    }
}
