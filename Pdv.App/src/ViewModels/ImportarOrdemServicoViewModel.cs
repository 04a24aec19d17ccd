using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// Estado e regras da tela de importar ordem de serviço. A tela cuida da aparência e sabe falar
/// com o ERP; o que interessa aqui — o que é uma linha, como a lista se ordena, quando uma busca
/// conta como encontrada — mora aqui, à vista e testável.
/// </summary>
public partial class ImportarOrdemServicoViewModel : ViewModelBase
{
    /// <summary>Mensagem da área de resultado quando a busca nada trouxe.</summary>
    public const string MsgNenhumRegistro = "Nenhum registro encontrado, conforme criterios de pesquisa";

    /// <summary>Mensagem da área de resultado enquanto a consulta vai ao ERP.</summary>
    public const string TextoBuscando = "Consultando as ordens de serviço…";
    /// <summary>
    /// Message shown while the items of the chosen order are being fetched.
    /// </summary>
    public const string TextoConfirmando = "Buscando os itens da OS…";

    /// <summary>Dica da deixa vazia antes da busca, em cada redação da tela.</summary>
    public const string DicaVaziaGeral = "Informe os filtros e pressione ENTER no Nº OS, ou clique em Buscar.";
    /// <summary>
    /// Hint used in workshop mode, where ENTER on the vehicle field starts the search instead of
    /// the order number field.
    /// </summary>
    public const string DicaVaziaOficina = "Informe os filtros e pressione ENTER no VEÍCULO, ou clique em Buscar.";

    /// <summary>
    /// Uses the current date as the reference for the default month.
    /// </summary>
    public ImportarOrdemServicoViewModel() : this(DateTime.Today) { }

    /// <summary>
    /// The same instance lives for the whole screen; Trocar only changes its contents.
    /// </summary>
    public ObservableCollection<LinhaOrdemServicoImportar> Ordens { get; } = new();

    /// <param name="hoje">Referência do mês padrão do filtro. Injetado para a regra poder ser
    /// exercitada em data fixa.</param>
    public ImportarOrdemServicoViewModel(DateTime hoje)
    {
        Inicio = new DateTime(hoje.Year, hoje.Month, 1);
        // Last day of the reference month: for 15 Feb 2024, Inicio is 1 Feb and Fim is 1 Mar minus
        // one day, which is 29 Feb.
        Fim = Inicio.Value.AddMonths(1).AddDays(-1);

        // Ordens is never replaced, only cleared and refilled, so SemResultados and TemLinhas must
        // be raised on every change for the bindings to update.
        Ordens.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SemResultados));
            OnPropertyChanged(nameof(TemLinhas));
        };
    }

    /// <summary>Uma busca está em curso.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SemResultados), nameof(PodeFiltrar), nameof(PodeFiltrarPeriodo))]
    public partial bool Ocupado { get; set; }

    /// <summary>Mensagem à espera da busca.</summary>
    [ObservableProperty] public partial string TextoOcupado { get; set; } = TextoBuscando;

    /// <summary>Uma busca já correu e trouxe resultados.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeFiltrar), nameof(PodeFiltrarPeriodo))]
    public partial bool Consultado { get; set; }

    /// <summary>Período do filtro; o padrão é o mês de referência.</summary>
    [ObservableProperty] public partial DateTime? Inicio { get; set; }
    /// <summary>
    /// End of the period; starts as the last day of the reference month.
    /// </summary>
    [ObservableProperty] public partial DateTime? Fim { get; set; }

    [ObservableProperty] public partial ClienteAmigavel? Cliente { get; set; }

    /// <summary>Número da O/S como foi digitado. <see cref="NumeroOs"/> é o número na forma que a
    /// consulta entende.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumeroOs), nameof(PodeFiltrarPeriodo))]
    public partial string Numero { get; set; } = "";

    /// <summary>Modo oficina: o equipamento da O/S é um veículo.</summary>
    public bool Oficina { get; init; }

    /// <summary>
    /// Veículo escolhido na lista. Só vale enquanto o texto digitado confere com ele; ver
    /// <see cref="CodVeiculoEscolhido"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CodVeiculoEscolhido), nameof(VeiculoOrfao))]
    public partial VeiculoOficina? Veiculo { get; set; }

    /// <summary>Texto digitado no campo do veículo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CodVeiculoEscolhido), nameof(VeiculoOrfao), nameof(DicaVeiculo))]
    public partial string? VeiculoTexto { get; set; } = "";

    /// <summary>O texto digitado, ou a dica do campo quando não há texto.</summary>
    public string DicaVeiculo => string.IsNullOrWhiteSpace(VeiculoTexto)
        ? "Placa, marca ou modelo (2 letras ou mais); a seta lista os veículos da loja"
        : VeiculoTexto.Trim();

    /// <summary>
    /// Código do veículo escolhido. Só vale no modo oficina e quando o texto confere com a
    /// descrição do item escolhido; senão, zero.
    /// </summary>
    public long CodVeiculoEscolhido => Oficina && Veiculo?.Id > 0 && (VeiculoTexto ?? "").Trim() == Veiculo.Descricao.Trim()
        ? Veiculo.Id
        : 0;

    /// <summary>
    /// Há texto digitado no campo do veículo, mas ele não confere com nenhum veículo escolhido.
    /// </summary>
    public bool VeiculoOrfao => Oficina && (VeiculoTexto ?? "").Trim().Length > 0 && CodVeiculoEscolhido == 0;

    /// <summary>Título do campo do equipamento: na oficina, o veículo.</summary>
    public string TituloEquipamento => Oficina ? "VEÍCULO" : "EQUIPAMENTO";

    /// <summary>Dica da deixa vazia, conforme o modo da tela.</summary>
    public string DicaVazia => Oficina ? DicaVaziaOficina : DicaVaziaGeral;

    /// <summary>Aviso sobre a busca; <see cref="LimparPesquisa"/> o apaga.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemAviso))]
    public partial string? Aviso { get; set; } = "";

    /// <summary>
    /// Whitespace-only text counts as no warning.
    /// </summary>
    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    /// <summary>A linha aberta no painel de importar. Nula quando o grid está vazio.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AtualTexto), nameof(TemAtual))]
    public partial LinhaOrdemServicoImportar? Atual { get; set; }

    /// <summary>Resumo da busca na barra lateral: "12 ordem(ns) de serviço", ou nada.</summary>
    [ObservableProperty] public partial string Situacao { get; set; } = "";

    /// <summary>O número digitado, quando é um inteiro positivo.</summary>
    public long? NumeroOs => long.TryParse((Numero ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0
        ? n
        : null;

    /// <summary>
    /// Empty while a search is running does not count as "no results", so the no-records message
    /// stays hidden while Ocupado is true.
    /// </summary>
    public bool SemResultados => !Ocupado && Ordens.Count == 0;

    /// <summary>Filtros editáveis: nenhuma busca em curso e nenhum resultado na tela.</summary>
    public bool PodeFiltrar => !Ocupado && !Consultado;

    /// <summary>O número da O/S dispensa o período.</summary>
    public bool PodeFiltrarPeriodo => PodeFiltrar && !NumeroOs.HasValue;

    public bool TemLinhas => Ordens.Count > 0;

    /// <summary>O filtro da consulta: o período, o cliente escolhido, o número e o veículo escolhido.</summary>
    public FiltroOrdensServico Filtro => new(Inicio, Fim, Cliente?.Cliente.CodPessoa, NumeroOs,
        CodVeiculoEscolhido > 0 ? CodVeiculoEscolhido : null);

    public bool TemAtual => Atual is not null;

    /// <summary>Cabeçalho do painel: número e total da O/S aberta.</summary>
    public string AtualTexto => Atual is { } l ? $"OS nº {l.Numero} · {l.Total}" : "";

    /// <summary>
    /// Troca o conteúdo da lista pelo resultado da busca, na ordem em que chegou.
    /// </summary>
    public bool AplicarResultado(IReadOnlyList<OrdemServicoResumo> lista)
    {
        ArgumentNullException.ThrowIfNull(lista);

        // Rows are built in the order the list arrived, with no sorting; Oficina is passed so each
        // row knows the workshop mode.
        Trocar(lista.Select(o => new LinhaOrdemServicoImportar(o, Oficina)).ToList());

        // Consultado is set only when rows came back, so an empty result leaves the filters
        // editable through PodeFiltrar.
        Consultado = Ordens.Count > 0;
        Situacao = Consultado ? $"{Ordens.Count} ordem(ns) de serviço" : "";
        return Consultado;
    }

    /// <summary>
    /// Limpa os filtros e esvazia a lista. <see cref="Ocupado"/> não muda.
    /// </summary>
    public void LimparPesquisa()
    {
        // The list is emptied first, so Atual becomes null before the filters are cleared.
        Trocar([]);

        Consultado = false;

        Cliente = null;
        Veiculo = null;
        VeiculoTexto = "";

        Numero = "";
        // The period is left empty here, unlike the constructor, which starts it at the current
        // month.
        Inicio = null;
        Fim = null;

        Situacao = "";
        Aviso = "";
    }

    /// <summary>Reordena o que está na tela, sem nova ida à base; a linha atual continua atual
    /// quando segue na lista.</summary>
    public void Ordenar<TChave>(System.Func<LinhaOrdemServicoImportar, TChave> chave)
    {
        ArgumentNullException.ThrowIfNull(chave);

        var atual = Atual;
        // The sorted list is copied with ToList before Trocar clears Ordens, because OrderBy is
        // lazy and would otherwise read the collection while it is being emptied.
        Trocar(Ordens.OrderBy(chave).ToList());
        // Restores the previously open row only when it is still in the list; otherwise the first
        // row is used, or null when the list is empty. Trocar already set Atual to the first row,
        // so this line undoes that.
        Atual = atual is not null && Ordens.Contains(atual) ? atual : Ordens.FirstOrDefault();
    }

    private void Trocar(IReadOnlyList<LinhaOrdemServicoImportar> linhas)
    {
        // Clear and add one by one keeps the same collection instance bound to the grid; each Add
        // raises CollectionChanged and notifies SemResultados and TemLinhas again.
        Ordens.Clear();

        foreach (var l in linhas)
            Ordens.Add(l);

        // The first row becomes the open row after every swap; on an empty list this sets Atual to
        // null, which clears AtualTexto and TemAtual.
        Atual = Ordens.FirstOrDefault();
    }
}

/// <summary>
/// Uma pré-venda da lista do "Buscar Pré-Venda": o resumo simples, mais a seleção que decide o que
/// entra na venda.
/// </summary>
public sealed partial class LinhaPreVendaImportar : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public LinhaPreVendaImportar(OrcamentoResumo preVenda)
    {
        // The row requires a pre-sale; passing null throws at once instead of failing later in
        // NumeroNoErp.
        ArgumentNullException.ThrowIfNull(preVenda);

        PreVenda = preVenda;
    }

    public OrcamentoResumo PreVenda { get; }

    /// <summary>Número da pré-venda no ERP; "—" quando não há.</summary>
    public string NumeroNoErp => PreVenda.CodVendaErp > 0
        ? PreVenda.CodVendaErp.ToString(CultureInfo.InvariantCulture)
        : "—";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] public partial bool Selecionado { get; set; }

    /// <summary>Avisa a lista quando uma linha muda de seleção.</summary>
    public event System.Action? SelecaoMudou;

    /// <summary>
    /// Raised on every change, whether the row is checked or unchecked; listeners must read
    /// Selecionado to know the new state.
    /// </summary>
    partial void OnSelecionadoChanged(bool value) => SelecaoMudou?.Invoke();
}
