/*
 * Lets the operator pick this terminal's cash register. It lists the store's active non-mobile
 * registers from the server, falls back to the locally stored list, and switches to typed entry
 * when neither list has any. CarregarAsync fills the list and sets the status, warning and manual
 * mode, so it must run before Confirmar has anything to choose. Confirmar raises Escolheu with the
 * chosen or typed number, and Cancelar raises Cancelou. The view model keeps no record of the
 * choice itself.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pdv.Dados.Repositorios;
using Pdv.Sync.Api;

namespace Pdv.App.ViewModels;

/// <summary>
/// Escolha do caixa da loja para este terminal.
/// </summary>
public partial class SelecionarCaixaViewModel : ViewModelBase
{
    private readonly ServicoPdv? _api;
    private readonly PdvRepositorio? _local;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    /// <summary>
    /// This is the register the terminal already uses; Preencher marks it and selects it first.
    /// </summary>
    private readonly int _caixaAtual;

    public ObservableCollection<CaixaEscolhivel> Caixas { get; } = new();

    [ObservableProperty] private CaixaEscolhivel? selecionado;
    [ObservableProperty] private bool carregando;
    [ObservableProperty] private string situacao = "";
    [ObservableProperty] private bool temAviso;
    [ObservableProperty] private string aviso = "";

    /// <summary>Quando não há caixa para escolher — o operador informa o número.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemLista))] private bool modoManual;
    public bool TemLista => !ModoManual;
    [ObservableProperty] private string numeroManual = "";

    public event Action<int>? Escolheu;
    public event Action? Cancelou;

    /// <summary>Parameterless ctor — used by the Avalonia designer.</summary>
    public SelecionarCaixaViewModel() { }

    public SelecionarCaixaViewModel(ServicoPdv? api, PdvRepositorio? local,
                                         int codEmpresa, int codLoja, int caixaAtual)
    {
        _api = api;
        _local = local;
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _caixaAtual = caixaAtual;
    }

    [RelayCommand]
    public async Task CarregarAsync()
    {
        Carregando = true;
        TemAviso = false;
        Situacao = "Consultando o servidor…";
        // Clearing first makes each load replace the previous list instead of adding to it.
        Caixas.Clear();

        try
        {
            if (_api is not null)
            {
                var resp = await _api.ListarAsync();
                if (resp.Ok)
                {
                    // Mobile registers are counted only to explain an empty or shorter list; they
                    // are never offered for selection.
                    var mobiles = resp.Caixas.Where(c => c.Ativo && c.EhMobile).ToList();
                    var caixas = resp.Caixas
                        .Where(c => c.Ativo && !c.EhMobile)
                        .ToList();

                    Preencher(caixas.Select(c => (c.NumPdv, c.UltimoCupomNfce)));

                    if (Caixas.Count > 0)
                    {
                        ModoManual = false;
                        Situacao = mobiles.Count > 0
                            ? $"{Caixas.Count} caixa(s) no ERP · {mobiles.Count} mobile não listado(s)"
                            : $"{Caixas.Count} caixa(s) cadastrado(s) no ERP";
                        // Returning here skips the local list; the finally block still clears
                        // Carregando.
                        return;
                    }

                    // When there are only mobile registers, the warning explains this and the
                    // method returns without reading the local list. Caixas stays empty and manual
                    // mode keeps its previous value.
                    if (mobiles.Count > 0)
                    {
                        Avisar(
                            $"Esta loja tem {mobiles.Count} caixa(s), mas todos são do tipo " +
                            "MOBILE. Cadastre um PDV do tipo PADRÃO no ERP para este terminal.");
                        return;
                    }

                    // The server answered but offered nothing usable, so the local list is tried
                    // after this warning.
                    Avisar("O ERP respondeu, mas não há caixa cadastrado e ativo para esta " +
                           "loja. Cadastre o PDV no ERP.");
                }
                else
                    Avisar(resp.Erro + " Mostrando os caixas da última carga.");
            }

            // Reached when there is no server client, when the server reported an error, or when
            // it had no active registers of either type.
            await CarregarDoLocalAsync();
        }
        finally
        {
            Carregando = false;
        }
    }

    private async Task CarregarDoLocalAsync()
    {
        // Without a local repository only the status is set; manual mode is not turned on.
        if (_local is null) { Situacao = "Nenhum caixa disponível."; return; }
        var locais = await _local.ListarAsync(_codEmpresa, _codLoja);
        Preencher(locais
            .Where(c => c.Ativo && !c.EhMobile)
            .Select(c => (c.NumPdv, c.UltimoCupomNfce)));

        if (Caixas.Count > 0)
        {
            Situacao = $"{Caixas.Count} caixa(s) da última carga";
            ModoManual = false;
            return;
        }

        // Sem lista de nenhum lado: o operador informa o número.
        ModoManual = true;
        Situacao = "Nenhum caixa disponível para escolher.";
        Avisar(
            "Não foi possível consultar o ERP e este terminal ainda não recebeu carga. " +
            "Informe o número do caixa manualmente — confira no cadastro do ERP antes, porque " +
            "um número inexistente faz a carga voltar vazia.");
    }

    private void Preencher(IEnumerable<(int num, int ultimoFiscal)> origem)
    {
        // Entries are sorted by number. The register matching the current one is selected,
        // otherwise the lowest number. Example: registers 3, 1, 2 with current 2 show as 1, 2, 3
        // with 2 selected; with current 5, register 1 is selected.
        foreach (var (num, ultimoFiscal) in origem.OrderBy(c => c.num))
            Caixas.Add(new CaixaEscolhivel(num, ultimoFiscal, num == _caixaAtual));
        // Já marca o caixa atual.
        Selecionado = Caixas.FirstOrDefault(c => c.Atual) ?? Caixas.FirstOrDefault();
    }

    private void Avisar(string texto)
    {
        Aviso = texto;
        TemAviso = true;
    }

    [RelayCommand]
    private void Confirmar()
    {
        if (ModoManual)
        {
            // The typed number must parse as an integer above zero; "0", "-1", blank or
            // non-numeric text only shows a warning.
            if (int.TryParse(NumeroManual?.Trim(), out var manual) && manual > 0)
                Escolheu?.Invoke(manual);
            else
                Avisar("Informe um número de caixa válido.");
            return;
        }
        // In list mode, confirming with no selection does nothing.
        if (Selecionado is not null) Escolheu?.Invoke(Selecionado.NumPdv);
    }

    [RelayCommand]
    private void Cancelar() => Cancelou?.Invoke();
}
