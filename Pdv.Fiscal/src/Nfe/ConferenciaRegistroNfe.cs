/*
 * Checks an outgoing NF-e registration payload field by field and compares it with the NF-e XML it
 * claims to describe. Every problem comes back as a "CODE: text" string rather than an exception.
 * Conferir reads the XML once into a DadosXml snapshot and then runs the payload rules, stopping
 * there when a group is missing or a decimal is out of range. It then checks the access key and
 * compares the protocol, identification, totals, items and payments with the XML. ConferirDenegada
 * reuses the shared field rules, the key check and the identification comparison, but it demands
 * an nfeProc root and a denial status.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Confere o payload do registro da NF-e de saída (contrato v1) e o confronta com o XML da nota.
/// </summary>
public static class ConferenciaRegistroNfe
{
    /// <summary>
    /// Error codes. Erro puts one of them and ": " in front of each message, so a caller can
    /// classify a message by the text before the first colon.
    /// </summary>
    public const string PayloadInvalido = "PAYLOAD_INVALIDO";
    public const string ChaveInvalida = "CHAVE_INVALIDA";
    public const string SerieInvalida = "SERIE_INVALIDA";
    public const string XmlInvalido = "XML_INVALIDO";
    public const string DivergenciaXml = "DIVERGENCIA_XML";

    /// <summary>
    /// Formats to exactly 19 characters. This is why Local19 cuts XML timestamps to 19 characters
    /// before comparing them with payload values.
    /// </summary>
    private const string FormatoLocal = "yyyy-MM-dd'T'HH:mm:ss";
    /// <summary>
    /// Nine digits is the width of the number inside the access key, and ConferirChave pads numNF
    /// to that same width.
    /// </summary>
    private const long NumeroMaximo = 999999999L;
    /// <summary>
    /// The limit is counted in string characters, not bytes, because the check reads string.Length.
    /// </summary>
    private const int TamanhoMaximoXml = 1048576;
    /// <summary>
    /// Both an empty list and a list above these limits are rejected.
    /// </summary>
    private const int MaximoItens = 990;
    private const int MaximoPagamentos = 100;

    /// <summary>
    /// Every element lookup goes through this namespace, so an element with the right local name in
    /// no namespace or another namespace is treated as absent.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nfe";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private const decimal Centavo = 0.01m;
    private const decimal ToleranciaQuantidade = 0.0001m;
    /// <summary>
    /// Numeric102 rejects values whose absolute value, after rounding to two places, reaches 10^8,
    /// which means more than eight integer digits.
    /// </summary>
    private const decimal LimiteNumeric102 = 100000000m;
    /// <summary>
    /// Equal to 10^15. ForaDaFaixa rejects any absolute value from here up, which keeps sums and
    /// products of payload and XML values far inside the decimal range.
    /// </summary>
    private const decimal LimiteFaixa = 1000000000000000m;

    /// <summary>
    /// Freight mode codes accepted in the payload. They are compared against trimmed text, so "09"
    /// fails.
    /// </summary>
    private static readonly string[] ModFrete = ["0", "1", "2", "3", "4", "9"];
    private static readonly string[] IndicadorIe = ["1", "2", "9"];
    /// <summary>
    /// The cStat values each entry point accepts from protNFe/infProt. Registration accepts only
    /// this set, and the denial path accepts only the next one.
    /// </summary>
    private static readonly string[] CStatAutorizada = ["100", "150"];
    private static readonly string[] CStatDenegada = ["110", "301", "302", "303"];

    // Os campos que vão para colunas numeric(10,2) no banco.
    private static readonly (string Nome, Func<CapaRegistroNfe, decimal> Valor)[] Numeric102Capa =
    [
        ("valAliqInterestadual", c => c.ValAliqInterestadual),
        ("valAliqInternoDest", c => c.ValAliqInternoDest),
        ("valDesconto", c => c.ValDesconto),
        ("valFrete", c => c.ValFrete),
        ("valTotal", c => c.ValTotal),
        ("valVbcFcpSt", c => c.ValVbcFcpSt),
        ("valFcpSt", c => c.ValFcpSt),
        ("valFcp", c => c.ValFcp),
        ("valSeguro", c => c.ValSeguro),
    ];

    /// <summary>
    /// Plays the same role as the cover table. Conferir applies it to every item, prefixing each
    /// field name with "itens[i].".
    /// </summary>
    private static readonly (string Nome, Func<ItemRegistroNfe, decimal> Valor)[] Numeric102Item =
    [
        ("valBaseIcmsRetido", i => i.ValBaseIcmsRetido),
        ("valFcp", i => i.ValFcp),
        ("valIcms", i => i.ValIcms),
        ("valIcmsRetido", i => i.ValIcmsRetido),
        ("valIcmsst", i => i.ValIcmsst),
        ("valMva", i => i.ValMva),
        ("valRedIcms", i => i.ValRedIcms),
        ("valRedIcmsst", i => i.ValRedIcmsst),
        ("valPautaIcms", i => i.ValPautaIcms),
        ("valVbcFcpSt", i => i.ValVbcFcpSt),
        ("valFcpSt", i => i.ValFcpSt),
        ("valAliqFcpSt", i => i.ValAliqFcpSt),
        ("valSeguro", i => i.ValSeguro),
    ];

    /// <summary>
    /// Built once by reflection when the class is first used. DecimaisValidos checks the range and
    /// sign of every public decimal property in each group, while the Numeric102 tables cover only
    /// the columns they list.
    /// </summary>
    private static readonly (string Nome, PropertyInfo Propriedade)[] DecimaisCapa = Decimais<CapaRegistroNfe>();
    private static readonly (string Nome, PropertyInfo Propriedade)[] DecimaisTransporte = Decimais<TransporteRegistroNfe>();
    private static readonly (string Nome, PropertyInfo Propriedade)[] DecimaisItem = Decimais<ItemRegistroNfe>();
    private static readonly (string Nome, PropertyInfo Propriedade)[] DecimaisPagamento = Decimais<PagamentoRegistroNfe>();

    /// <summary>Devolve a lista de erros; vazia quando o registro e o XML estão íntegros e batem entre si.</summary>
    public static IReadOnlyList<string> Conferir(RegistroNfeSaida registro, string? xmlNfeOuNfeProc)
    {
        // Only a null registro throws. Every other problem becomes an entry in the returned list.
        ArgumentNullException.ThrowIfNull(registro);
        var erros = new List<string>();

        // The XML is read before the payload rules run, because its root decides whether the note
        // counts as authorized.
        var (dados, falhaXml) = Ler(xmlNfeOuNfeProc);
        // A readable nfeProc root means authorized, and a bare NFe root means not yet authorized.
        // A non-blank protocol decides only when the XML could not be read. Authorized notes must
        // then carry protocol and xml in the payload.
        var autorizada = dados?.EhNfeProc ?? !string.IsNullOrWhiteSpace(registro.Protocolo);

        // If a group is missing or a decimal is out of range, later steps would dereference nulls
        // or compare meaningless numbers. In that case only the payload errors are returned.
        if (!ConferirPayload(registro, autorizada, erros))
        {
            return erros;
        }

        ConferirXmlDoRegistro(registro.Xml, xmlNfeOuNfeProc, erros);

        // Trimmed once here and used both for the key structure check and for the comparison with
        // Id and chNFe.
        var chave = (registro.Chave ?? "").Trim();
        // Runs even when the XML could not be read. The format, check digit, month, model, series,
        // number and emission type depend only on the payload, while the state code and CNPJ parts
        // are skipped without XML data.
        ConferirChave(chave, registro.DhEmi, registro.NumSerie, registro.NumNF, dados, erros);

        if (dados is null)
        {
            erros.Add(ErroXml(falhaXml ?? "XML ilegível"));
            return erros;
        }

        // Id is checked for both root kinds. chNFe, cStat and nProt exist only when the root is
        // nfeProc.
        ConferirProtocolo(dados, chave, registro.Protocolo, CStatAutorizada, "o registro só aceita nota autorizada, 100 ou 150", erros);
        CompararComXml(registro, dados, erros);

        // Por último, porque cada decimal fora da faixa contaria de novo nas comparações contra o XML.
        foreach (var (nome, valor) in Numeric102Capa)
        {
            Numeric102(valor(registro.Capa), $"capa.{nome}", erros);
        }

        for (var i = 0; i < registro.Itens.Count; i++)
        {
            foreach (var (nome, valor) in Numeric102Item)
            {
                Numeric102(valor(registro.Itens[i]), $"itens[{i}].{nome}", erros);
            }
        }

        return erros;
    }

    /// <summary>Confere a denegada contra o nfeProc; nota autorizada vai para o registro.</summary>
    public static IReadOnlyList<string> ConferirDenegada(DenegacaoNfeSaida denegada, string? nfeProc)
    {
        ArgumentNullException.ThrowIfNull(denegada);
        var erros = new List<string>();

        // autorizada is passed as true, so a denied note must always carry a protocol and an xml
        // within the size limit.
        ConferirComum(
            denegada.Chave, denegada.NumNF, denegada.NumSerie, denegada.Protocolo, denegada.DhEmi, denegada.Xml,
            autorizada: true, erros);
        // When the payload carries its own xml, it must be the same string, character for
        // character, as the nfeProc being checked.
        ConferirXmlDoRegistro(denegada.Xml, nfeProc, erros);

        var (dados, falhaXml) = Ler(nfeProc);
        var chave = (denegada.Chave ?? "").Trim();
        ConferirChave(chave, denegada.DhEmi, denegada.NumSerie, denegada.NumNF, dados, erros);

        if (dados is null)
        {
            erros.Add(ErroXml(falhaXml ?? "XML ilegível"));
            return erros;
        }

        // Unlike Conferir, this path refuses a bare NFe root, because only the protocol inside
        // nfeProc can show the denial.
        if (!dados.EhNfeProc)
        {
            erros.Add(ErroXml("a raiz não é nfeProc no namespace da NF-e"));
            return erros;
        }

        ConferirProtocolo(dados, chave, denegada.Protocolo, CStatDenegada, "a denegada aceita 110, 301, 302 ou 303; nota autorizada vai para o registro", erros);
        // Only model, series, number, emission time and the presence of the emitter are compared.
        // A denied note has no items, totals or payments checked.
        CompararIdentificacao(dados, denegada.NumSerie, denegada.NumNF, denegada.DhEmi, erros);

        return erros;
    }

    // --- Validação do registro, que pode encontrar a resposta sem olhar o XML ---

    private static bool ConferirPayload(RegistroNfeSaida r, bool autorizada, List<string> erros)
    {
        // Only negative values are rejected here, so zero passes this check.
        if (r.IdVenda < 0)
        {
            erros.Add(Erro(PayloadInvalido, $"idVenda obrigatório (cod_venda da venda no ERP): {r.IdVenda}"));
        }

        // Applies the key, number, series, protocol, dhEmi and xml rules that the denial path also
        // uses.
        ConferirComum(r.Chave, r.NumNF, r.NumSerie, r.Protocolo, r.DhEmi, r.Xml, autorizada, erros);

        // dhSaiEnt is optional. When present it must match the local format exactly, with no
        // fractional seconds and no offset.
        if (r.DhSaiEnt is not null && !DataHoraLocal(r.DhSaiEnt))
        {
            erros.Add(Erro(PayloadInvalido, "dhSaiEnt fora do formato yyyy-MM-ddTHH:mm:ss (sem fração e sem fuso): " + r.DhSaiEnt));
        }

        // Antes de qualquer acesso aos grupos: um grupo ausente ou nulo vira erro de payload em vez de exceção.
        var faltaAlgumGrupo = false;

        if (r.Capa is null)
        {
            erros.Add(Obrigatorio("capa"));
            faltaAlgumGrupo = true;
        }

        if (r.Destinatario is null)
        {
            erros.Add(Obrigatorio("destinatario"));
            faltaAlgumGrupo = true;
        }

        if (r.Itens is null || r.Itens.Any(i => i is null))
        {
            erros.Add(Obrigatorio("itens (sem item nulo)"));
            faltaAlgumGrupo = true;
        }

        if (r.Pagamentos is null || r.Pagamentos.Any(p => p is null))
        {
            erros.Add(Obrigatorio("pagamentos (sem pagamento nulo)"));
            faltaAlgumGrupo = true;
        }

        if (faltaAlgumGrupo)
        {
            return false;
        }

        // Starts true and is ANDed with each DecimaisValidos result. Only an out-of-range value
        // turns it false; a negative value is reported but leaves it true.
        var decimaisOk = true;
        var capa = r.Capa!;
        if (capa.CodNaturezaOperacao <= 0)
        {
            erros.Add(Obrigatorio("capa.codNaturezaOperacao"));
        }

        decimaisOk &= DecimaisValidos(capa, DecimaisCapa, "capa.", erros);

        var dest = r.Destinatario!;
        if (dest.CodCliente <= 0)
        {
            erros.Add(Obrigatorio("destinatario.codCliente"));
        }

        if (dest.CodCidade <= 0)
        {
            erros.Add(Obrigatorio("destinatario.codCidade"));
        }

        // The value is trimmed and compared as text, so a blank value fails with the same message.
        var indicadorIe = SemBranco(dest.TpoInscricaoEstadual);
        if (indicadorIe is null || !IndicadorIe.Contains(indicadorIe))
        {
            erros.Add(Erro(PayloadInvalido, "destinatario.tpoInscricaoEstadual deve ser 1, 2 ou 9: " + dest.TpoInscricaoEstadual));
        }

        // Transporte and Entrega are optional groups and are validated only when present.
        if (r.Transporte is { } transporte)
        {
            // A blank freight mode passes here. CompararComXml later compares it as "9".
            var modFrete = SemBranco(transporte.NumModFrete);
            if (modFrete is not null && !ModFrete.Contains(modFrete))
            {
                erros.Add(Erro(PayloadInvalido, "transporte.numModFrete deve ser 0, 1, 2, 3, 4 ou 9: " + modFrete));
            }

            UfOpcional(transporte.DesUf, "transporte.desUf", erros);
            UfOpcional(transporte.DesUfVeiculo, "transporte.desUfVeiculo", erros);
            NaoNegativo(transporte.QtdVolume, "transporte.qtdVolume", erros);
            NaoNegativo(transporte.NumVolume, "transporte.numVolume", erros);
            decimaisOk &= DecimaisValidos(transporte, DecimaisTransporte, "transporte.", erros);
        }

        if (r.Entrega is { } entrega)
        {
            if (entrega.CodCidade <= 0)
            {
                erros.Add(Obrigatorio("entrega.codCidade"));
            }

            if (SemBranco(entrega.DesEndereco) is null)
            {
                erros.Add(Obrigatorio("entrega.desEndereco"));
            }

            if (SemBranco(entrega.NumEndereco) is null)
            {
                erros.Add(Obrigatorio("entrega.numEndereco"));
            }

            if (SemBranco(entrega.DesBairro) is null)
            {
                erros.Add(Obrigatorio("entrega.desBairro"));
            }

            // Checked only when non-blank. Mask characters are stripped before counting, so a
            // masked document with 11 digits passes.
            if (SemBranco(entrega.NumCpfCnpj) is not null
                    && NormalizarDocumento(entrega.NumCpfCnpj).Length is not (11 or 14))
            {
                erros.Add(Erro(PayloadInvalido, "entrega.numCpfCnpj deve ter 11 (CPF) ou 14 (CNPJ) posições sem a máscara."));
            }
        }

        var itens = r.Itens!;
        // The count error does not stop the loop below, so each item's own errors are still
        // reported.
        if (itens.Count is > MaximoItens or 0)
        {
            erros.Add(Erro(PayloadInvalido, $"itens: de 1 a {MaximoItens} itens."));
        }

        for (var i = 0; i < itens.Count; i++)
        {
            // Null items were ruled out above, where any null element sets faltaAlgumGrupo and
            // returns early.
            var item = itens[i]!;
            var prefixo = $"itens[{i}].";
            // numItem must equal position + 1, so list order is det order. CompararDet relies on
            // this when it pairs items with det elements by index.
            if (item.NumItem != i + 1)
            {
                erros.Add(Erro(PayloadInvalido, $"{prefixo}numItem deve ser {i + 1} (de 1 a n, na ordem do det): {item.NumItem}"));
            }

            if (item.CodProduto <= 0)
            {
                erros.Add(Obrigatorio(prefixo + "codProduto"));
            }

            if (SemBranco(item.DesDescricaoProduto) is null)
            {
                erros.Add(Obrigatorio(prefixo + "desDescricaoProduto"));
            }

            if (SemBranco(item.DesUnidadeProduto) is null)
            {
                erros.Add(Obrigatorio(prefixo + "desUnidadeProduto"));
            }

            if (SemBranco(item.NumNcm) is null)
            {
                erros.Add(Obrigatorio(prefixo + "numNcm"));
            }

            if (SemBranco(item.NumCst) is null)
            {
                erros.Add(Obrigatorio(prefixo + "numCst"));
            }

            // SemBranco trims first, so " 5102 " passes as four digits, while "510" or "51O2"
            // fail.
            if (!SoDigitos(SemBranco(item.NumCfop), 4))
            {
                erros.Add(Erro(PayloadInvalido, prefixo + "numCfop deve ter 4 dígitos: " + item.NumCfop));
            }

            // A negative quantity is already reported as a negative decimal here, so the next
            // check only adds the zero case.
            decimaisOk &= DecimaisValidos(item, DecimaisItem, prefixo, erros);
            if (item.QtdItem == 0m)
            {
                erros.Add(Erro(PayloadInvalido, prefixo + "qtdItem deve ser maior que zero."));
            }
        }

        var pagamentos = r.Pagamentos!;
        if (pagamentos.Count is > MaximoPagamentos or 0)
        {
            erros.Add(Erro(PayloadInvalido, $"pagamentos: de 1 a {MaximoPagamentos} pagamentos."));
        }

        for (var i = 0; i < pagamentos.Count; i++)
        {
            var pagamento = pagamentos[i]!;
            var prefixo = $"pagamentos[{i}].";
            if (pagamento.CodFormaPagamento <= 0)
            {
                erros.Add(Obrigatorio(prefixo + "codFormaPagamento"));
            }

            var vencimento = SemBranco(pagamento.DtaVencimento);
            if (vencimento is null)
            {
                erros.Add(Obrigatorio(prefixo + "dtaVencimento"));
            }
            else if (!DateOnly.TryParseExact(vencimento, "yyyy-MM-dd", Inv, DateTimeStyles.None, out _))
            {
                erros.Add(Erro(PayloadInvalido, prefixo + "dtaVencimento fora do formato yyyy-MM-dd: " + pagamento.DtaVencimento));
            }

            NaoNegativo(pagamento.NumDias, prefixo + "numDias", erros);
            NaoNegativo(pagamento.NumParcela, prefixo + "numParcela", erros);
            // The comparison of change against payment runs only when this line's decimals are in
            // range.
            var pagamentoOk = DecimaisValidos(pagamento, DecimaisPagamento, prefixo, erros);
            decimaisOk &= pagamentoOk;
            if (pagamentoOk && pagamento.ValTroco > pagamento.ValPagamento)
            {
                erros.Add(Erro(PayloadInvalido, $"{prefixo}valTroco ({N(pagamento.ValTroco)}) maior que valPagamento ({N(pagamento.ValPagamento)}) da mesma linha."));
            }
        }

        // Sem decimal dentro da faixa a soma não fecha, e o erro certo já foi anotado.
        if (!decimaisOk)
        {
            return false;
        }

        // These sums run only after every decimal has been checked to be below 10^15, so at most a
        // hundred payments stay far inside the decimal range.
        var somaPagamento = pagamentos.Sum(p => p.ValPagamento);
        var somaTroco = pagamentos.Sum(p => p.ValTroco);
        // The tolerance is one cent. For example, 10.00 against 10.01 passes, while 10.00 against
        // 10.02 fails.
        if (Difere(somaTroco, capa.ValTroco, 0.01m))
        {
            erros.Add(Erro(PayloadInvalido, $"Soma do troco dos pagamentos ({N(somaTroco)}) diferente de capa.valTroco ({N(capa.ValTroco)})."));
        }

        // Payments minus change must equal the note total. For example, payments of 120.00 with
        // change of 20.00 close against a valVnf of 100.00.
        if (Difere(somaPagamento - capa.ValTroco, capa.ValVnf, 0.01m))
        {
            erros.Add(Erro(PayloadInvalido, $"Pagamentos menos troco ({N(somaPagamento - capa.ValTroco)}) diferente de capa.valVnf ({N(capa.ValVnf)})."));
        }

        // Example: valVnf 110.00, valFrete 10.00 and valDesconto 5.00, with no seguro or
        // acrescimo, give an expected valTotal of 105.00.
        var totalEsperado = capa.ValVnf - capa.ValFrete - capa.ValSeguro - capa.ValAcrescimo + capa.ValDesconto;
        if (Difere(totalEsperado, capa.ValTotal, 0.01m))
        {
            erros.Add(Erro(PayloadInvalido, $"capa.valTotal ({N(capa.ValTotal)}) diferente de valVnf - valFrete - valSeguro - valAcrescimo "
                                          + $"+ valDesconto ({N(totalEsperado)}), que é o val_total que o ERP grava."));
        }

        // Returning true means the payload can go on to the XML comparison, even if rule errors
        // were added above.
        return true;
    }

    /// <summary>
    /// Field rules shared by registration and denial. Each failing rule adds its own message, and
    /// no rule stops the others.
    /// </summary>
    private static void ConferirComum(
        string? chave, long numNf, long numSerie, string? protocolo, string? dhEmi, string? xml, bool autorizada, List<string> erros)
    {
        if (SemBranco(chave) is null)
        {
            erros.Add(Obrigatorio("chave"));
        }

        // The range 1 to 999999999 keeps the number within the nine key digits that ConferirChave
        // compares.
        if (numNf is < 1 or > NumeroMaximo)
        {
            erros.Add(Erro(PayloadInvalido, $"numNF fora de 1..999999999: {numNf}"));
        }

        // Series 0 to 999 fits the three key digits. A bad series gets its own error code instead
        // of PAYLOAD_INVALIDO.
        if (numSerie is < 0 or > 999)
        {
            erros.Add(Erro(SerieInvalida, $"Série da NF-e inválida no pedido: {numSerie}"));
        }

        if (autorizada)
        {
            // After trimming, the protocol must be all ASCII digits with a length of 15 or 17.
            // ConferirProtocolo later compares this trimmed value with nProt.
            var protocoloAjustado = SemBranco(protocolo);
            if (protocoloAjustado is null)
            {
                erros.Add(Obrigatorio("protocolo"));
            }
            else if (!SoDigitos(protocoloAjustado, 15) && !SoDigitos(protocoloAjustado, 17))
            {
                erros.Add(Erro(PayloadInvalido, "protocolo deve ter 15 ou 17 dígitos (nProt do protNFe): " + protocolo));
            }
        }

        if (SemBranco(dhEmi) is null)
        {
            erros.Add(Obrigatorio("dhEmi"));
        }
        else if (!DataHoraLocal(dhEmi))
        {
            erros.Add(Erro(PayloadInvalido, "dhEmi fora do formato yyyy-MM-ddTHH:mm:ss (sem fração e sem fuso): " + dhEmi));
        }

        // The xml string is required only for authorized notes, and it is limited to
        // TamanhoMaximoXml characters.
        if (autorizada)
        {
            if (SemBranco(xml) is null)
            {
                erros.Add(Obrigatorio("xml"));
            }
            else if (xml!.Length > TamanhoMaximoXml)
            {
                erros.Add(Erro(PayloadInvalido, $"xml maior que {TamanhoMaximoXml} caracteres."));
            }
        }
    }

    /// <summary>
    /// A blank payload xml skips this check. Otherwise it must equal the checked document exactly,
    /// with no trimming or normalization.
    /// </summary>
    private static void ConferirXmlDoRegistro(string? doRegistro, string? conferido, List<string> erros)
    {
        if (SemBranco(doRegistro) is not null && !string.Equals(doRegistro, conferido, StringComparison.Ordinal))
        {
            erros.Add(ErroXml("o xml do pedido não é o nfeProc conferido"));
        }
    }

    private static void ConferirChave(string chave, string? dhEmi, long numSerie, long numNf, DadosXml? dados, List<string> erros)
    {
        // An empty key returns silently, because ConferirComum has already reported it as
        // required.
        if (chave.Length == 0)
        {
            return;
        }

        // Format and check-digit failures return early, since the positional fields below would be
        // meaningless.
        if (!FormatoDaChave(chave))
        {
            erros.Add(Erro(ChaveInvalida, "Chave de acesso fora do formato (44 caracteres, sem o prefixo NFe): " + chave));
            return;
        }

        // The digit value of the last character must equal what ChaveAcesso.Modulo11 returns for
        // the first 43 characters.
        if (chave[43] - '0' != ChaveAcesso.Modulo11(chave[..43]))
        {
            erros.Add(Erro(ChaveInvalida, "Dígito verificador da chave de acesso não confere: " + chave));
            return;
        }

        if (dados is not null)
        {
            var cUf = dados.CUf;
            // cUF must be exactly two characters, and the key must start with it.
            if (cUf is null || cUf.Length != 2 || !chave.StartsWith(cUf, StringComparison.Ordinal))
            {
                erros.Add(ErroChave($"cUF da chave ({chave[..2]}) não é o da UF do emitente (ide/cUF {T(dados.CUf)})"));
            }
        }

        // Positions 2 to 5 are compared with dhEmi formatted as two-digit year and month. An
        // unparsable dhEmi skips this check, because ConferirComum has already reported it.
        if (DataHoraLocal(dhEmi, out var emissao) && chave.Substring(2, 4) != emissao.ToString("yyMM", Inv))
        {
            erros.Add(ErroChave($"AAMM da chave ({chave.Substring(2, 4)}) não é o mês do dhEmi ({emissao.ToString("yyMM", Inv)})"));
        }

        var cnpjEmitente = dados?.EmitDocumento;
        // Positions 6 to 19 hold the emitter document. It is compared after stripping the mask and
        // left-padding to 14, so an 11-character document gets three leading zeros.
        if (cnpjEmitente is not null && chave.Substring(6, 14) != Documento14(cnpjEmitente))
        {
            erros.Add(ErroChave($"CNPJ da chave ({chave.Substring(6, 14)}) não é o do emitente ({Documento14(cnpjEmitente)})"));
        }

        // The remaining positions are 20–21 model, 22–24 series padded to three, 25–33 number
        // padded to nine, and 34 emission type. Characters 35 to 42 are checked only as digits.
        if (chave.Substring(20, 2) != "55")
        {
            erros.Add(ErroChave("modelo da chave (" + chave.Substring(20, 2) + ") não é 55"));
        }

        if (chave.Substring(22, 3) != numSerie.ToString("000", Inv))
        {
            erros.Add(ErroChave($"série da chave ({chave.Substring(22, 3)}) não é a do pedido ({numSerie})"));
        }

        if (chave.Substring(25, 9) != numNf.ToString("000000000", Inv))
        {
            erros.Add(ErroChave($"número da chave ({chave.Substring(25, 9)}) não é o do pedido ({numNf})"));
        }

        if (chave[34] != '1')
        {
            erros.Add(ErroChave($"tpEmis da chave ({chave[34]}) não é 1 (emissão normal)"));
        }
    }

    private static bool FormatoDaChave(string chave)
    {
        // The key must be 44 characters. Indexes 6 to 17 may be digits or uppercase ASCII letters,
        // and every other index must be an ASCII digit.
        if (chave.Length != 44)
        {
            return false;
        }

        for (var i = 0; i < 44; i++)
        {
            var c = chave[i];
            var digitoOuLetra = i is >= 6 and < 18 ? char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c) : char.IsAsciiDigit(c);
            if (!digitoOuLetra)
            {
                return false;
            }
        }

        return true;
    }

    private static void ConferirProtocolo(
        DadosXml dados, string chave, string? protocolo, string[] cStatAceitos, string motivoCStat, List<string> erros)
    {
        // A missing Id attribute is read as "", so it fails this comparison too.
        if (dados.Id != "NFe" + chave)
        {
            erros.Add(ErroXml("Id do infNFe (" + dados.Id + ") não é NFe + chave"));
        }

        if (!dados.EhNfeProc)
        {
            return;
        }

        if (dados.ChNfe != chave)
        {
            erros.Add(ErroXml("chNFe do protocolo (" + T(dados.ChNfe) + ") não é a chave do pedido"));
        }

        if (dados.CStat is null || !cStatAceitos.Contains(dados.CStat))
        {
            erros.Add(ErroXml($"cStat {T(dados.CStat)} do protocolo não é aceito aqui ({motivoCStat})"));
        }

        // nProt is compared with the trimmed protocol, so a blank protocol always diverges.
        var protocoloAjustado = SemBranco(protocolo);
        if (protocoloAjustado is null || protocoloAjustado != dados.NProt)
        {
            erros.Add(ErroXml($"nProt do protocolo ({T(dados.NProt)}) não é o protocolo do pedido ({protocolo})"));
        }
    }

    // --- Leitura do XML: separada da comparação para devolver erro saneado e limitado, e barrar DTD/XXE/billion laughs antes ---

    private sealed class XmlInvalidoException(string mensagem) : Exception(mensagem);

    /// <summary>
    /// Turns only XmlInvalidoException into a (null, message) pair, so callers can report
    /// XML_INVALIDO and still run the key checks. A null input is read as an empty string.
    /// </summary>
    private static (DadosXml? Dados, string? Falha) Ler(string? xml)
    {
        try
        {
            return (LerOuLancar(xml ?? ""), null);
        }
        catch (XmlInvalidoException excecao)
        {
            return (null, excecao.Message);
        }
    }

    private static DadosXml LerOuLancar(string xml)
    {
        XElement raiz;
        try
        {
            // DTDs are prohibited, so any DOCTYPE raises XmlException. With no resolver set,
            // nothing external is fetched.
            var config = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };
            using var leitor = XmlReader.Create(new StringReader(xml), config);
            raiz = XDocument.Load(leitor).Root ?? throw new XmlInvalidoException("XML sem elemento raiz");
        }
        catch (XmlException excecao)
        {
            // Parser messages are wrapped so that every read failure comes out as
            // XmlInvalidoException.
            throw new XmlInvalidoException("XML ilegível ou com DOCTYPE (" + excecao.Message + ")");
        }

        // EhNfeProc is init-only and is set once, here, from the root name.
        var dados = new DadosXml { EhNfeProc = raiz.Name == Ns + "nfeProc" };
        XElement? protNFe = null;
        XElement nfe;
        // Two roots are accepted: nfeProc with NFe and protNFe/infProt inside, or a bare NFe. Any
        // other root or namespace fails.
        if (dados.EhNfeProc)
        {
            nfe = Exigir(raiz, "NFe");
        }
        else if (raiz.Name == Ns + "NFe")
        {
            nfe = raiz;
        }
        else
        {
            throw new XmlInvalidoException("a raiz não é nfeProc (nem NFe, antes do envio) no namespace da NF-e");
        }

        // Exigir throws when a mandatory group is missing. Optional groups (emit, dest, entrega,
        // total, transp, pag) are read only when present and otherwise leave their fields null,
        // false or zero.
        var infNFe = Exigir(nfe, "infNFe");
        if (dados.EhNfeProc)
        {
            protNFe = Exigir(Exigir(raiz, "protNFe"), "infProt");
        }

        dados.Id = infNFe.Attribute("Id")?.Value ?? "";
        if (protNFe is not null)
        {
            dados.ChNfe = Texto(protNFe, "chNFe");
            dados.CStat = Texto(protNFe, "cStat");
            dados.NProt = Texto(protNFe, "nProt");
        }

        var ide = Exigir(infNFe, "ide");
        dados.CUf = Texto(ide, "cUF");
        dados.Mod = Texto(ide, "mod");
        dados.Serie = Texto(ide, "serie");
        dados.NNf = Texto(ide, "nNF");
        dados.DhEmi = Texto(ide, "dhEmi");
        dados.DhSaiEnt = Texto(ide, "dhSaiEnt");
        dados.TpNf = Texto(ide, "tpNF");
        dados.TpEmis = Texto(ide, "tpEmis");
        dados.FinNfe = Texto(ide, "finNFe");
        dados.IndFinal = Texto(ide, "indFinal");

        if (infNFe.Element(Ns + "emit") is { } emit)
        {
            // When both are present, CNPJ wins over CPF.
            dados.EmitDocumento = Texto(emit, "CNPJ") ?? Texto(emit, "CPF");
        }

        if (infNFe.Element(Ns + "dest") is { } dest)
        {
            dados.DestDocumento = Texto(dest, "CNPJ") ?? Texto(dest, "CPF");
            dados.DestIndIeDest = Texto(dest, "indIEDest");
        }

        if (infNFe.Element(Ns + "entrega") is { } entrega)
        {
            dados.EntregaPresente = true;
            dados.EntregaDocumento = Texto(entrega, "CNPJ") ?? Texto(entrega, "CPF");
        }

        // Dets keep document order. A det without prod fails the whole read, and a missing nItem
        // attribute is stored as "".
        foreach (var det in infNFe.Elements(Ns + "det"))
        {
            var prod = Exigir(det, "prod");
            dados.Dets.Add(new DetXml(
                det.Attribute("nItem")?.Value ?? "",
                Texto(prod, "CFOP"),
                Texto(prod, "NCM"),
                NumeroDoXml(Texto(prod, "vProd"), "vProd"),
                NumeroDoXml(Texto(prod, "qCom"), "qCom"),
                NumeroDoXml(Texto(prod, "vDesc"), "vDesc")));
        }

        if (infNFe.Element(Ns + "total")?.Element(Ns + "ICMSTot") is { } total)
        {
            dados.VNf = NumeroDoXml(Texto(total, "vNF"), "vNF");
            dados.VBc = NumeroDoXml(Texto(total, "vBC"), "vBC");
            dados.VIcms = NumeroDoXml(Texto(total, "vICMS"), "vICMS");
            dados.VPis = NumeroDoXml(Texto(total, "vPIS"), "vPIS");
            dados.VCofins = NumeroDoXml(Texto(total, "vCOFINS"), "vCOFINS");
        }

        if (infNFe.Element(Ns + "transp") is { } transp)
        {
            dados.ModFrete = Texto(transp, "modFrete");
        }

        if (infNFe.Element(Ns + "pag") is { } pag)
        {
            foreach (var detPag in pag.Elements(Ns + "detPag"))
            {
                // A missing vPag adds zero. With no pag group at all, both SomaVPag and VTroco
                // stay zero.
                dados.SomaVPag += NumeroDoXml(Texto(detPag, "vPag"), "vPag") ?? 0m;
            }

            dados.VTroco = NumeroDoXml(Texto(pag, "vTroco"), "vTroco") ?? 0m;
        }

        return dados;
    }

    private static XElement Exigir(XElement pai, string nome)
    {
        return pai.Element(Ns + nome) ?? throw new XmlInvalidoException("sem o grupo " + nome + " em " + pai.Name.LocalName);
    }

    private static string? Texto(XElement pai, string nome)
    {
        // Returns trimmed text, or null when the child is missing. An empty element gives "".
        return pai.Element(Ns + nome)?.Value.Trim();
    }

    private static decimal? NumeroDoXml(string? texto, string campo)
    {
        // Null or "" means the value is absent. Parsing uses the float style with the invariant
        // culture, so a point is the decimal separator and an exponent is accepted; for example,
        // "1E3" reads as 1000.
        if (string.IsNullOrEmpty(texto))
        {
            return null;
        }

        if (!decimal.TryParse(texto, NumberStyles.Float, Inv, out var valor))
        {
            throw new XmlInvalidoException(campo + " ilegível no XML: " + texto);
        }

        // Um número sem limite estouraria nas contas da comparação; fora da faixa vira XML inválido.
        if (ForaDaFaixa(valor))
        {
            throw new XmlInvalidoException(campo + " fora da faixa aceita no XML: " + texto);
        }

        return valor;
    }

    // --- Comparação entre o registro, já validado, e o XML ---

    private static void CompararComXml(RegistroNfeSaida r, DadosXml dados, List<string> erros)
    {
        // Runs only after ConferirPayload returned true, so the groups dereferenced with ! in this
        // method are not null.
        CompararIdentificacao(dados, r.NumSerie, r.NumNF, r.DhEmi, erros);

        // Only outgoing notes with normal purpose and normal emission match.
        Diverge(dados.TpNf != "1", "ide/tpNF " + T(dados.TpNf) + " (a v1 só registra NF-e de saída, 1)", erros);
        Diverge(dados.FinNfe != "1", "ide/finNFe " + T(dados.FinNfe) + " (a v1 só registra finalidade normal, 1)", erros);
        Diverge(dados.TpEmis != "1", "ide/tpEmis " + T(dados.TpEmis) + " (a v1 só registra emissão normal, 1)", erros);

        // An absent payload dhSaiEnt requires the XML to lack it too. Otherwise the first 19
        // characters of the XML value must equal the payload text.
        if (r.DhSaiEnt is null)
        {
            Diverge(dados.DhSaiEnt is not null, "ide/dhSaiEnt presente no XML (" + dados.DhSaiEnt + ") e ausente no pedido", erros);
        }
        else
        {
            Diverge(Local19(dados.DhSaiEnt) != r.DhSaiEnt, $"ide/dhSaiEnt ({T(dados.DhSaiEnt)}) diferente de dhSaiEnt ({r.DhSaiEnt})", erros);
        }

        var dest = r.Destinatario!;
        // Both sides are normalized. When both are absent, each becomes "" and they match.
        Diverge(NormalizarDocumento(dados.DestDocumento) != NormalizarDocumento(dest.NumCpf),
            "dest/CNPJ ou CPF diferente de destinatario.numCpf", erros);
        var indIeDest = (dest.TpoInscricaoEstadual ?? "").Trim();
        Diverge(indIeDest != dados.DestIndIeDest,
            $"dest/indIEDest ({T(dados.DestIndIeDest)}) diferente de destinatario.tpoInscricaoEstadual ({indIeDest})", erros);
        // The boolean maps to "1" or "0" and is compared with ide/indFinal as text.
        var indFinal = dest.FlgConsumidorFinal ? "1" : "0";
        Diverge(indFinal != dados.IndFinal,
            $"ide/indFinal ({T(dados.IndFinal)}) diferente de destinatario.flgConsumidorFinal ({indFinal})", erros);

        if (r.Entrega is null)
        {
            Diverge(dados.EntregaPresente, "grupo entrega presente no XML e ausente no pedido", erros);
        }
        else if (!dados.EntregaPresente)
        {
            Diverge(true, "grupo entrega presente no pedido e ausente no XML", erros);
        }
        else
        {
            // A blank delivery document falls back to the recipient's document before comparing.
            var docEntrega = SemBranco(r.Entrega.NumCpfCnpj) ?? dest.NumCpf;
            Diverge(NormalizarDocumento(dados.EntregaDocumento) != NormalizarDocumento(docEntrega),
                "entrega/CNPJ ou CPF diferente de entrega.numCpfCnpj (ausente = destinatario.numCpf)", erros);
        }

        // A missing transport group or a blank mode is compared as "9".
        var modFrete = SemBranco(r.Transporte?.NumModFrete) ?? "9";
        Diverge(modFrete != dados.ModFrete, $"transp/modFrete ({T(dados.ModFrete)}) diferente de transporte.numModFrete ({modFrete})", erros);

        var capa = r.Capa!;
        // A missing vNF, or a missing ICMSTot total in DivergeTotal, counts as a divergence, not
        // as zero.
        Diverge(dados.VNf is null || Difere(dados.VNf.Value, capa.ValVnf, 0.01m),
            $"total/ICMSTot/vNF ({N(dados.VNf)}) diferente de capa.valVnf ({N(capa.ValVnf)})", erros);
        DivergeTotal(dados.VBc, capa.ValVbc, "vBC", "valVbc", erros);
        DivergeTotal(dados.VIcms, capa.ValIcms, "vICMS", "valIcms", erros);
        DivergeTotal(dados.VPis, capa.ValPis, "vPIS", "valPis", erros);
        DivergeTotal(dados.VCofins, capa.ValCofins, "vCOFINS", "valCofins", erros);

        // When the counts differ, only one divergence is reported and the items are not paired.
        if (dados.Dets.Count != r.Itens!.Count)
        {
            Diverge(true, $"quantidade de det ({dados.Dets.Count}) diferente de itens ({r.Itens.Count})", erros);
        }
        else
        {
            for (var i = 0; i < dados.Dets.Count; i++)
            {
                CompararDet(dados.Dets[i], r.Itens[i]!, $"det {i + 1}: ", erros);
            }
        }

        var somaPagamento = r.Pagamentos!.Sum(p => p.ValPagamento);
        Diverge(Difere(dados.SomaVPag, somaPagamento, 0.01m),
            $"soma de pag/detPag/vPag ({N(dados.SomaVPag)}) diferente da soma de valPagamento ({N(somaPagamento)})", erros);
        Diverge(Difere(dados.VTroco, capa.ValTroco, 0.01m),
            $"pag/vTroco ({N(dados.VTroco)}) diferente de capa.valTroco ({N(capa.ValTroco)})", erros);
    }

    private static void CompararDet(DetXml det, ItemRegistroNfe item, string p, List<string> erros)
    {
        Diverge(item.NumItem.ToString(Inv) != det.NItem, $"{p}nItem {det.NItem} diferente de numItem {item.NumItem}", erros);
        Diverge((item.NumCfop ?? "").Trim() != det.Cfop, $"{p}CFOP {T(det.Cfop)} diferente de numCfop {item.NumCfop}", erros);
        Diverge((item.NumNcm ?? "").Trim() != det.Ncm, $"{p}NCM {T(det.Ncm)} diferente de numNcm {item.NumNcm}", erros);

        // Example: qtdItem 3 and valUnitario 0.335 give 1.005, which rounds away from zero to
        // 1.01. Conta turns an overflowing product into null, which is reported as a divergence.
        var totalEsperado = Conta(() => Math.Round(item.QtdItem * item.ValUnitario, 2, MidpointRounding.AwayFromZero));
        Diverge(det.VProd is null || totalEsperado is null || Difere(det.VProd.Value, totalEsperado.Value, 0.01m),
            $"{p}vProd {N(det.VProd)} diferente de qtdItem x valUnitario ({N(totalEsperado)})", erros);

        // Example: valDescontoItem 0.50, qtdItem 3 and valDesconto 1.00 expect a vDesc of 2.50. A
        // missing vDesc compares as zero, while vProd must be present. The unrounded value is
        // compared and the rounded one is only shown.
        var descontoEsperado = Conta(() => item.ValDescontoItem * item.QtdItem + item.ValDesconto);
        Diverge(descontoEsperado is null || Difere(det.VDesc ?? 0m, descontoEsperado.Value, 0.01m),
            $"{p}vDesc {N(det.VDesc)} diferente de valDescontoItem x qtdItem + valDesconto "
            + $"({N(descontoEsperado is null ? null : Math.Round(descontoEsperado.Value, 2, MidpointRounding.AwayFromZero))})", erros);

        // Quantity uses a tighter tolerance of 0.0001 instead of one cent.
        Diverge(det.QCom is null || Difere(det.QCom.Value, item.QtdItem, 0.0001m),
            $"{p}qCom {N(det.QCom)} diferente de qtdItem {N(item.QtdItem)}", erros);
    }

    private static void CompararIdentificacao(DadosXml dados, long numSerie, long numNf, string? dhEmi, List<string> erros)
    {
        Diverge(dados.Mod != "55", "ide/mod " + T(dados.Mod) + " (a NF-e é modelo 55)", erros);
        // Leading zeros are removed from the XML text before comparing with the invariant number,
        // so serie "001" matches numSerie 1.
        Diverge(numSerie.ToString(Inv) != SemZerosAEsquerda(dados.Serie), $"ide/serie {T(dados.Serie)} diferente de numSerie {numSerie}", erros);
        Diverge(numNf.ToString(Inv) != SemZerosAEsquerda(dados.NNf), $"ide/nNF {T(dados.NNf)} diferente de numNF {numNf}", erros);
        // The payload dhEmi must equal the XML value cut to 19 characters. An XML value shorter
        // than 19 characters becomes null and diverges.
        Diverge(Local19(dados.DhEmi) != dhEmi, $"ide/dhEmi ({T(dados.DhEmi)}) diferente de dhEmi ({dhEmi})", erros);
        Diverge(dados.EmitDocumento is null, "emit/CNPJ ausente", erros);
    }

    private static void DivergeTotal(decimal? doXml, decimal daCapa, string tag, string campo, List<string> erros)
    {
        Diverge(doXml is null || Difere(doXml.Value, daCapa, 0.01m),
            $"total/ICMSTot/{tag} ({N(doXml)}) diferente de capa.{campo} ({N(daCapa)})", erros);
    }

    /// <summary>
    /// Every comparison result passes through here, so all divergence messages share the
    /// DIVERGENCIA_XML code and the same prefix.
    /// </summary>
    private static void Diverge(bool diverge, string mensagem, List<string> erros)
    {
        if (diverge)
        {
            erros.Add(Erro(DivergenciaXml, "Pedido diferente do XML: " + mensagem + "."));
        }
    }

    // --- Faixas do registro que nada compara contra o XML ---

    private static void Numeric102(decimal valor, string campo, List<string> erros)
    {
        // Rounds to two places first. For example, 99999999.994 stays below 10^8 and passes, while
        // 99999999.995 rounds to 100000000.00 and fails.
        if (Math.Abs(Math.Round(valor, 2, MidpointRounding.AwayFromZero)) >= LimiteNumeric102)
        {
            erros.Add(Erro(PayloadInvalido, campo + " fora da faixa da coluna (numeric 10,2): " + N(valor)));
        }
    }

    private static (string Nome, PropertyInfo Propriedade)[] Decimais<T>()
    {
        // Lists only properties of exact type decimal, so decimal? properties are left out. The
        // reported name is the JSON name when one is declared.
        return typeof(T).GetProperties()
            .Where(p => p.PropertyType == typeof(decimal))
            .Select(p => (p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? p.Name, p))
            .ToArray();
    }

    private static bool DecimaisValidos(object objeto, (string Nome, PropertyInfo Propriedade)[] decimais, string prefixo, List<string> erros)
    {
        // Returns false only for out-of-range values, which are what would block the sums.
        // Negatives are reported without changing the result.
        var ok = true;
        foreach (var (nome, propriedade) in decimais)
        {
            // Unboxing to decimal holds because Decimais picked only properties of that type.
            var valor = (decimal)propriedade.GetValue(objeto)!;
            if (ForaDaFaixa(valor))
            {
                erros.Add(Erro(PayloadInvalido, prefixo + nome + " fora da faixa aceita (até 15 dígitos inteiros e 28 casas decimais): " + N(valor)));
                ok = false;
            }
            else if (valor < 0m)
            {
                erros.Add(Erro(PayloadInvalido, prefixo + nome + " negativo: " + N(valor)));
            }
        }

        return ok;
    }

    private static bool ForaDaFaixa(decimal valor) => Math.Abs(valor) >= LimiteFaixa;

    /// <summary>
    /// Uses strictly greater than, so a difference equal to the tolerance counts as equal.
    /// </summary>
    private static bool Difere(decimal a, decimal b, decimal tolerancia) => Math.Abs(a - b) > tolerancia;

    // Se a conta estoura o decimal, o resultado vira nulo e conta como divergência.
    private static decimal? Conta(Func<decimal> conta)
    {
        try
        {
            return conta();
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    private static bool DataHoraLocal(string? texto)
    {
        return DataHoraLocal(texto, out _);
    }

    private static bool DataHoraLocal(string? texto, out DateTime valor)
    {
        return DateTime.TryParseExact(texto, FormatoLocal, Inv, DateTimeStyles.None, out valor);
    }

    private static string? Local19(string? texto)
    {
        // Keeps the first 19 characters and drops anything after them, such as an offset like
        // "-03:00". Shorter or null text gives null, which never equals a non-null payload value.
        return texto is not null && texto.Length >= 19 ? texto[..19] : null;
    }

    private static void UfOpcional(string? uf, string campo, List<string> erros)
    {
        var ajustado = SemBranco(uf);
        // A blank value is allowed. Otherwise it must be exactly two uppercase ASCII letters, so
        // "sp" fails.
        if (ajustado is not null && (ajustado.Length != 2 || !ajustado.All(char.IsAsciiLetterUpper)))
        {
            erros.Add(Erro(PayloadInvalido, campo + " deve ter 2 letras maiúsculas: " + uf));
        }
    }

    private static void NaoNegativo(long valor, string campo, List<string> erros)
    {
        if (valor < 0)
        {
            erros.Add(Erro(PayloadInvalido, $"{campo} negativo: {valor}"));
        }
    }

    private static bool SoDigitos(string? texto, int tamanho)
    {
        return texto is not null && texto.Length == tamanho && texto.All(char.IsAsciiDigit);
    }

    /// <summary>Compara documentos ignorando máscara, sem depender da case ou da cultura.</summary>
    private static string NormalizarDocumento(string? documento)
    {
        // Uppercases with the invariant culture and keeps only A–Z and 0–9. For example,
        // "12.3/4-5" becomes "12345", and null gives "".
        return documento is null
            ? ""
            : new string(documento.ToUpperInvariant().Where(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9')).ToArray());
    }

    private static string Documento14(string documento) => NormalizarDocumento(documento).PadLeft(14, '0');

    private static string? SemZerosAEsquerda(string? texto)
    {
        if (texto is null)
        {
            return null;
        }

        var i = 0;
        // The loop stops at the last character and before a zero followed by a non-digit. So "007"
        // gives "7", "0" stays "0", and "0A" stays "0A".
        while (i < texto.Length - 1 && texto[i] == '0' && char.IsAsciiDigit(texto[i + 1]))
        {
            i++;
        }

        return texto[i..];
    }

    private static string? SemBranco(string? texto)
    {
        // Null, empty and whitespace-only input all become null; any other text comes back
        // trimmed.
        var ajustado = texto?.Trim();
        return string.IsNullOrEmpty(ajustado) ? null : ajustado;
    }

    private static string Erro(string codigo, string texto) => codigo + ": " + texto;

    private static string Obrigatorio(string campo) => Erro(PayloadInvalido, campo + " obrigatório.");

    private static string ErroChave(string texto) => Erro(ChaveInvalida, "Chave de acesso inválida: " + texto + ".");

    private static string ErroXml(string texto) => Erro(XmlInvalido, "XML da NF-e inválido: " + texto + ".");

    /// <summary>
    /// Invariant formatting keeps a point as the decimal separator in every message, and a null
    /// value prints as "ausente".
    /// </summary>
    private static string N(decimal? valor) => valor?.ToString(Inv) ?? "ausente";

    private static string T(string? texto) => texto ?? "ausente";

    /// <summary>
    /// A snapshot of the XML fields this class compares, filled once by LerOuLancar. String values
    /// are trimmed, and they are null when the tag is absent.
    /// </summary>
    private sealed class DadosXml
    {
        public bool EhNfeProc { get; init; }
        public string Id { get; set; } = "";
        public string? ChNfe { get; set; }
        public string? CStat { get; set; }
        public string? NProt { get; set; }
        public string? CUf { get; set; }
        public string? Mod { get; set; }
        public string? Serie { get; set; }
        public string? NNf { get; set; }
        public string? DhEmi { get; set; }
        public string? DhSaiEnt { get; set; }
        public string? TpNf { get; set; }
        public string? TpEmis { get; set; }
        public string? FinNfe { get; set; }
        public string? IndFinal { get; set; }
        public string? EmitDocumento { get; set; }
        public string? DestDocumento { get; set; }
        public string? DestIndIeDest { get; set; }
        public bool EntregaPresente { get; set; }
        public string? EntregaDocumento { get; set; }
        public string? ModFrete { get; set; }
        public List<DetXml> Dets { get; } = [];
        public decimal? VNf { get; set; }
        public decimal? VBc { get; set; }
        public decimal? VIcms { get; set; }
        public decimal? VPis { get; set; }
        public decimal? VCofins { get; set; }
        public decimal SomaVPag { get; set; }
        public decimal VTroco { get; set; }
    }

    /// <summary>
    /// Holds one det element: its nItem attribute and the prod values compared with the matching
    /// payload item. Each number is null when its tag is absent.
    /// </summary>
    private sealed record DetXml(string NItem, string? Cfop, string? Ncm, decimal? VProd, decimal? QCom, decimal? VDesc);
}
