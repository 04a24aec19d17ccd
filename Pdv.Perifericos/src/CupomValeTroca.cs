/*
 * Builds the vale-troca receipt as a list of LinhaCupom lines for a 46-column print. Montar adds
 * fixed sections in order: the optional store header from ComprovanteCaixa.Cabecalho, the title
 * between dash rules, the optional item table with totals, the observation, the sale, cashier,
 * date, user and seller block, the customer, and a closing rule. Private helpers cut, pad and wrap
 * text so the lines fit Largura. Calls share only the constants and the pt-BR culture.
 */
using System.Globalization;
using System.Linq;

namespace Pdv.Perifericos;

/// <summary>Monta as linhas do comprovante de vale-troca.</summary>
public static class CupomValeTroca
{
    /// <summary>
    /// Every rule, total and wrapped block is sized to this width; an item row is at most 14 + 1 +
    /// 8 + 2 + 6 = 31 characters.
    /// </summary>
    private const int Largura = 46;
    private const int LarguraCodigo = 14;
    private const int LarguraQtd = 8;
    private const int LarguraUnidade = 6;
    /// <summary>
    /// Numbers and dates use this culture, so a fractional quantity prints with a decimal comma, as
    /// in 1,500.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    public static IReadOnlyList<LinhaCupom> Montar(
        DadosValeTroca d, CabecalhoLoja loja, bool comItens, bool comCabecalhoTexto)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(loja);
        ArgumentNullException.ThrowIfNull(d.Itens);

        var linhas = new List<LinhaCupom>();

        if (comCabecalhoTexto)
        {
            IReadOnlyList<string> cabecalho = ComprovanteCaixa.Cabecalho(loja);
            // The header list must have at least one entry, or indexing it throws; its first entry
            // is bold and the rest are only centred.
            linhas.Add(new LinhaCupom(cabecalho[0], Negrito: true, Centrada: true));
            foreach (string bloco in cabecalho.Skip(1))
            {
                linhas.Add(new LinhaCupom(bloco, Centrada: true));
            }

            linhas.Add(new LinhaCupom(""));
        }

        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom("COMPROVANTE VALE TROCA", true, true, true));
        linhas.Add(new LinhaCupom(Tracos()));

        if (comItens)
        {
            linhas.Add(new LinhaCupom("Descrição", Negrito: true));
            linhas.Add(new LinhaCupom(
                Coluna("Código", LarguraCodigo) + " " + "Qtd".PadLeft(LarguraQtd) + "  " + "Un",
                Negrito: true));
            linhas.Add(new LinhaCupom(Tracos()));

            foreach (ItemCupom item in d.Itens)
            {
                // A null item throws only after earlier items' lines are built, but the partial
                // list is never returned.
                if (item is null)
                {
                    throw new ArgumentException("A lista do vale troca contém um item nulo.", nameof(d));
                }

                foreach (string bloco in Quebrar(item.Descricao.Trim(), Largura))
                {
                    linhas.Add(new LinhaCupom(bloco));
                }

                linhas.Add(new LinhaCupom(
                    Coluna(item.CodInterno.Trim(), LarguraCodigo) + " " +
                    FormatarQuantidade(item.Qtd).PadLeft(LarguraQtd) + "  " +
                    Cortar(item.Unidade.Trim(), LarguraUnidade)));
            }

            linhas.Add(new LinhaCupom(Tracos()));
            int qtdItens = d.Itens.Count;
            // Only counts above one take the plural, so both 0 and 1 read "item".
            string txtItens = qtdItens.ToString(PtBr) + (qtdItens > 1 ? " itens" : " item");
            linhas.Add(new LinhaCupom(Total("Qtd Total de Itens", txtItens)));
            long qtdUn = 0;
            foreach (ItemCupom item in d.Itens)
            {
                // Whole quantities add their value and fractional ones count as one unit, so items
                // of 2, 1.5 and 3 total 6.
                qtdUn += item.Qtd == decimal.Truncate(item.Qtd) ? (long)item.Qtd : 1L;
            }

            linhas.Add(new LinhaCupom(Total("Qtd Total de Un", qtdUn.ToString(PtBr))));
            linhas.Add(new LinhaCupom(Tracos()));
        }
        else
        {
            // Without items, one blank line takes the table's place.
            linhas.Add(new LinhaCupom(""));
        }

        if (d.Observacao.Trim().Length > 0)
        {
            foreach (string bloco in Quebrar(d.Observacao.Trim(), Largura))
            {
                linhas.Add(new LinhaCupom(bloco, Centrada: true));
            }
        }

        string venda = "VENDA Nº: " + d.CodVenda.ToString(PtBr);
        // The NFC-e number is appended only when it is positive.
        if (d.NumNfce > 0)
        {
            venda += "  NFC-e: " + d.NumNfce.ToString(PtBr);
        }

        linhas.Add(new LinhaCupom(venda, Negrito: true, Centrada: true));
        // The cashier number is zero-padded to three digits, so 7 prints as 007.
        linhas.Add(new LinhaCupom("Caixa: " + d.NumCaixa.ToString(PtBr).PadLeft(3, '0'), Centrada: true));
        linhas.Add(new LinhaCupom(
            "Emissao: " + d.Emissao.ToString("dd/MM/yyyy HH:mm", PtBr),
            Centrada: true));
        foreach (string bloco in Quebrar("Usuario: " + d.Usuario.Trim(), Largura))
        {
            linhas.Add(new LinhaCupom(bloco, Centrada: true));
        }

        if (d.Vendedor.Trim().Length > 0)
        {
            foreach (string bloco in Quebrar("Vendedor: " + d.Vendedor.Trim(), Largura))
            {
                linhas.Add(new LinhaCupom(bloco, Centrada: true));
            }
        }

        linhas.Add(new LinhaCupom(Tracos()));
        if (d.NomeCliente.Trim().Length > 0)
        {
            foreach (string bloco in Quebrar("NOME: " + d.NomeCliente.Trim(), Largura))
            {
                linhas.Add(new LinhaCupom(bloco));
            }

            // The CPF/CNPJ line sits inside the name check, so it is left out when there is no
            // customer name.
            if (d.CpfCnpjCliente.Trim().Length > 0)
            {
                linhas.Add(new LinhaCupom(Cortar("CPF/CNPJ: " + d.CpfCnpjCliente.Trim(), Largura)));
            }
        }

        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(Tracos()));
        return linhas;
    }

    private static string Tracos() => new('-', Largura);

    /// <summary>
    /// The value is right-aligned so the line ends at column 46; "Qtd Total de Itens" is 18
    /// characters, so its value is padded to 28.
    /// </summary>
    private static string Total(string rotulo, string valor) =>
        rotulo + valor.PadLeft(Largura - rotulo.Length);

    private static string FormatarQuantidade(decimal valor)
    {
        // Whole values print with no decimals, so 3 prints as "3", and other values print with
        // three places, so 1.5 prints as "1,500".
        return valor == decimal.Truncate(valor)
            ? ((long)valor).ToString(PtBr)
            : valor.ToString("0.000", PtBr);
    }

    /// <summary>
    /// Longer text is cut without any marker.
    /// </summary>
    private static string Cortar(string texto, int largura) =>
        texto.Length <= largura ? texto : texto[..largura];

    private static string Coluna(string texto, int largura) =>
        Cortar(texto, largura).PadRight(largura);

    /// <summary>
    /// Splits at fixed 46-character boundaries, even mid-word; an empty string yields no lines.
    /// </summary>
    private static IEnumerable<string> Quebrar(string texto, int largura)
    {
        for (int i = 0; i < texto.Length; i += largura)
        {
            yield return texto.Substring(i, Math.Min(largura, texto.Length - i));
        }
    }
}
