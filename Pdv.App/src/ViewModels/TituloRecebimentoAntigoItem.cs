using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Financeiro;

namespace Pdv.App.ViewModels;

/// <summary>Uma parcela em aberto de um titulo antigo do cliente.</summary>
public partial class TituloRecebimentoAntigoItem : ObservableObject
{
    public TituloAbertoAntigo Dados { get; }

    static readonly CultureInfo PtBr = new("pt-BR");

    // Enquanto true, mudar os textos nao recompoe o liquido, para nao virar laco.
    bool _recompondo;

    /// <summary>Valor liquido do titulo, recomposto quando o acréscimo ou o desconto mudam.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LiquidoTexto))]
    public partial decimal Liquido { get; set; }

    [ObservableProperty] public partial bool Selecionado { get; set; }

    /// <summary>Avisa quando um acréscimo ou desconto digitado foi recusado.</summary>
    public event Action<string>? Reclamou;
    public event Action? SelecaoMudou;

    /// <summary>Texto livre da coluna de acréscimo: "13,23". Aceita o que digitar; valor inválido vale 0.</summary>
    [ObservableProperty] public partial string AcrescimoTexto { get; set; } = "0,00";

    /// <summary>Texto livre da coluna de desconto.</summary>
    [ObservableProperty] public partial string DescontoTexto { get; set; } = "0,00";

    public decimal Acrescimo => Numero(AcrescimoTexto);

    public decimal Desconto => Numero(DescontoTexto);

    static decimal Numero(string? texto) =>
        decimal.TryParse((texto ?? "").Trim(), NumberStyles.Any, PtBr, out var v) ? v : 0m;

    public TituloRecebimentoAntigoItem(TituloAbertoAntigo titulo, decimal acrescimoDeAtraso)
    {
        Dados = titulo;
        // Setting the texts below would otherwise run Recompor and overwrite the stored net with a
        // recomputed one, and could raise warnings during construction.
        _recompondo = true;
        try
        {
            // Um acréscimo de atraso informado vence o da parcela.
            var acrescimo = acrescimoDeAtraso > 0m ? acrescimoDeAtraso : titulo.ValAcrescimo;
            AcrescimoTexto = acrescimo.ToString("N2", PtBr);
            DescontoTexto = titulo.ValDesconto.ToString("N2", PtBr);
            // Without a late surcharge the stored ValTitulo is shown as is; only an informed late
            // surcharge recomputes the net from ValParcela.
            Liquido = acrescimoDeAtraso > 0m
                ? CalculoRecebimento.Saldo(titulo.ValParcela, acrescimo, titulo.ValDesconto)
                : titulo.ValTitulo;
        }
        finally
        {
            _recompondo = false;
        }
    }

    void Recompor()
    {
        if (_recompondo)
            return;

        // Text that does not parse counts as 0 and passes this check; only a parsed negative value
        // is refused and reset.
        if (Acrescimo < 0m) { Avisar("Valor do acréscimo não pode ser negativo"); Zerar(nameof(AcrescimoTexto)); return; }
        if (Desconto < 0m) { Avisar("Valor do desconto não pode ser negativo"); Zerar(nameof(DescontoTexto)); return; }

        var liquido = CalculoRecebimentoAntigo.LiquidoEditado(Dados.ValParcela, Acrescimo, Desconto);
        // A zero net is refused as well as a negative one. Both fields are reset, not just the one
        // that was just typed.
        if (liquido <= 0m) { Avisar("Valor líquido não pode ser negativo"); Zerar(nameof(AcrescimoTexto), nameof(DescontoTexto)); return; }

        Liquido = liquido;
        SelecaoMudou?.Invoke();
    }

    void Zerar(params string[] campos)
    {
        // Resetting the texts fires the change handlers, which would otherwise call Recompor
        // again. The net is then recomputed once here, with the reset values.
        _recompondo = true;
        try
        {
            foreach (var campo in campos)
            {
                if (campo == nameof(AcrescimoTexto)) AcrescimoTexto = "0,00";
                if (campo == nameof(DescontoTexto)) DescontoTexto = "0,00";
            }
            Liquido = CalculoRecebimentoAntigo.LiquidoEditado(Dados.ValParcela, Acrescimo, Desconto);
        }
        finally
        {
            _recompondo = false;
        }
        // Raised after the guard is released, so listeners already see the reset values and the
        // new net.
        SelecaoMudou?.Invoke();
    }

    void Avisar(string texto) => Reclamou?.Invoke(texto);

    /// <summary>
    /// Subscribers are told about both ticking a row and changes to its net, so totals derived from
    /// selected rows can be refreshed.
    /// </summary>
    partial void OnSelecionadoChanged(bool value) => SelecaoMudou?.Invoke();
    partial void OnAcrescimoTextoChanged(string value) => Recompor();
    partial void OnDescontoTextoChanged(string value) => Recompor();

    public long CodTitulo => Dados.CodTitulo;
    public string Descricao => Dados.DesTitulo;
    public string Vencimento => Dados.DtaVencimento?.ToString("dd/MM/yyyy", PtBr) ?? "";
    public string Entrada => Dados.DtaEntrada?.ToString("dd/MM/yyyy", PtBr) ?? "";
    public string Atraso => Dados.DiasAtraso > 0 ? Dados.DiasAtraso.ToString(PtBr) : "0";
    public bool EmAtraso => Dados.DiasAtraso > 0;

    /// <summary>Valor original (<c>ValParcela</c>), sem acréscimo nem desconto.</summary>
    public string ValorBrutoTexto => Dados.ValParcela.ToString("N2", PtBr);

    public string LiquidoTexto => Liquido.ToString("N2", PtBr);
}
