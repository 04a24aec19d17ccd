using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dapper;

namespace Pdv.App.ViewModels;

/// <summary>Forma de pagamento conforme tb_financeiro_forma_pagamento: CodForma, DesForma, TpoForma e BlqTroco (btn_troco).</summary>
public sealed record FormaPagamentoItem(int CodForma, string Descricao, int TpoForma, bool BloqueiaTroco = false)
{
    public override string ToString() => Descricao;

    /// <summary>Ícone da forma pelo tipo (troco; dinheiro; cartões; pix; outros).</summary>
    public string Icone => IconeDoTipo(TpoForma);

    /// <summary>Ícone conforme a forma de pagamento (mesma lógica da tela de Formas de pagamento):
    /// 2 dinheiro, 3 cheque (▭), 5 C/C (▯), 8 C/D, 10 Pix, 17 Pix offline (◈), 0 Troco (▭).</summary>
    public static string IconeDoTipo(int tpoForma) => tpoForma switch
    {
        0 => "M2 7h20v10H2Z M12 9.5a2.5 2.5 0 1 0 0 5 2.5 2.5 0 0 0 0-5Z",                       // troco → ▭
        2 or 3 => "M2 6h20v12H2Z M2 10h20",                                                       // dinheiro + cheque → ▭
        10 or 17 => "M12 3l9 9-9 9-9-9Z",                                                         // Pix / Pix offline → losango
        5 => "M6 3h9l4 4v14H6Z M15 3v4h4",                                                        // cartão crédito → ▯
        8 => "M4 9h13l-3-3 M20 15H7l3 3",                                                         // crédito/débito → setas
        _ => "M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18Z M8 12h.01 M12 12h.01 M16 12h.01",             // outras → circunferência
    };
}

/// <summary>
/// Pop‑up de valor (suprimento, sangria e troco): fundo escurecido,
/// formas de pagamento, valor (vírgula, R$) e motivo obrigatório na sangria.
/// </summary>
public partial class ValorCaixaViewModel : ViewModelBase
{
    /// <summary>
    /// Get-only and set in the constructor: true for cash-in lists, false when the withdrawal is
    /// fixed to cash, and it cannot change after construction.
    /// </summary>
    public bool FormaEditavel { get; } = true;

    [ObservableProperty] private string _titulo = "VALOR";
    [ObservableProperty] private bool _pedeMotivo;
    [ObservableProperty] private string _valorTexto = "0,00";
    [ObservableProperty] private string _motivo = "";
    public ObservableCollection<FormaPagamentoItem> Formas { get; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaldoDaFormaTexto), nameof(MostraSaldoDaForma))]
    private FormaPagamentoItem? _formaSelecionada;

    /// <summary>Saldo disponível por forma de pagamento (sangria).</summary>
    public IReadOnlyDictionary<int, decimal>? SaldoPorForma { get; init; }

    /// <summary>Sangria: valor limitado ao saldo da forma. Sem saldos informados a forma fica liberada.</summary>
    public bool LimitaAoSaldo => SaldoPorForma != null;

    /// <summary>Terminal sem supervisor/administrador: a sangria não mostra o saldo disponível em dinheiro.</summary>
    public bool OcultarSaldo { get; init; }

    /// <summary>
    /// Zero when no balances were supplied, no method is selected or the selected code has no
    /// entry, so a limited withdrawal then fails for any positive amount.
    /// </summary>
    public decimal SaldoDaForma => SaldoPorForma is { } saldos &&
        FormaSelecionada is { } forma && saldos.TryGetValue(forma.CodForma, out var saldo) ? saldo : 0m;

    /// <summary>O aviso de saldo da sangria só aparece com uma forma selecionada e o saldo visível.</summary>
    public bool MostraSaldoDaForma => LimitaAoSaldo && !OcultarSaldo && FormaSelecionada != null;

    /// <summary>
    /// Empty whenever the notice is hidden, so the bound label never shows a stale balance after
    /// the selection or visibility changes.
    /// </summary>
    public string SaldoDaFormaTexto => !MostraSaldoDaForma ? ""
        : $"Disponível em {FormaSelecionada!.Descricao}: R$ {SaldoDaForma.ToString("#,##0.00", PtBr)}";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemErro))] private string _erro = "";

    /// <summary>Verdadeiro quando há uma mensagem de erro — usado para esconder a caixa de erro vazia.</summary>
    public bool TemErro => !string.IsNullOrWhiteSpace(Erro);

    /// <summary>Confirmou: valor, codForma (pode ser null) e motivo.</summary>
    public event Action<decimal, int?, string>? Confirmou;
    public event Action? Cancelou;

    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    public ValorCaixaViewModel() { }

    /// <param name="formaFixaDinheiro">true: Sangria — só dinheiro r$ (a forma não muda). Suprimento/Reforço: lista editável.</param>
    public ValorCaixaViewModel(string titulo, bool pedeMotivo, bool formaFixaDinheiro = false)
    {
        Titulo = titulo;
        PedeMotivo = pedeMotivo;
        FormaEditavel = !formaFixaDinheiro;
    }

    /// <summary>Carrega as formas de pagamento da loja (exceto Pix e Pix offline) e seleciona a de troco, ou a primeira.</summary>
    public async Task CarregarFormasAsync(Pdv.Dados.Conexao.FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        // Only database errors are swallowed; any other exception propagates to the caller.
        try
        {
            await using var conexao = await fabrica.AbrirAsync();
            const string sql = """
                select cod_forma, coalesce(des_forma, ''), coalesce(tpo_forma, 7)
                from tb_financeiro_forma_pagamento
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and coalesce(tpo_forma, 7) not in (10, 17)
                order by des_forma
                """;
            // Columns are read positionally into the tuple as long, then narrowed to int; the
            // coalesce to 7 keeps a null type out of the 10/17 filter and maps it to the default
            // icon.
            var formas = await conexao.QueryAsync<(long Codigo, string Nome, long Tipo)>(sql,
                new { codEmpresa, codLoja });
            foreach (var f in formas)
                Formas.Add(new FormaPagamentoItem((int)f.Codigo, f.Nome, (int)f.Tipo));
            // Prefers the method of type 0 (troco); with an empty list both lookups give null and
            // no method is selected.
            FormaSelecionada = Formas.FirstOrDefault(f => f.TpoForma == 0) ?? Formas.FirstOrDefault();
        }
        catch (Npgsql.NpgsqlException)
        {
            // sem as formas: o pop‑up abre com a lista vazia.
        }
    }

    public void Confirmar()
    {
        // Clears the previous message first so a successful retry leaves no stale error visible.
        Erro = "";
        // Accepts "R$ 1.234,56" and "1.234,56" alike; an empty field becomes "0", which passes
        // unless a reason is required.
        var texto = (ValorTexto ?? "").Trim().Replace("R$", "").Trim();
        if (texto.Length == 0) texto = "0";
        // NumberStyles.Any with pt-BR treats "." as thousands and "," as decimal, so "1.234,56"
        // parses to 1234.56.
        if (!decimal.TryParse(texto, System.Globalization.NumberStyles.Any, PtBr, out var valor) || valor < 0)
        { Erro = "Valor inválido"; return; }
        // When a reason is required a zero amount is rejected; otherwise zero is confirmed as is.
        if (PedeMotivo && valor == 0)
        { Erro = "Valor inválido"; return; }
        if (PedeMotivo && string.IsNullOrWhiteSpace(Motivo))
        { Erro = "Obrigatório informar o motivo"; return; }
        // Sangria não pode exceder o disponível no caixa.
        if (LimitaAoSaldo && Nucleo.Venda.RoundAbnt.Arredondar(valor, 2) > Nucleo.Venda.RoundAbnt.Arredondar(SaldoDaForma, 2))
        {
            Erro = "Não é permitido o valor da sangria maior do que o valor que consta na gaveta!";
            if (!OcultarSaldo)
                Erro = Erro + " Disponível: R$ " + SaldoDaForma.ToString("#,##0.00", PtBr);
            return;
        }
        // The method code may be null when the list failed to load or is empty; the reason is
        // trimmed and never null.
        Confirmou?.Invoke(valor, FormaSelecionada?.CodForma, Motivo?.Trim() ?? "");
    }

    public void Cancelar() => Cancelou?.Invoke();
}
