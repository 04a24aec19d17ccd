/*
 * Turns a sale snapshot and the store header into the ordered list of lines for a non-fiscal
 * receipt, leaving the printing to the caller. Montar builds the receipt from top to bottom:
 * optional store header, title, cancellation banner, items, totals, payment forms, installment due
 * dates, notes, receipt and operator data, customer block and a closing till/receipt line. Every
 * line is laid out for the fixed width Largura, with amounts formatted in pt-BR through the
 * private helpers at the end. Each LinhaCupom carries its own bold, double-size and centring flags
 * and, for label/value rows, a separate bold label.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pdv.Perifericos;

/// <summary>
/// Carries every value the receipt prints. Montar calls Trim on the string fields, so they must not
/// be null. A null EnderecoCliente skips the address lines, a NumVoucherTroca of 0 prints no
/// voucher line, and Cancelada adds a banner under the title.
/// </summary>
public sealed record DadosCupomNaoFiscal(
    IReadOnlyList<ItemCupom> Itens,
    IReadOnlyList<FormaCupom> Formas,
    decimal ValorTotal,
    decimal Desconto,
    decimal Acrescimo,
    decimal ValorAPagar,
    decimal TotalPago,
    decimal Troco,
    string Observacao,
    string ObsCupom,
    long NumCupom,
    System.DateTime Emissao,
    string Vendedor,
    string Usuario,
    string NomeCliente,
    string CpfCnpjCliente,
    int NumCaixa,
    EnderecoClienteCupom? EnderecoCliente = null,
    long NumVoucherTroca = 0,
    bool Cancelada = false);

public static class CupomNaoFiscal
{
    /// <summary>Colunas do relatório — idênticas à impressora térmica.</summary>
    private const int Largura = 46;

    /// <summary>
    /// pt-BR uses a comma for decimals and a dot for grouping, so 1234.5 formatted as "#,##0.00"
    /// becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Fills linhas in print order and returns it. The caller gets the text and flags only and does
    /// no layout of its own. comCabecalhoTexto decides whether the store header from
    /// ComprovanteCaixa.Cabecalho opens the receipt.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> Montar(DadosCupomNaoFiscal d, CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        var linhas = new List<LinhaCupom>();

        if (comCabecalhoTexto)
        {
            var cabecalho = ComprovanteCaixa.Cabecalho(loja);
            // The first header line is printed bold and the rest plain, all centred. Indexing [0]
            // needs Cabecalho to return at least one line.
            linhas.Add(new LinhaCupom(cabecalho[0], Negrito: true, Dupla: false, Centrada: true));
            foreach (var l in cabecalho.Skip(1))
                linhas.Add(new LinhaCupom(l, Negrito: false, Dupla: false, Centrada: true));
            linhas.Add(new LinhaCupom("", false, false, false));
        }
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));
        linhas.Add(new LinhaCupom(Negrito: true, Dupla: true, Centrada: true, Texto: "Documento NF"));
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));
        // The cancellation banner sits under the title, so the rest of a cancelled sale still
        // prints in full below it.
        if (d.Cancelada)
        {
            linhas.Add(new LinhaCupom(Negrito: true, Dupla: true, Centrada: true, Texto: "*** VENDA CANCELADA ***"));
            linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));
        }
        linhas.Add(new LinhaCupom(Negrito: false, Texto: ""));
        // "ITEM" is padded to 41 columns, so the 5-character "TOTAL" ends exactly at column 46.
        linhas.Add(new LinhaCupom(Negrito: true, Texto: Coluna("ITEM", Largura - 5) + "TOTAL"));
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));
        foreach (var item in d.Itens)
        {
            // The code gets two trailing spaces and is padded to at least 4 characters. For
            // example "7" becomes "7   " and "12345" becomes "12345  ". The description is then
            // cut to fit the columns left on the first line.
            var cod = (item.CodInterno.Trim() + "  ").PadRight(4);
            var descLinhas = Quebrar(item.Descricao, Largura - cod.Length).ToList();
            // An empty description yields no wrapped pieces, so only the code prints. Continuation
            // pieces always get a fixed 4-space indent, whatever the code's length.
            linhas.Add(new LinhaCupom(Negrito: false, Texto: cod + (descLinhas.Count > 0 ? descLinhas[0] : "")));
            foreach (var extra in descLinhas.Skip(1))
                linhas.Add(new LinhaCupom(Negrito: false, Texto: "    " + extra));

            // Qtd  Unidade x  Valor Unitario ... Valor Total (alinhado à direita)
            var qtd = item.Qtd == decimal.Truncate(item.Qtd) ? ((long)item.Qtd).ToString(PtBr) : item.Qtd.ToString("0.000", PtBr);
            // qtd shows whole quantities with no decimals ("3") and fractional ones with three
            // ("0,350").
            var esq = $"    {qtd} {item.Unidade.Trim()} x " + item.ValUnitario.ToString("#,##0.00", PtBr);
            var dir = item.ValTotal.ToString("#,##0.00", PtBr);
            // The item total is right-aligned by padding it to the columns esq leaves. For
            // example, a 20-character esq and "15,90" give a 26-wide right part and a 46-column
            // line. When the two don't fit, they are joined by one space and the line runs past
            // the width.
            linhas.Add(new LinhaCupom(Negrito: false, Texto: esq.Length + dir.Length < Largura ? esq + dir.PadLeft(Largura - esq.Length) : esq + " " + dir));
            if (item.DescontoImpresso > 0m)
            {
                var rotuloDesconto = "    desconto item";
                var valorDesconto = "-" + item.DescontoImpresso.ToString("#,##0.00", PtBr);
                // The 17-character label leaves 29 columns, so the negative amount ends at column
                // 46.
                linhas.Add(new LinhaCupom(Negrito: false, Texto: rotuloDesconto + valorDesconto.PadLeft(Largura - rotuloDesconto.Length)));
            }
            if (item.Economizou > 0m)
                linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: true, Texto: "Você economizou: " + item.Economizou.ToString("#,##0.00", PtBr)));

            linhas.Add(new LinhaCupom(Negrito: false, Texto: ""));
        }

        linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));
        // The count is of item rows, with "item" singular only for exactly one row.
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Quantia(d.Itens.Count) + (d.Itens.Count == 1 ? " item" : " itens"), RotuloNegrito: Rotulo("Qtd. Total de Itens")));
        // Whole quantities add their value, while each fractional (weighed) quantity counts as one
        // unit. For quantities 2, 0.350 and 3 the total is 6.
        var totalUn = d.Itens.Sum(i => i.Qtd == decimal.Truncate(i.Qtd) ? decimal.Truncate(i.Qtd) : 1m);
        linhas.Add(new LinhaCupom(Negrito: false, Texto: QuantiaDecimal(totalUn), RotuloNegrito: Rotulo("Qtd. Total de Un")));
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Dinheiro(d.ValorTotal), RotuloNegrito: Rotulo("Valor Total")));
        if (d.Desconto > 0m)
            linhas.Add(new LinhaCupom(Negrito: false, Texto: "-" + Dinheiro(d.Desconto), RotuloNegrito: Rotulo("DESCONTO")));
        if (d.Acrescimo > 0m)
            linhas.Add(new LinhaCupom(Negrito: false, Texto: Dinheiro(d.Acrescimo), RotuloNegrito: Rotulo("ACRESCIMO")));
        linhas.Add(new LinhaCupom(Negrito: false, Texto: ""));
        // Only the amount to pay is both bold and double-size, with the "R$" prefix.
        linhas.Add(new LinhaCupom(Negrito: true, Dupla: true, Centrada: false, Texto: "R$ " + Dinheiro(d.ValorAPagar), RotuloNegrito: Rotulo("Valor a Pagar")));
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));
        linhas.Add(new LinhaCupom(Negrito: true, Dupla: false, Centrada: false, Texto: "FORMA / VALOR PAGO"));
        foreach (var f in d.Formas)
            linhas.Add(new LinhaCupom(Negrito: false, Texto: Dinheiro(f.ValRecebido), RotuloNegrito: Rotulo(f.DesForma)));
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Dinheiro(d.TotalPago), RotuloNegrito: Rotulo("Total Pagamento")));
        linhas.Add(new LinhaCupom(Negrito: true, Dupla: false, Centrada: false, Texto: Dinheiro(d.Troco), RotuloNegrito: Rotulo("Troco")));
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));

        // Only forms whose due date falls on a day after the emission day count as installments.
        // The check compares dates only, so payments due the same day are left out. The
        // installments are listed by due date.
        var parcelas = d.Formas.Where(f => f.DtaVencimento.Date > d.Emissao.Date).OrderBy(f => f.DtaVencimento).ToList();
        if (parcelas.Count > 0)
        {
            linhas.Add(new LinhaCupom(Negrito: true, Dupla: false, Centrada: false, Texto: "Datas Vencimento Parcelas"));
            foreach (var p in parcelas)
                linhas.Add(new LinhaCupom(Negrito: false, Texto: p.DtaVencimento.ToString("dd/MM/yyyy") + "  " + Dinheiro(p.ValRecebido), RotuloNegrito: Rotulo(p.DesForma)));
            linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));
        }
        if (d.NumVoucherTroca > 0)
            linhas.Add(new LinhaCupom(Negrito: false, Texto: "Nº Voucher Troca Utilizado: " + d.NumVoucherTroca.ToString()));
        // The observation is prefixed, then cut every 45 columns with no regard to word breaks.
        if (d.Observacao.Trim().Length > 0)
            foreach (var l in Quebrar("Observacao: " + d.Observacao.Trim(), Largura - 1))
                linhas.Add(new LinhaCupom(Negrito: false, Texto: l));
        // ObsCupom is cut at the full 46 columns and each piece is centred.
        if (d.ObsCupom.Trim().Length > 0)
            foreach (var l in Quebrar(d.ObsCupom.Trim(), Largura))
                linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: true, Texto: l));

        linhas.Add(new LinhaCupom(Negrito: false, Texto: ""));
        linhas.Add(new LinhaCupom(Negrito: true, Dupla: false, Centrada: true, Texto: $"Cupom nº {d.NumCupom}"));
        linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: true, Texto: "Emissao: " + d.Emissao.ToString("dd/MM/yyyy HH:mm")));
        if (d.Vendedor.Trim().Length > 0)
            linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: true, Texto: "Vendedor: " + d.Vendedor.Trim()));
        linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: true, Texto: "Usuario: " + d.Usuario));
        // The customer block, including the address, appears only when a customer name is present.
        if (d.NomeCliente.Trim().Length > 0)
        {
            linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));
            linhas.Add(new LinhaCupom(Negrito: true, Dupla: false, Centrada: false, Texto: "CLIENTE: " + d.NomeCliente.Trim()));
            if (d.CpfCnpjCliente.Trim().Length > 0)
                linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: false, Texto: "CPF/CNPJ: " + d.CpfCnpjCliente.Trim()));
            if (d.EnderecoCliente is { } ec)
            {
                if (ec.Fantasia.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: false, Texto: "Fantasia: " + ec.Fantasia.Trim()));
                if (ec.Endereco.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: false, Texto: "Endereço: " + ec.Endereco.Trim()));
                if (ec.Numero.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: false, Texto: "n: " + ec.Numero.Trim() + "   " + ec.Complemento.Trim()));
                if (ec.Bairro.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: false, Texto: "Bairro: " + ec.Bairro.Trim()));
                if (ec.Cep.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: false, Texto: "CEP: " + ec.Cep.Trim()));
                if (ec.Cidade.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: false, Texto: "Cidade/UF: " + ec.Cidade.Trim() + "/" + ec.Uf.Trim()));
                if (ec.Telefone.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: false, Texto: "Telefone: " + ec.Telefone.Trim()));
                if (ec.Celular.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Negrito: false, Dupla: false, Centrada: false, Texto: "Celular: " + ec.Celular.Trim()));
            }
        }
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));
        // The till number is zero-padded to three digits, so 7 prints as "007".
        linhas.Add(new LinhaCupom(Negrito: true, Dupla: false, Centrada: true, Texto: $"Caixa: {d.NumCaixa.ToString(PtBr).PadLeft(3, '0')}  Cupom: {d.NumCupom}"));
        linhas.Add(new LinhaCupom(Negrito: false, Texto: Tracos()));

        return linhas;
    }

    private static string Tracos() => new string('-', Largura);

    /// <summary>
    /// A label longer than 21 characters is cut to 21, then padded to 22, so at least one space
    /// always separates it from its value.
    /// </summary>
    private static string Rotulo(string texto) => (texto.Length > 21 ? texto.Substring(0, 21) : texto).PadRight(22);

    private static string Dinheiro(decimal valor) => valor.ToString("#,##0.00", PtBr);

    private static string Quantia(int valor) => valor.ToString(PtBr);
    /// <summary>
    /// Whole values print without decimals, and others with grouping and three decimals, such as
    /// 1234.5 as "1.234,500".
    /// </summary>
    private static string QuantiaDecimal(decimal valor) =>
        valor == decimal.Truncate(valor) ? ((long)valor).ToString(PtBr) : valor.ToString("#,##0.000", PtBr);

    /// <summary>
    /// The result always has exactly largura characters, truncated or space-padded.
    /// </summary>
    private static string Coluna(string texto, int largura) =>
        (texto.Length > largura ? texto.Substring(0, largura) : texto).PadRight(largura);

    /// <summary>
    /// Cuts the text into fixed-size pieces with no regard to words, and the last piece keeps the
    /// remainder. For example, 100 characters at width 46 give pieces of 46, 46 and 8. Empty text
    /// yields nothing. largura must be positive for the loop to advance.
    /// </summary>
    private static IEnumerable<string> Quebrar(string texto, int largura)
    {
        for (var i = 0; i < texto.Length; i += largura)
            yield return texto.Substring(i, System.Math.Min(largura, texto.Length - i));
    }
}
