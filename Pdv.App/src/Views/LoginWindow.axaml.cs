using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Pdv.App.Marca;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>Tela de acesso: e-mail e senha; o <see cref="LoginViewModel"/> decide o resto.</summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        CampoEmail.KeyDown += AoTeclarNoEmail;
        Opened += AoAbrir;
        Closed += (_, _) => (LogoMarca.Source as Bitmap)?.Dispose();
    }

    private async void AoAbrir(object? remetente, EventArgs e)
    {
        CarregarLogo();
        // Com o e-mail da última sessão já preenchido, o caixa só digita a senha.
        (string.IsNullOrWhiteSpace(CampoEmail.Text) ? CampoEmail : CampoSenha).Focus();
        if (DataContext is LoginViewModel vm)
            await vm.VerificarConexaoAsync();
    }

    private void AoTeclarNoEmail(object? remetente, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        CampoSenha.Focus();
    }

    /// <summary>A logo da marca aplicada; sem logo própria, a padrão só quando a marca permite.</summary>
    private void CarregarLogo()
    {
        var marca = AplicadorDeMarca.Atual;
        var logo = marca.EhNeutra ? null : AplicadorDeMarca.CarregarLogo(marca.LogoCadastro ?? marca.LogoTopbar);
        if (logo is null && marca.PodeMostrarIxbemex)
            logo = new Bitmap(AssetLoader.Open(new Uri("avares://Pdv.App/Assets/Ixbemex-Gradiente.png")));
        LogoMarca.Source = logo;
        LogoMarca.IsVisible = logo is not null;
    }
}
