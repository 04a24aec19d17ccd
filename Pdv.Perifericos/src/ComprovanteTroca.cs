using System.Globalization;
using System.Linq;

namespace Pdv.Perifericos;

/// <summary>
/// Monta o cupom o cupom não-fiscal de troca / haver / sangria
/// </summary>
public static class ComprovanteTroca
{
    /// <summary>
    /// Receipt width in characters; every separator, wrap limit and right-aligned total is derived
    /// from it, so changing it reflows the whole voucher.
    /// </summary>
    private const int Largura = 46;
    /// <summary>
    /// Label column width for label/value pairs; values wrap at Largura - LarguraRotulo = 32
    /// characters and continuation lines are indented by 14 spaces.
    /// </summary>
    private const int LarguraRotulo = 14;

    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Converte os dados da troca em linhas de texto para qualquer impressora ESC/POS
    /// </summary>
    /// <param name="dados">Dados da troca/haver, carregados a partir do banco.</param>
    /// <param name="loja">Cabeçalho da loja do cupom.</param>
    /// <param name="comCabecalhoTexto">Quando o cabeçalho do cupom for imagem, esta informação já é definida na área de impressão.</param>
    public static IReadOnlyList<LinhaCupom> Montar(
        DadosComprovanteTroca dados,
        CabecalhoLoja loja,
        bool comCabecalhoTexto = true)
    {
        // Confirma se os dados realmente foram informados
        ArgumentNullException.ThrowIfNull(dados);
        ArgumentNullException.ThrowIfNull(loja);
        ArgumentNullException.ThrowIfNull(dados.Itens);

        // An unknown enum value throws before anything is assembled, so every voucher carries one
        // of the three known titles.
        string titulo = dados.Tipo switch
        {
            TipoComprovanteTroca.Troca => "COMPROVANTE DE TROCA",
            TipoComprovanteTroca.Haver => "COMPROVANTE DE HAVER",
            TipoComprovanteTroca.Sangria => "COMPROVANTE DE SANGRIA",
            _ => throw new ArgumentOutOfRangeException(
                nameof(dados.Tipo),
                dados.Tipo,
                "Tipo de comprovante de troca inválido.")
        };

        // Vai reunir o cupom na ordem que será impressa
        List<LinhaCupom> linhas = new();

        if (comCabecalhoTexto)
        {
            AdicionarCabecalho(linhas, loja);
        }

        linhas.Add(new LinhaCupom(Tracos(), false, false, false));
        linhas.Add(new LinhaCupom(titulo, true, true, true));
        linhas.Add(new LinhaCupom(Tracos(), false, false, false));
        linhas.Add(new LinhaCupom("", false, false, false));

        AdicionarPar(linhas, "Nº Voucher:", ValorOuTraco(dados.NumVoucher));

        if (!string.IsNullOrWhiteSpace(dados.VendaOrigem))
        {
            AdicionarPar(linhas, "Venda Origem:", dados.VendaOrigem.Trim());
        }

        AdicionarPar(linhas, "Nº Caixa:", dados.NumCaixa.ToString(PtBr));
        AdicionarPar(linhas, "Data:", dados.Emissao.ToString("dd/MM/yyyy HH:mm", PtBr));
        AdicionarPar(linhas, "Usuário:", ValorOuTraco(dados.Usuario));

        if (!string.IsNullOrWhiteSpace(dados.Cliente))
        {
            AdicionarPar(linhas, "Cliente:", dados.Cliente.Trim());
        }

        linhas.Add(new LinhaCupom("", false, false, false));
        // "ITEM" padded to 41 columns plus "TOTAL" (5) fills exactly the 46-character width.
        linhas.Add(new LinhaCupom(Coluna("ITEM", Largura - 5) + "TOTAL", true, false, false));
        linhas.Add(new LinhaCupom(Tracos(), false, false, false));

        foreach (ItemComprovanteTroca item in dados.Itens)
        {
            // A null item is rejected before any item line is added, so a partially built voucher
            // is never returned.
            if (item is null)
            {
                throw new ArgumentException(
                    "A lista do comprovante contém um item nulo.",
                    nameof(dados));
            }

            AdicionarItem(linhas, item);
        }

        linhas.Add(new LinhaCupom(Tracos(), false, false, false));
        linhas.Add(new LinhaCupom(
            "R$ " + Dinheiro(dados.ValTotal),
            true,
            true,
            false,
            "TOTAL:".PadRight(LarguraRotulo)));
        linhas.Add(new LinhaCupom("", false, false, false));

        AdicionarPar(linhas, "Motivo:", ValorOuTraco(dados.Motivo));

        // Only cash withdrawals reserve blank lines and a signature rule.
        if (dados.Tipo == TipoComprovanteTroca.Sangria)
        {
            AdicionarAssinatura(linhas);
        }

        linhas.Add(new LinhaCupom("", false, false, false));
        linhas.Add(new LinhaCupom(Tracos(), false, false, false));

        return linhas;
    }

    // Garante que o comprovante da troca tenha as mesmas informações da loja usadas nas demais
    private static void AdicionarCabecalho(
        List<LinhaCupom> linhas,
        CabecalhoLoja loja)
    {
        IReadOnlyList<string> textos = ComprovanteCaixa.Cabecalho(loja);

        // The first header line, normally the company name, is bold; the rest are plain and
        // centered.
        linhas.Add(new LinhaCupom(textos[0], true, false, true));

        foreach (string texto in textos.Skip(1))
        {
            linhas.Add(new LinhaCupom(texto, false, false, true));
        }

        linhas.Add(new LinhaCupom("", false, false, false));
    }

    // Adiciona produto ou serviço ao comprovante junto de seu total
    private static void AdicionarItem(
        List<LinhaCupom> linhas,
        ItemComprovanteTroca item)
    {
        string codigo = ValorOuTraco(item.CodProduto);

        // The code is cut to the label width so the description column keeps a predictable start.
        if (codigo.Length > LarguraRotulo)
        {
            codigo = codigo[..LarguraRotulo];
        }

        string primeiroPrefixo = codigo + "  ";
        string descricao = string.IsNullOrWhiteSpace(item.Descricao)
            ? "SEM DESCRIÇÃO"
            : item.Descricao.Trim();

        // Leaves at least 1 column for the description and never more than Largura - 4, because
        // continuation lines are indented 4 spaces. Example: a 14-char code gives prefix 16 and
        // width 30.
        int larguraDescricao = Math.Min(
            Math.Max(1, Largura - primeiroPrefixo.Length),
            Largura - 4);

        List<string> descricoes = Quebrar(descricao, larguraDescricao).ToList();

        // Quebrar always yields at least one line, so descricoes[0] exists.
        linhas.Add(new LinhaCupom(primeiroPrefixo + descricoes[0], false, false, false));

        foreach (string continuacao in descricoes.Skip(1))
        {
            linhas.Add(new LinhaCupom("    " + continuacao, false, false, false));
        }

        string quantidade = FormatarQuantidade(item.Quantidade);
        string unidade = string.IsNullOrWhiteSpace(item.Unidade)
            ? "UN"
            : item.Unidade.Trim();

        if (unidade.Length > 6)
        {
            unidade = unidade[..6];
        }

        string detalhes = $"    {quantidade} {unidade} x {Dinheiro(item.ValUnitario)}";
        string total = Dinheiro(item.ValTotal);

        // Mantém o valor na mesma linha quando os itens coabitam na mesma linha
        if (detalhes.Length + total.Length < Largura)
        {
            linhas.Add(new LinhaCupom(detalhes + total.PadLeft(Largura - detalhes.Length), false, false, false));
        }
        else
        {
            foreach (string pedaco in Quebrar(detalhes, Largura))
            {
                linhas.Add(new LinhaCupom(pedaco, false, false, false));
            }

            AdicionarPar(linhas, "Total item:", total);
        }

        linhas.Add(new LinhaCupom("", false, false, false));
    }

    // Adiciona o espaço reservado para a assinatura em caso de sangria
    private static void AdicionarAssinatura(List<LinhaCupom> linhas)
    {
        linhas.Add(new LinhaCupom("", false, false, false));
        linhas.Add(new LinhaCupom("", false, false, false));
        linhas.Add(new LinhaCupom("", false, false, false));
        linhas.Add(new LinhaCupom(new string('_', 30), false, false, true));
        linhas.Add(new LinhaCupom("Assinatura", false, false, true));
    }

    // Mantém alinhamento correto do comprovance
    private static void AdicionarPar(
        List<LinhaCupom> linhas,
        string rotulo,
        string valor)
    {
        List<string> valores = Quebrar(valor, Largura - LarguraRotulo).ToList();

        linhas.Add(
            new LinhaCupom(valores[0], false, false, false, rotulo.PadRight(LarguraRotulo)));

        foreach (string continuacao in valores.Skip(1))
        {
            linhas.Add(
                new LinhaCupom(
                    new string(' ', LarguraRotulo) + continuacao,
                    false,
                    false,
                    false));
        }
    }

    // Divide textos longos sem ultrapassar a largura máxima da impressora
    private static IEnumerable<string> Quebrar(string texto, int largura)
    {
        string restante = texto.Trim();

        // Empty or blank text still yields one empty line, which lets callers index [0] without
        // checking.
        if (restante.Length == 0)
        {
            yield return "";
            yield break;
        }

        while (restante.Length > largura)
        {
            // Searches backwards from index largura - 1 for a space, so the cut leaves at most
            // largura characters before it; the space itself is trimmed off the next chunk.
            int corte = restante.LastIndexOf(' ', largura - 1, largura);

            // No space found, or only at position 0, so the word is split hard at the width;
            // otherwise a single long word would loop forever.
            if (corte <= 0)
            {
                corte = largura;
            }

            yield return restante[..corte].TrimEnd();
            restante = restante[corte..].TrimStart();
        }

        yield return restante;
    }

    // Campos vazios em hipótese alguma
    private static string ValorOuTraco(string? valor) =>
        string.IsNullOrWhiteSpace(valor) ? "-" : valor.Trim();

    // Quantidades decimais passam a ser exibidas
    private static string FormatarQuantidade(decimal valor) =>
        valor == decimal.Truncate(valor)
            ? decimal.Truncate(valor).ToString("#,##0", PtBr)
            : valor.ToString("#,##0.###", PtBr);

    // Mantém o padrão a ser exibido
    private static string Dinheiro(decimal valor) =>
        valor.ToString("#,##0.00", PtBr);

    private static string Coluna(string texto, int largura) =>
        texto.Length > largura
            ? texto[..largura].PadRight(largura)
            : texto.PadRight(largura);

    // Separador padronizado de ponta a ponta do cupom
    private static string Tracos() => new('-', Largura);
}
