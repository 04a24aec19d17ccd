using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// Linha da tela de vendas de caixa (manutenção de caixa) — cupom fiscal, NF-e e venda não fiscal.
/// </summary>
public sealed class VendaCaixaItemViewModel : ObservableObject
{
    private bool _par;
    public VendaCaixaResumo Venda { get; }
    public const string DicaWhatsAppNfe = "Envie o DANFE da NF-e pelo ERP";
    public VendaCaixaItemViewModel(VendaCaixaResumo venda,
        PendenciaOutboxNfe? pendenciaNfe = null)
    {
        // The row cannot exist without a sale; every text property reads from it.
        Venda = venda ?? throw new ArgumentNullException(nameof(venda));
        PendenciaNfe = pendenciaNfe;
    }
    public bool Par => _par;

    public bool Cancelada => Venda.Cancelada;

    public bool Pendente => !Venda.Enviada;

    /// <summary>
    /// Cupom fiscal (Nfce) e SAT.
    /// </summary>
    public bool Fiscal => Venda.Tipo is TipoVendaCaixa.Nfce or TipoVendaCaixa.Sat;
    /// <summary>
    /// NF-e emitida pelo PDV: a linha mostra número e série da NF-e em vez do código da venda.
    /// </summary>
    public bool Nfe => Venda.Tipo == TipoVendaCaixa.Nfe;

    /// <summary>Texto primário da linha: número e série da NF-e, ou o código da venda.</summary>
    public string VendaOuNfeTexto => Nfe
        ? "NF-e " + Venda.NumNfe.ToString(PtBr) + " · Série " + Venda.SerieNfe.ToString(PtBr)
        : "Venda " + VendaTexto;

    /// <summary>Dica de compartilhamento do DANFE, exibida só para NF-e.</summary>
    public string DicaCompartilhar => Nfe ? DicaWhatsAppNfe : "";

    /// <summary>Pendência fiscal do registro (null quando já registrada ou de outra origem).</summary>
    public PendenciaOutboxNfe? PendenciaNfe { get; }

    public bool TemPendenciaNfe => PendenciaNfe is not null;

    /// <summary>
    /// False both when there is no pending item and when it has no error.
    /// </summary>
    public bool PendenciaNfeErro => PendenciaNfe?.Erro == true;

    /// <summary>Pendência ainda dentro da fase automática — reforço visual ciano (aguardando).</summary>
    public bool PendenciaNfePendente => PendenciaNfe is { Erro: false };

    public string PendenciaNfeTexto => PendenciaNfe is { } p ? TextoChipNfe(p) : "";

    public string PendenciaNfeDica => PendenciaNfe?.Texto ?? "";

    /// <summary>
    /// The age is floored to whole hours and clamped at zero, so 5.9 h shows "5 h" and a negative
    /// age shows "0 h"; the non-breaking space keeps number and unit together.
    /// </summary>
    internal static string TextoChipNfe(PendenciaOutboxNfe pendencia) => pendencia.Nivel switch
    {
        NivelRegistroNfe.Critico or NivelRegistroNfe.Vencido =>
            "NF-e SEM REGISTRO HÁ " + ((long)Math.Max(0, pendencia.Idade.TotalHours)).ToString(PtBr) + "\u00A0h",
        NivelRegistroNfe.Intervencao => "NF-e COM ERRO NO REGISTRO",
        _ => "NF-e AGUARDANDO REGISTRO",
    };

    /// <summary>
    /// SAT sales are never cancellable here, even when active.
    /// </summary>
    public bool PodeCancelar => !Cancelada && Venda.Tipo != TipoVendaCaixa.Sat;

    /// <summary>
    /// Prefers the document number; a value of zero or less falls back to the coupon number.
    /// </summary>
    public string CupomTexto => (Venda.NumDocumento > 0 ? Venda.NumDocumento : Venda.NumCupom).ToString(PtBr);

    /// <summary>
    /// Prefers the ERP code when positive, otherwise the local sale code.
    /// </summary>
    public string VendaTexto => (Venda.CodVendaErp > 0 ? Venda.CodVendaErp : Venda.CodVenda).ToString(PtBr);

    public string DataTexto => Venda.DataVenda.ToString("dd/MM/yyyy HH:mm", PtBr);

    public string CaixaTexto => Venda.NumCaixa.ToString(PtBr);

    public string ClienteTexto => TextoOu(Venda.Cliente, "CONSUMIDOR NÃO IDENTIFICADO");

    public string DocumentoTexto => TextoOu(Venda.DocumentoCliente, "—");

    public string TipoTexto => FormatarTipo(Venda.Tipo);

    public string SituacaoTexto => Cancelada ? "CANCELADA" : "ATIVA";

    public string EnvioTexto => Pendente ? "SINCRONIZAÇÃO PENDENTE" : "ENVIADA";

    public string SubtotalTexto => Moeda(Venda.Subtotal);

    public string DescontoTexto => Moeda(Venda.Desconto);

    public string AcrescimoTexto => Moeda(Venda.Acrescimo);

    public string TotalTexto => Moeda(Venda.Total);

    public string OperadorTexto => TextoOu(Venda.Operador, "—");

    public string VendedorTexto => TextoOu(Venda.Vendedor, "—");

    public string ObservacaoTexto => TextoOu(Venda.Observacao, "SEM OBSERVAÇÃO");

    public string QuantidadeItensTexto => Venda.QtdItens.ToString("#,##0.###", PtBr);

    /// <summary>
    /// SetProperty raises Par only when the value actually changes.
    /// </summary>
    internal void DefinirPar(bool par)
    {
        SetProperty(ref _par, par, nameof(Par));
    }

    private static string TextoOu(string? texto, string alternativa)
    {
        // Returned text is trimmed; null, empty or blank input yields the fallback.
        return string.IsNullOrWhiteSpace(texto) ? alternativa : texto.Trim();
    }

    private static string Moeda(decimal valor)
    {
        return "R$ " + valor.ToString("#,##0.00", PtBr);
    }

    private static string FormatarTipo(TipoVendaCaixa tipo)
    {
        // Matches on the enum's name, so an unlisted member is shown as its name in upper case.
        return tipo.ToString() switch
        {
            "NaoFiscal" => "VENDA",
            "Nfce" => "NFC-e",
            "Sat" => "SAT",
            "Nfe" => "NF-e",
            _ => tipo.ToString().ToUpper(PtBr),
        };
    }

    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");
}
