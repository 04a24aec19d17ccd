using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;

namespace Pdv.App.ViewModels;

/// <summary>
/// Estado do card de Funções do caixa: o estado do caixa (aberto/fechado) e as datas das
/// últimas cargas do banco. Cargas e operações são repassadas a quem assinar os eventos.
/// </summary>
public partial class FuncoesCaixaViewModel : ViewModelBase
{
    /// <summary>Cultura usada para formatar as datas de carga; vazio é "nunca".</summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Every property that reads CaixaAberto is listed here; a new one that is left off will not
    /// refresh in the bound view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CaixaFechado)), NotifyPropertyChangedFor(nameof(EstadoCaixa)), NotifyPropertyChangedFor(nameof(DetalheCaixa)), NotifyPropertyChangedFor(nameof(PodeAbrirCaixa)), NotifyPropertyChangedFor(nameof(PodeOperarCaixaAberto))] private bool _caixaAberto;
    [ObservableProperty] private string _operador = "";
    /// <summary>
    /// "nunca" is also what FormatarDataCarga returns for null, so these show the same text before
    /// and after an empty load.
    /// </summary>
    [ObservableProperty] private string _ultimaProdutos = "nunca";
    [ObservableProperty] private string _ultimaClientes = "nunca";
    [ObservableProperty] private string _ultimaConfiguracao = "nunca";
    [ObservableProperty] private string _ultimaBalanca = "nunca";
    /// <summary>Carga em andamento.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Ocupado)), NotifyPropertyChangedFor(nameof(PodeInteragir)), NotifyPropertyChangedFor(nameof(PodeAbrirCaixa)), NotifyPropertyChangedFor(nameof(PodeOperarCaixaAberto))] private bool _carregandoCarga;
    /// <summary>Operação de caixa em andamento; desarma os botões.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Ocupado)), NotifyPropertyChangedFor(nameof(PodeInteragir)), NotifyPropertyChangedFor(nameof(PodeAbrirCaixa)), NotifyPropertyChangedFor(nameof(PodeOperarCaixaAberto))] private bool _operacaoEmAndamento;

    /// <summary>Carga ou operação em andamento mantém os botões desarmados.</summary>
    public bool Ocupado => CarregandoCarga || OperacaoEmAndamento;
    /// <summary>
    /// Both busy flags notify this and the two Pode properties, so the buttons re-enable when the
    /// later flag clears.
    /// </summary>
    public bool PodeInteragir => !Ocupado;
    public bool PodeAbrirCaixa => CaixaFechado && PodeInteragir;
    public bool PodeOperarCaixaAberto => CaixaAberto && PodeInteragir;

    /// <summary>Avisos curtos de carga/caixa; o bool indica se é erro.</summary>
    public Func<string, bool, Task>? AvisoPedido { get; set; }

    /// <summary>Pedidos de carga e de operação de caixa, atendidos por quem assinar.</summary>
    public event Func<TipoCarga, Task>? CargaPedida;
    public event Func<string, Task>? OperacaoPedida;

    public bool CaixaFechado => !CaixaAberto;
    public string EstadoCaixa => CaixaAberto ? "CAIXA ABERTO" : "CAIXA FECHADO";
    public string DetalheCaixa => CaixaAberto ? "Operações liberadas." : "Abra o caixa para começar a vender.";

    public async Task PedirCargaAsync(TipoCarga tipo)
    {
        // A request made while busy is dropped with no warning, since the buttons are already
        // disabled.
        if (Ocupado) return;
        if (CargaPedida is null) { await AvisarErroAsync("A carga ainda não está disponível."); return; }
        // With several subscribers, all of them run but only the Task from the last one is
        // awaited.
        await CargaPedida(tipo);
    }

    public async Task PedirOperacaoAsync(string nome)
    {
        if (Ocupado) return;
        // The operation name is put at the start of the message, so it must read as the subject of
        // the sentence.
        if (OperacaoPedida is null) { await AvisarErroAsync($"{nome} não está disponível."); return; }
        await OperacaoPedida(nome);
    }

    /// <summary>
    /// Preenche as datas a partir dos parâmetros do PDV; recarregar sempre pelo banco evita
    /// mostrar uma data antiga depois de uma carga concluída.
    /// </summary>
    public void CarregarDatas(ParametrosPdv configPdv)
    {
        ArgumentNullException.ThrowIfNull(configPdv);
        UltimaProdutos = FormatarDataCarga(configPdv.Data("dta_ultima_carga_produto"));
        UltimaClientes = FormatarDataCarga(configPdv.Data("dta_ultima_carga_cliente"));
        UltimaConfiguracao = FormatarDataCarga(configPdv.Data("dta_alteracao"));
        UltimaBalanca = FormatarDataCarga(configPdv.Data("dta_ultima_carga_balanca"));
    }

    public Task AvisarSucessoAsync(string texto) => AvisarAsync(texto, false);
    public Task AvisarErroAsync(string texto) => AvisarAsync(texto, true);
    /// <summary>
    /// The task is discarded, so the caller does not wait for the warning and its exceptions are
    /// not seen here.
    /// </summary>
    public void AvisarErro(string texto)
    { _ = AvisarErroAsync(texto); }

    /// <summary>
    /// Blank text or no subscriber completes at once and shows nothing.
    /// </summary>
    private Task AvisarAsync(string texto, bool ehErro)
        => !string.IsNullOrWhiteSpace(texto) && AvisoPedido is not null
            ? AvisoPedido(texto, ehErro) : Task.CompletedTask;

    /// <summary>
    /// Shows day/month and 24-hour time without the year, such as 09:05 at five past nine; null
    /// gives "nunca".
    /// </summary>
    public static string FormatarDataCarga(DateTime? data) => data?.ToString("dd/MM HH:mm", PtBr) ?? "nunca";
}
