/*
 * Runs the NF-e issuing window's focus and keyboard handling around an NfeViewModel. Opening
 * subscribes to the view model and starts a cancellable load, and each Estado change drives focus.
 * While the model is loading, refreshing or emitting, the window holds focus and remembers the
 * last field. When editing resumes, focus goes back to that field, or to a queued target, or on
 * first load to the first pending issue. Tab order wraps around _ordemTab, while the ENTER chain
 * in _cadeiaEnter stops at its last control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class NfeWindow : Window
{
	private const string IconeNfe = "M6 2h9l5 5v15H6Z M15 2v5h5 M9 13h8 M9 17h6";

	private readonly Control[] _ordemTab;
	private readonly Control[] _cadeiaEnter;

	private NfeViewModel _vmLigada;
	private CancellationTokenSource _carga;
	private Control _focoGuardado;
	private Control _focoAoVoltar;

	private bool _focoInicialPendente;
	private bool _abriu;
	private bool _fechou;
	private bool _esperandoCepNoF9;
	private bool _escNaEsperaDoF9;
	private bool _emitindo;
	private bool _voltando;
	private bool _fechandoComEsc;
	private bool _preparandoCalendario;

	internal const string OrientacaoDoF9 =
		"Corrija antes de emitir. ENTER leva ao campo da pendência marcada; ESC, ao da primeira.";

	internal Func<string, string, IReadOnlyList<PendenciaTela>, PendenciaTela, Task<AlvoPendencia>> MostrarPendencias { get; set; }

	public ResultadoTelaNfe Resultado { get; private set; }

	private NfeViewModel Vm => DataContext as NfeViewModel;

	/// <summary>
	/// Unsubscribes the previously bound view model first, so replacing DataContext never leaves
	/// two subscriptions or a stale one firing AoMudarVm.
	/// </summary>
	private void LigarVm()
	{
		if (_vmLigada != null)
			_vmLigada.PropertyChanged -= AoMudarVm;

		_vmLigada = Vm;

		if (_vmLigada != null)
			_vmLigada.PropertyChanged += AoMudarVm;
	}

	private void AoMudarVm(object remetente, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(NfeViewModel.Estado))
			AoMudarEstado();
		else if (e.PropertyName == nameof(NfeViewModel.ClienteNome))
			MostrarClienteDaNota();
	}

	private async void AoAbrir(object remetente, EventArgs e)
	{
		// The Opened handler may fire again, but binding and loading run only once per window.
		if (_abriu)
			return;

		_abriu = true;
		LigarVm();
		AtualizarLargura(Bounds.Width);
		FocarJanela();
		await CarregarAsync();
	}

	private void AoFechar(object remetente, EventArgs e)
	{
		_fechou = true;
		_carga?.Cancel();
		Vm?.CancelarAtualizacao();
		Vm?.CancelarBuscaCepEntrega();

		if (_vmLigada != null)
			_vmLigada.PropertyChanged -= AoMudarVm;

		_vmLigada = null;
	}

	/// <summary>O fechamento pedido pelo usuário ao sistema (X, ALT+F4) é sempre cancelado; fora da carga
	/// ou da emissão, a janela segue pelo caminho normal de voltar.</summary>
	private void AoFecharPeloSistema(object remetente, WindowClosingEventArgs e)
	{
		// Only a user close (X, ALT+F4) is intercepted; programmatic Close calls, such as the one
		// in Fechar, pass through.
		if (e.IsProgrammatic || e.CloseReason != WindowCloseReason.WindowClosing)
			return;

		NfeViewModel vm = Vm;

		if (vm == null)
			return;

		e.Cancel = true;

		if (vm.Estado is EstadoTelaNfe.Carregando or EstadoTelaNfe.Emitindo)
			return;

		// Posted at Background priority so VoltarAsync runs after this Closing event has finished,
		// not from inside it.
		Dispatcher.UIThread.Post(() => _ = VoltarAsync(), DispatcherPriority.Background);
	}

	private async Task CarregarAsync()
	{
		NfeViewModel vm = Vm;

		if (vm == null)
			return;

		// Cancels any load still running, so only the newest load's token stays live and any
		// previous load is abandoned.
		_carga?.Cancel();
		_carga = new CancellationTokenSource();
		// The next switch to Editando takes the initial-focus path in RestaurarFoco rather than
		// restoring an old field.
		_focoInicialPendente = true;
		_focoGuardado = null;
		_focoAoVoltar = null;

		await vm.CarregarAsync(_carga.Token);
	}

	private async Task TentarDeNovoAsync()
	{
		if (Vm?.Estado != EstadoTelaNfe.ErroContexto)
			return;

		await CarregarAsync();
	}

	private void Fechar(ResultadoTelaNfe resultado)
	{
		Resultado = resultado;
		_carga?.Cancel();
		Close(resultado);
	}

	private void AtualizarLargura(double largura)
	{
		// A width of 0 means not yet measured and leaves the class off; for example, 1100 sets
		// "estreita" and 1200 clears it.
		Classes.Set("estreita", largura > 0 && largura < 1200);
	}

	private void AoMudarEstado()
	{
		NfeViewModel vm = Vm;

		if (vm == null)
			return;

		switch (vm.Estado)
		{
			case EstadoTelaNfe.Carregando:
			case EstadoTelaNfe.AtualizandoContexto:
			case EstadoTelaNfe.Emitindo:
				// GuardarFoco keeps only the first field saved, so a run such as
				// AtualizandoContexto followed by Emitindo still returns to the field the user was
				// in before both.
				GuardarFoco();
				FocarJanela();
				break;
			case EstadoTelaNfe.ErroContexto:
				_focoGuardado = null;
				_focoAoVoltar = null;
				// The retry button is focused after layout, and only if the state is still
				// ErroContexto by then.
				Dispatcher.UIThread.Post(() =>
				{
					if (Vm?.Estado == EstadoTelaNfe.ErroContexto)
						BotaoTentarDeNovo.Focus(NavigationMethod.Tab);
				}, DispatcherPriority.Background);
				break;
			case EstadoTelaNfe.Editando:
				Dispatcher.UIThread.Post(RestaurarFoco, DispatcherPriority.Background);
				break;
		}
	}

	private void GuardarFoco()
	{
		if (_focoGuardado != null)
			return;

		Control atual = FocoAtual();

		if (atual != null && atual != this)
			_focoGuardado = atual;
	}

	private void FocarJanela()
	{
		// Making the window focusable lets it hold focus while the fields are busy, so keystrokes
		// still reach its handlers.
		Focusable = true;
		Focus(NavigationMethod.Unspecified);
	}

	private void RestaurarFoco()
	{
		NfeViewModel vm = Vm;

		if (vm == null || vm.Estado != EstadoTelaNfe.Editando)
			return;

		if (_focoInicialPendente)
		{
			_focoInicialPendente = false;
			_focoGuardado = null;
			_focoAoVoltar = null;

			AlvoPendencia alvo = vm.PrimeiroAlvo;

			if (alvo != null && IrPara(alvo))
				return;

			Focar(CampoNatureza);
			return;
		}

		// A queued destination from Focar wins over the saved field; both are cleared, so each
		// restore happens once.
		Control ida = _focoAoVoltar;
		Control guardado = _focoGuardado;
		_focoAoVoltar = null;
		_focoGuardado = null;

		if (ida != null)
			Focar(ida);
		else if (guardado != null)
			FocarSemSelecionar(guardado);
	}

	private Control FocoAtual()
	{
		return base.FocusManager?.GetFocusedElement() as Control;
	}

	private void Focar(Control destino)
	{
		NfeViewModel vm = Vm;

		if (vm == null)
			return;

		// While the model is busy, the destination is queued instead of focused, and RestaurarFoco
		// applies it on the return to Editando.
		if (vm.Ocupado)
		{
			_focoAoVoltar = destino;
			return;
		}

		Control controle = ControleFocavel(destino);

		if (!controle.IsEffectivelyEnabled || !controle.IsEffectivelyVisible)
			return;

		controle.Focus(NavigationMethod.Tab);

		if (controle is TextBox texto)
		{
			// SelecionarAoEntrar decides per box whether the text is selected on entry; otherwise
			// the caret goes to the end.
			if (SelecionarAoEntrar.Seleciona(texto))
				texto.SelectAll();
			else
				CursorNoFim(texto);
		}

		controle.BringIntoView();
	}

	private void FocarSemSelecionar(Control destino)
	{
		Control controle = ControleFocavel(destino);

		if (!controle.IsEffectivelyEnabled || !controle.IsEffectivelyVisible)
			return;

		controle.Focus(NavigationMethod.Tab);

		if (controle is TextBox texto)
			CursorNoFim(texto);
	}

	private static void CursorNoFim(TextBox texto)
	{
		int fim = texto.Text?.Length ?? 0;
		texto.SelectionStart = fim;
		texto.SelectionEnd = fim;
		texto.CaretIndex = fim;
	}

	/// <summary>
	/// Um par de opções recebe o foco pela opção que estiver marcada.
	/// </summary>
	private Control ControleFocavel(Control controle)
	{
		if (controle == ParRetirada)
			return OpcaoRetiradaSim.IsChecked == true ? OpcaoRetiradaSim : OpcaoRetiradaNao;

		if (controle == ParConsumidorFinal)
			return OpcaoConsumidorFinalSim.IsChecked == true ? OpcaoConsumidorFinalSim : OpcaoConsumidorFinalNao;

		if (controle == ParEntrega)
			return OpcaoEntregaSim.IsChecked == true ? OpcaoEntregaSim : OpcaoEntregaNao;

		return controle;
	}

	private void IrParaControle(Control destino, bool voltar)
	{
		if (destino == ListaItens)
		{
			NfeViewModel vm = Vm;

			if (vm?.Itens is { Count: > 0 })
			{
				// Tabbing backwards into the list lands on the last item; going forwards lands on
				// the selected item or, failing that, the first.
				ItemNfeTela item = voltar
					? vm.Itens[^1]
					: ListaItens.SelectedItem as ItemNfeTela ?? vm.Itens[0];

				FocarCelula(item);
				return;
			}
		}

		Focar(destino);
	}

	private Control ProximoTab(Control atual, bool voltar)
	{
		int n = _ordemTab.Length;
		int i = Array.IndexOf(_ordemTab, atual);

		for (int passo = 1; passo <= n; passo++)
		{
			// The double modulo keeps the index non-negative. For example, with n = 5, i = 0 and
			// voltar set, passo 1 gives ((0 - 1) % 5 + 5) % 5 = 4, which wraps to the end. If
			// atual is not in the array, i is -1 and forward search starts at index 0.
			Control candidato = _ordemTab[((i + (voltar ? -passo : passo)) % n + n) % n];
			bool descartavel = candidato == ListaItens && Vm?.Itens.Count is null or 0;

			if (descartavel || candidato.IsEffectivelyEnabled == false || candidato.IsEffectivelyVisible == false)
				continue;

			return candidato;
		}

		// When no other control is enabled and visible, focus stays where it is.
		return atual;
	}

	private Control ProximoNaCadeia(Control atual)
	{
		int i = Array.IndexOf(_cadeiaEnter, atual);

		// Unlike Tab, the ENTER chain does not wrap: past the last usable control it returns
		// atual.
		for (int passo = i + 1; passo < _cadeiaEnter.Length; passo++)
		{
			Control candidato = _cadeiaEnter[passo];

			if (candidato.IsEffectivelyEnabled && candidato.IsEffectivelyVisible)
				return candidato;
		}

		return atual;
	}

	private TextBox CelulaFocada()
	{
		Control foco = FocoAtual();

		// Returns a text box only when it is an item cell, meaning it has the "celula" class and
		// an ItemNfeTela context.
		if (foco is not TextBox celula || celula.DataContext is not ItemNfeTela || !celula.Classes.Contains("celula"))
			return null;

		return celula;
	}

	private void FocarCelula(ItemNfeTela item)
	{
		ListaItens.SelectedItem = item;
		ListaItens.ScrollIntoView(item);

		// Posted so the row container exists after ScrollIntoView before its cell is searched for;
		// PodeEditar is checked again at run time.
		Dispatcher.UIThread.Post(() =>
		{
			if (Vm?.PodeEditar != true)
				return;

			TextBox celula = ListaItens
				.GetVisualDescendants()
				.OfType<TextBox>()
				.FirstOrDefault(t => t.DataContext == item && t.Classes.Contains("celula"));

			if (celula == null)
				return;

			celula.Focus(NavigationMethod.Tab);
			celula.SelectAll();
		}, DispatcherPriority.Background);
	}

	private bool IrPara(AlvoPendencia alvo)
	{
		NfeViewModel vm = Vm;

		if (vm == null)
			return false;

		if (alvo.NItem is int numero)
		{
			ItemNfeTela item = vm.Itens.FirstOrDefault(i => i.NumItem == numero);

			if (item != null)
			{
				// A CFOP pendency focuses the item's cell text box; any other item field focuses
				// only the row container, or the list if no container exists.
				if (alvo.Campo == "CFOP")
				{
					FocarCelula(item);
					return true;
				}

				ListaItens.SelectedItem = item;
				ListaItens.ScrollIntoView(item);

				Dispatcher.UIThread.Post(() =>
				{
					if (Vm?.PodeEditar != true)
						return;

					Control container = ListaItens.ContainerFromItem(item) ?? ListaItens;
					container.Focus(NavigationMethod.Tab);
				}, DispatcherPriority.Background);

				return true;
			}
		}

		// Returns false when the field maps to no control, so RestaurarFoco falls back to
		// CampoNatureza.
		Control destino = ControleDoCampo(alvo.Campo);

		if (destino == null)
			return false;

		Focar(destino);
		return true;
	}
}
