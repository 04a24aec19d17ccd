/*
 * Shows a modal notice: MostrarAsync fills title, message and the "erro" header class, optionally
 * disarms the OK button, and awaits DialogoModal; on opening, focus goes to OK or to the window,
 * and Escape closes it with true.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Pdv.App.Teclado;

namespace Pdv.App.Views;

public partial class AvisoWindow : Window
{
	public AvisoWindow()
	{
		InitializeComponent();
		Opened += AoAbrir;
		KeyDown += AoTeclar;
	}

	private void AoFechar(object? r, RoutedEventArgs e) { Close(true); }

	/// <summary>Mostra o aviso (centralizado no caixa) e aguarda OK / Enter / ESC / X;
	/// <paramref name="erro"/> pinta o cabeçalho na cor de alerta.</summary>
	public static async Task MostrarAsync(Window dono, string mensagem, string titulo = "ATENÇÃO", bool enterFecha = true, bool erro = false)
	{
		var w = new AvisoWindow();
		w.Titulo.Text = titulo;
		w.Mensagem.Text = mensagem;
		w.Cabecalho.Classes.Set("erro", erro);

		if (!enterFecha)
		{
			// With Enter disabled, OK is neither default nor focusable, so Enter cannot press it.
			w.BotaoOk.IsDefault = false;
			w.BotaoOk.Focusable = false;
		}

		await DialogoModal.MostrarAsync<bool>(w, dono);
	}

	private void AoAbrir(object? a, EventArgs b)
		=> Dispatcher.UIThread.Post(() =>
		{
			Activate();
			if (BotaoOk.Focusable) BotaoOk.Focus();
			else
			{
				// Focusing the window itself keeps Escape reaching AoTeclar when OK cannot take
				// focus.
				Focusable = true;
				Focus();
			}
		});

	private void AoTeclar(object? a, KeyEventArgs e)
	{
		if (e.Key != Key.Escape) return;
		e.Handled = true;
		Close(true);
	}
}
