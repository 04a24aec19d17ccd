using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.App.ViewModels;

/// <summary>
/// Confirmação do título da NFC-e: o usuário escolhe a forma de pagamento e informa o Valor Pago, e o Troco
/// é calculado ao vivo conforme ele digita.
/// </summary>
public partial class ConfirmaTituloViewModel : ViewModelBase
{
    private static readonly System.Globalization.CultureInfo PtBr =
        new("pt-BR");

    ///<summary>Lista de Formas de Pagamento (vai em um ComboBox).</summary>
    public ObservableCollection<FormaPagamentoItem> Formas { get; } = new();

    public ConfirmaTituloViewModel()
    {
    }

    public ConfirmaTituloViewModel(decimal totalTitulo)
    {
        TotalTitulo = totalTitulo;
        // The paid value is prefilled with the total, so the change starts at 0.
        ValorPagoTexto = totalTitulo.ToString("N2", PtBr);
    }

    public decimal TotalTitulo { get; }

    public string TotalTituloTexto => TotalTitulo.ToString("N2", PtBr);

    [ObservableProperty] private FormaPagamentoItem? formaSelecionada;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TrocoTexto), nameof(Troco))] private string valorPagoTexto = "";

    public decimal ValorPago
    {
        get
        {
            var texto = (ValorPagoTexto ?? "").Trim();
            // Unlike the other confirmation screen, the paid value is not rounded here. Only the
            // change is rounded to cents.
            return decimal.TryParse(texto, System.Globalization.NumberStyles.Any, PtBr, out var v) ? v : 0m;
        }
    }

    ///<summary>Calculado ao vivo quando o valor pago passa do total do título.</summary>
    public decimal Troco => ValorPago > TotalTitulo
        ? System.Math.Round(ValorPago - TotalTitulo, 2, System.MidpointRounding.ToEven)
        : 0m;

    public string TrocoTexto => Troco.ToString("N2", PtBr);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemErro))] private string erro = "";

    public bool TemErro => !string.IsNullOrWhiteSpace(Erro);

    ///<summary>Carrega o catálogo de formas de pagamento da tabela tb_financeiro_forma_pagamento.</summary>
    public async Task CarregarFormasAsync(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        // A database error is swallowed, leaving the list as it was, possibly partly filled.
        try
        {
            await using var conexao = await fabrica.AbrirAsync();
            // Null columns fall back to an empty description, type 7 and change allowed. The list
            // comes out ordered by description.
            const string sql = @"select cod_forma, coalesce(des_forma, ''), coalesce(tpo_forma, 7),
       coalesce(flg_bloqueia_troco, false)
from tb_financeiro_forma_pagamento
where cod_empresa = @codEmpresa and cod_loja = @codLoja
order by des_forma";
            var linhas = await Dapper.SqlMapper.QueryAsync<(long CodForma, string Descricao, long TpoForma, bool BloqueiaTroco)>(
                conexao, sql, new { codEmpresa, codLoja });
            foreach (var (codForma, descricao, tpoForma, bloqueiaTroco) in linhas)
            {
                // The long values from the query are cast to int without a range check.
                Formas.Add(new FormaPagamentoItem((int)codForma, descricao, (int)tpoForma, bloqueiaTroco));
            }
        }
        catch (NpgsqlException)
        {
        }
    }

    public FormaPagamentoItem? PrimeiraDoFiltro(string? texto) => FiltroDaForma.Primeira(Formas, texto);

    public void OrdenarPeloFiltro(string? texto) => FiltroDaForma.Reordenar(Formas, texto);

    ///<summary>Valida a confirmação. Troco de R$ 200 ou mais NÃO é erro: devolve TrocoAlto para o operador confirmar.</summary>
    public VereditoQuitacao Validar()
    {
        Erro = "";
        if (FormaSelecionada is null)
        {
            Erro = "Deve-se escolher uma forma de pagamento";
            return VereditoQuitacao.Invalido;
        }

        if (ValorPago <= 0m)
        {
            Erro = "Campo Valor Pago deve ser maior que 0.";
            return VereditoQuitacao.Invalido;
        }

        if (FormaSelecionada.BloqueiaTroco && Troco > 0m)
        {
            Erro = "Forma de pagamento configurada para não permitir Troco!";
            return VereditoQuitacao.Invalido;
        }

        // TrocoAlto is returned only after the blocking check passes, so it appears only for forms
        // that allow change. Exactly 200,00 already counts as high.
        return Troco >= 200m ? VereditoQuitacao.TrocoAlto : VereditoQuitacao.Ok;
    }

    public event System.Action<FormaPagamentoItem, decimal, decimal>? Confirmou;

    public event System.Action? Cancelou;

    /// <summary>
    /// FormaSelecionada is assumed non-null, which holds only after a Validar call that did not
    /// return Invalido.
    /// </summary>
    public void ConfirmarDefinitivo() => Confirmou?.Invoke(FormaSelecionada!, ValorPago, Troco);

    public void Cancelar() => Cancelou?.Invoke();
}
