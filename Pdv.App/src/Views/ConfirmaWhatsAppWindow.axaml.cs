using System.Text;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Pdv.App.Views;

/// <summary>
/// Diálogo modal que pede o celular do cliente antes do WhatsApp ser aberto.
/// Se o número tiver menos de 10 dígitos, o diálogo mostra
/// “Numero de telefone celular incorreto!” e não fecha.
/// </summary>
public sealed partial class ConfirmaWhatsAppWindow : Window
{
    const int MaximoDeDigitos = 11;   // DDD (2) + celular (9)
    const int MinimoDeDigitos = 10;   // DDD (2) + fixo (8)

    public ConfirmaWhatsAppWindow()
    {
        InitializeComponent();
        Opened += AoAbrir;
        KeyDown += AoPressionarTecla;
        // Tunnel, so the digits filter runs before the TextBox inserts the text.
        CampoCelular.AddHandler(TextInputEvent, AoDigitar, RoutingStrategies.Tunnel);
        CampoCelular.TextChanged += AoMudarTexto;
    }

    /// <summary>
    /// Devolve o celular só com dígitos ("11999998888"), ou
    /// <c>null</c> se o operador desistiu. O celular sugerido vem pré-preenchido
    /// para o operador só confirmar em vez de redigitar.
    /// </summary>
    public static async Task<string?> PedirAsync(
        Window dono, string celularSugerido)
    {
        // A suggestion like "+55 11 99999-8888" gives 13 digits. The 55 is dropped, leaving
        // "11999998888".
        var digitos = SoDigitos(celularSugerido);

        // 12/13 dígitos com o DDI 55: retira o DDI e fica DDD + número.
        if ((digitos.Length == 12 || digitos.Length == 13) && digitos.StartsWith("55", StringComparison.Ordinal))
            digitos = digitos[2..];

        var dialogo = new ConfirmaWhatsAppWindow
        {
            CampoCelular = { Text = CortaNoMaximo(digitos) },
        };

        return await DialogoModal.MostrarAsync<string?>(dialogo, dono);
    }

    void Enviar()
    {
        var celular = SoDigitos(CampoCelular.Text);

        // Abaixo de 10 dígitos não é celular nem fixo: erro à vista.
        if (celular.Length < MinimoDeDigitos)
        {
            CaixaErro.IsVisible = true;
            // Focusing and selecting everything lets the operator retype over the wrong number at
            // once.
            CampoCelular.Focus();
            CampoCelular.SelectAll();
            return;
        }

        Close(celular);
    }

    static string SoDigitos(string? texto)
    {
        var builder = new StringBuilder();
        foreach (var c in texto ?? "")
        {
            // IsAsciiDigit keeps only 0–9, so other Unicode digits are dropped.
            if (char.IsAsciiDigit(c)) builder.Append(c);
        }
        return builder.ToString();
    }

    static string CortaNoMaximo(string digitos) =>
        digitos.Length <= MaximoDeDigitos ? digitos : digitos[..MaximoDeDigitos];

    void AoEnviar(object? sender, RoutedEventArgs e)
    {
        Enviar();
    }

    void AoVoltar(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    void AoAbrir(object? sender, EventArgs e)
    {
        CampoCelular.Focus();
        CampoCelular.SelectAll();
    }

    // Só aceita dígitos e não deixa passar do máximo (considerando a seleção que será substituída).
    void AoDigitar(object? sender, TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text)) return;

        foreach (var c in e.Text)
        {
            if (!char.IsAsciiDigit(c))
            {
                // One non-digit rejects the whole inserted chunk, not just that character.
                e.Handled = true;
                return;
            }
        }

        // Selection end can be before start when selecting backwards, so Abs gives the length
        // either way. Example: 11 digits with 3 selected, typing "1" gives 11 - 3 + 1 = 9, which
        // is accepted.
        var selecionados = Math.Abs(CampoCelular.SelectionEnd - CampoCelular.SelectionStart);
        if ((CampoCelular.Text ?? "").Length - selecionados + e.Text.Length > MaximoDeDigitos)
            e.Handled = true;
    }

    // Colagens e afins: limpa o que não for dígito e corta no máximo.
    void AoMudarTexto(object? sender, TextChangedEventArgs e)
    {
        // Any edit hides an earlier error.
        CaixaErro.IsVisible = false;

        var limpo = CortaNoMaximo(SoDigitos(CampoCelular.Text));
        // Assigning Text below raises TextChanged again. This equality check ends that second
        // pass.
        if (limpo == (CampoCelular.Text ?? "")) return;

        // Pasted "(11) 99999-8888" becomes "11999998888". Anything past 11 digits is cut off.
        CampoCelular.Text = limpo;
        // After the text is replaced, the caret is put at the end.
        CampoCelular.CaretIndex = limpo.Length;
    }

    void AoPressionarTecla(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Enviar();
            // Marking the key handled keeps Enter and Escape from acting again after the dialog
            // closes.
            e.Handled = true;
        }

        if (e.Key == Key.Escape)
        {
            Close(null);
            e.Handled = true;
        }
    }
}
