using System.Globalization;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Os dois cálculos da venda e a montagem da Nota = Rascunho: o mesmo caminho
/// alimenta a tela e o XML. Fica da fronteira para dentro.
/// </summary>
public static class MotorFiscalNfe
{
    /// <summary>Tolerância do ajuste automático de resíduo: além disso a NF-e não emite.</summary>
    public const decimal LimiteAjusteResiduo = 0.05m;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Uf do cliente no exterior.</summary>
    private const string UfExterior = "EX";

    /// <summary>Os prefixos aceitos no GTIN-13.</summary>
    private static readonly HashSet<string> PrefixosEan13 =
        ["789", "790", "019", "020", "029", "030", "039", "060", "061", "139", "489",
         "690", "699", "088", "958"];

    private static readonly HashSet<string> PrefixosDun14 =
        ["789", "790", "019", "020", "029", "030", "039", "106", "060", "061", "139", "489",
         "690", "699", "088", "958"];

    /// <summary>O que a Fase A tira de cada item, para a Fase B: a regra, a classificação tributária e se o ICMS é calculado.</summary>
    private sealed record DadosDoItem(
        ImpostoItemNfe? Regra,
        ClassTribNfe? Classe,
        bool CalculaIcms);

    /// <summary>O ajuste do resíduo: o item que o recebe, o valor e onde ele cai (desconto ou acréscimo).</summary>
    private readonly record struct AjusteResiduo(
        int Indice,
        double Valor,
        double Desconto,
        double Acrescimo);

    public static NfeRascunho Calcular(ContextoFiscalNfe contexto, VendaNfe venda, EscolhasNfe escolhas)
    {
        ArgumentNullException.ThrowIfNull(contexto);
        ArgumentNullException.ThrowIfNull(venda);
        ArgumentNullException.ThrowIfNull(escolhas);

        LojaErpNfe loja = contexto.Loja;
        DestinatarioNfe destinatario = escolhas.Destinatario;
        CondicoesNotaNfe nota = CondicoesNotaNfe.Da(contexto, escolhas);
        NaturezaOperacaoNfe? natureza = contexto.Naturezas.FirstOrDefault(n => n.CodNatureza == escolhas.CodNatureza);

        // CRT inválido ou fora da faixa da correspondência.
        int crt = loja.TpoRegime is >= 0 and <= 6 ? CalculadoraNfce.Crt(loja.TpoRegime) : 0;

        var recusasNota = new List<RecusaNfe>();
        var recusas = new List<RecusaNfe>();
        var avisos = new List<AvisoNfe>();

        if (crt == 0)
            recusasNota.Add(new RecusaNfe("V01", $"Regime tributário da loja ({loja.TpoRegime.ToString(Inv)}) não é suportado na NF-e. Verifique o cadastro da loja no ERP.", null, "CRT"));
        if (natureza is not null && NaturezaNaoNormal(natureza.TpoOperacao))
            recusasNota.Add(new RecusaNfe("V17",
                $"A natureza {(natureza.DesNatureza ?? "").Trim()} não é de venda normal. Na v1 o PDV só emite NF-e de venda.", null, "natOp"));

        // Uma nota explica UMA recusa na ordem em que o usuário precisa consertar: a primeira para emitir.
        bool exterior = nota.UfEfetiva == UfExterior;
        if (exterior)
            recusasNota.Add(new RecusaNfe("V13", "Exportação não é emitida pelo PDV nesta versão.", null, "UF"));

        // O que vem do WebView: número, data e Guid que só viajam como texto.
        ItemVendaNfe[] itens = [.. venda.Itens.Select((item, n) => Finitos(item, n + 1, recusasNota))];
        PagamentoVendaNfe[] pagamentosOrigem = [.. venda.Pagamentos.Select((p, n) => Finitos(p, n + 1, recusasNota))];
        double descontoCapa = Finito(venda.ValDesconto, "o desconto da venda", null, null, recusasNota);
        double acrescimoCapa = Finito(venda.ValAcrescimo, "o acréscimo da venda", null, null, recusasNota);

        // Identificação do produto e regra: a Fase B de todos os itens roda antes de validar — o resíduo de um pode
        // jogar o desconto em outro; e, quando o pagamento diverge do total, o ajuste automático exige que os cálculos já estejam
        // prontos para serem feitos de novo.
        var faseA = new ItemNfeCalculado[itens.Length];
        var dados = new DadosDoItem[itens.Length];
        var recusasDoItem = new List<RecusaNfe>[itens.Length];
        // Rejections are kept per item so that, once gathered, each item's rejections appear
        // together in item order.
        for (int ano = 0; ano < itens.Length; ano++)
        {
            recusasDoItem[ano] = new List<RecusaNfe>();
            (faseA[ano], dados[ano]) = FaseA(contexto, venda, escolhas, nota, crt, itens[ano], ano + 1, recusasDoItem[ano]);
        }

        // Fora do estado o ICMS é integral para a UF de destino: sem a alíquota de lá o total estaria subestimado.
        if (!exterior && itens.Any(i =>
                IcmsNfe.ExigeDifal(nota.DentroDoEstado, destinatario.FlgConsumidorFinal, nota.TpoInscricaoEstadual, i.FlgDerivadoCombustivel)))
            recusasNota.Add(IcmsNfe.RecusaDifal(nota.UfEfetiva, nota.TpoInscricaoEstadual));

        // A Fase B já é feita duas vezes: a diferença de arredondamento depende do desconto gravado de novo em cada
        // item, e o ajuste automático exige os cálculos já pronto.
        ItemNfeCalculado[] calculados = FaseBDuasVezes(faseA, dados, loja, descontoCapa, acrescimoCapa, null);
        TotaisNfe totaisNfe = TotaisNfeCalculo.Calcular(calculados, loja, descontoCapa, acrescimoCapa, acrescimoCapa);
        PagamentoNfe[] pagamentos = [.. pagamentosOrigem.Select(p => Pagamento(p, loja.Cnpj))];
        double vTroco = pagamentosOrigem.Sum(p => p.ValTroco);
        decimal pago = TotalPago(pagamentos, vTroco);
        // Both sides are compared as 2-decimal formatted decimals, so float residue below a cent
        // never counts as a difference.
        decimal diferenca = pago - TotaisNfeCalculo.Formatado(totaisNfe.ValVnf);

        // O ajuste automático cobre só centavo de metro, não mil e quinhentos reais quebrados: acima do limiar o total
        // pago diferente do total por item deixa a nota sem valor a faturar.
        AjusteResiduo? ajuste = null;
        // Automatic adjustment runs only when there is a nonzero gap of at most 0.05 and at least
        // one item. There must also be no IPI, ST, FCP-ST or abating relief ICMS, because these
        // enter vNF from outside the item value.
        if (diferenca != 0 && Math.Abs(diferenca) <= LimiteAjusteResiduo
            && calculados.Length > 0 && Causas(calculados, totaisNfe, loja.Uf).Count == 0)
        {
            AjusteResiduo residuo = Ajuste(calculados, diferenca);
            ItemNfeCalculado[] recalculado = FaseBDuasVezes(faseA, dados, loja, descontoCapa, acrescimoCapa, residuo);
            // The residue's addition reaches the totals only through the acrescimo argument. A
            // discount-side residue is carried by the recalculated items themselves.
            TotaisNfe totaisCorrigidos = TotaisNfeCalculo.Calcular(recalculado, loja, descontoCapa, acrescimoCapa, acrescimoCapa + residuo.Acrescimo);
            // The adjustment is kept only if the recalculated vNF formats exactly to the amount
            // paid. Otherwise the original calculations stay and the V11 rejection below explains
            // the gap.
            if (TotaisNfeCalculo.Formatado(totaisCorrigidos.ValVnf) == pago)
            {
                ajuste = residuo;
                calculados = recalculado;
                totaisNfe = totaisCorrigidos;
                avisos.Add(new AvisoNfe("AJUSTE_ARREDONDAMENTO",
                    $"Diferença de arredondamento de R$ {Dinheiro(Math.Abs(residuo.Valor))} entre o total da NF-e " +
                    $"e o total pago ajustada no {(residuo.Acrescimo != 0 ? "acréscimo" : "desconto")} " +
                    $"do item {calculados[residuo.Indice].NumItem.ToString(Inv)}.",
                    calculados[residuo.Indice].NumItem, residuo.Acrescimo != 0 ? "vOutro" : "vDesc"));
            }
        }

        // O total pago sempre sai no XML, junto da diferença que o ajuste não cobriu: o consumidor está pagando um valor.
        TotaisNfe totaisNota = totaisNfe with { ValTotalPago = ArredondamentoErp.ParaDouble(pago), ValAjusteResiduo = ajuste?.Valor ?? 0, NItemAjusteResiduo = ajuste is null ? 0 : calculados[ajuste.Value.Indice].NumItem };
        decimal vNf = TotaisNfeCalculo.Formatado(totaisNota.ValVnf);
        if (vNf != pago)
            recusas.Add(RecusaTotalPago(calculados, totaisNota, loja.Uf, vNf, pago));

        // The approximate tax burden is filled after the final calculation so that it reflects any
        // residue adjustment. It is truncated to 2 decimals, not rounded.
        for (int ano = 0; ano < calculados.Length; ano++)
        {
            (double vIbsuf, double vIbsmun, double vCbs) = InformacoesAdicionaisNfe.IbptDoItem(calculados[ano], contexto.Ibpt);
            calculados[ano] = calculados[ano] with { VTotTrib = ArredondamentoErp.Trunc(2, vIbsuf + vIbsmun + vCbs) };
        }

        // As recusas do item, ligadas ao número dele, depois as da nota.
        for (int ano = 0; ano < calculados.Length; ano++)
        {
            // Item tax rejections need a resolved rule. The negative-value checks run for every
            // item.
            if (dados[ano].Regra is not null)
                recusasDoItem[ano].AddRange(TributosNfe.RecusasDoItem(calculados[ano]));
            Negativos(calculados[ano], recusasDoItem[ano]);
        }
        string infAdFisco = InformacoesAdicionaisNfe.InfAdFisco(contexto, itens, escolhas, calculados, totaisNota);
        string infCpl = InformacoesAdicionaisNfe.InfCpl(
            destinatario.NumCelular, escolhas.ObservacaoOperador, venda.NumCaixa, venda.NumCupom);
        recusas.AddRange(TotaisNfeCalculo.ConferirSomatorios(calculados, totaisNota));
        Negativos(totaisNota, recusas);
        // O limite do infAdFisco, atingido por regras de muitas observações informadas.
        if (loja.TpoRegime != 6 && infAdFisco.Length > 2000)
            recusas.Add(new RecusaNfe("V16", "As informações ao fisco passaram de 2.000 caracteres (textos das regras fiscais e observação). Reduza a observação.", null, "infAdFisco"));

        // O validador da SEFAZ-BA rejeita NCM 00000000 (cStat 255).
        avisos.AddRange(NcmZerado(calculados));
        string emailEntrega = SaneadorTextoNfe.Aparar(destinatario.DesEmail ?? "");
        // An address the XML generator cannot use only drops the e-mail. It does not block
        // issuing.
        if (emailEntrega.Length > 0 && GeradorNfeXml.EmailDoXml(emailEntrega) is null)
            avisos.Add(new AvisoNfe("EMAIL_OMITIDO", "O e-mail do destinatário é inválido ou passa de 60 caracteres: a NF-e sai sem e-mail.", null, "email"));

        if (escolhas.LocalEntrega is { } entrega && EntregaIgualAoDestinatario(entrega, destinatario))
            avisos.Add(new AvisoNfe("ENTREGA_IGUAL_DESTINATARIO", "O local de entrega é igual ao endereço do destinatário; marque NÃO em ENTREGA EM OUTRO ENDEREÇO.", null, "entrega"));

        // The order of the final list is: note-level rejections, then those of each item in item
        // order, then the totals. The first entry is the first thing the operator must fix.
        var todas = new List<RecusaNfe>(recusasNota);
        foreach (List<RecusaNfe> lista in recusasDoItem)
            todas.AddRange(lista);
        todas.AddRange(recusas);

        return new NfeRascunho(
            natureza?.DesNatureza ?? "",
            escolhas.CodNatureza,
            nota.DentroDoEstado ? 1 : 2,
            destinatario.FlgConsumidorFinal ? 1 : 0,
            nota.TpoInscricaoEstadual,
            escolhas.RetiradaNaLoja,
            nota.UfEfetiva,
            escolhas.DhSaiEnt,
            Emitente(contexto, venda, crt == 0 ? CalculadoraNfce.Crt(loja.TpoRegime) : crt),
            destinatario,
            AutXml(loja.NumCnpjContador, avisos),
            calculados,
            totaisNota,
            escolhas.Transporte,
            pagamentos,
            vTroco,
            Cobranca(pagamentosOrigem),
            infAdFisco,
            infCpl,
            todas)
        { ObsVenda = escolhas.ObservacaoOperador ?? "", Avisos = avisos, LocalEntrega = escolhas.LocalEntrega, IndPres = venda.IndPres };
    }

    /// <summary>
    /// O local de entrega igual ao endereço do destinatário: a SEFAZ manda marcar indicador de entrega não e informar o endereço.
    /// Igual o que cai no arquivo, com as mesmas regras de caractere e tamanho do XML.
    /// </summary>
    private static bool EntregaIgualAoDestinatario(LocalEntregaNfe e, DestinatarioNfe d) =>
        TextoDoEndereco(e.DesEndereco) == TextoDoEndereco(d.DesEndereco)
        && TextoDoEndereco(e.NumEndereco) == TextoDoEndereco(d.NumEndereco)
        && TextoDoEndereco(e.DesBairro) == TextoDoEndereco(d.DesBairro)
        && e.CodIbge == d.CodIbge
        && CepDoXml(e.NumCep) == CepDoXml(d.NumCep);

    /// <summary>O texto do endereço como ele cai no arquivo (GeradorNfeXml.Endereco passa por S2 e G 60).</summary>
    private static string TextoDoEndereco(string? texto) =>
        SaneadorTextoNfe.G(SaneadorTextoNfe.S2(texto), 60);

    private static string CepDoXml(string? cep)
    {
        string digitos = ChaveAcesso.SoNumeros(cep ?? "");
        // An empty CEP stays empty instead of becoming "00000000", so two missing CEPs compare
        // equal as empty.
        return digitos.Length == 0 ? "" : digitos.PadLeft(8, '0');
    }

    /// <summary>
    /// A regra, o CFOP já decidido e os dados que os impostos consomem perto — na Fase B esses campos viram só o que falta.
    /// </summary>
    private static (ItemNfeCalculado Item, DadosDoItem Dados) FaseA(
        ContextoFiscalNfe contexto,
        VendaNfe venda,
        EscolhasNfe escolhas,
        CondicoesNotaNfe nota,
        int crt,
        ItemVendaNfe itemVenda,
        int nItem,
        List<RecusaNfe> recusas)
    {
        LojaErpNfe loja = contexto.Loja;
        ItemNfeCalculado item = Identificar(itemVenda, nItem, contexto.Certificado);

        // A regra de CFOP e de ST do item (NULL no cadastro), ou a da loja (IdCFOP).
        RegraDoItemNfe achado = RegraFiscalNfe.Resolver(contexto.Regras, itemVenda, nItem, nota);
        if (achado.Recusa is not null) recusas.Add(achado.Recusa);
        ImpostoItemNfe? regra = achado.Regra;
        // Without a resolved rule the item keeps only its identification. Phase B then skips ICMS
        // for it, and the item-level tax rejections are not produced for it either.
        if (regra is null) return (item, new DadosDoItem(null, null, false));

        CfopDoItemNfe cfop = CfopNfe.Calcular(regra, nota, contexto.Cfops, escolhas.CfopPorItem, itemVenda, nItem);
        if (cfop.Recusa is not null) recusas.Add(cfop.Recusa);

        item = item with { NumCfop = cfop.NumCfop, NumCfopRegra = cfop.NumCfopRegra };
        item = IcmsNfe.AlimentarFaseA(item, regra, achado.IcmsUf, nota.DentroDoEstado);
        item = TributosNfe.AlimentarPisCofins(item, regra);
        item = TributosNfe.AlimentarIpi(item, regra);
        item = item with { CodBeneficioFiscal = regra.CodBeneficioFiscal ?? "" };

        recusas.AddRange(IcmsNfe.Recusar(item, crt, itemVenda.FlgDerivadoCombustivel));

        // A classificação sai só da venda, que já carrega a da regra e do cadastro do produto: aqui ninguém consulta tabela.
        IReadOnlyDictionary<long, ClassTribNfe> classesTributarias = venda.ClassesTributarias;
        if (TributosNfe.RecusaClassTrib(item, loja.FlgReformaTributaria, itemVenda.IdClassTrib, regra, classesTributarias) is { } recusaClasse)
            recusas.Add(recusaClasse);

        // Se o ICMS do item é calculado na Fase B.
        bool calculaIcms = IcmsNfe.EntraNaV1(item.NumCst) && (item.NumCst.Length == 2 || IcmsNfe.SimplesNacional(loja.TpoRegime));
        return (item, new DadosDoItem(regra, TributosNfe.ResolverClassTrib(itemVenda.IdClassTrib, regra, classesTributarias), calculaIcms));
    }

    internal static ItemNfeCalculado Identificar(ItemVendaNfe itemVenda, int nItem, CertificadoErpNfe certificado)
    {
        string codigo = CodigoDoItem(itemVenda, certificado.TpoCodigoProd);
        string ean = itemVenda.CodEan ?? "";
        string ncm = itemVenda.Ncm ?? "";
        return new ItemNfeCalculado
        {
            NumItem = nItem,
            Seq = itemVenda.Seq,
            CodProduto = itemVenda.CodProduto,
            CodInternoProduto = codigo,
            // O <cProd> vai com 13 posições.
            CProdXml = codigo.PadLeft(13, '0'),
            CodEan = ean,
            CEanXml = CEan(ean, certificado.FlgDestacaEanNfe),
            DesDescricaoProduto = itemVenda.Descricao ?? "",
            DesUnidadeProduto = itemVenda.Unidade ?? "",
            NumNcm = string.IsNullOrEmpty(SaneadorTextoNfe.Aparar(ncm)) ? "00000000" : ncm,
            NumCest = itemVenda.Cest ?? "",
            DesObservacao = itemVenda.Observacao,
            QtdItem = itemVenda.Quantidade,
            ValUnitario = itemVenda.ValUnitario,
            Subtotal = TotaisNfeCalculo.SubtotalDoItem(itemVenda.Quantidade, itemVenda.ValUnitario, itemVenda.ValDesconto, itemVenda.Subtotal),
            ValDescontoItem = itemVenda.ValDesconto,
            TpoRegistro = itemVenda.TpoRegistro ?? ""
        };
    }

    /// <summary>
    /// O código do <c>cProd</c> pelo <c>TpoCodigoProd</c> do Parametrizacao (1 — o código interno do produto, 2 — EAN, outro — id do produto).
    /// Faltando o código interno ou o EAN, sai o id do produto.
    /// </summary>
    internal static string CodigoDoItem(ItemVendaNfe item, string tpoCodigoProd) => tpoCodigoProd switch
    {
        "1" => SaneadorTextoNfe.Aparar(item.CodInterno ?? "") is { Length: > 0 } interno ? interno : item.CodProduto.ToString(Inv),
        "2" => ChaveAcesso.SoNumeros(item.CodEan ?? "").Length > 0 ? (item.CodEan ?? "").PadLeft(13, '0') : item.CodProduto.ToString(Inv),
        _ => item.CodProduto.ToString(Inv)
    };

    /// <summary>
    /// O EAN como cai no <c>cEAN</c>: com o destaque do Parametrizacao ligado, o EAN de 13 ou 14 posições cujo prefixo
    /// esteja na lista; inválido ou off, o "SEM GTIN".
    /// </summary>
    internal static string CEan(string ean, bool destacaEan)
    {
        if (!destacaEan) return "SEM GTIN";
        // A short code is zero-padded, which also makes an EAN-8 start with "000" and fall outside
        // the accepted prefixes.
        string ean13 = ean.PadLeft(13, '0');
        // PadLeft never shortens a string, so an EAN longer than 13 fails the length test here and
        // tries the 14-position check instead. Anything longer than 14 ends as "SEM GTIN".
        if (ean13.Length == 13 && PrefixosEan13.Contains(ean13[..3])) return ean13;
        string ean14 = ean.PadLeft(14, '0');
        if (ean14.Length == 14 && PrefixosDun14.Contains(ean14[..3])) return ean14;
        return "SEM GTIN";
    }

    private static ItemNfeCalculado[] FaseBDuasVezes(
        ItemNfeCalculado[] faseA,
        DadosDoItem[] dados,
        LojaErpNfe loja,
        double descontoCapa,
        double acrescimoCapa,
        AjusteResiduo? ajuste) => FaseB(FaseB(faseA, dados, loja, descontoCapa, acrescimoCapa, ajuste), dados, loja, descontoCapa, acrescimoCapa, ajuste);

    /// <summary>
    /// Estes cálculos só dependem do que a Fase A entregou: rateio da capa, ajuste do resíduo, IPI, ICMS, PIS/COFINS e IBS/CBS,
    /// na ordem em que eram.
    /// </summary>
    private static ItemNfeCalculado[] FaseB(
        ItemNfeCalculado[] entrada,
        DadosDoItem[] dados,
        LojaErpNfe loja,
        double descontoCapa,
        double acrescimoCapa,
        AjusteResiduo? ajuste)
    {
        // The sum of items is truncated to 2 decimals before the apportionment, matching the
        // rounding used on the screen side. Apportioning over the untruncated sum would shift
        // cents between items.
        double somaOriginal = ArredondamentoErp.Trunc(2, TotaisNfeCalculo.SomaTotalItens(entrada, loja.Uf)); // jsFormat2 do somatório, como o JS
        ItemNfeCalculado[] itens = RateioNfe.Ratear(entrada, somaOriginal, acrescimoCapa, 0, 0, descontoCapa);

        // O ajuste entra no item ANTES do IPI e do ICMS, que montam a base a partir do desconto e do acréscimo do item.
        if (ajuste is { } a)
        {
            // The residue is applied after the header apportionment, so it is never spread across
            // the other items, and before IPI and ICMS so that their bases see it.
            ItemNfeCalculado umItem = itens[a.Indice];
            itens[a.Indice] = umItem with { ValDesconto = umItem.ValDesconto + a.Desconto, ValAcrescimo = umItem.ValAcrescimo + a.Acrescimo };
        }

        // O IPI do item reentra na conta do desconto e do acréscimo com o rateio já definido, sem recolocar
        // o IPI do item na base do rateio.
        for (int ano = 0; ano < itens.Length; ano++)
            itens[ano] = TributosNfe.RecalcularIpi(itens[ano], dados[ano].Regra);

        for (int ano = 0; ano < itens.Length; ano++)
        {
            ItemNfeCalculado item = itens[ano];
            ImpostoItemNfe? regra = dados[ano].Regra;
            if (regra is not null && dados[ano].CalculaIcms) item = IcmsNfe.Calcular(item, regra, loja);
            // O PIS e a COFINS saem da base já com o ICMS do item.
            item = TributosNfe.AplicarExclusaoIcmsBasePisCofins(item, regra);
            item = TributosNfe.CalcularIbsCbs(item, loja.FlgReformaTributaria, dados[ano].Classe);
            // This runs last on every item so that each pass over the items ends in the same
            // state.
            itens[ano] = IcmsNfe.SemDifal(item);
        }
        return itens;
    }

    /// <summary>
    /// Todo o ajuste cabe no mesmo item: no desconto (vDesc) quando ele comporta o resíduo, senão no acréscimo (vOutro).
    /// </summary>
    private static AjusteResiduo Ajuste(IReadOnlyList<ItemNfeCalculado> itens, decimal diferenca)
    {
        int indice = ItemDeMaiorValor(itens);
        double resduo = ArredondamentoErp.ParaDouble(diferenca);
        // The residue is signed, because the difference is pago minus vNF. A positive residue goes
        // into the discount only if the item's discount can absorb it, and then it reduces that
        // discount. A negative residue always fails this test and lands in vOutro as a negative
        // addition. For example, -0.02 on an item becomes ValAcrescimo - 0.02.
        return itens[indice].ValDesconto >= resduo
            ? new AjusteResiduo(indice, resduo, -resduo, 0)
            : new AjusteResiduo(indice, resduo, 0, resduo);
    }

    /// <summary>
    /// O item de maior valor: em empate o primeiro.
    /// </summary>
    internal static int ItemDeMaiorValor(IReadOnlyList<ItemNfeCalculado> itens)
    {
        // With no items it returns 0. The caller only uses it when at least one item exists.
        int melhor = 0;
        double maior = itens.Count > 0 ? TotaisNfeCalculo.ValorProdutoDoItem(itens[0]) : 0;
        for (int ano = 1; ano < itens.Count; ano++)
        {
            double valor = TotaisNfeCalculo.ValorProdutoDoItem(itens[ano]);
            // A strict comparison keeps the first item on ties.
            if (valor > maior) { melhor = ano; maior = valor; }
        }
        return melhor;
    }

    /// <summary>O que faz a conta não fechar em centavo, nessa venda: IPI, ST, FCP-ST ou ICMS desonerado.</summary>
    private static List<string> Causas(IReadOnlyList<ItemNfeCalculado> itens, TotaisNfe totais, string ufEmitente)
    {
        var causas = new List<string>();
        if (ArredondamentoErp.Truncate(totais.ValIpi) > 0) causas.Add("IPI");
        if (ArredondamentoErp.Truncate(totais.ValSt) > 0) causas.Add("ST");
        if (ArredondamentoErp.Truncate(totais.ValFcpSt) > 0) causas.Add("FCP-ST");
        if (ArredondamentoErp.Truncate(TotaisNfeCalculo.DesoneradoQueAbate(itens, ufEmitente)) > 0) causas.Add("ICMS desonerado");
        return causas;
    }

    /// <summary>A recusa que explica a diferença entre o total da NF-e e o total pago.</summary>
    private static RecusaNfe RecusaTotalPago(IReadOnlyList<ItemNfeCalculado> itens, TotaisNfe totais, string ufEmitente, decimal vNf, decimal pago)
    {
        decimal diferenca = Math.Abs(pago - vNf);
        List<string> causas = Causas(itens, totais, ufEmitente);
        string detalhe = causas.Count > 0 ? string.Join(", ", causas) : MotivoSemCausa(itens, diferenca);
        return new RecusaNfe("V11",
            $"O total da NF-e (R$ {vNf.ToString("#,##0.00", PtBr)}) difere do total pago " +
            $"(R$ {pago.ToString("#,##0.00", PtBr)}) em R$ {diferenca.ToString("#,##0.00", PtBr)}: {detalhe}. " +
            $"A NF-e não pode ser emitida para esta venda.", null, "vNF");
    }

    /// <summary>O que o usuário faz com isso: o ajuste automático só cobre diferença de arredondamento de quantidade fracionada.</summary>
    internal static string MotivoSemCausa(IReadOnlyList<ItemNfeCalculado> itens, decimal diferenca)
    {
        // A gap within the automatic limit that still reaches here was not absorbed, because the
        // recalculation did not close or there were no items.
        if (diferenca <= LimiteAjusteResiduo) return "arredondamento de quantidade fracionada que não pôde ser ajustado";
        // Non-finite quantities are excluded, because Math.Floor on them gives no meaningful
        // fractional test.
        int fracionados = itens.Count(i => double.IsFinite(i.QtdItem) && i.QtdItem != Math.Floor(i.QtdItem));
        // One cent per fractional-quantity item. With 8 fractional items, a gap of up to 0.08 is
        // still described as rounding. Anything above that means the payments do not match the
        // items.
        decimal tolerancia = 0.01m * fracionados;
        return diferenca <= tolerancia
            ? $"arredondamento de quantidade fracionada em {fracionados.ToString(Inv)} itens, acima do ajuste " +
              $"automático de R$ {LimiteAjusteResiduo.ToString("0.00", PtBr)}"
            : "os pagamentos não fecham com os itens da venda";
    }

    /// <summary>A soma maior que o total da nota é o troco: ele não entra no vPag do pagamento em dinheiro.</summary>
    private static decimal TotalPago(IReadOnlyList<PagamentoNfe> pagamentos, double vTroco)
    {
        decimal total = 0;
        foreach (PagamentoNfe pagamento in pagamentos)
            total += TotaisNfeCalculo.Formatado(pagamento.ValPagamento);
        // Change is subtracted from the sum of payments. For example, 50.00 paid in cash on a
        // 42.30 sale with 7.70 change gives 42.30 paid.
        return total - TotaisNfeCalculo.Formatado(vTroco);
    }

    internal static PagamentoNfe Pagamento(PagamentoVendaNfe p, string cnpjLoja)
    {
        // O tPag pelo TpoForma do Mov_Ven_Avista: 0 dinheiro, 1 cheque, 2 cartão de crédito, 3 cartão de débito.
        string tPag = TPag(p.TpoForma);
        var pagamento = new PagamentoNfe
        {
            CodFormaPagamento = p.CodFormaPagamento,
            ValPagamento = p.ValPagamento,
            ValTroco = p.ValTroco,
            DtaVencimento = p.DtaVencimento,
            NumDias = p.NumDias,
            NumParcela = p.NumParcela,
            NumCnpjAdministradora = p.CnpjAdministradora ?? "",
            CodOperadoraCartao = p.CodOperadoraCartao,
            CodAutorizacaoCartao = AutorizacaoDoCartao(p),
            DesTefPaymentId = p.TefPaymentId ?? "",
            NumTefProvedor = p.NumTefProvedor,
            FlgTefEstornado = p.FlgTefEstornado,
            TpoForma = p.TpoForma,
            TPag = tPag,
            // Sem forma de pagamento correspondente, sai a descrição "OUTROS".
            XPag = tPag == "99" ? "OUTROS" : null
        };
        // Only credit, debit and Pix carry the card and integration fields.
        return tPag is "03" or "04" or "17" ? ComCartao(pagamento, cnpjLoja) : pagamento;
    }

    /// <summary>
    /// A autorização do pagamento com cartão: o NumTransacao digitado pelo operador ganha da autorização do comprovante.
    /// </summary>
    internal static string AutorizacaoDoCartao(PagamentoVendaNfe p)
    {
        string digitada = (p.NumTransacao ?? "").Trim();
        // The typed value is trimmed. The voucher authorization is used as it is, or as empty when
        // absent.
        return digitada.Length > 0 ? digitada : p.CodAutorizacaoCartao ?? "";
    }

    /// <summary>O tPag da SEFAZ: a tabela do Mov_Ven_Avista do ERP.</summary>
    internal static string TPag(int tpoForma) => tpoForma switch
    {
        (int)FormaPagamentoNfe.Dinheiro => "01",
        (int)FormaPagamentoNfe.Cheque => "02",
        (int)FormaPagamentoNfe.Credito => "03",
        (int)FormaPagamentoNfe.Debito => "04",
        (int)FormaPagamentoNfe.Pix => "17",
        (int)FormaPagamentoNfe.Convenio => "05",
        (int)FormaPagamentoNfe.TransferenciaConta or (int)FormaPagamentoNfe.Voucher => "99",
        (int)FormaPagamentoNfe.Ticket => "16",
        (int)FormaPagamentoNfe.MoedasPorCompras => "20",
        (int)FormaPagamentoNfe.CarteiraDigital => "18",
        (int)FormaPagamentoNfe.Fidelidade => "19",
        (int)FormaPagamentoNfe.Credev => "90",
        (int)FormaPagamentoNfe.CreditoSemParcelamento => "15",
        _ => "99",
    };

    /// <summary>
    /// Pagamento eletrônico com o que precisa sair no XML. Com o CNPJ da rede ou a autorização
    /// o tpIntegra sai 1 (integrado ao TEF); sem nenhum dos dois sai 2.
    /// </summary>
    private static PagamentoNfe ComCartao(PagamentoNfe pagamento, string cnpjLoja)
    {
        string? nsu = NaoVazio(pagamento.CodAutorizacaoCartao);
        string? cnpj;
        // With an authorization present, the administrator field is taken as the network CNPJ as
        // it stands. Only when there is no authorization is it tested as a CNPJ or reused as the
        // NSU.
        if (nsu is not null) cnpj = pagamento.NumCnpjAdministradora;
        else if (CnpjValido(pagamento.NumCnpjAdministradora)) cnpj = pagamento.NumCnpjAdministradora;
        else { nsu = NaoVazio(pagamento.NumCnpjAdministradora); cnpj = null; } // NSU digitado em vez do CNPJ da rede
        string credenciadora = Documento(cnpj);
        // With neither an NSU nor a 14-character accreditor document, the payment leaves as
        // tpIntegra 2 and carries none of the card group fields.
        if (nsu is null && credenciadora.Length != 14) return pagamento with { TpIntegra = 2 };
        string loja = Documento(cnpjLoja);
        // The CNPJs go out only at exactly 14 characters, otherwise as null. cAut may be null when
        // only the accreditor CNPJ justified tpIntegra 1.
        return pagamento with { TpIntegra = 1, CnpjCredenciadora = credenciadora.Length == 14 ? credenciadora : null, CAut = nsu, CnpjReceb = loja.Length == 14 ? loja : null };
    }

    /// <summary>A cobrança: uma duplicata por pagamento a prazo, em ordem de vencimento.</summary>
    internal static CobrancaNfe Cobranca(IReadOnlyList<PagamentoVendaNfe> pagamentos)
    {
        var duplicatas = new List<DuplicataNfe>();
        double abate = 0;
        // Duplicates are numbered 001, 002... in order of due date. Numbers follow only the
        // installments actually kept, so skipped payments leave no gaps.
        foreach (PagamentoVendaNfe p in pagamentos.OrderBy(x => x.DtaVencimento))
        {
            bool avista = p.TpoForma is (int)FormaPagamentoNfe.Dinheiro or (int)FormaPagamentoNfe.Debito
                                     or (int)FormaPagamentoNfe.MoedasPorCompras
                                     or (int)FormaPagamentoNfe.Credev or (int)FormaPagamentoNfe.Pix;
            // Cash-type forms and zero-day terms produce no duplicate.
            if (avista || p.NumDias == 0) continue;
            double valor = ArredondamentoErp.Truncate(ArredondamentoErp.Truncate(p.ValPagamento - p.ValTroco));
            // A payment whose change equals or exceeds its value produces no duplicate.
            if (valor <= 0) continue;
            duplicatas.Add(new DuplicataNfe((duplicatas.Count + 1).ToString("000", Inv), p.DtaVencimento, valor));
            abate += valor;
        }
        double valorOriginal = ArredondamentoErp.Truncate(abate);
        // The original and net values are the same, because no discount is applied to the invoice.
        return new CobrancaNfe("01", valorOriginal, 0, valorOriginal, duplicatas);
    }

    /// <summary>
    /// O emitente: documentos, município, UF e regime da loja; nome, endereço e telefone do emitente da venda.
    /// </summary>
    private static EmitenteNfe Emitente(ContextoFiscalNfe contexto, VendaNfe venda, int crt)
    {
        LojaErpNfe loja = contexto.Loja;
        EmitenteLocalNfe emitente = venda.Emitente;
        return new EmitenteNfe
        {
            Cnpj = loja.Cnpj ?? "",
            Ie = loja.Ie ?? "",
            RazaoSocial = emitente.RazaoSocial ?? "",
            Fantasia = emitente.Fantasia ?? "",
            Endereco = emitente.Endereco ?? "",
            Numero = emitente.Numero ?? "",
            Complemento = emitente.Complemento ?? "",
            Bairro = emitente.Bairro ?? "",
            CodIbge = loja.CodIbge,
            Cidade = emitente.Cidade ?? "",
            Uf = loja.Uf ?? "",
            Cep = emitente.Cep ?? "",
            Fone = emitente.Fone ?? "",
            Crt = crt,
            TpoRegime = loja.TpoRegime,
            FlgReformaTributaria = loja.FlgReformaTributaria
        };
    }

    /// <summary>
    /// O código NCM zerado que a SEFAZ-BA rejeita (cStat 255) aparece como aviso por item: o operador corrige o cadastro do produto e emite.
    /// </summary>
    internal static IEnumerable<AvisoNfe> NcmZerado(IReadOnlyList<ItemNfeCalculado> itens)
    {
        foreach (ItemNfeCalculado item in itens)
        {
            if (ChaveAcesso.SoNumeros(item.NumNcm ?? "") != "00000000") continue;
            yield return new AvisoNfe("NCM_ZERADO",
                $"{Produto(item)}: produto sem NCM no cadastro (00000000): a NF-e será emitida assim; corrija o cadastro do produto.",
                item.NumItem, "prod/NCM");
        }
    }

    /// <summary>
    /// O <c>autXML</c> do XML: 14 dígitos vai como CNPJ, 11 como CPF e 0 (ou outro tamanho) sai o CNPJ padrão da SEFAZ-BA (13937073000156).
    /// O contador inválido cai nele também e sai o aviso.
    /// </summary>
    internal static string AutXml(string? contador, List<AvisoNfe> avisos)
    {
        string digitos = ChaveAcesso.SoNumeros(contador ?? "");
        // Only the digit count decides. An 11- or 14-digit value goes out as CPF or CNPJ without a
        // check-digit test.
        if (digitos.Length is 11 or 14) return digitos;
        // The warning is emitted only when something was registered. An empty contact silently
        // falls back to the default.
        if (SaneadorTextoNfe.Aparar(contador ?? "").Length > 0)
            avisos.Add(new AvisoNfe("AUTXML_PADRAO", "O CNPJ/CPF do contador cadastrado na loja é inválido: a NF-e autoriza o XML para o CNPJ padrão da SEFAZ-BA (13937073000156). Corrija o cadastro da loja no ERP.", null, "autXML"));
        return "13937073000156";
    }

    private static void Negativos(ItemNfeCalculado item, List<RecusaNfe> recusas)
    {
        foreach ((string campo, double valor) in new[]
        {
            ("qCom", item.QtdItem), ("vUnCom", item.ValUnitario), ("subtotal", item.Subtotal),
            ("desconto unitário", item.ValDescontoItem), ("desconto da capa", item.ValDesconto),
            ("vDesc", TotaisNfeCalculo.DescontoDoItem(item)), ("vOutro", item.ValAcrescimo),
            ("vBC", item.ValVbc), ("vICMS", item.ValIcms), ("vBCSTRet", item.ValVbcSt), ("vICMSSTRet", item.ValIcmsst),
            ("vIPI", item.ValIpi), ("vBC do PIS", item.ValPisVbc), ("vPIS", item.ValPis),
            ("vBC da COFINS", item.ValCofinsVbc), ("vCOFINS", item.ValCofins),
            ("vBC do IBS/CBS", item.ValVbcIbscbs), ("vIBSUF", item.ValIbsEstadual), ("vIBSMun", item.ValIbsMunicipal), ("vCBS", item.ValCbs),
        })
        {
            // The negated comparison also catches NaN, because NaN >= 0 is false, so a non-finite
            // value is reported as negative too.
            if (!(ArredondamentoErp.Truncate(valor) >= 0))
                recusas.Add(new RecusaNfe("V18", $"{Produto(item)}: valor negativo em {campo}. Verifique desconto e regra fiscal.", item.NumItem, campo));
        }
    }

    private static void Negativos(TotaisNfe totais, List<RecusaNfe> recusas)
    {
        foreach ((string campo, double valor) in new[]
        {
            ("vNF", totais.ValVnf), ("valor total", totais.ValTotal), ("vProd", totais.VProd),
            ("vDesc", totais.VDesc), ("vOutro", totais.VOutro), ("vBC", totais.ValVbc), ("vICMS", totais.ValIcms),
            ("vPIS", totais.ValPis), ("vCOFINS", totais.ValCofins),
        })
        {
            // As with the items, a NaN total fails the test and is reported.
            if (!(ArredondamentoErp.Truncate(valor) >= 0))
                recusas.Add(new RecusaNfe("V18", $"Valor negativo em {campo} da NF-e. Verifique desconto e regra fiscal.", null, campo));
        }
    }

    /// <summary>O que vem do WebView: quantidade quebrada, preço resultado de divisão e desconto que só vira número quando calculado.</summary>
    private static ItemVendaNfe Finitos(ItemVendaNfe item, int nItem, List<RecusaNfe> recusas)
    {
        string produto = RegraFiscalNfe.Produto(item);
        return item with
        {
            Quantidade = Finito(item.Quantidade, "a quantidade", produto, nItem, recusas),
            ValUnitario = Finito(item.ValUnitario, "o valor unitário", produto, nItem, recusas),
            Subtotal = Finito(item.Subtotal, "o subtotal", produto, nItem, recusas),
            ValDesconto = Finito(item.ValDesconto, "o desconto", produto, nItem, recusas),
            ValDescontoVenda = Finito(item.ValDescontoVenda, "o desconto da venda", produto, nItem, recusas),
            ValAcrescimoVenda = Finito(item.ValAcrescimoVenda, "o acréscimo da venda", produto, nItem, recusas),
        };
    }

    private static PagamentoVendaNfe Finitos(PagamentoVendaNfe pagamento, int linha, List<RecusaNfe> recusas)
    {
        string detalhe = "forma de pagamento " + linha.ToString(Inv);
        return pagamento with
        {
            ValPagamento = Finito(pagamento.ValPagamento, "o valor pago", detalhe, null, recusas),
            ValTroco = Finito(pagamento.ValTroco, "o troco", detalhe, null, recusas),
        };
    }

    /// <summary>Zero no lugar do valor não finito; a recusa explica o que consertar.</summary>
    private static double Finito(double valor, string campo, string? deQuem, int? nItem, List<RecusaNfe> recusas)
    {
        // A non-finite value is replaced by 0 so that the calculations can go on and the rest of
        // the rejections can still be gathered. The V19 rejection blocks issuing.
        if (double.IsFinite(valor)) return valor;
        recusas.Add(new RecusaNfe("V19", deQuem is null
            ? $"Não foi possível calcular {campo} da NF-e (valor inválido na venda)."
            : $"Não foi possível calcular {campo} de {deQuem} (valor inválido na venda).", nItem, campo));
        return 0;
    }

    /// <summary>A natureza de devolução e de remessa que o cadastro traz são de fora da NF-e de venda do PDV.</summary>
    private static bool NaturezaNaoNormal(string? tpoOperacao) =>
        string.Equals(tpoOperacao, "Remessa", StringComparison.OrdinalIgnoreCase)
        || string.Equals(tpoOperacao, "Devolucao", StringComparison.OrdinalIgnoreCase);

    /// <summary>O CNPJ de 14 posições com os dois dígitos verificadores certos.</summary>
    internal static bool CnpjValido(string? texto)
    {
        string cnpj = Documento(texto);
        // The base may hold letters, since Documento keeps them, but the two check digits must be
        // ASCII digits before any arithmetic runs on them.
        if (cnpj.Length != 14 || !char.IsAsciiDigit(cnpj[12]) || !char.IsAsciiDigit(cnpj[13])) return false;
        // Every repeated-digit sequence, such as all zeros, passes the mod-11 check, so it is
        // rejected first.
        if (cnpj.All(c => c == cnpj[0])) return false;
        return DigitoCnpj(cnpj, 11) == cnpj[12] - '0' && DigitoCnpj(cnpj, 12) == cnpj[13] - '0';
    }

    private static int DigitoCnpj(string cnpj, int ultimaPosicao)
    {
        int soma = 0;
        int peso = 2;
        for (int i = ultimaPosicao; i >= 0; i--)
        {
            // Weights run from the rightmost digit being checked back to the first: 2, 3, ... 9,
            // then 2 again. For 12 digits that gives 2..9 followed by 2..5. The letters kept by
            // Documento count as their char code minus '0'.
            soma += (cnpj[i] - '0') * peso;
            if (++peso == 10) peso = 2;
        }
        int resto = soma % 11;
        // A remainder of 0 or 1 yields check digit 0. Any other remainder r yields 11 - r. For
        // example, a sum of 100 leaves 1 and gives 0, while a sum of 105 leaves 6 and gives 5.
        return resto <= 1 ? 0 : 11 - resto;
    }

    private static string Documento(string? texto) => new((texto ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    private static string? NaoVazio(string? texto) => string.IsNullOrEmpty(SaneadorTextoNfe.Aparar(texto ?? "")) ? null : SaneadorTextoNfe.Aparar(texto!);
    private static string Produto(ItemNfeCalculado item) => $"{item.CodProduto.ToString(Inv)} - {(item.DesDescricaoProduto ?? "").Trim()}";
    private static string Dinheiro(double valor) => valor.ToString("#,##0.00", PtBr);
}
