/*
 * Maps the sale filter enums to the uppercase labels shown in the cash-register sales window
 * through a one-way Avalonia converter, and gives that window a private list of actions on a sale.
 * The converter matches the value's type first, then its member, so each enum keeps its own
 * wording.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Pdv.Dados;
using Pdv.Nucleo;
using Pdv.Nucleo.Venda;
using Pdv.Tef;
using QRCoder;

namespace Pdv.App.Views;

public sealed class FiltroVendaTextoConverter : IValueConverter
{
    /// <summary>
    /// Unlisted enum members fall back to ToString, and null yields an empty string; for example
    /// TipoVendaCaixa.NaoFiscal shows as VENDA and EnvioVendaCaixa.Pendentes as SINCRONIZAÇÃO
    /// PENDENTE.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value switch
        {
            SituacaoVendaCaixa situacao => situacao switch
            {
                SituacaoVendaCaixa.Todas => "TODAS",
                SituacaoVendaCaixa.Ativas => "ATIVAS",
                SituacaoVendaCaixa.Canceladas => "CANCELADAS",
                _ => value.ToString() ?? ""
            },
            EnvioVendaCaixa envio => envio switch
            {
                EnvioVendaCaixa.Todos => "TODOS",
                EnvioVendaCaixa.Enviadas => "ENVIADAS",
                EnvioVendaCaixa.Pendentes => "SINCRONIZAÇÃO PENDENTE",
                _ => value.ToString() ?? ""
            },
            TipoVendaCaixa tipo => tipo switch
            {
                TipoVendaCaixa.Todos => "TODOS",
                TipoVendaCaixa.NaoFiscal => "VENDA",
                TipoVendaCaixa.Nfce => "NFC-e",
                TipoVendaCaixa.Sat => "SAT",
                TipoVendaCaixa.Nfe => "NF-e",
                _ => value.ToString() ?? ""
            },
            _ => value?.ToString() ?? ""
        };

    /// <summary>
    /// Labels are never parsed back, so bindings using this converter must be one-way; a write-back
    /// would throw.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public partial class VendasCaixaWindow : Window
{
    private enum AcaoVenda
    {
        Visualizar,
        Reimprimir,
        Compartilhar,
        Duplicar,
        ValeTroca,
        Cancelar
    }
}
