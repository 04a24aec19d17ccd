/*
 * Code-behind for a favourite-products picker window that passes button clicks, key presses and
 * quantity edits on each ProdutoFavoritoItem to the view model. Typed quantities are committed
 * when the box is edited or on Enter, and the box reverts when the view model rejects the text.
 * Confirming closes the window and returns the view model's selection. Widths under 1100 toggle
 * the "estreita" style class, and closing the window disposes the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pdv.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pdv.App.Views;

public partial class ProdutosFavoritosWindow : Window
{
	private ProdutosFavoritosViewModel Vm => DataContext as ProdutosFavoritosViewModel;

	/// <summary>
	/// For example, a width of 1024 adds the class and 1280 removes it.
	/// </summary>
	private void AtualizarModoEstreito(double largura)
	{
		Classes.Set(
			"estreita",
			largura < 1100);
	}

	private void AoIncrementarProduto(object remetente, RoutedEventArgs e)
	{
		if (remetente is Control controle
			&& controle.DataContext is ProdutoFavoritoItem produto)
			Vm?.Incrementar(produto);
		e.Handled = true;
	}

	private void AoDiminuirProduto(object remetente, RoutedEventArgs e)
	{
		if (remetente is Control controle
			&& controle.DataContext is ProdutoFavoritoItem produto)
			Vm?.Decrementar(produto);
		e.Handled = true;
	}

	private void AoEditarQuantidade(object remetente, RoutedEventArgs e)
	{
		AplicarQuantidade(remetente as TextBox);
	}

	private void AoTeclarQuantidade(object remetente, KeyEventArgs e)
	{
		if (e.Key != Key.Enter)
			return;

		AplicarQuantidade(remetente as TextBox);
		e.Handled = true;
		// Posted to the dispatcher so the search box takes focus only after the current key event
		// has finished.
		Avalonia.Threading.Dispatcher.UIThread.Post(() => CampoBusca.Focus());
	}

	/// <summary>
	/// Returns false only when the view model explicitly rejects the text. A null field, a field
	/// without a product item or a missing view model all count as success.
	/// </summary>
	private bool AplicarQuantidade(TextBox campo)
	{
		if (campo?.DataContext is not ProdutoFavoritoItem produto)
			return true;

		if (Vm?.DefinirQuantidade(produto, campo.Text) == false)
		{
			campo.Text = produto.QuantidadeSemUnidadeTexto;
			campo.SelectAll();
			return false;
		}

		return true;
	}

	private void AoAbrirSelecionados(object remetente, RoutedEventArgs e)
	{
		e.Handled = true;
		// OnAdicionarClick opens the selected-items dialog, only when something is selected.
		OnAdicionarClick(remetente, e);
	}

	private void AoFechar(object remetente, RoutedEventArgs e)
	{
		Close();
	}

	private void AoConfirmar(object remetente, RoutedEventArgs e)
	{
		Confirmar();
	}

	private void Confirmar()
	{
		// Commits a quantity box that still has focus, so a typed but unapplied value is included.
		// A rejected value stops the confirmation.
		if (TopLevel.GetTopLevel(this)?.FocusManager
			?.GetFocusedElement() is TextBox campoQuantidade
			&& campoQuantidade.DataContext is ProdutoFavoritoItem
			&& !AplicarQuantidade(campoQuantidade))
			return;

		IReadOnlyList<FavoritoSelecionado> selecao = Vm?.CriarSelecao();
		// With nothing selected, the window stays open.
		if (selecao == null || selecao.Count <= 0)
			return;

		Close(selecao);
	}

	private void AoAbrirJanela(object remetente, EventArgs e)
	{
		AtualizarModoEstreito(Bounds.Width);
		CampoBusca.Focus();
	}

	private void AoMudarTamanho(object remetente, SizeChangedEventArgs e)
	{
		AtualizarModoEstreito(e.NewSize.Width);
	}

	private void AoFecharJanela(object remetente, EventArgs e)
	{
		Vm?.Dispose();
	}

	private void AoTeclarBusca(object remetente, KeyEventArgs e)
	{
		if (e.Key != Key.Enter)
			return;

		// Enter in the search box increments the first visible product, if there is one.
		ProdutoFavoritoItem primeiro = Vm?.ProdutosVisiveis.FirstOrDefault();
		if (primeiro == null)
			return;

		Vm.Incrementar(primeiro);
		e.Handled = true;
	}

	private void AoTeclarJanela(object remetente, KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.Escape:
				Close();
				e.Handled = true;
				return;
			case Key.F2:
				Confirmar();
				e.Handled = true;
				return;
			case Key.Enter:
				// Enter inside any text box is left to that box's own handling rather than
				// confirming the window.
				if (TopLevel.GetTopLevel(this)?.FocusManager
					?.GetFocusedElement() is not TextBox)
				{
					Confirmar();
					e.Handled = true;
				}
				return;
		}
	}

	private void FocarCampoBusca()
	{
		CampoBusca.Focus();
	}

	private void FocarCampoBuscaNovamente()
	{
		CampoBusca.Focus();
	}
}
