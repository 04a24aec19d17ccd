using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;

namespace Pdv.App.ViewModels;

public partial class RecebimentoViewModel : ViewModelBase
{
    /// <summary>
    /// A fixed culture keeps dates as dd/MM and totals with a decimal comma, e.g. 1.234,50,
    /// whatever the machine's settings are.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    [ObservableProperty] private string codCliente = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemCliente))]
    [NotifyPropertyChangedFor(nameof(NomeCliente))]
    private ClienteFinanceiro? cliente;

    [ObservableProperty] private string emissaoDe = "";
    [ObservableProperty] private string emissaoAte = "";
    [ObservableProperty] private bool apenasVencidos;
    [ObservableProperty] private string taxasTexto = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemTitulos))]
    private int qtdTitulos;

    /// <summary>
    /// This starts as "0,00", which is what N2 in pt-BR gives for zero, so the screen shows the
    /// same thing before and after the first search.
    /// </summary>
    [ObservableProperty] private string totalSelecionadoTexto = "0,00";
    [ObservableProperty] private bool ocupado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemAviso))]
    private string? aviso = "";

    [ObservableProperty] private bool avisoEhErro;

    /// <summary>Os títulos em aberto.</summary>
    public ObservableCollection<TituloRecebimentoItem> Titulos { get; } = new();

    /// <summary>O cliente foi lido.</summary>
    public bool TemCliente => Cliente is not null;

    /// <summary>Nome do cliente lido.</summary>
    public string NomeCliente => Cliente?.Nome ?? "";

    /// <summary>Há títulos nesta busca.</summary>
    public bool TemTitulos => QtdTitulos > 0;

    /// <summary>Há um aviso para mostrar.</summary>
    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    /// <summary>Quanto vale o que está marcado.</summary>
    public decimal TotalSelecionado
        => Titulos.Where(t => t.Selecionado).Sum(t => t.Saldo);

    /// <summary>
    /// Mostra os títulos que vieram da busca; cada marcação recalcula o total.
    /// </summary>
    public void MostrarTitulos(IEnumerable<TituloRecebimentoItem> itens)
    {
        Titulos.Clear();
        foreach (var item in itens)
        {
            // Each item reports its own tick, so the total follows every single toggle without
            // rebuilding the list.
            item.SelecaoMudou += AtualizarTotal;
            Titulos.Add(item);
        }
        // Setting this also raises TemTitulos, because of the attribute on the field.
        QtdTitulos = Titulos.Count;
        // A new search replaces the list, so the total is recalculated even when nothing comes
        // ticked.
        AtualizarTotal();
    }

    /// <summary>Recalcula o “TOTAL SELECIONADO”.</summary>
    public void AtualizarTotal()
        => TotalSelecionadoTexto = TotalSelecionado.ToString("N2", PtBr);

    /// <summary>“Marcar todos” / “Desmarcar todos”.</summary>
    public void MarcarTodos(bool marcado)
    {
        foreach (var t in Titulos)
            t.Selecionado = marcado;
        // The total is recalculated once after the loop, on top of any per-item notifications.
        AtualizarTotal();
    }

    /// <summary>
    /// Os limites do intervalo de emissão — «Data Inicial» e «Data Final»; um
    /// campo vazio ou inválido não limita nada.
    /// </summary>
    public (DateTime? De, DateTime? Ate) JanelaEmissao()
    {
        // Only day/month/year with four digits is accepted. An empty, partial or impossible date
        // gives null, so that end of the range is left open.
        static DateTime? Le(string texto)
            => DateTime.TryParseExact(texto.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy" },
                                      PtBr, DateTimeStyles.None,
                                      out var data) ? data : null;
        return (Le(EmissaoDe), Le(EmissaoAte));
    }

    /// <summary>
    /// Pedidos da tela, atendidos por quem abriu a janela.
    /// </summary>
    public event Func<Task>? BuscaTitulosPedida;
    public event Func<Task>? QuitacaoPedida;
    public event Func<Task>? ExtratoPedido;
    public event Func<Task>? ExtratoWhatsAppPedido;

    /// <summary>
    /// With no handler attached, these return a completed task, so the button does nothing.
    /// </summary>
    public Task PedirBuscaTitulosAsync() => BuscaTitulosPedida?.Invoke() ?? Task.CompletedTask;
    public Task PedirQuitacaoAsync() => QuitacaoPedida?.Invoke() ?? Task.CompletedTask;
    public Task PedirExtratoAsync() => ExtratoPedido?.Invoke() ?? Task.CompletedTask;
    public Task PedirExtratoWhatsAppAsync() => ExtratoWhatsAppPedido?.Invoke() ?? Task.CompletedTask;

    /// <summary>Mostra o aviso como erro.</summary>
    public void AvisarErro(string texto)
    {
        Aviso = texto;
        AvisoEhErro = true;
    }

    public void AvisarSucesso(string texto)
    {
        Aviso = texto;
        AvisoEhErro = false;
    }
}
