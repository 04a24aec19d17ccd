/*
 * Builds the cash-closing receipt as a list of LinhaCupom lines with bold, centred and double-size
 * flags, in a fixed section order. Label-and-value pairs are padded so values end at the shared
 * receipt width, and amounts use pt-BR with two decimals. Sistema holds the rule for the amount
 * expected per payment form. Both the receipt's cash line and CalcularCego use it, so the two
 * always agree. Payment forms are matched by name, trimmed and without regard to case.
 */
using System.Globalization;

namespace Pdv.Perifericos;

/// <summary>
/// Cupom do fechamento de caixa (46 colunas): fundo de caixa, vendas, recebimentos, suprimentos,
/// sangrias e trocas do turno, o dinheiro esperado na gaveta e, quando há, a conferência cega,
/// os vendedores e os produtos vendidos.
/// </summary>
public static class RelatorioFechamento
{
    private static readonly CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// The width is shared with ComprovanteCaixa, so its header lines and this report line up.
    /// </summary>
    private const int Largura = ComprovanteCaixa.Largura;

    public static IReadOnlyList<LinhaCupom> Montar(DadosFechamento d, CabecalhoLoja loja, DateTime agora, bool comCabecalhoTexto)
    {
        ArgumentNullException.ThrowIfNull(d);
        var linhas = new List<LinhaCupom>();
        // The optional store header prints its first line bold and the rest centred, followed by
        // one blank line.
        if (comCabecalhoTexto)
        {
            var cab = ComprovanteCaixa.Cabecalho(loja);
            linhas.Add(new LinhaCupom(cab[0], Negrito: true, Centrada: true));
            linhas.AddRange(cab.Skip(1).Select(l => new LinhaCupom(l, Centrada: true)));
            linhas.Add(new LinhaCupom(""));
        }
        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom("FECHAMENTO DE CAIXA", Negrito: true, Dupla: true, Centrada: true));
        linhas.Add(new LinhaCupom(Tracos()));
        // Labels are padded to 16 characters so the values line up in one column.
        linhas.Add(new LinhaCupom(d.NumCaixa.ToString(PtBr), RotuloNegrito: "nº Caixa:".PadRight(16)));
        linhas.Add(new LinhaCupom(d.Usuario, RotuloNegrito: "Usuario:".PadRight(16)));
        linhas.Add(new LinhaCupom(d.DataAbertura.ToString("dd/MM/yyyy HH:mm", PtBr), RotuloNegrito: "Abertura:".PadRight(16)));
        // A caixa without a closing date prints "CAIXA ABERTO" in that field.
        linhas.Add(new LinhaCupom(d.DataFechamento?.ToString("dd/MM/yyyy HH:mm", PtBr) ?? "CAIXA ABERTO", RotuloNegrito: "Fechamento:".PadRight(16)));
        linhas.Add(new LinhaCupom(agora.ToString("dd/MM/yyyy HH:mm", PtBr), RotuloNegrito: "Impressao:".PadRight(16)));

        Secao(linhas, "FUNDO DE CAIXA", d.FundoDeCaixa.Select(f => (f.Motivo, f.Valor)).ToList());
        Secao(linhas, "VENDAS", d.Vendas.Select(v => (v.Forma, v.Valor)).ToList());
        // These three lines come after the VENDAS total and are not part of that sum.
        linhas.Add(new LinhaCupom(Coluna("Qtd. de vendas", d.QtdVendas.ToString(PtBr))));
        linhas.Add(new LinhaCupom(Coluna("Descontos", Moeda(d.TotalDesconto))));
        linhas.Add(new LinhaCupom(Coluna("Troco", Moeda(d.Troco))));
        Secao(linhas, "RECEBIMENTOS", d.Recebimentos.Select(r => (r.Forma, r.Valor)).ToList());
        Movimentos(linhas, "SUPRIMENTOS", d.Suprimentos);
        Movimentos(linhas, "SANGRIAS", d.Sangrias);
        Secao(linhas, "TROCAS", d.Trocas.Select(t => ("Cupom " + t.NumCupom, t.Valor)).ToList());

        linhas.Add(new LinhaCupom(Tracos()));
        // Passing type 0 makes Sistema add the opening float and subtract change, so this is the
        // cash expected in the drawer.
        linhas.Add(new LinhaCupom(Coluna("DINHEIRO EM CAIXA", Moeda(Sistema(d, d.FormaDinheiro, 0))), Negrito: true));

        // Conference, sellers and products appear only when their lists are non-null and
        // non-empty.
        if (d.Cego is { Count: > 0 } cego)
        {
            linhas.Add(new LinhaCupom(Tracos()));
            linhas.Add(new LinhaCupom("CONFERENCIA DO CAIXA", Negrito: true, Centrada: true));
            foreach (var c in cego)
            {
                linhas.Add(new LinhaCupom(c.Forma, Negrito: true));
                linhas.Add(new LinhaCupom(Coluna("  Sistema", Moeda(c.Sistema))));
                linhas.Add(new LinhaCupom(Coluna("  Contado", Moeda(c.Digitado))));
                linhas.Add(new LinhaCupom(Coluna("  Diferenca", Moeda(c.Diferenca))));
            }
        }
        if (d.Vendedores is { Count: > 0 } vendedores)
            Secao(linhas, "VENDEDORES", vendedores.Select(v => (v.Nome, v.Valor)).ToList());
        if (d.Produtos is { Count: > 0 } produtos)
        {
            linhas.Add(new LinhaCupom(Tracos()));
            linhas.Add(new LinhaCupom("PRODUTOS VENDIDOS", Negrito: true, Centrada: true));
            foreach (var p in produtos)
                linhas.Add(new LinhaCupom(Coluna(Cortar(p.Descricao, Largura - 26), $"{p.Quantidade.ToString("#,##0.###", PtBr),9} {Moeda(p.Valor),14}")));
        }

        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        // Three blank lines leave room for a signature above a 30-character rule, with the user's
        // name under it.
        linhas.Add(new LinhaCupom(new string('_', 30), Centrada: true));
        linhas.Add(new LinhaCupom(d.Usuario, Centrada: true));
        return linhas;
    }

    /// <summary>
    /// Compara a contagem da operadora com o que o sistema espera em cada forma: recebimentos e
    /// vendas da forma, mais suprimentos e menos sangrias; no dinheiro (tipo 0), mais o fundo de
    /// caixa e menos o troco devolvido.
    /// </summary>
    public static IReadOnlyList<LinhaCego> CalcularCego(DadosFechamento d,
        IReadOnlyList<(string Forma, int TpoForma, decimal Informado)> contagem)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(contagem);
        // One LinhaCego per counted entry, in the order received; a form counted twice yields two
        // lines with the same system value.
        return contagem.Select(c => new LinhaCego(c.Forma, c.TpoForma,
            d.Recebimentos.Where(r => Mesma(r.Forma, c.Forma)).Sum(r => r.Valor),
            d.Vendas.Where(v => Mesma(v.Forma, c.Forma)).Sum(v => v.Valor),
            Sistema(d, c.Forma, c.TpoForma), c.Informado)).ToList();
    }

    private static decimal Sistema(DadosFechamento d, string forma, int tpoForma)
    {
        // Movimento sem forma de pagamento é dinheiro.
        decimal Movimento(IReadOnlyList<MovimentoFechamento> m) =>
            m.Where(x => Mesma(x.Forma.Trim().Length == 0 ? d.FormaDinheiro : x.Forma, forma)).Sum(x => x.Total);
        // Movements with a blank form are counted under FormaDinheiro before forms are compared.
        var total = d.Recebimentos.Where(r => Mesma(r.Forma, forma)).Sum(r => r.Valor)
            + d.Vendas.Where(v => Mesma(v.Forma, forma)).Sum(v => v.Valor)
            + Movimento(d.Suprimentos) - Movimento(d.Sangrias);
        // The choice depends on the type number, not the name. For example, cash with sales 100,
        // supplies 50, withdrawals 30, float 200 and change 10 gives 100 + 50 − 30 + 200 − 10 =
        // 310.
        return tpoForma == 0 ? total + d.FundoDeCaixa.Sum(f => f.Valor) - d.Troco : total;
    }

    private static bool Mesma(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static void Secao(List<LinhaCupom> linhas, string titulo, IReadOnlyList<(string Rotulo, decimal Valor)> itens) =>
        Secao(linhas, titulo, itens, itens.Sum(i => i.Valor));

    /// <summary>
    /// The total comes in separately so that Movimentos can list reason lines without counting them
    /// twice.
    /// </summary>
    private static void Secao(List<LinhaCupom> linhas, string titulo, IEnumerable<(string Rotulo, decimal Valor)> itens, decimal total)
    {
        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom(titulo, Negrito: true, Centrada: true));
        foreach (var (rotulo, valor) in itens)
            linhas.Add(new LinhaCupom(Coluna(rotulo, Moeda(valor))));
        linhas.Add(new LinhaCupom(Coluna("TOTAL", Moeda(total)), Negrito: true));
    }

    // Cada forma com os seus motivos logo abaixo, recuados.
    private static void Movimentos(List<LinhaCupom> linhas, string titulo, IReadOnlyList<MovimentoFechamento> movimentos) =>
        Secao(linhas, titulo, movimentos.SelectMany(m => m.Motivos.Select(x => ("  " + x.Motivo, x.Valor))
            .Prepend((m.Forma.Trim().Length == 0 ? "Sem forma" : m.Forma, m.Total))), movimentos.Sum(m => m.Total));

    /// <summary>
    /// The label is cut to leave one space before the value and then padded so the value ends at
    /// Largura. At width 46 a value "1.234,56" leaves the label at most 37 characters, padded to
    /// 38.
    /// </summary>
    private static string Coluna(string rotulo, string valor) =>
        Cortar(rotulo, Largura - valor.Length - 1).PadRight(Largura - valor.Length) + valor;

    private static string Cortar(string texto, int largura) => texto.Length > largura ? texto[..largura] : texto;

    private static string Moeda(decimal valor) => valor.ToString("N2", PtBr);

    /// <summary>
    /// A dashed line across the full receipt width, used as the separator between sections.
    /// </summary>
    private static string Tracos() => new('-', Largura);
}
