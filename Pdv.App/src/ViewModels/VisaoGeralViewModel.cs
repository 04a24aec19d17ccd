using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// A visão geral do caixa: o que aconteceu aqui, num olhar só.
/// </summary>
/// <remarks>
/// Os números, os títulos e os gráficos trocam juntos, todos na hora em que o banco
/// responde. Nunca se misturam dados de consultas diferentes.
/// </remarks>
public sealed partial class VisaoGeralViewModel : ViewModelBase, IDisposable
{
    private readonly Func<CancellationToken, Task<DadosVisaoGeral>> _carregar;
    private readonly Func<System.DateTime> _agora;
    private bool _descartado;

    public const string MotivoDaFalha = "A leitura das vendas deste caixa falhou. Confira a conexão com o banco de dados e tente de novo.";

    public VisaoGeralViewModel(int numCaixa, Func<CancellationToken, Task<DadosVisaoGeral>> carregar, Func<System.DateTime>? agora = null)
    {
        NumCaixa = numCaixa;
        _carregar = carregar ?? throw new ArgumentNullException(nameof(carregar));
        _agora = agora ?? (static () => System.DateTime.Now);
    }

    /// <summary>
    /// A fonte de cancelamento da consulta. Ao fechar a janela, a consulta que
    /// ainda estiver no ar é cancelada.
    /// </summary>
    private CancellationTokenSource _cancelamento = new();

    public int NumCaixa { get; }
    public string Titulo => $"VISÃO GERAL DO CAIXA {NumCaixa}";

    /// <summary>
    /// A consulta está rodando. Enquanto isso, uma nova atualização é ignorada.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Livre))] private bool _ocupado;
    public bool Livre => !Ocupado;

    /// <summary>
    /// Pelo menos uma consulta já terminou bem.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MostraConteudo))] private bool _carregado;

    /// <summary>
    /// Por que a consulta falhou, ou <c>null</c> enquanto nenhuma falhou.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemErro), nameof(MostraConteudo))]
    private string? _erro;

    /// <summary>
    /// A mensagem crua da exceção da última consulta que falhou.
    /// </summary>
    [ObservableProperty] private string _erroDetalhe = "";

    /// <summary>Há um aviso de falha a mostrar.</summary>
    public bool TemErro => Erro is not null;

    /// <summary>
    /// O conteúdo aparece quando já houve uma consulta bem-sucedida e não há falha
    /// pendente.
    /// </summary>
    public bool MostraConteudo => Carregado && !TemErro;

    /// <summary>
    /// A situação da atualização: em andamento ou a hora da última.
    /// </summary>
    [ObservableProperty] private string _situacaoTexto = "";

    /// <summary>O que o operador veio ver primeiro: quanto o caixa fez hoje.</summary>
    [ObservableProperty] private string _finalizadasHojeTexto = "R$ 0,00";
    [ObservableProperty] private string _transmitidasHojeTexto = "R$ 0,00";

    [ObservableProperty] private string _tituloMeses = "VENDAS MENSAIS";
    [ObservableProperty] private IReadOnlyList<MesDoGrafico> _meses = [];
    [ObservableProperty] private EscalaDoGrafico _escalaMeses = EscalaDoGrafico.Vazia;

    [ObservableProperty] private IReadOnlyList<BarraDoGrafico> _horas = [];
    [ObservableProperty] private EscalaDoGrafico _escalaHoras = EscalaDoGrafico.Vazia;
    [ObservableProperty] private string _totalHorasTexto = "";

    [ObservableProperty] private IReadOnlyList<BarraDoGrafico> _dias = [];
    [ObservableProperty] private EscalaDoGrafico _escalaDias = EscalaDoGrafico.Vazia;
    [ObservableProperty] private string _totalDiasTexto = "";

    /// <summary>
    /// Vai ao banco de novo e troca os números pelos que vierem.
    /// </summary>
    public async Task AtualizarAsync()
    {
        // A refresh that starts while another is running is dropped, not queued, so two loads
        // never race to fill the screen; after Dispose no load starts at all.
        if (Ocupado || _descartado) return;
        Ocupado = true;
        // Clearing the warning first makes MostraConteudo fall back to Carregado, so old numbers
        // show again while the new load runs.
        Erro = null;
        SituacaoTexto = "ATUALIZANDO…";

        // The token is taken before the await so the cancel filter below checks the same token
        // this load was given.
        var ct = _cancelamento.Token;
        try
        {
            var dados = await _carregar(ct);
            // Dispose cancels and frees the token source, but a loader that ignores the token can
            // still finish; bailing here keeps a closed screen from being filled.
            if (_descartado) return; // a janela foi fechada no meio da consulta

            Mostrar(dados);
            Carregado = true;
            SituacaoTexto = "ATUALIZADO ÀS " + _agora().ToString("HH:mm", PtBr);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancelada de propósito: nada a mostrar.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (_descartado) return; // a falha, sem ninguém olhando, não merece aviso
            // ErroDetalhe is set before Erro so the detail is already in place when TemErro turns
            // true and the warning appears.
            ErroDetalhe = ex.Message;
            Erro = MotivoDaFalha;
            SituacaoTexto = "";
        }
        finally
        {
            // Runs on every path, including the early returns after disposal, so Ocupado never
            // stays stuck at true.
            Ocupado = false;
        }
    }

    /// <summary>
    /// Monta o que vai aparecer a partir dos números já carregados.
    /// <c>AtualizarAsync</c> é esta aqui mais a consulta e o quadro de falha por cima.
    /// </summary>
    public void Mostrar(DadosVisaoGeral dados)
    {
        ArgumentNullException.ThrowIfNull(dados);
        FinalizadasHojeTexto = Moeda(dados.FinalizadasHoje);
        TransmitidasHojeTexto = Moeda(dados.TransmitidasHoje);

        TituloMeses = $"VENDAS MENSAIS DE {dados.Hoje.Year}";
        // One scale covers sales, cancellations and discounts together, so the three bars of a
        // month are comparable; a month with 10.000 in sales and 2.000 in discounts gives bars in
        // a 5 to 1 ratio.
        var escalaMeses = EscalaDoGrafico.Para(dados.Meses.SelectMany(m => new[] { m.Vendas, m.Cancelamentos, m.Descontos }));
        EscalaMeses = escalaMeses;
        Meses = dados.Meses.Select(m =>
        {
            // Mes is taken as 1 to 12; any other value goes past the ends of Siglas and throws.
            var sigla = Siglas[m.Mes - 1];
            var numero = m.Vendas.ToString("#,##0.00", PtBr);
            // Only positive sales get the short form; zero and negative values show as "0".
            var rotulo = m.Vendas > 0 ? ValorCurto(m.Vendas) : "0";
            var explicacao = $"{NomeDoMes(m.Mes)} de {dados.Hoje.Year}\n" +
                             $"Vendas: {Moeda(m.Vendas)}\n" +
                             $"Cancelamentos: {Moeda(m.Cancelamentos)}\n" +
                             $"Descontos: {Moeda(m.Descontos)}";
            return new MesDoGrafico(
                sigla, numero, rotulo, explicacao,
                escalaMeses.Proporcao(m.Vendas),
                escalaMeses.Proporcao(m.Cancelamentos),
                escalaMeses.Proporcao(m.Descontos));
        }).ToList();

        var escalaHoras = EscalaDoGrafico.Para(dados.Horas.Select(h => h.Valor));
        EscalaHoras = escalaHoras;
        // The total is the plain sum of the hourly values, not the scale's maximum.
        TotalHorasTexto = "TOTAL " + Moeda(dados.Horas.Sum(h => h.Valor));
        Horas = dados.Horas.Select(h => new BarraDoGrafico(
            h.Hora.ToString("00", PtBr), h.Hora.ToString("00", PtBr),
            $"Das {h.Hora:00}:00 às {h.Hora:00}:59\n{Moeda(h.Valor)} nos últimos {30} dias",
            escalaHoras.Proporcao(h.Valor))).ToList();

        var escalaDias = EscalaDoGrafico.Para(dados.Dias.Select(d => d.Valor));
        EscalaDias = escalaDias;
        TotalDiasTexto = "TOTAL " + Moeda(dados.Dias.Sum(d => d.Valor));
        Dias = dados.Dias.Select(d => new BarraDoGrafico(
            d.Dia.ToString("dd/MM", PtBr), d.Dia.ToString("dd", PtBr),
            d.Dia.ToString("dddd, dd/MM/yyyy", PtBr) + "\n" + Moeda(d.Valor),
            escalaDias.Proporcao(d.Valor))).ToList();
    }

    /// <summary>Cancela a consulta no ar, se ficou alguma, e impede uma nova.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing, so the source is never cancelled or freed twice.
        if (_descartado) return;
        _descartado = true;
        // Cancel primeiro e Dispose depois.
        _cancelamento.Cancel();
        // Cancelling after Dispose would throw ObjectDisposedException, hence this order.
        _cancelamento.Dispose();
    }

    // ------------------------------------------------------------------

    internal static string Moeda(decimal valor) => "R$ " + valor.ToString("#,##0.00", PtBr);
    /// <summary>
    /// One decimal digit at most, dropped when zero: 1.250.000 shows as "1,3 mi", 1.000 as "1 mil",
    /// 999 as "999". Negative values fall to the last arm.
    /// </summary>
    internal static string ValorCurto(decimal valor) => valor switch
    {
        >= 1_000_000 => (valor / 1_000_000).ToString("#,##0.#", PtBr) + " mi",
        >= 1_000 => (valor / 1_000).ToString("#,##0.#", PtBr) + " mil",
        _ => valor.ToString("#,##0", PtBr),
    };
    private static string NomeDoMes(int mes)
    {
        // O nome do mês pode vir em minúsculas conforme a plataforma; a primeira
        // letra sai sempre maiúscula.
        var nome = PtBr.DateTimeFormat.GetMonthName(mes);
        // An empty month name would throw here; pt-BR month names for 1 to 12 are never empty.
        return char.ToUpper(nome[0], PtBr) + nome[1..];
    }

    private static readonly CultureInfo PtBr = new("pt-BR");
    private static readonly string[] Siglas = { "JAN", "FEV", "MAR", "ABR", "MAI", "JUN", "JUL", "AGO", "SET", "OUT", "NOV", "DEZ" };
}
