/*
 * Builds the printed layouts for installment sales as lists of LinhaCupom, each being one printed
 * line with bold and centered flags. There are five layouts: a promissory note for one
 * installment, a customer receipt, a single promissory note covering all installments, a cashback
 * voucher and a store-credit balance slip. Every public builder first calls Comeco, which can add
 * the store header and always adds the dashed title block, then appends its own lines in a fixed
 * order. The two promissory variants end with Devedor and then Assinatura, so debtor data comes
 * just before the signature line. Calls share nothing but the read-only culture and width.
 */
namespace Pdv.Perifericos;

public static class ReciboPromissoria
{
    /// <summary>
    /// Every amount is formatted with this culture, so "#,##0.00" uses a dot for thousands and a
    /// comma for decimals: 1234.5m prints as "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr
        = new System.Globalization.CultureInfo("pt-BR");

    /// <summary>
    /// Number of dashes in each separator line that Tracos produces.
    /// </summary>
    private const int Largura = 46;

    public static readonly long[] EmpresasSimplificada = new[] { 32L, 204015L, 214080L, 200748L };

    /// <summary>
    /// Note for a single installment p, with the amount taken from p.ValRecebido and the due date
    /// from p.DtaVencimento, which appears both in the header block and in the promise text. The
    /// print time is read from DateTime.Now on each call.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> MontarPromissoria(
        DadosRecibo d, ParcelaRecibo p, CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        var l = Comeco(loja, comCabecalhoTexto, "****** NOTA PROMISSORIA ******");

        l.Add(new LinhaCupom("Data: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm")));
        l.Add(new LinhaCupom("Data Vencimento: " + p.DtaVencimento.ToString("dd/MM/yyyy")));
        l.Add(new LinhaCupom($"Parc/Qtd: {p.NumParcela}/{p.QtdMeses}"));
        l.Add(new LinhaCupom());
        l.Add(new LinhaCupom("Cupom: " + d.CodVenda));
        l.Add(new LinhaCupom("Nº Caixa: " + d.NumCaixa));
        l.Add(new LinhaCupom("Operador: " + d.Operador));
        l.Add(new LinhaCupom());

        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom());
        // The promise wording is split across several LinhaCupom entries because each entry prints
        // as one line.
        l.Add(new LinhaCupom("Pagarei por essa única via de NOTA PROMISSORIA"));
        l.Add(new LinhaCupom("a " + loja.RazaoSocial));
        l.Add(new LinhaCupom("portador do CPF/CNPJ " + loja.Cnpj));
        l.Add(new LinhaCupom(
            "ou a sua ordem, a quantia de R$ " + p.ValRecebido.ToString("#,##0.00", PtBr)));
        l.Add(new LinhaCupom("em moeda corrente deste pais, pagável até"));
        l.Add(new LinhaCupom("o dia " + p.DtaVencimento.ToString("dd/MM/yyyy") + "."));
        l.Add(new LinhaCupom());
        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom());

        Devedor(l, d);
        Assinatura(l);

        return l;
    }

    /// <summary>
    /// Receipt for installment p. totalRecebido is used only inside the credit-limit block, so it
    /// has no effect when that block is skipped.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> MontarRecibo(
        DadosRecibo d, ParcelaRecibo p, decimal totalRecebido, CabecalhoLoja loja,
        bool comCabecalhoTexto)
    {
        var l = Comeco(loja, comCabecalhoTexto, "****** RECIBO DO CLIENTE ******");

        l.Add(new LinhaCupom("Data: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm")));
        l.Add(new LinhaCupom("Data Vencimento: " + p.DtaVencimento.ToString("dd/MM/yyyy")));
        l.Add(new LinhaCupom($"Parc/Qtd: {p.NumParcela}/{p.QtdMeses}"));
        l.Add(new LinhaCupom());
        l.Add(new LinhaCupom("Cupom: " + d.CodVenda));
        l.Add(new LinhaCupom("Nº Caixa: " + d.NumCaixa));
        l.Add(new LinhaCupom("Operador: " + d.Operador));
        l.Add(new LinhaCupom());

        l.Add(new LinhaCupom("VALOR: " + p.ValRecebido.ToString("#,##0.00", PtBr), Negrito: true));
        l.Add(new LinhaCupom());
        l.Add(new LinhaCupom("CLIENTE: " + d.NomeCliente));
        l.Add(new LinhaCupom("CPF/CNPJ: " + d.CpfCnpjCliente));
        l.Add(new LinhaCupom());

        // Credit block prints only when the flag is set and the previous balance is above zero.
        // The current balance is the previous balance minus totalRecebido and can go negative:
        // 100,00 minus 150,00 prints "-50,00".
        if (d.ImprimeLimiteCredito && d.SaldoCreditoAnterior > 0)
        {
            l.Add(new LinhaCupom());
            l.Add(new LinhaCupom(Tracos()));
            l.Add(new LinhaCupom("****** LIMITE DE CREDITO ******", Centrada: true));
            l.Add(new LinhaCupom(Tracos()));
            l.Add(new LinhaCupom());
            l.Add(new LinhaCupom("Saldo Anterior: " + d.SaldoCreditoAnterior.ToString("#,##0.00", PtBr)));
            l.Add(new LinhaCupom("  Valor Compra: " + totalRecebido.ToString("#,##0.00", PtBr)));
            l.Add(new LinhaCupom(
                "   Saldo Atual: " + (d.SaldoCreditoAnterior - totalRecebido).ToString("#,##0.00", PtBr)));
            l.Add(new LinhaCupom());
            l.Add(new LinhaCupom(Tracos()));
            l.Add(new LinhaCupom());
        }

        return l;
    }

    /// <summary>
    /// Single note for every installment in d.Parcelas. Interest and fine are printed exactly as
    /// passed in and are not applied to the total.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> MontarSimplificada(
        DadosRecibo d, decimal jurosFinanceiro, decimal multaFinanceiro,
        CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        var l = Comeco(loja, comCabecalhoTexto, "****** NOTA PROMISSORIA ******");

        l.Add(new LinhaCupom("DATA IMPRESSÃO: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), Centrada: true));
        l.Add(new LinhaCupom());

        // Running total of ValRecebido over all installments, used as the promised amount. For
        // example, 50,00 and 75,50 give "R$ 125,50", and an empty Parcelas gives "R$ 0,00".
        decimal soma = 0;
        foreach (var p in d.Parcelas)
        {
            soma += p.ValRecebido;
            l.Add(new LinhaCupom($"Parc/Qtd: {p.NumParcela}/{p.QtdMeses}"));
            l.Add(new LinhaCupom(
                "Data Vencimento: " + p.DtaVencimento.ToString("dd/MM/yyyy")
                + "  Valor: " + p.ValRecebido.ToString("#,##0.00", PtBr)));
            l.Add(new LinhaCupom());
        }

        l.Add(new LinhaCupom("Cupom: " + d.CodVenda));
        l.Add(new LinhaCupom("Nº Caixa: " + d.NumCaixa));
        l.Add(new LinhaCupom("Operador: " + d.Operador));
        l.Add(new LinhaCupom());

        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom());
        l.Add(new LinhaCupom("Pagarei por essa única via de NOTA PROMISSORIA"));
        l.Add(new LinhaCupom("a " + loja.RazaoSocial));
        l.Add(new LinhaCupom("portador do CPF/CNPJ " + loja.Cnpj));
        l.Add(new LinhaCupom(
            "ou a sua ordem, a quantia de R$ " + soma.ToString("#,##0.00", PtBr)));
        l.Add(new LinhaCupom("em moeda corrente deste pais."));
        l.Add(new LinhaCupom(
            "Em caso de atraso, juros de " + jurosFinanceiro.ToString("#,##0.00", PtBr) + "% mensal"));
        l.Add(new LinhaCupom("e multa no valor de R$ " + multaFinanceiro.ToString("#,##0.00", PtBr)));
        l.Add(new LinhaCupom());
        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom());

        Devedor(l, d);
        Assinatura(l);

        return l;
    }

    /// <summary>
    /// Voucher layout that has no debtor block and no signature line.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> MontarComprovanteCashback(
        long numVoucher, decimal valor, string usuario, long numCupom,
        string nomeCliente, string cpfCnpj, CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        var l = Comeco(loja, comCabecalhoTexto, "COMPROVANTE CASHBACK");

        l.Add(new LinhaCupom("Nº " + numVoucher, Negrito: true));
        l.Add(new LinhaCupom("Data do Cashback: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm")));
        l.Add(new LinhaCupom("Usuario: " + usuario));
        l.Add(new LinhaCupom("Valor: R$ " + valor.ToString("#,##0.00", PtBr), Negrito: true));
        l.Add(new LinhaCupom("Motivo: Cashback ref Cupom: " + numCupom));
        l.Add(new LinhaCupom());
        l.Add(new LinhaCupom("CPF/CNPJ: " + cpfCnpj));
        l.Add(new LinhaCupom("Cliente: " + nomeCliente));
        l.Add(new LinhaCupom());

        return l;
    }

    /// <summary>
    /// Balance slip that shows the name, document and saldoRestante in bold.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> MontarSaldoHaver(
        string nomeCliente, string cpfCnpj, decimal saldoRestante,
        CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        var l = Comeco(loja, comCabecalhoTexto, "****** SALDO HAVER ******");

        l.Add(new LinhaCupom("CLIENTE: " + nomeCliente));
        l.Add(new LinhaCupom("CPF/CNPJ: " + cpfCnpj));
        l.Add(new LinhaCupom());
        l.Add(new LinhaCupom(
            "Saldo Haver: " + saldoRestante.ToString("#,##0.00", PtBr), Negrito: true));
        l.Add(new LinhaCupom());

        return l;
    }

    /// <summary>
    /// Returns a mutable List so callers can keep appending to it. With the header on, element 0 of
    /// the store header prints bold and the remaining lines print centered, so the header must have
    /// at least one line.
    /// </summary>
    private static List<LinhaCupom> Comeco(CabecalhoLoja loja, bool comCabecalhoTexto, string titulo)
    {
        var l = new List<LinhaCupom>();
        if (comCabecalhoTexto)
        {
            var cabecalho = ComprovanteCaixa.Cabecalho(loja);
            l.Add(new LinhaCupom(cabecalho[0], Negrito: true, Centrada: true));
            foreach (var linha in cabecalho.Skip(1))
            {
                l.Add(new LinhaCupom(linha, Centrada: true));
            }
        }

        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom(titulo, Negrito: true, Centrada: true));
        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom());
        return l;
    }

    /// <summary>
    /// Name, code and document always print. Each address field prints only when it is non-blank
    /// after trimming. Complemento only appears on the Numero line and UF only on the Cidade line.
    /// The blank line before the phones is added whenever an address object exists, even if both
    /// phones are blank.
    /// </summary>
    private static void Devedor(List<LinhaCupom> linhas, DadosRecibo d)
    {
        linhas.Add(new LinhaCupom($"DEVEDOR: {d.CodInternoCliente} - {d.NomeCliente}", Negrito: true));
        linhas.Add(new LinhaCupom("CPF/CNPJ: " + d.CpfCnpjCliente));

        if (d.EnderecoCliente is { } e)
        {
            if (e.Endereco.Trim().Length > 0)
            {
                linhas.Add(new LinhaCupom("Endereço: " + e.Endereco.Trim()));
            }

            if (e.Numero.Trim().Length > 0)
            {
                linhas.Add(new LinhaCupom("n: " + e.Numero.Trim() + "   " + e.Complemento.Trim()));
            }

            if (e.Bairro.Trim().Length > 0)
            {
                linhas.Add(new LinhaCupom("Bairro: " + e.Bairro.Trim()));
            }

            if (e.Cep.Trim().Length > 0)
            {
                linhas.Add(new LinhaCupom("CEP: " + e.Cep.Trim()));
            }

            if (e.Cidade.Trim().Length > 0)
            {
                linhas.Add(new LinhaCupom("Cidade/UF: " + e.Cidade.Trim() + "/" + e.Uf.Trim()));
            }

            linhas.Add(new LinhaCupom());
            if (e.Telefone.Trim().Length > 0)
            {
                linhas.Add(new LinhaCupom("Telefone: " + e.Telefone.Trim()));
            }

            if (e.Celular.Trim().Length > 0)
            {
                linhas.Add(new LinhaCupom("Celular: " + e.Celular.Trim()));
            }
        }
    }

    /// <summary>
    /// Three empty lines leave room to sign above the centered rule.
    /// </summary>
    private static void Assinatura(List<LinhaCupom> linhas)
    {
        linhas.Add(new LinhaCupom());
        linhas.Add(new LinhaCupom());
        linhas.Add(new LinhaCupom());
        linhas.Add(new LinhaCupom("______________________________", Centrada: true));
        linhas.Add(new LinhaCupom("ASSINATURA CLIENTE", Centrada: true));
    }

    private static string Tracos() => new string('-', Largura);
}
