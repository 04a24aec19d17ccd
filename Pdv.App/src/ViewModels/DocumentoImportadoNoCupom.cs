using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pdv.Dados;
using Pdv.Fiscal;
using Pdv.Nucleo;

namespace Pdv.App.ViewModels;

/// <summary>
/// Um documento que tem item em aberto, ainda não trazido para o cupom — a linha do editor de busca.
/// </summary>
public sealed record DocumentoImportadoNoCupom(long CodLocal, long NumDocumento,
    string Tipo, string NumeroTexto, string ItensTexto, string TotalTexto, string ClienteTexto)
{
    /// <summary>Documento sem cliente fica sem o trecho de quem comprou.</summary>
    public bool TemCliente => ClienteTexto.Length > 0;
}
