/*
 * Holds the editable state of one service order (OS) screen: header choices, device or vehicle
 * data, a pending product entry row, and the list of lines. Typed text is parsed in pt-BR. Amounts
 * are rounded with RoundAbnt, and every change to the lines ends in AtualizarTotais, which raises
 * change notifications for the computed totals. Lines come from CarregarEdicao (an existing OS),
 * CopiarCarrinho (a sale cart), or the entry row (PrepararEntrada, ValidarEntrada, NovaLinha,
 * Adicionar). MontarDocumento checks everything and builds the record to save. Each lookup field
 * keeps both a selected object and its typed text; a typed text that no longer matches the
 * selection counts as not existing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

public sealed partial class OrdemServicoViewModel : ViewModelBase
{
    /// <summary>
    /// In pt-BR the comma is the decimal separator and the dot groups thousands, so "1.234,56"
    /// reads as 1234.56. All parsing and money formatting here use this culture.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    public const string MsgProdutoNaoExiste = "Produto informado não existe.";
	public const string MsgProdutoNaoInformado = "Produto não informado.";
	public const string MsgTotalInvalido = "Valor Total nao pode ser zero ou negativo";
	public const string MsgQuantidadeInvalida = "Quantidade do Item nao pode ser zero ou negativo";
	public const string MsgUnitarioInvalido = "Valor Unitario nao pode ser zero ou negativo";
	public const string MsgResponsavelObrigatorio = "Obrigatório informar Responsavel!";
	public const string MsgAbaixoDoMinimo = "Não permitido vender abaixo do valor de venda!";
	public const string MsgEstoqueInsuficiente = "Estoque Insuficiente para vender esse produto! Estoque Atual: ";
	public const string MsgNenhumProdutoEncontrado = "Nenhum Produto encontrado!";
	public const string MsgQuantidadeGrade = "Não permitido quantidade do produto menor ou igual a zero!";
	/// <summary>
	/// Upper limit checked by DefinirQuantidade and ValidarEntrada. It matches the number quoted in
	/// MsgQuantidadeMaxima.
	/// </summary>
	private static readonly decimal QuantidadeMaxima = 99999999m;
	public const string MsgLiquidoInvalido = "Valor Liquido nao pode ser negativo ou zerado";
	public const string MsgSemItens = "Obrigatorio ter ao menos um item inserido!";
	public const string MsgDataInicial = "Obrigatorio informar Data Inicial!";
	public const string MsgDataFinal = "Obrigatorio informar Data Final!";
	public const string MsgTotalLiquido = "Total Liquido tem que ser Maior que zero!";
	public const string MsgVendedorObrigatorio = "Obrigatório informar Vendedor!";
	public const string MsgQuantidadeMaxima = "Não permite quantidade do produto maior que 99999999!";
	public const string MsgClienteNaoExiste = "Cliente informado não existe.";
	public const string MsgVendedorNaoExiste = "Vendedor informado não existe.";
	public const string MsgStatusNaoExiste = "Status informado não existe.";
	public const string MsgGarantiaNaoExiste = "Garantia informada não existe.";
	public const string MsgResponsavelNaoExiste = "Responsável informado não existe.";
	public const string MsgPendentes = "Há OS não sincronizadas com o ERP.";
	public const string MsgFechar = "Voce tem certeza que deseja fechar a tela de Ordem de Serviços?";
	public const string TituloNovo = "ORDEM DE SERVIÇO";
	public const int MaxObservacao = 5000;
	public const int MaxEquipamento = 100;
	public const int MaxAcessorios = 200;
	public const int MaxDefeito = 1000;
    public const string MsgImportarComItens = "Tem uma OS em andamento sem salvar, caso queira continuar as alterações serão perdidas, deseja continuar?";
    public const string MsgKmMaximo = "KM nao pode ser maior que 1 milhão";
	public const string MsgVeiculoNaoExiste = "Veículo informado não existe.";
	/// <summary>
	/// Validar compares this with the length of KmTexto. OnKmTextoChanged keeps that text to digits
	/// only, so the limit counts digits.
	/// </summary>
	public const int MaxDigitosKm = 7;

	/// <summary>
	/// Set only when an OS is loaded on a vehicle screen. It holds the vehicle code whose text
	/// shows the NaoSincronizado placeholder. CodVeiculoEscolhido still accepts that code while the
	/// text is unchanged.
	/// </summary>
	private long _codVeiculoSemCadastro;
	/// <summary>
	/// The vehicle and km from the loaded OS. VeiculoParaGravar returns them unchanged when this
	/// screen does not show vehicle data, so saving keeps them.
	/// </summary>
	private long _codVeiculoDaOrigem;
	private decimal _kmDaOrigem;

	/// <summary>
	/// Each line in this list is subscribed to AoMudarItem by Adicionar or AdicionarVarios and
	/// unsubscribed by Remover or Limpar. Add or remove lines only through those methods, or the
	/// totals stop updating.
	/// </summary>
	public ObservableCollection<ItemOrcamentoTela> Itens { get; } = new();
	/// <summary>
	/// Vendedores, Status and Termos are filled from outside. CarregarEdicao searches them by code
	/// and falls back to a placeholder entry when no match is found.
	/// </summary>
	public ObservableCollection<VendedorAmigavel> Vendedores { get; } = new();
	public ObservableCollection<StatusAmigavel> Status { get; } = new();
	public ObservableCollection<TermoGarantiaAmigavel> Termos { get; } = new();

	public string TeclaAbertura { get; init; } = "F5";

	/// <summary>
	/// A permissão "obrigar vendedor": sem ela, escolher um é opcional (mas respeitada se informado).
	/// </summary>
	public bool ObrigarVendedor { get; init; }

	/// <summary>
	/// A permissão "obrigar responsável": sem ela, escolher um técnico vale por item, mas não é exigido.
	/// </summary>
	public bool ObrigarResponsavel { get; init; }

	/// <summary>
	/// Como essa OS se apresenta (aparelho, veículo ou outros).
	/// </summary>
	public EquipamentoOrdemServico Equipamento { get; init; }

	/// <summary>
	/// PodeFaturar also needs at least one line and the screen not being busy.
	/// </summary>
	public bool FaturarDisponivel { get; init; }

	/// <summary>
	/// Celular and Informatica show the device fields and Oficina shows the vehicle fields. Any
	/// other value shows only defect and accessories, per TituloEquipamento.
	/// </summary>
	public bool MostraAparelho => Equipamento is EquipamentoOrdemServico.Celular
		or EquipamentoOrdemServico.Informatica;

	public bool MostraVeiculo => Equipamento is EquipamentoOrdemServico.Oficina;

	public string TituloEquipamento => MostraVeiculo ? "DADOS DO VEÍCULO"
		: MostraAparelho ? "DADOS DO APARELHO" : "DEFEITO E ACESSÓRIOS";

	public string RotuloSerie => Equipamento == EquipamentoOrdemServico.Celular ? "SÉRIE / IMEI" : "SÉRIE";

	[ObservableProperty] private ClienteAmigavel? _cliente;
	[ObservableProperty] private VendedorAmigavel? _vendedorSelecionado;
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PodeEditarVendedor))]
	private bool _vendedorTravado;
	[ObservableProperty] private StatusAmigavel? _statusSelecionado;
	[ObservableProperty] private ResponsavelAmigavel? _responsavel;
	[ObservableProperty] private TermoGarantiaAmigavel? _termoGarantia;
	[ObservableProperty] private DateTime? _inicio;
	[ObservableProperty] private DateTime? _previsao;
	[ObservableProperty] private string _observacao = "";
	[ObservableProperty] private string _observacaoInterna = "";
	[ObservableProperty] private string _aparelho = "";
	[ObservableProperty] private string _marca = "";
	[ObservableProperty] private string _modelo = "";
	[ObservableProperty] private string _serie = "";
	[ObservableProperty] private string _senha = "";
	[ObservableProperty] private string _acessorios = "";
	[ObservableProperty] private string _defeito = "";

	/// <summary>
	/// A OS em edição (0 = nova).
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(EmEdicao), nameof(ModoTexto), nameof(Titulo))]
	private long _codOsEmEdicao;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(Titulo), nameof(ModoTexto))]
	private string _numeroEmEdicao = "";

	/// <summary>
	/// CodOsEmEdicao is set to the loaded OS code by CarregarEdicao and reset to 0 by
	/// LimparParaNovo. MontarDocumento passes it on, which tells the save whether this is a new OS
	/// or an edit.
	/// </summary>
	public bool EmEdicao => CodOsEmEdicao > 0;

	/// <summary>
	/// The number is shown only while editing and only when one was loaded; otherwise the plain
	/// title is used.
	/// </summary>
	public string Titulo => EmEdicao && NumeroEmEdicao.Length > 0
		? $"{TituloNovo} nº {NumeroEmEdicao}"
		: TituloNovo;

	public string ModoTexto => EmEdicao
		? "EDITANDO OS Nº " + NumeroEmEdicao
		: "Nova ordem de serviço";

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
	private string _codigoEntrada = "";

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemProdutoEntrada), nameof(TemEntradaPreparada))]
	private ProdutoAmigavel? _produtoEntrada;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
	private string _quantidadeEntrada = "1";

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
	private string _unitarioEntrada = "0,00";

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
	private string _totalEntrada = "0,00";

	/// <summary>
	/// True after RecalcularUnitarioEntrada, where the user typed the total and the unit price was
	/// derived from it. PrepararEntrada, RecalcularTotalEntrada and LimparEntrada set it back to
	/// false.
	/// </summary>
	public bool TotalEntradaDigitado { get; private set; }

	public bool TemProdutoEntrada => ProdutoEntrada is not null;

	/// <summary>
	/// True when any entry field differs from the defaults that LimparEntrada writes ("1", "0,00",
	/// no product, empty code).
	/// </summary>
	public bool TemEntradaPreparada => ProdutoEntrada is not null
		|| !string.IsNullOrWhiteSpace(CodigoEntrada)
		|| QuantidadeEntrada != "1"
		|| UnitarioEntrada != "0,00"
		|| TotalEntrada != "0,00";

	[ObservableProperty] private ItemOrcamentoTela? _itemSelecionado;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemPendentes))]
	private int _qtdPendentes;

	public bool TemPendentes => QtdPendentes > 0;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PodeEditar), nameof(PodeEditarVendedor), nameof(PodeImportar), nameof(PodeDesconto), nameof(PodeWhatsApp), nameof(PodeFaturar))]
	private bool _ocupado;

	[ObservableProperty] private string _situacao = "Nova ordem de serviço";

	/// <summary>
	/// Backed by a hand-written property so that TemErro is notified only when the text really
	/// changes. Most methods here report a failure by setting it and returning false, and clear it
	/// on success.
	/// </summary>
	private string _erro = "";

	public string Erro
	{
		get => _erro;
		private set
		{
			if (SetProperty(ref _erro, value))
				OnPropertyChanged(nameof(TemErro));
		}
	}

	public bool TemErro => !string.IsNullOrWhiteSpace(Erro);

	public bool PodeEditar => !Ocupado;
	public bool PodeEditarVendedor => !Ocupado && !VendedorTravado;
	public bool PodeImportar => !Ocupado;
	public bool PodeDesconto => !Ocupado;
	public bool PodeWhatsApp => !Ocupado;
	public bool PodeFaturar => FaturarDisponivel && !Ocupado && TemItens;

	public bool TemItens => Itens.Count > 0;
	public bool SemItens => !TemItens;

	/// <summary>
	/// Null becomes empty, and surrounding blanks are trimmed so that TemErro does not treat white
	/// space as an error.
	/// </summary>
	public void InformarErro(string? mensagem) => Erro = (mensagem ?? "").Trim();

	public void LimparErro() => Erro = "";

	/// <summary>
	/// These totals are computed on every read, not stored. AtualizarTotais raises their change
	/// events after each edit.
	/// </summary>
	public decimal TotalServicos => RoundAbnt.Arredondar(Itens.Where(i => i.EhServico).Sum(i => i.Total), 2);
	public decimal TotalProdutos => RoundAbnt.Arredondar(Itens.Where(i => !i.EhServico).Sum(i => i.Total), 2);
	/// <summary>
	/// Adds, per line, the discount that would be saved (ValoresParaGravar) and the spread order
	/// discount (DescontoVenda).
	/// </summary>
	public decimal TotalDesconto => RoundAbnt.Arredondar(Itens.Sum(i => ValoresParaGravar(i).Desconto + i.DescontoVenda), 2);
	public decimal TotalAcrescimo => RoundAbnt.Arredondar(Itens.Sum(i => i.AcrescimoVenda), 2);
	public decimal Total => RoundAbnt.Arredondar(Itens.Sum(i => i.Total), 2);

	public string TotalServicosTexto => Moeda(TotalServicos);
	public string TotalProdutosTexto => Moeda(TotalProdutos);
	public string TotalDescontoTexto => Moeda(TotalDesconto);
	public string TotalAcrescimoTexto => Moeda(TotalAcrescimo);
	public string TotalTexto => Moeda(Total);

	public int QuantidadeItens => Itens.Count;

	/// <summary>
	/// Example: two services and one product give "2 serviços · 1 produto".
	/// </summary>
	public string ResumoItensTexto
	{
		get
		{
			if (SemItens)
				return "Nenhum item na ordem de serviço";
			var servicos = Itens.Count(i => i.EhServico);
			var produtos = Itens.Count - servicos;
			return (servicos == 1 ? "1 serviço" : $"{servicos} serviços") + " · "
				+ (produtos == 1 ? "1 produto" : $"{produtos} produtos");
		}
	}

	/// <summary>
	/// Subscribing lets later edits made directly on the item (quantity, prices, discounts)
	/// recompute totals through AoMudarItem. The new line becomes the selection and any old error
	/// is cleared.
	/// </summary>
	public void Adicionar(ItemOrcamentoTela item)
	{
		ArgumentNullException.ThrowIfNull(item);
		Itens.Add(item);
		item.PropertyChanged += AoMudarItem;
		ItemSelecionado = item;
		Erro = "";
		AtualizarTotais();
	}

	/// <summary>
	/// The list is materialized by the caller or enumerated once here. Totals are recomputed only
	/// once, after the whole batch, and the last line added (or the last existing line) is
	/// selected.
	/// </summary>
	public void AdicionarVarios(IEnumerable<ItemOrcamentoTela> itens)
	{
		ArgumentNullException.ThrowIfNull(itens);
		foreach (var item in itens)
		{
			Itens.Add(item);
			item.PropertyChanged += AoMudarItem;
		}
		ItemSelecionado = Itens.LastOrDefault();
		Erro = "";
		AtualizarTotais();
	}

	/// <summary>
	/// An item that is not in the list is ignored with no side effects. Otherwise it is
	/// unsubscribed and the selection moves to the last remaining line, or to null when the list
	/// becomes empty.
	/// </summary>
	public void Remover(ItemOrcamentoTela item)
	{
		if (!Itens.Remove(item))
			return;
		item.PropertyChanged -= AoMudarItem;
		ItemSelecionado = Itens.LastOrDefault();
		Erro = "";
		AtualizarTotais();
	}

	/// <summary>
	/// The handlers are detached before Clear, because Clear does not give back the removed items
	/// to unsubscribe.
	/// </summary>
	public void Limpar()
	{
		foreach (var item in Itens)
			item.PropertyChanged -= AoMudarItem;
		Itens.Clear();
		ItemSelecionado = null;
		Erro = "";
		AtualizarTotais();
	}

	/// <summary>
	/// Each selection is cleared together with its typed text, so MontarDocumento will not report a
	/// leftover text as a missing record. Resetting CodOsEmEdicao to 0 makes the next save create a
	/// new OS.
	/// </summary>
	public void LimparParaNovo()
	{
		Limpar();
		LimparEntrada();
		ProdutoTexto = "";
		Cliente = null;
		ClienteTexto = "";
		VendedorSelecionado = null;
		VendedorTexto = "";
		VendedorTravado = false;
		StatusSelecionado = null;
		StatusTexto = "";
		Responsavel = null;
		ResponsavelTexto = "";
		TermoGarantia = null;
		GarantiaTexto = "";
		Observacao = "";
		ObservacaoInterna = "";
		Aparelho = "";
		this.Marca = "";
		Modelo = "";
		Serie = "";
		Senha = "";
		Acessorios = "";
		Defeito = "";
		LimparVeiculo();
		CodOsEmEdicao = 0;
		NumeroEmEdicao = "";
	}

	/// <summary>
	/// Returns false for a line not in the list. Unreadable, zero, negative or too large input
	/// resets the line to quantity 1 and sets an error. Valid input is rounded to 3 places.
	/// Example: "2,5" gives 2.5; "1,2345" fails TryLerQuantidade (four decimals) and the line falls
	/// back to 1.
	/// </summary>
	public bool DefinirQuantidade(ItemOrcamentoTela item, string? texto)
	{
		if (!Itens.Contains(item))
			return false;
		if (!TryLerQuantidade(texto, out var quantidade) || quantidade <= 0)
		{
			AplicarQuantidade(item, 1m);
			Erro = MsgQuantidadeGrade;
			return false;
		}
		if (quantidade > QuantidadeMaxima)
		{
			AplicarQuantidade(item, 1m);
			Erro = MsgQuantidadeMaxima;
			return false;
		}
		AplicarQuantidade(item, RoundAbnt.Arredondar(quantidade, 3));
		Erro = "";
		return true;
	}

	/// <summary>
	/// The spread order discount and surcharge are cleared only on a real change, because they were
	/// based on the old line value. The texts are restored and totals refreshed even when the value
	/// is unchanged, which is how an invalid entry gets replaced on screen.
	/// </summary>
	private void AplicarQuantidade(ItemOrcamentoTela item, decimal quantidade)
	{
		if (item.Quantidade != quantidade)
		{
			item.Quantidade = quantidade;
			ZerarRateio(item);
		}
		item.RestaurarTextos();
		AtualizarTotais();
	}

	/// <summary>
	/// Values are compared after rounding to 2 places. Unreadable text only restores the line, with
	/// no error set. A negative price or one below precoMinimo is rejected; a precoMinimo of 0 or
	/// less turns that check off, and zero itself is accepted. Example: with a minimum of 10,00,
	/// typing "9,99" fails with MsgAbaixoDoMinimo.
	/// </summary>
	public bool DefinirUnitario(ItemOrcamentoTela item, string? texto, decimal precoMinimo)
	{
		if (!Itens.Contains(item))
			return false;
		var atual = RoundAbnt.Arredondar(item.ValUnitarioBruto, 2);
		if (!TryLerValor(texto, out var unitario))
		{
			item.RestaurarTextos();
			return false;
		}
		unitario = RoundAbnt.Arredondar(unitario, 2);
		if (unitario < 0)
		{
			item.RestaurarTextos();
			Erro = MsgLiquidoInvalido;
			return false;
		}
		if (precoMinimo > 0 && unitario < precoMinimo)
		{
			item.RestaurarTextos();
			Erro = MsgAbaixoDoMinimo;
			return false;
		}
		// A new price replaces the line's own discount and any spread values, and marks the price
		// as fixed.
		if (unitario != atual)
		{
			item.ValUnitarioBruto = unitario;
			item.DescontoItem = 0m;
			item.PrecoFixo = true;
			ZerarRateio(item);
		}
		item.RestaurarTextos();
		Erro = "";
		AtualizarTotais();
		return true;
	}

	private static void ZerarRateio(ItemOrcamentoTela item)
	{
		item.DescontoVenda = 0m;
		item.AcrescimoVenda = 0m;
	}

	/// <summary>
	/// Reads a discount without applying it. Unreadable or negative text returns false with no
	/// error set. A positive discount that leaves the gross unit price at zero or less is rejected.
	/// Example: a gross price of 10,00 accepts 9,99 but rejects 10,00.
	/// </summary>
	public bool LerDescontoItem(ItemOrcamentoTela item, string? texto, out decimal desconto)
	{
		ArgumentNullException.ThrowIfNull(item);
		desconto = 0m;
		if (!Itens.Contains(item))
			return false;
		if (!TryLerValor(texto, out var valor) || valor < 0)
			return false;
		valor = RoundAbnt.Arredondar(valor, 2);
		if (valor > 0 && RoundAbnt.Arredondar(item.ValUnitarioBruto - valor, 2) <= 0)
		{
			Erro = MsgLiquidoInvalido;
			return false;
		}
		desconto = valor;
		Erro = "";
		return true;
	}

	/// <summary>
	/// Negative values and lines not in the list are refused. The spread values are reset only when
	/// the discount actually changes.
	/// </summary>
	public bool AplicarDescontoItem(ItemOrcamentoTela item, decimal desconto)
	{
		ArgumentNullException.ThrowIfNull(item);
		if (!Itens.Contains(item) || desconto < 0)
			return false;
		desconto = RoundAbnt.Arredondar(desconto, 2);
		if (item.DescontoItem != desconto)
		{
			item.DescontoItem = desconto;
			ZerarRateio(item);
		}
		item.RestaurarTextos();
		AtualizarTotais();
		return true;
	}

	/// <summary>
	/// The value is applied even when reading failed. In that case desconto is 0, so the line's
	/// discount is cleared, and the result of the read is still returned.
	/// </summary>
	public bool DefinirDescontoItem(ItemOrcamentoTela item, string? texto)
	{
		var lido = LerDescontoItem(item, texto, out var desconto);
		AplicarDescontoItem(item, desconto);
		return lido;
	}

	/// <summary>
	/// A null choice, or one with code 0 or less, clears the line's responsible person unless
	/// ObrigarResponsavel is set, in which case it fails with MsgResponsavelObrigatorio.
	/// </summary>
	public bool DefinirResponsavel(ItemOrcamentoTela item, ResponsavelAmigavel? escolhido)
	{
		ArgumentNullException.ThrowIfNull(item);
		if (!Itens.Contains(item))
			return false;
		var cod = escolhido?.Responsavel.CodPessoa ?? 0;
		if (cod <= 0 && ObrigarResponsavel)
		{
			Erro = MsgResponsavelObrigatorio;
			return false;
		}
		item.CodResponsavel = cod > 0 ? cod : 0;
		item.NomeResponsavel = cod > 0 ? escolhido!.Nome.Trim() : "";
		Erro = "";
		return true;
	}

	/// <summary>
	/// Decides what the typed cell text means. If it equals the chosen entry's name, that person is
	/// set (or kept if already set). An empty text clears the person, or succeeds at once when none
	/// is set. A text equal to the line's current name keeps it. Any other text is reported as not
	/// existing.
	/// </summary>
	public bool ConfirmarResponsavelDaLinha(ItemOrcamentoTela item, ResponsavelAmigavel? selecionado, string? texto)
	{
		ArgumentNullException.ThrowIfNull(item);
		var digitado = (texto ?? "").Trim();
		if (selecionado is not null && digitado == selecionado.Nome.Trim())
			return MesmoResponsavel(item, selecionado) || DefinirResponsavel(item, selecionado);
		if (digitado.Length == 0)
			return item.CodResponsavel <= 0 || DefinirResponsavel(item, null);
		if (digitado == NomeDoResponsavel(item))
			return true;
		Erro = MsgResponsavelNaoExiste;
		return false;
	}

	/// <summary>
	/// Escape always goes back to the line's stored name. Otherwise the cell goes back only when
	/// the text left after closing already equals that name.
	/// </summary>
	public static bool CelulaVoltaAoNomeDaLinha(bool esc, ItemOrcamentoTela item, string? textoDepoisDeFechar)
	{
		ArgumentNullException.ThrowIfNull(item);
		if (esc)
			return true;
		return (textoDepoisDeFechar ?? "").Trim() == NomeDoResponsavel(item);
	}

	/// <summary>
	/// A line without a code reads as having no name, even if old text is left in NomeResponsavel.
	/// </summary>
	public static string NomeDoResponsavel(ItemOrcamentoTela? item)
	{
		if (item is null || item.CodResponsavel <= 0)
			return "";
		return item.NomeResponsavel.Trim();
	}

	/// <summary>
	/// Needs both the code and the trimmed name to match; a renamed entry with the same code counts
	/// as different.
	/// </summary>
	public static bool MesmoResponsavel(ItemOrcamentoTela item, ResponsavelAmigavel escolhido)
	{
		ArgumentNullException.ThrowIfNull(item);
		ArgumentNullException.ThrowIfNull(escolhido);
		return escolhido.Responsavel.CodPessoa == item.CodResponsavel
			&& escolhido.Nome.Trim() == item.NomeResponsavel.Trim();
	}

	/// <summary>
	/// Unlike DefinirResponsavel, this neither checks list membership nor enforces
	/// ObrigarResponsavel, and it leaves Erro untouched. The name is kept only when the code is
	/// positive.
	/// </summary>
	public void AplicarDetalhe(ItemOrcamentoTela item, long codResponsavel, string? nomeResponsavel, string? problema, string? solucao)
	{
		ArgumentNullException.ThrowIfNull(item);
		item.CodResponsavel = codResponsavel > 0 ? codResponsavel : 0;
		item.NomeResponsavel = codResponsavel > 0 ? (nomeResponsavel ?? "").Trim() : "";
		item.Problema = (problema ?? "").Trim();
		item.Solucao = (solucao ?? "").Trim();
	}

	/// <summary>
	/// Counts the quantity of the same product already on the lines. Example: 3 units already
	/// listed plus 2 requested are checked as 5 against a stock of 4. On failure the check's
	/// message is placed in Erro.
	/// </summary>
	public bool EstoquePermite(long codPlu, decimal quantidade, decimal estoqueAtual)
	{
		var checagem = RegistroDeItem.EstoqueSuficiente(
			quantidade + Itens.Where(i => i.Produto.CodPlu == codPlu).Sum(i => i.Quantidade),
			estoqueAtual);
		if (checagem.Veredicto == VeredictoRegistro.Ok)
			return true;
		Erro = checagem.Mensagem;
		return false;
	}

	/// <summary>
	/// Totals are refreshed afterward because the helper changes prices on lines in place.
	/// </summary>
	public void AplicarPrecoPorQuantidade(long codPlu, long codPai, IReadOnlyList<FaixaPrecoQtd> faixas)
	{
		ItensDocumentoTela.AplicarPrecoPorQuantidade(Itens, codPlu, codPai, faixas);
		AtualizarTotais();
	}

	/// <summary>
	/// The three bases are the product subtotal, the service subtotal and the overall subtotal,
	/// each rounded to 2 places. RateioDaOrdemServico.Validar checks the requested discount and
	/// surcharge against them.
	/// </summary>
	public BasesRateioOs BasesDoRateio() => new(
		RoundAbnt.Arredondar(Itens.Where(i => !i.EhServico).Sum(i => i.Subtotal), 2),
		RoundAbnt.Arredondar(Itens.Where(i => i.EhServico).Sum(i => i.Subtotal), 2),
		RoundAbnt.Arredondar(Itens.Sum(i => i.Subtotal), 2));

	/// <summary>
	/// A validation problem is thrown rather than stored in Erro, so callers must catch it. Only
	/// the lines that RateioDaOrdemServico.Recebe accepts for this rateio (by EhServico) take part
	/// in the spread.
	/// </summary>
	public void RatearDescontoAcrescimo(RateioOs rateio, decimal valDesconto, decimal valAcrescimo)
	{
		var problema = RateioDaOrdemServico.Validar(BasesDoRateio(), rateio, valDesconto, valAcrescimo);
		if (problema != null)
			throw new InvalidOperationException(problema);
		ItensDocumentoTela.RatearDescontoAcrescimoNoSubconjunto(Itens, i => RateioDaOrdemServico.Recebe(rateio, i.EhServico), valDesconto, valAcrescimo);
		Erro = "";
		AtualizarTotais();
	}

	/// <summary>
	/// A negative price throws. The barcode is preferred as the shown code, with the internal code
	/// used when it is blank. Unit price and total both start at the price for quantity 1.
	/// </summary>
	public void PrepararEntrada(ProdutoAmigavel produto, decimal precoResolvido)
	{
		ArgumentNullException.ThrowIfNull(produto);
		if (precoResolvido < 0)
			throw new ArgumentOutOfRangeException(nameof(precoResolvido));
		var preco = RoundAbnt.Arredondar(precoResolvido, 2);
		ProdutoEntrada = produto;
		CodigoEntrada = !string.IsNullOrWhiteSpace(produto.Produto.CodEan)
			? produto.Produto.CodEan.Trim()
			: produto.Produto.CodInterno.Trim();
		QuantidadeEntrada = "1";
		UnitarioEntrada = FormatarValor(preco);
		TotalEntrada = FormatarValor(preco);
		TotalEntradaDigitado = false;
		Erro = "";
	}

	/// <summary>
	/// Derives the total from the quantity and unit price, for example 3 × 2,50 gives "7,50". Both
	/// inputs must be positive, so a zero unit price is refused here.
	/// </summary>
	public bool RecalcularTotalEntrada()
	{
		if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0)
		{
			Erro = MsgQuantidadeInvalida;
			return false;
		}
		if (!TryLerValor(UnitarioEntrada, out var unitario) || unitario <= 0)
		{
			Erro = MsgUnitarioInvalido;
			return false;
		}
		TotalEntrada = FormatarValor(RoundAbnt.Arredondar(quantidade * unitario, 2));
		TotalEntradaDigitado = false;
		Erro = "";
		return true;
	}

	/// <summary>
	/// Derives the unit price from a typed total. Example: total 10,00 with quantity 3 gives 3,33,
	/// while the total stays 10,00. NovaLinha later keeps that 10,00 because 3 × 3,33 does not
	/// reach it. A small total over a large quantity can round to a zero unit price and is refused.
	/// Passing false leaves the total text exactly as typed.
	/// </summary>
	public bool RecalcularUnitarioEntrada(bool formatarTotal = true)
	{
		if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0)
		{
			Erro = MsgQuantidadeInvalida;
			return false;
		}
		if (!TryLerValor(TotalEntrada, out var total) || total <= 0)
		{
			Erro = MsgTotalInvalido;
			return false;
		}
		var unitario = RoundAbnt.Arredondar(total / quantidade, 2);
		if (unitario <= 0)
		{
			Erro = MsgUnitarioInvalido;
			return false;
		}
		UnitarioEntrada = FormatarValor(unitario);
		if (formatarTotal)
			TotalEntrada = FormatarValor(RoundAbnt.Arredondar(total, 2));
		TotalEntradaDigitado = true;
		Erro = "";
		return true;
	}

	/// <summary>
	/// Checks run in a fixed order, and the first failure sets Erro. The product text must still
	/// equal the chosen product's description. Then the product itself, the total, the quantity and
	/// its upper limit, and the unit price are checked, followed by the header responsible person.
	/// Money values are rounded to 2 places in the result; the quantity already has at most 3
	/// decimals from parsing.
	/// </summary>
	public bool ValidarEntrada(out EntradaProdutoOrcamento? entrada)
	{
		entrada = null;
		var texto = (ProdutoTexto ?? "").Trim();
		if (texto.Length > 0 && (ProdutoEntrada is null || texto != ProdutoEntrada.Produto.Descricao.Trim()))
		{
			Erro = MsgProdutoNaoExiste;
			return false;
		}
		if (ProdutoEntrada is null)
		{
			Erro = MsgProdutoNaoInformado;
			return false;
		}
		if (!TryLerValor(TotalEntrada, out var total) || RoundAbnt.Arredondar(total, 2) <= 0)
		{
			Erro = MsgTotalInvalido;
			return false;
		}
		if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0)
		{
			Erro = MsgQuantidadeInvalida;
			return false;
		}
		if (quantidade > QuantidadeMaxima)
		{
			Erro = MsgQuantidadeMaxima;
			return false;
		}
		if (!TryLerValor(UnitarioEntrada, out var unitario) || RoundAbnt.Arredondar(unitario, 2) <= 0)
		{
			Erro = MsgUnitarioInvalido;
			return false;
		}
		if (!ValidarResponsavelDaCapa(ObrigarResponsavel))
			return false;
		entrada = new EntradaProdutoOrcamento(ProdutoEntrada, quantidade, RoundAbnt.Arredondar(unitario, 2), RoundAbnt.Arredondar(total, 2));
		Erro = "";
		return true;
	}

	/// <summary>
	/// Checks only the product and a positive quantity; the upper limit is not checked here.
	/// </summary>
	public bool ValidarQuantidadeEntrada(out decimal quantidade)
	{
		quantidade = 0m;
		if (ProdutoEntrada is null)
		{
			Erro = MsgProdutoNaoInformado;
			return false;
		}
		if (!TryLerQuantidade(QuantidadeEntrada, out quantidade) || quantidade <= 0)
		{
			Erro = MsgQuantidadeInvalida;
			return false;
		}
		Erro = "";
		return true;
	}

	/// <summary>
	/// A typed name that differs from the chosen person counts as not existing, whether or not a
	/// person is required.
	/// </summary>
	private bool ValidarResponsavelDaCapa(bool exigir)
	{
		var texto = (ResponsavelTexto ?? "").Trim();
		if (texto.Length > 0 && texto != Responsavel?.Nome.Trim())
		{
			Erro = MsgResponsavelNaoExiste;
			return false;
		}
		if (exigir && Responsavel is null)
		{
			Erro = MsgResponsavelObrigatorio;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Builds the line but does not add it; the caller passes it to Adicionar. The header
	/// responsible person, if any, is copied onto the line. The typed total is kept only when
	/// quantity × unit, rounded, differs from it: 3 × 3,33 = 9,99 against 10,00 stores 10,00.
	/// </summary>
	public ItemOrcamentoTela NovaLinha(ProdutoParaVenda produto, decimal quantidade, decimal unitario, decimal? totalDigitado, string? descricaoAdicional)
	{
		ArgumentNullException.ThrowIfNull(produto);
		var linha = new ItemOrcamentoTela(produto, quantidade, unitario, 0m, 0m, 0m, descricaoAdicional, 0, 0m, false, 0);
		var responsavel = Responsavel;
		if (responsavel is not null)
		{
			linha.CodResponsavel = responsavel.Responsavel.CodPessoa;
			linha.NomeResponsavel = responsavel.Nome;
		}
		if (totalDigitado is { } total && RoundAbnt.Arredondar(quantidade * unitario, 2) != total)
			linha.SubtotalDigitado = total;
		return linha;
	}

	/// <summary>
	/// ProdutoTexto is not cleared here; LimparParaNovo and CarregarEdicao clear it separately.
	/// </summary>
	public void LimparEntrada()
	{
		ProdutoEntrada = null;
		CodigoEntrada = "";
		QuantidadeEntrada = "1";
		UnitarioEntrada = "0,00";
		TotalEntrada = "0,00";
		TotalEntradaDigitado = false;
		Erro = "";
	}

	/// <summary>
	/// Stops at the first failure, in this order: no lines, start date, end date, total, km length,
	/// required seller. With faturar, the two date checks are skipped. Returns true only when Erro
	/// was left empty.
	/// </summary>
	public bool Validar(bool faturar = false)
	{
		Erro = "";
		if (Itens.Count == 0)
			Erro = MsgSemItens;
		else if (!faturar && !Inicio.HasValue)
			Erro = MsgDataInicial;
		else if (!faturar && !Previsao.HasValue)
			Erro = MsgDataFinal;
		else if (Total <= 0)
			Erro = MsgTotalLiquido;
		else if (MostraVeiculo && (KmTexto ?? "").Trim().Length > MaxDigitosKm)
			Erro = MsgKmMaximo;
		else if (ObrigarVendedor && VendedorSelecionado is null)
			Erro = MsgVendedorObrigatorio;
		return Erro.Length == 0;
	}

	/// <summary>
	/// Only changes to values that affect the money totals trigger a recompute; other property
	/// changes are ignored.
	/// </summary>
	private void AoMudarItem(object? remetente, PropertyChangedEventArgs e)
	{
		if (e.PropertyName is "Quantidade" or "ValUnitarioBruto" or "DescontoItem" or "DescontoVenda" or "AcrescimoVenda" or "SubtotalDigitado")
			AtualizarTotais();
	}

	/// <summary>
	/// A number with only dots has them turned into commas, so "2.5" reads as 2.5. That also makes
	/// "1.000" read as 1, because it is treated as a decimal. The part after the last comma may
	/// have at most 3 digits, so "1,2345" fails even though it parses.
	/// </summary>
	internal static bool TryLerQuantidade(string? texto, out decimal quantidade)
	{
		var limpo = (texto ?? "").Trim();
		if (!limpo.Contains(',') && limpo.Contains('.'))
			limpo = limpo.Replace('.', ',');
		var virgula = limpo.LastIndexOf(',');
		var casas = virgula < 0 ? 0 : limpo.Length - virgula - 1;
		return decimal.TryParse(limpo, NumberStyles.Number, PtBr, out quantidade) && casas <= 3;
	}

	/// <summary>
	/// Removes any "R$" (any letter case) before parsing, with the same dot-to-comma rule: "R$
	/// 1.234,56" gives 1234.56 and "12.50" gives 12.5. The number of decimals is not limited here;
	/// callers round afterward.
	/// </summary>
	internal static bool TryLerValor(string? texto, out decimal valor)
	{
		var limpo = (texto ?? "").Replace("R$", "", StringComparison.OrdinalIgnoreCase).Trim();
		if (!limpo.Contains(',') && limpo.Contains('.'))
			limpo = limpo.Replace('.', ',');
		return decimal.TryParse(limpo, NumberStyles.Number, PtBr, out valor);
	}

	/// <summary>
	/// Example: 1234.5 becomes "1.234,50"; Moeda adds the "R$ " prefix.
	/// </summary>
	private static string FormatarValor(decimal valor) => valor.ToString("#,##0.00", PtBr);

	private static string Moeda(decimal valor) => "R$ " + valor.ToString("#,##0.00", PtBr);

	/// <summary>
	/// Lines at odd positions (the second, fourth and so on) get Par set, for striped rows. The
	/// flags are recomputed on every update because adding or removing lines shifts positions.
	/// </summary>
	private void AtualizarZebra()
	{
		for (var i = 0; i < Itens.Count; i++)
			Itens[i].Par = i % 2 == 1;
	}

	/// <summary>
	/// Each derived property is computed when read, so its change must be announced here for
	/// bindings to refresh.
	/// </summary>
	internal void AtualizarTotais()
	{
		AtualizarZebra();
		OnPropertyChanged(nameof(TemItens));
		OnPropertyChanged(nameof(SemItens));
		OnPropertyChanged(nameof(PodeFaturar));
		OnPropertyChanged(nameof(QuantidadeItens));
		OnPropertyChanged(nameof(TotalServicos));
		OnPropertyChanged(nameof(TotalProdutos));
		OnPropertyChanged(nameof(TotalDesconto));
		OnPropertyChanged(nameof(TotalAcrescimo));
		OnPropertyChanged(nameof(Total));
		OnPropertyChanged(nameof(TotalServicosTexto));
		OnPropertyChanged(nameof(TotalProdutosTexto));
		OnPropertyChanged(nameof(TotalDescontoTexto));
		OnPropertyChanged(nameof(TotalAcrescimoTexto));
		OnPropertyChanged(nameof(TotalTexto));
		OnPropertyChanged(nameof(ResumoItensTexto));
	}

	/// <summary>
	/// Example: 42 gives "nº 42 (não sincronizado)". It stands in as a display name for codes
	/// missing from local data, and CodVeiculoEscolhido also recognizes it.
	/// </summary>
	public static string NaoSincronizado(long id) =>
		"nº " + id.ToString(CultureInfo.InvariantCulture) + " (não sincronizado)";

	/// <summary>
	/// All lines are built before anything is cleared, so if LinhaImportada throws (a line with
	/// zero quantity) the current screen stays as it was. Each lookup is resolved to a local entry
	/// or to a NaoSincronizado placeholder, and its text is set to the same name so MontarDocumento
	/// will not report it as missing. The seller is locked only when asked to and a seller exists.
	/// NumeroEmEdicao is set before Situacao so that ModoTexto already shows the number.
	/// </summary>
	public void CarregarEdicao(OrdemServicoDetalhe o, ClienteFinanceiro? cliente, IReadOnlyDictionary<long, ProdutoParaVenda> cadastros, bool bloquearVendedor)
	{
		ArgumentNullException.ThrowIfNull(o);
		ArgumentNullException.ThrowIfNull(cadastros);
		var r = o.Resumo;
		var linhas = o.Itens
			.Select(i => LinhaImportada(i, cadastros.TryGetValue(i.CodPlu, out var cadastro) ? cadastro : null))
			.ToList();
		Limpar();
		LimparEntrada();
		ProdutoTexto = "";
		AdicionarVarios(linhas);

		// The client object passed in is used only when its code matches the OS; otherwise a
		// placeholder with empty details is created.
		Cliente = r.CodCliente <= 0
			? null
			: new ClienteAmigavel(cliente is not null && cliente.CodPessoa == r.CodCliente
				? cliente
				: new ClienteFinanceiro(r.CodCliente, 0, NaoSincronizado(r.CodCliente), "", "", "", "", "", "", "", "", "", false, "", 0, 0m, "", ""));
		ClienteTexto = Cliente?.Nome ?? "";

		VendedorSelecionado = r.CodVendedor > 0
			? Vendedores.FirstOrDefault(v => v.Vendedor.CodVendedor == r.CodVendedor)
				?? new VendedorAmigavel(new VendedorLinha(r.CodVendedor, NaoSincronizado(r.CodVendedor)))
			: null;
		VendedorTexto = VendedorSelecionado?.Vendedor.Nome ?? "";
		VendedorTravado = bloquearVendedor && VendedorSelecionado is not null;

		StatusSelecionado = r.CodStatus > 0
			? Status.FirstOrDefault(s => s.Status.CodStatus == r.CodStatus)
				?? new StatusAmigavel(new StatusOrdemServico(r.CodStatus, NaoSincronizado(r.CodStatus)))
			: null;
		StatusTexto = StatusSelecionado?.Descricao ?? "";

		TermoGarantia = r.CodTermoGarantia > 0
			? Termos.FirstOrDefault(t => t.Termo.CodTermoGarantia == r.CodTermoGarantia)
				?? new TermoGarantiaAmigavel(new TermoGarantiaOrdemServico(r.CodTermoGarantia, NaoSincronizado(r.CodTermoGarantia), r.TextoTermoGarantia))
			: null;
		GarantiaTexto = TermoGarantia?.Descricao ?? "";

		Responsavel = r.CodResponsavel <= 0
			? null
			: new ResponsavelAmigavel(new ResponsavelOrdemServico(r.CodResponsavel,
				r.NomeResponsavel.Trim().Length > 0 ? r.NomeResponsavel.Trim() : NaoSincronizado(r.CodResponsavel), "", ""));
		ResponsavelTexto = Responsavel?.Nome ?? "";

		Inicio = r.DataInicio.Date;
		Previsao = r.DataTermino?.Date;
		Observacao = r.Observacao;
		ObservacaoInterna = r.ObservacaoInterna;
		Aparelho = r.Aparelho;
		this.Marca = r.Marca;
		Modelo = r.Modelo;
		Serie = r.Serie;
		Senha = r.Senha;
		Acessorios = r.Acessorios;
		Defeito = r.Defeito;
		CarregarVeiculo(r);
		CodOsEmEdicao = r.CodOs;
		NumeroEmEdicao = r.NumeroExibicao;
		Erro = "";
		Situacao = ModoTexto;
	}

	/// <summary>
	/// Throws when the stored quantity is zero or negative. An invalid barcode is blanked. Without
	/// a catalog record, a product is built from the OS data; with one, the catalog record is
	/// copied with the barcode, description, cost and brand taken from the OS. The original item is
	/// kept so that ValoresParaGravar can save it unchanged while untouched, and a stored net value
	/// that differs from the recomputed subtotal is kept as a typed subtotal.
	/// </summary>
	public static ItemOrcamentoTela LinhaImportada(ItemOrdemServico i, ProdutoParaVenda? cadastro)
	{
		ArgumentNullException.ThrowIfNull(i);
		if (i.Qtd <= 0)
			throw new InvalidOperationException(ImportacaoOrdemServico.MsgItemSemQuantidade(i.CodPlu));
		var ean = Gtin.Valido(i.CodEan) ? i.CodEan.Trim() : "";
		var produto = cadastro is null
			? new ProdutoParaVenda(i.CodPlu, 0, i.CodInterno, ean, i.Descricao, i.Unidade, i.ValUnitarioBruto, 0m, 0m, null, null, i.ValCusto, false, false, false, i.TpoRegistro, 0, 0, "", 0, "", false, 0, "", "", i.Marca, 0m, 0, "")
			: cadastro with { CodEan = ean, Descricao = i.Descricao, ValCusto = i.ValCusto, DesMarca = i.Marca };
		var linha = new ItemOrcamentoTela(produto, i.Qtd, i.ValUnitarioBruto, i.DescontoItemPorUnidade, i.ValDescontoRateio, i.ValAcrescimoRateio, null, 0, 0m, false, 0)
		{
			ItemOsDeOrigem = i
		};
		linha.CodResponsavel = i.CodResponsavel > 0 ? i.CodResponsavel : 0;
		linha.NomeResponsavel = i.CodResponsavel <= 0
			? ""
			: i.NomeResponsavel.Trim().Length > 0 ? i.NomeResponsavel.Trim() : NaoSincronizado(i.CodResponsavel);
		linha.Problema = i.Problema ?? "";
		linha.Solucao = i.Solucao ?? "";
		if (linha.Subtotal != i.ValLiquidoItem)
			linha.SubtotalDigitado = i.ValLiquidoItem;
		return linha;
	}

	/// <summary>
	/// True only for lines that came from an OS and whose quantity, gross price, per-unit discount
	/// and subtotal all still equal the stored values.
	/// </summary>
	internal static bool LinhaImportadaIntacta(ItemOrcamentoTela i)
	{
		var origem = i.ItemOsDeOrigem;
		return origem is not null
			&& i.Quantidade == origem.Qtd
			&& i.ValUnitarioBruto == origem.ValUnitarioBruto
			&& i.DescontoItem == origem.DescontoItemPorUnidade
			&& i.Subtotal == origem.ValLiquidoItem;
	}

	/// <summary>
	/// Typed texts of the lookup boxes. Each is compared with its selected object by TextoOrfao, so
	/// editing a text after choosing invalidates the choice.
	/// </summary>
	[ObservableProperty] private string _clienteTexto = "";
	[ObservableProperty] private string _vendedorTexto = "";
	[ObservableProperty] private string _statusTexto = "";
	[ObservableProperty] private string _responsavelTexto = "";
	[ObservableProperty] private string _garantiaTexto = "";
	[ObservableProperty] private string _produtoTexto = "";

	/// <summary>
	/// Every failure is thrown as InvalidOperationException with the message to show. General
	/// validation runs first, then the checks for texts that do not match a choice, then the
	/// vehicle check (only on vehicle screens), and finally the repository's own Validar on the
	/// built record.
	/// </summary>
	public OrdemServicoParaGravar MontarDocumento(bool faturar = false)
	{
		if (!Validar(faturar))
			throw new InvalidOperationException(Erro);
		if (TextoOrfao(ClienteTexto, Cliente?.Nome))
			throw new InvalidOperationException(MsgClienteNaoExiste);
		if (TextoOrfao(VendedorTexto, VendedorSelecionado?.Vendedor.Nome))
			throw new InvalidOperationException(MsgVendedorNaoExiste);
		if (TextoOrfao(StatusTexto, StatusSelecionado?.Descricao))
			throw new InvalidOperationException(MsgStatusNaoExiste);
		if (TextoOrfao(GarantiaTexto, TermoGarantia?.Descricao))
			throw new InvalidOperationException(MsgGarantiaNaoExiste);
		if (TextoOrfao(ResponsavelTexto, Responsavel?.Nome))
			throw new InvalidOperationException(MsgResponsavelNaoExiste);
		if (MostraVeiculo && VeiculoOrfao)
			throw new InvalidOperationException(MsgVeiculoNaoExiste);
		var (codVeiculo, km) = VeiculoParaGravar();
		var documento = new OrdemServicoParaGravar(
			Cliente?.Cliente.CodPessoa,
			VendedorSelecionado?.Vendedor.CodVendedor,
			StatusSelecionado?.Status.CodStatus,
			TermoGarantia?.Termo.CodTermoGarantia,
			Inicio,
			Previsao,
			Observacao ?? "",
			ObservacaoInterna ?? "",
			Acessorios ?? "",
			Aparelho ?? "",
			Defeito ?? "",
			this.Marca ?? "",
			Modelo ?? "",
			Serie ?? "",
			Senha ?? "",
			Itens.Select(ItemParaGravar).ToArray(),
			CodOsEmEdicao,
			TermoGarantia?.Termo.Texto ?? "",
			codVeiculo,
			km);
		OrdemServicoRepositorio.Validar(documento);
		return documento;
	}

	/// <summary>
	/// An empty text never counts as orphaned. Example: typed "Joao" with "Maria" chosen does, and
	/// so does any text when nothing is chosen.
	/// </summary>
	private static bool TextoOrfao(string? texto, string? escolhido)
	{
		var digitado = (texto ?? "").Trim();
		return digitado.Length > 0 && digitado != (escolhido ?? "").Trim();
	}

	/// <summary>
	/// Decides the unit price and line discount to save. An untouched imported line returns its
	/// stored values exactly. A typed subtotal gives a unit price that reproduces it, with no
	/// discount. With no discount the net unit price is used. Otherwise the discount is quantity ×
	/// gross minus subtotal, never below zero. Example: 2 × 10,00 with a subtotal of 18,00 gives a
	/// discount of 2,00.
	/// </summary>
	internal static (decimal Unitario, decimal Desconto) ValoresParaGravar(ItemOrcamentoTela i)
	{
		ArgumentNullException.ThrowIfNull(i);
		if (LinhaImportadaIntacta(i))
		{
			var origem = i.ItemOsDeOrigem!;
			return (origem.ValUnitario, origem.DescontoItemDaLinha);
		}
		if (i.SubtotalDigitado is { } digitado)
			return (UnitarioQueFecha(digitado, i.Quantidade), 0m);
		if (i.DescontoItem <= 0)
			return (i.ValUnitarioLiquido, 0m);
		var bruto = RoundAbnt.Arredondar(i.ValUnitarioBruto, 2);
		var desconto = RoundAbnt.Arredondar(i.Quantidade * bruto, 2) - i.Subtotal;
		return (i.ValUnitarioLiquido, desconto > 0 ? desconto : 0m);
	}

	/// <summary>
	/// Descriptive fields (observation, device, model, series, password, accessories) come from the
	/// original OS item when there is one, and are empty for new lines. The spread discount and
	/// surcharge are passed as they are.
	/// </summary>
	private static ItemOrdemServico ItemParaGravar(ItemOrcamentoTela i)
	{
		var origem = i.ItemOsDeOrigem;
		var (unitario, desconto) = ValoresParaGravar(i);
		return new ItemOrdemServico(i.Produto.CodPlu, i.CodInterno, Gtin.Valido(i.CodEan) ? i.CodEan : "", i.Descricao, i.Marca,
			i.Quantidade, unitario, i.Produto.ValCusto, i.DescontoVenda, i.AcrescimoVenda, i.CodResponsavel, i.Problema, i.Solucao,
			0, "", "", "", origem?.DesObservacao ?? "", origem?.DesAparelho ?? "", origem?.DesModelo ?? "", origem?.DesSerie ?? "",
			origem?.DesSenha ?? "", origem?.DesAcessorios ?? "", desconto);
	}

	/// <summary>
	/// Tries a 2-decimal unit price first and falls back to 4 decimals when it does not multiply
	/// back to the total. Example: 9,00 over 3 gives 3,00; 10,00 over 3 gives 3,3333 because 3 ×
	/// 3,33 = 9,99. A quantity of zero or less returns the total unchanged.
	/// </summary>
	public static decimal UnitarioQueFecha(decimal total, decimal quantidade)
	{
		if (quantidade <= 0)
			return total;
		var trazido = RoundAbnt.Arredondar(total / quantidade, 2);
		if (RoundAbnt.Arredondar(quantidade * trazido, 2) == total)
			return trazido;
		return RoundAbnt.Arredondar(total / quantidade, 4);
	}

	/// <summary>
	/// Fills only what is still blank. A seller or client is applied only when neither a selection
	/// nor typed text exists, so partial typing is never overwritten.
	/// </summary>
	public void PreencherVazios(VendedorAmigavel? vendedor, ClienteFinanceiro? cliente, string observacao)
	{
		if (vendedor != null && VendedorSelecionado == null && string.IsNullOrWhiteSpace(VendedorTexto))
		{
			VendedorSelecionado = vendedor;
			VendedorTexto = vendedor.Vendedor.Nome;
		}
		if (cliente != null && Cliente == null && string.IsNullOrWhiteSpace(ClienteTexto))
		{
			Cliente = new ClienteAmigavel(cliente);
			ClienteTexto = cliente.Nome;
		}
		if (!string.IsNullOrWhiteSpace(observacao) && string.IsNullOrWhiteSpace(Observacao))
			Observacao = observacao;
	}

	/// <summary>
	/// Replaces all current lines. The type comes from the cart item, or else from the optional
	/// map, or else is empty. When an item has no gross price but has a net one, the net price
	/// becomes the gross price and the item discount is dropped, because it is already included in
	/// that price.
	/// </summary>
	public void CopiarCarrinho(IReadOnlyList<ItemVenda> itens, IReadOnlyDictionary<long, string>? tiposDoCadastro = null)
	{
		ArgumentNullException.ThrowIfNull(itens);
		Limpar();
		AdicionarVarios(itens.Select(i =>
		{
			var tipo = i.TpoRegistro.Trim().Length > 0
				? i.TpoRegistro
				: tiposDoCadastro is not null && tiposDoCadastro.TryGetValue(i.CodPlu, out var t) ? t : "";
			var produto = new ProdutoParaVenda(i.CodPlu, i.CodPai, i.CodInterno, i.CodEan, i.Descricao, i.Unidade, i.ValVenda1, i.ValVenda2, i.ValVendaPromocao, null, null, i.ValCusto, false, false, i.FlgDescricaoAdicional, tipo, i.CodImposto, i.CodNcm, i.Ncm, i.CodCest, i.Cest, i.FlgDerivadoCombustivel, 0, i.DesTamanho, i.DesCor, i.DesMarca, 0m, 0, "");
			var semBruto = i.ValVendaBruto <= 0 && i.ValVenda > 0;
			var bruto = semBruto
				? RoundAbnt.Arredondar(i.ValVenda, 2)
				: i.ValVendaBruto;
			return new ItemOrcamentoTela(produto, i.Qtd, bruto, semBruto ? 0m : i.ValDescontoItem, i.ValDescontoVenda, i.ValAcrescimoVenda, i.FlgDescricaoAdicional ? i.Descricao : null, 0, 0m, false, 0);
		}).ToList());
	}

	[ObservableProperty] private VeiculoOficina? _veiculoSelecionado;

	[ObservableProperty][NotifyPropertyChangedFor(nameof(DicaVeiculo))] private string _veiculoTexto = "";

	public string DicaVeiculo => string.IsNullOrWhiteSpace(VeiculoTexto) ? "Placa, marca ou modelo (2 letras ou mais); a flechinha lista os veículos do cliente (sem cliente, todos)" : VeiculoTexto.Trim();

	[ObservableProperty]
	private string _kmTexto = "";

	/// <summary>
	/// Any non-digit is removed, so "12.345 km" becomes "12345". Assigning the cleaned value runs
	/// this handler again, which stops because the text is then already clean.
	/// </summary>
	partial void OnKmTextoChanged(string value)
	{
		var digitos = SoDigitos(value);
		if (digitos != value) KmTexto = digitos;
	}

	/// <summary>
	/// Optional lookup used by EscolherVeiculo. Without it, the owner is shown as a NaoSincronizado
	/// placeholder.
	/// </summary>
	public Func<long, Task<ClienteFinanceiro?>>? BuscarClientePorCodigo { get; init; }

	/// <summary>
	/// Returns the chosen client's code for vehicle searches, or 0 when there is no client, the
	/// code is not positive, or the client text was edited away from the chosen name.
	/// </summary>
	public long CodProprietarioDaBusca
	{
		get
		{
			var escolhido = Cliente;
			if (escolhido == null || escolhido.Cliente.CodPessoa <= 0 || TextoOrfao(ClienteTexto, escolhido.Nome))
				return 0;
			return escolhido.Cliente.CodPessoa;
		}
	}

	/// <summary>
	/// O veículo escolhido na lista; `0` se o texto foi editado depois.
	/// </summary>
	public long CodVeiculoEscolhido
	{
		// A code is returned only when the text still equals the chosen vehicle's description, or
		// equals the placeholder of the vehicle loaded from the OS. Any other non-empty text
		// yields 0.
		get
		{
			var texto = (VeiculoTexto ?? "").Trim();
			if (texto.Length == 0)
				return 0;
			var escolhido = VeiculoSelecionado;
			if (escolhido != null && escolhido.Id > 0 && texto == escolhido.Descricao.Trim())
				return escolhido.Id;
			if (_codVeiculoSemCadastro > 0 && texto == NaoSincronizado(_codVeiculoSemCadastro))
				return _codVeiculoSemCadastro;
			return 0;
		}
	}

	public bool VeiculoOrfao => (VeiculoTexto ?? "").Trim().Length > 0 && CodVeiculoEscolhido == 0;

	/// <summary>
	/// Selects the vehicle and shows its km, then, if the vehicle has an owner, loads that owner as
	/// the client, replacing the current one. A lookup failure (other than running out of memory)
	/// is put in Erro and the client is left as it was.
	/// </summary>
	public async Task EscolherVeiculo(VeiculoOficina veiculo)
	{
		ArgumentNullException.ThrowIfNull(veiculo);
		VeiculoSelecionado = veiculo;
		VeiculoTexto = veiculo.Descricao;
		_codVeiculoSemCadastro = 0;
		KmTexto = FormatarKm(veiculo.Km);
		if (veiculo.CodProprietario <= 0)
			return;
		ClienteFinanceiro? consultado;
		try
		{
			consultado = BuscarClientePorCodigo is { } b ? await b(veiculo.CodProprietario) : null;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Erro = ex.Message;
			return;
		}
		// During the await another vehicle may have been chosen; a result that arrives for a
		// vehicle no longer selected is discarded.
		if (VeiculoSelecionado != veiculo)
			return;
		// A missing result, or one with a different code, falls back to a placeholder for the
		// owner's code.
		var proprietario = consultado is { CodPessoa: var cod } && cod == veiculo.CodProprietario
			? consultado
			: new ClienteFinanceiro(veiculo.CodProprietario, 0, NaoSincronizado(veiculo.CodProprietario), "", "", "", "", "", "", "", "", "", false, "", 0, 0m, "", "");
		Cliente = new ClienteAmigavel(proprietario);
		ClienteTexto = proprietario.Nome;
	}

	/// <summary>
	/// Replaces the placeholder shown by CarregarVeiculo with the real vehicle, but only on a
	/// vehicle screen and only for the code still waiting as unregistered. The km text is not
	/// changed.
	/// </summary>
	public void MostrarVeiculoDaOs(VeiculoOficina veiculo)
	{
		if (!MostraVeiculo || veiculo is null || veiculo.Id <= 0 || veiculo.Id != _codVeiculoSemCadastro)
			return;
		VeiculoSelecionado = veiculo;
		VeiculoTexto = veiculo.Descricao;
		_codVeiculoSemCadastro = 0;
	}

	/// <summary>
	/// The fraction is truncated, not rounded: 12345.9 gives "12345". Zero or negative gives "0".
	/// </summary>
	public static string FormatarKm(decimal km) =>
		km > 0 ? decimal.Truncate(km).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "0";

	/// <summary>
	/// Only digits are parsed, so empty text, or a digit string too long to parse, gives 0.
	/// </summary>
	public static decimal KmLido(string? texto) =>
		decimal.TryParse(SoDigitos(texto), NumberStyles.None, CultureInfo.InvariantCulture, out var km) ? km : 0m;

	public static string SoDigitos(string? texto) =>
		new string((texto ?? "").Where(char.IsAsciiDigit).ToArray());

	private (long CodVeiculo, decimal Km) VeiculoParaGravar()
	{
		if (!MostraVeiculo)
			return (_codVeiculoDaOrigem, _kmDaOrigem);
		return (CodVeiculoEscolhido, KmLido(KmTexto));
	}

	/// <summary>
	/// Keeps the stored vehicle and km in any case, so a save from a screen without vehicle data
	/// does not lose them. On a vehicle screen the vehicle is shown as a placeholder until
	/// MostrarVeiculoDaOs or EscolherVeiculo supplies the real one.
	/// </summary>
	private void CarregarVeiculo(OrdemServicoResumo r)
	{
		_codVeiculoDaOrigem = r.CodVeiculo > 0 ? r.CodVeiculo : 0;
		_kmDaOrigem = r.Km > 0 ? r.Km : 0m;
		VeiculoSelecionado = null;
		if (MostraVeiculo)
		{
			_codVeiculoSemCadastro = _codVeiculoDaOrigem;
			VeiculoTexto = _codVeiculoDaOrigem > 0 ? NaoSincronizado(_codVeiculoDaOrigem) : "";
			KmTexto = FormatarKm(_kmDaOrigem);
			return;
		}
		_codVeiculoSemCadastro = 0;
		VeiculoTexto = "";
		KmTexto = "";
	}

	/// <summary>
	/// Also clears the values kept from the loaded OS, so a new OS does not inherit its vehicle.
	/// </summary>
	private void LimparVeiculo()
	{
		VeiculoSelecionado = null;
		VeiculoTexto = "";
		KmTexto = "";
		_codVeiculoSemCadastro = 0;
		_codVeiculoDaOrigem = 0;
		_kmDaOrigem = 0m;
	}
}
