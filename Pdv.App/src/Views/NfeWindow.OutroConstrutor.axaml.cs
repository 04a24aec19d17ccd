/*
 * Code-behind for the NF-e window that passes user actions to its NfeWindowViewModel, forwarding
 * chip clicks and wrapping a consultation URL and protocol into a pending emission result for QR
 * display; both do nothing unless DataContext is that view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Pdv.App.ViewModels;
using Pdv.Fiscal;
using Pdv.Nucleo.Modelos;
using Pdv.Nucleo.Utilidades;

namespace Pdv.App.Views;

public partial class NfeWindow : Window
{
    public NfeWindow()
    {
        InitializeComponent();
    }

    internal void RegistrarCliqueChip(ChipInfo chip)
    {
        if (DataContext is NfeWindowViewModel viewModel)
        {
            viewModel.RegistrarCliqueChip(chip);
        }
    }

    private async Task ExibirQrCodeAsync(string operacao, string urlConsulta, string? protocolo)
    {
        try
        {
            if (DataContext is NfeWindowViewModel viewModel)
            {
                // The result is marked as awaiting transmission, with a message prefixed by the
                // operation name.
                await viewModel.DefinirQrCodeAsync(new ResultadoEmissao
                {
                    Status = StatusDocumento.AguardandoTransmissao,
                    Mensagem = $"{operacao}: comprovante indisponível.",
                    Protocolo = protocolo,
                    UrlConsulta = urlConsulta
                });
            }
        }
        catch (Exception ex)
        {
            // Failures are logged here rather than rethrown to the caller.
            Logger.Erro($"Falha ao preparar QR Code NFC-e: {ex.Message}", ex);
        }
    }
}
