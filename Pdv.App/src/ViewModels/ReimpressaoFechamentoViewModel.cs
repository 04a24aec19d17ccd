using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;

namespace Pdv.App.ViewModels;

/// <summary>Uma linha da grade: o turno e o que a grade mostra dele.</summary>
public sealed class TurnoReimpressaoItem
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public TurnoReimpressaoItem(AberturaParaReimpressao turno) => Turno = turno;

    public AberturaParaReimpressao Turno { get; }

    public string AberturaTexto => Turno.Abertura.ToString("dd/MM/yyyy HH:mm:ss", PtBr);
    public string FechamentoTexto => Turno.Fechamento?.ToString("dd/MM/yyyy HH:mm:ss", PtBr) ?? "";
    public string Usuario => Turno.Usuario;

    /// <summary>
    /// The three columns are joined into a single text for places that show the item as plain text.
    /// </summary>
    public override string ToString() => $"{AberturaTexto} · {FechamentoTexto} · {Usuario}";
}

/// <summary>
/// A janela de reimpressão do fechamento: busca os turnos de um período e
/// reimprime o turno escolhido.
/// </summary>
public partial class ReimpressaoFechamentoViewModel : ViewModelBase
{
    public const string DatasObrigatorias = "Obrigatório informar Data Inicial e Final";
    public const string NenhumEncontrado = "Nenhum registro encontrado";

    private static readonly CultureInfo PtBr = new("pt-BR");
    private static readonly string[] FormatosData = { "dd/MM/yyyy", "d/M/yyyy" };

    [ObservableProperty] private string dataInicialTexto = "";
    [ObservableProperty] private string dataFinalTexto = "";
    [ObservableProperty] private TurnoReimpressaoItem? linhaSelecionada;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Livre))]
    private bool ocupado;

    /// <summary>Livre enquanto não busca nem imprime — os botões desabilitam fora disso.</summary>
    public bool Livre => !Ocupado;

    /// <summary>Os turnos da grade.</summary>
    public ObservableCollection<TurnoReimpressaoItem> Linhas { get; } = new();

    /// <summary>O aviso de validação — na tela um diálogo.</summary>
    public Func<string, Task>? AvisoPedido { get; set; }

    /// <summary>
    /// Busca os fechamentos no período. Lança em caso de falha.
    /// </summary>
    public Func<DateTime, DateTime, Task<IReadOnlyList<AberturaParaReimpressao>>>? Buscar { get; set; }

    /// <summary>
    /// Confirma o turno escolhido e reimprime o fechamento.
    /// </summary>
    public Func<AberturaParaReimpressao, Task>? Confirmar { get; set; }

    /// <summary>
    /// A blank text, or no handler attached, returns without showing anything.
    /// </summary>
    public Task AvisarAsync(string texto)
        => string.IsNullOrWhiteSpace(texto) || AvisoPedido is null
            ? Task.CompletedTask
            : AvisoPedido(texto);

    /// <summary>Mostra um aviso sem esperar a tela fechar — para reportar a ação de um evento.</summary>
    public void Avisar(string texto) => _ = AvisarAsync(texto);

    /// <summary>
    /// Busca os fechamentos no período e mostra-os: valida as datas
    /// (<see cref="DatasObrigatorias"/>), busca, preenche a grade e avisa
    /// <see cref="NenhumEncontrado"/> quando não há nada. Ocupado, não faz nada.
    /// </summary>
    public async Task PedirBuscaAsync()
    {
        // This guard stops a second search starting while one is still running. It also stops a
        // search when no search function has been set.
        if (Ocupado || Buscar is null)
            return;
        // Empty fields are checked before parsing, so the user gets the "required" message rather
        // than "invalid date".
        if (DataInicialTexto.Trim().Length == 0 || DataFinalTexto.Trim().Length == 0)
        {
            await AvisarAsync(DatasObrigatorias);
            return;
        }
        if (!TentarLerData(DataInicialTexto, out var desde))
        {
            await AvisarAsync("Data inicial inválida. Informe uma data no formato dd/mm/aaaa.");
            return;
        }
        if (!TentarLerData(DataFinalTexto, out var ate))
        {
            await AvisarAsync("Data final inválida. Informe uma data no formato dd/mm/aaaa.");
            return;
        }

        // The window is disabled only during the search itself. Validation messages above are
        // shown while it is still free.
        Ocupado = true;
        IReadOnlyList<AberturaParaReimpressao>? turnos = null;
        string? falha = null;
        try
        {
            turnos = await Buscar(desde, ate);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            falha = "Não consegui buscar os fechamentos: " + ex.Message;
        }
        finally
        {
            // This runs in finally, so the window is enabled again even when the search throws.
            Ocupado = false;
        }

        // The message is awaited only after Ocupado has been cleared, so the dialog appears over a
        // window that is enabled again.
        if (falha is not null)
        {
            await AvisarAsync(falha);
            return;
        }
        // A null result is handled the same as an empty one, which leads to the "nothing found"
        // message.
        MostrarTurnos(turnos ?? Array.Empty<AberturaParaReimpressao>());
        if (Linhas.Count == 0)
            await AvisarAsync(NenhumEncontrado);
    }

    /// <summary>Mostra os turnos na grade e escolhe o último.</summary>
    public void MostrarTurnos(IReadOnlyList<AberturaParaReimpressao> turnos)
    {
        Linhas.Clear();
        foreach (var turno in turnos)
            Linhas.Add(new TurnoReimpressaoItem(turno));
        // The last row is selected when there are rows. An empty grid clears any earlier
        // selection.
        LinhaSelecionada = Linhas.Count > 0 ? Linhas[^1] : null;
    }

    /// <summary>
    /// Confirma o turno escolhido — desabilita a janela enquanto reimprime.
    /// </summary>
    public async Task PedirConfirmacaoAsync()
    {
        if (Ocupado || Confirmar is null)
            return;
        // The flag is reset in finally, so a failed reprint does not leave the window disabled.
        Ocupado = true;
        try
        {
            await Confirmar(LinhaSelecionada?.Turno!);
        }
        finally
        {
            Ocupado = false;
        }
    }

    /// <summary>
    /// Lê uma data em <c>dd/MM/yyyy</c> ou <c>d/M/yyyy</c>.
    /// </summary>
    private static bool TentarLerData(string texto, out DateTime data)
        => DateTime.TryParseExact(texto.Trim(), FormatosData, PtBr, DateTimeStyles.None, out data);
}
