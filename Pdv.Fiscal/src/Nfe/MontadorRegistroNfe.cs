/*
 * Builds the outgoing NF-e record for the server. Montar maps a draft and an attempt into a record
 * whose Protocolo and Xml are empty. Completar returns a copy with both set from an authorized
 * result, but only after checking that the record's key and date-times match that result's
 * attempt. MontarDenegada builds a separate record straight from a denied result. All three cut
 * date-times to their first 19 characters through Local19. Every double is converted through D,
 * and blank optional texts become null or empty strings depending on the field.
 */
using System.Globalization;
using System.Linq;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Monta o registro da NF-e de saída para o servidor: <see cref="Montar"/> a partir do
/// rascunho e da tentativa, <see cref="Completar"/> com protocolo e XML depois da
/// autorização, e <see cref="MontarDenegada"/> para a NF-e denegada.
/// </summary>
public static class MontadorRegistroNfe
{
    /// <summary>
    /// Formatting and parsing use the invariant culture, so dates and numbers don't change with the
    /// machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // Data/hora local, sem fuso.
    private const string FormatoLocal = "yyyy-MM-dd'T'HH:mm:ss";

    /// <summary>
    /// O registro da NF-e antes da autorização: capa com os totais, destinatário,
    /// transporte, local de entrega, itens e pagamentos, com chave, número, série e datas
    /// da <see cref="TentativaNfe"/>. Protocolo e XML entram em <see cref="Completar"/>.
    /// </summary>
    public static RegistroNfeSaida Montar(NfeRascunho rascunho, TentativaNfe tentativa)
    {
        ArgumentNullException.ThrowIfNull(rascunho);
        ArgumentNullException.ThrowIfNull(tentativa);

        // Throws ArgumentException when DhEmi lacks a valid yyyy-MM-ddTHH:mm:ss prefix; a longer
        // value such as one with a UTC offset is truncated to that prefix.
        var dataEmissao = Local19(tentativa.DhEmi);
        // A null or empty exit time is allowed and gives null, but a non-empty one must pass the
        // same 19-character validation as DhEmi.
        var saindo = string.IsNullOrEmpty(tentativa.DhSaiEnt)
            ? null
            : Local19(tentativa.DhSaiEnt);
        // Chave and both date-times copied here are what Completar later compares against, so they
        // must come from the same attempt that gets authorized.
        var registro = new RegistroNfeSaida
        {
            IdVenda = 0,
            Chave = tentativa.Chave,
            NumNF = tentativa.NumNF,
            NumSerie = tentativa.Serie,
            Protocolo = "",
            DhEmi = dataEmissao,
            DhSaiEnt = saindo,
            Xml = "",
            Capa = Capa(rascunho),
            Destinatario = Destinatario(rascunho),
            Transporte = Transporte(rascunho.Transporte),
            // Sem local de entrega, o bloco vai null.
            Entrega = rascunho.LocalEntrega is { } entrega ? Entrega(entrega) : null,
        };
        // Items keep the draft's order, one record item per calculated item.
        registro.Itens = [.. rascunho.Itens.Select(ItemDoRegistro)];
        // Parcela sem vencimento vai com a data da emissão.
        var dataEmissaoLocal = DateOnly.ParseExact(dataEmissao.Substring(0, 10), "yyyy-MM-dd", Inv);
        // Parsing the first 10 characters cannot fail here, because Local19 already validated the
        // full yyyy-MM-ddTHH:mm:ss prefix of dataEmissao.
        registro.Pagamentos = [.. rascunho.Pagamentos.Select(p => PagamentoDoRegistro(p, dataEmissaoLocal))];
        return registro;
    }

    /// <returns>O registro montado completo (protocolo e XML da resposta).</returns>
    public static RegistroNfeSaida Completar(RegistroNfeSaida registro, NfeResultado autorizada)
    {
        ArgumentNullException.ThrowIfNull(registro);
        ArgumentNullException.ThrowIfNull(autorizada);
        // A denied result has its own path through MontarDenegada, and any other outcome is
        // rejected, so a record never gets a protocol it wasn't authorized with.
        if (autorizada.Desfecho != DesfechoNfe.Autorizada)
        {
            throw new ArgumentException(
                $"Só a NF-e autorizada vai ao registro (desfecho {autorizada.Desfecho}).", nameof(autorizada));
        }
        var protocolo = autorizada.Protocolo;
        var xml = autorizada.NfeProc;
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(protocolo) || string.IsNullOrWhiteSpace(xml))
        {
            throw new ArgumentException("A autorização veio sem protocolo ou sem nfeProc.", nameof(autorizada));
        }
        var tentativa = autorizada.Tentativa;
        var saindo = string.IsNullOrEmpty(tentativa.DhSaiEnt)
            ? null
            : Local19(tentativa.DhSaiEnt);
        // The attempt's fields go through Local19 just as in Montar, so equal inputs compare
        // equal. A record built from another attempt of the same sale fails here, as does one with
        // a different emission or exit time. A malformed DhEmi throws from Local19 before the
        // comparison.
        if (registro.Chave != tentativa.Chave
            || registro.DhEmi != Local19(tentativa.DhEmi)
            || registro.DhSaiEnt != saindo)
        {
            throw new ArgumentException(
                "O registro não é o da tentativa autorizada (chave ou data/hora diferentes): use o registro guardado no journal junto com essa tentativa.", nameof(registro));
        }
        // The with expression yields a new record, so the caller's record keeps its empty
        // Protocolo and Xml.
        return registro with
        {
            Protocolo = protocolo,
            Xml = xml,
        };
    }

    /// <summary>
    /// A denegação vira registro próprio (<c>/nfe-saida/denegada</c>), com chave, número,
    /// série, protocolo, data/hora de emissão e XML do que foi denegado.
    /// </summary>
    public static DenegacaoNfeSaida MontarDenegada(NfeResultado denegada)
    {
        ArgumentNullException.ThrowIfNull(denegada);
        // Mirrors the checks in Completar, but there is no earlier record to compare, and the
        // denial record carries no exit date-time.
        if (denegada.Desfecho != DesfechoNfe.Denegada)
        {
            throw new ArgumentException(
                $"Só a NF-e denegada vai ao /nfe-saida/denegada (desfecho {denegada.Desfecho}).", nameof(denegada));
        }
        var protocolo = denegada.Protocolo;
        var xml = denegada.NfeProc;
        if (string.IsNullOrWhiteSpace(protocolo) || string.IsNullOrWhiteSpace(xml))
        {
            throw new ArgumentException("A denegação veio sem protocolo ou sem nfeProc.", nameof(denegada));
        }
        var tentativa = denegada.Tentativa;
        return new DenegacaoNfeSaida
        {
            Chave = tentativa.Chave,
            NumNF = tentativa.NumNF,
            NumSerie = tentativa.Serie,
            Protocolo = protocolo,
            DhEmi = Local19(tentativa.DhEmi),
            Xml = xml,
        };
    }

    /// <summary>
    /// Each total comes from the draft's Totais through D, except ValTroco, which is read from the
    /// draft itself. Null observation texts become empty strings.
    /// </summary>
    private static CapaRegistroNfe Capa(NfeRascunho r)
    {
        var t = r.Totais;
        return new CapaRegistroNfe
        {
            CodNaturezaOperacao = r.CodNaturezaOperacao,
            FlgRetiradaNaLoja = r.RetiradaNaLoja,
            ObsVenda = r.ObsVenda ?? "",
            DesInfCpl = r.InfAdFisco ?? "",
            ValTotal = D(t.ValTotal), ValVnf = D(t.ValVnf), ValDesconto = D(t.ValDesconto),
            ValFrete = D(t.ValFrete), ValSeguro = D(t.ValSeguro), ValAcrescimo = D(t.ValAcrescimo),
            ValVbc = D(t.ValVbc), ValIcms = D(t.ValIcms), ValIcmsDesonerado = D(t.ValIcmsDesonerado),
            ValVbcSt = D(t.ValVbcSt), ValIcmsSt = D(t.ValIcmsSt), ValSt = D(t.ValSt),
            ValIpi = D(t.ValIpi), ValPis = D(t.ValPis), ValCofins = D(t.ValCofins),
            ValFcp = D(t.ValFcp), ValVbcFcpSt = D(t.ValVbcFcpSt), ValFcpSt = D(t.ValFcpSt),
            ValFcpUfDest = D(t.ValFcpUfDest), ValIcmsUfDest = D(t.ValIcmsUfDest),
            ValIcmsUfRemet = D(t.ValIcmsUfRemet), ValPicmsDest = D(t.ValPicmsDest),
            ValPicmsInter = D(t.ValPicmsInter), ValBcMonoRet = D(t.ValBcMonoRet),
            ValVicmsMonoRet = D(t.ValVicmsMonoRet),
            ValAliqInterestadual = D(t.ValAliqInterestadual),
            ValAliqInternoDest = D(t.ValAliqInternoDest),
            ValTotalSimplesNacional = D(t.ValTotalSimplesNacional),
            ValTroco = D(r.VTroco),
        };
    }

    /// <summary>
    /// Null texts become empty strings, except the SUFRAMA registration, which becomes null when
    /// blank. A missing city code becomes 0 and throws if it falls outside the int range.
    /// </summary>
    private static DestinatarioRegistroNfe Destinatario(NfeRascunho r)
    {
        var d = r.Destinatario;
        return new DestinatarioRegistroNfe
        {
            CodCliente = d.CodCliente,
            TpoPessoa = d.TpoPessoa ?? "",
            NumCpf = d.NumCpf ?? "",
            NumRg = d.NumRg ?? "",
            TpoInscricaoEstadual = (r.IndIeDest ?? "").Trim(),
            // indFinal: 1 = consumidor final / 0 = não.
            FlgConsumidorFinal = r.IndFinal == 1,
            NumInscricaoSuframa = SemBranco(d.NumInscricaoSuframa),
            CodPais = d.CodPais ?? "",
            DesEndereco = d.DesEndereco ?? "",
            NumEndereco = d.NumEndereco ?? "",
            DesComplemento = d.DesComplemento ?? "",
            DesBairro = d.DesBairro ?? "",
            NumCep = d.NumCep ?? "",
            CodCidade = Inteiro(d.CodCidade ?? 0),
            DesEmail = d.DesEmail ?? "",
        };
    }

    /// <summary>
    /// A null or blank freight mode becomes "9". Unlike the recipient, a missing city code stays
    /// null here. Both UF fields are trimmed and upper-cased, and blank ones become null.
    /// </summary>
    private static TransporteRegistroNfe Transporte(TransporteNfe t)
    {
        return new TransporteRegistroNfe
        {
            NumModFrete = SemBranco(t.NumModFrete) ?? "9",
            CodTransportadora = t.CodTransportadora,
            NumCpfCnpj = SemBranco(t.NumCpfCnpj),
            NumIe = t.NumIe ?? "",
            DesEndereco = SemBranco(t.DesEndereco),
            CodCidade = t.CodCidade is { } cidade ? Inteiro(cidade) : null,
            DesUf = Uf(t.DesUf),
            DesPlaca = t.DesPlaca ?? "",
            DesUfVeiculo = Uf(t.DesUfVeiculo),
            NumRntc = t.NumRntc ?? "",
            QtdVolume = t.QtdVolume,
            NumVolume = t.NumVolume,
            DesEspecie = t.DesEspecie ?? "",
            DesMarca = t.DesMarca ?? "",
            ValPesoBruto = D(t.ValPesoBruto),
            ValPesoLiquido = D(t.ValPesoLiquido),
        };
    }

    // Local de entrega: o CPF/CNPJ e o CEP vão com máscara, os textos sem espaços nas pontas.
    private static EntregaRegistroNfe Entrega(LocalEntregaNfe e) => new()
    {
        DesNome = SemBranco(e.DesNome),
        NumCpfCnpj = DocumentoComMascara(e.NumCpfCnpj),
        DesEndereco = (e.DesEndereco ?? "").Trim(),
        NumEndereco = (e.NumEndereco ?? "").Trim(),
        DesComplemento = SemBranco(e.DesComplemento),
        DesBairro = (e.DesBairro ?? "").Trim(),
        NumCep = CepComMascara(e.NumCep),
        CodCidade = Inteiro(e.CodCidade ?? 0),
    };

    /// <summary>
    /// The text is reduced to ASCII letters and digits, upper-cased, and then masked by length. For
    /// example, "12345678901" gives "123.456.789-01", and "12.345.678/0001-90" is stripped to 14
    /// characters and rebuilt the same. Letters are kept, so a 14-character alphanumeric value is
    /// masked as well.
    /// </summary>
    private static string? DocumentoComMascara(string? texto)
    {
        // Aceita o que já vem mascarado e regera a máscara.
        var d = new string((texto ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return d.Length switch
        {
            0 => null,
            11 => $"{d[..3]}.{d.Substring(3, 3)}.{d.Substring(6, 3)}-{d[9..]}",
            14 => $"{d[..2]}.{d.Substring(2, 3)}.{d.Substring(5, 3)}/{d.Substring(8, 4)}-{d[12..]}",
            _ => d,   // outro tamanho vai sem máscara
        };
    }

    /// <summary>
    /// Empty input gives an empty string, not null. Shorter values are left-padded. For example,
    /// "1234567" becomes "01234567" and then "01234-567".
    /// </summary>
    private static string? CepComMascara(string? texto)
    {
        // Só os dígitos, na forma 00000-000.
        var d = ChaveAcesso.SoNumeros(texto ?? "");
        if (d.Length == 0)
        {
            return "";
        }
        d = d.PadLeft(8, '0');
        // PadLeft never shortens, so only input longer than 8 digits skips the mask.
        return d.Length == 8 ? $"{d[..5]}-{d[5..]}" : d;   // mais de 8 dígitos vai como está
    }

    /// <summary>
    /// Only NCM is stripped through SoNumeros, and CFOP and CST are trimmed. Other texts become
    /// empty strings when null, while DesObservacao and the numeric codes pass through unchanged.
    /// </summary>
    private static ItemRegistroNfe ItemDoRegistro(ItemNfeCalculado i) => new()
    {
        NumItem = i.NumItem,
        CodProduto = i.CodProduto,
        CodInternoProduto = i.CodInternoProduto ?? "",
        CodEan = i.CodEan ?? "",
        DesDescricaoProduto = i.DesDescricaoProduto ?? "",
        DesUnidadeProduto = i.DesUnidadeProduto ?? "",
        NumNcm = ChaveAcesso.SoNumeros(i.NumNcm ?? ""),
        NumCest = i.NumCest ?? "",
        NumCfop = (i.NumCfop ?? "").Trim(),
        NumCst = (i.NumCst ?? "").Trim(),
        DesObservacao = i.DesObservacao,
        CodOrigemProduto = i.CodOrigemProduto,
        CodIcmsSituacaoTributaria = i.CodIcmsSituacaoTributaria,
        CodIpiSituacaoTributaria = i.CodIpiSituacaoTributaria,
        CodPisSituacaoTributaria = i.CodPisSituacaoTributaria,
        CodCofinsSituacaoTributaria = i.CodCofinsSituacaoTributaria,
        TpoCalculoIcms = i.TpoCalculoIcms,
        TpoCalculoIcmsSt = i.TpoCalculoIcmsSt,
        TpoCalculoPis = i.TpoCalculoPis,
        TpoCalculoCofins = i.TpoCalculoCofins,
        ValModBcst = i.ValModBcst,
        QtdItem = D(i.QtdItem),
        ValUnitario = D(i.ValUnitario),
        Subtotal = D(i.Subtotal),
        ValDesconto = D(i.ValDesconto),
        ValDescontoItem = D(i.ValDescontoItem),
        ValDescontoPerc = D(i.ValDescontoPerc),
        ValFrete = D(i.ValFrete),
        ValSeguro = D(i.ValSeguro),
        ValAcrescimo = D(i.ValAcrescimo),
        ValVbc = D(i.ValVbc),
        ValPredbc = D(i.ValPredbc),
        AliqIcms = D(i.AliqIcms),
        ValIcms = D(i.ValIcms),
        ValBaseIcmsRetido = D(i.ValBaseIcmsRetido),
        ValIcmsRetido = D(i.ValIcmsRetido),
        ValIcmsst = D(i.ValIcmsst),
        ValMva = D(i.ValMva),
        ValRedIcms = D(i.ValRedIcms),
        ValRedIcmsst = D(i.ValRedIcmsst),
        ValFcp = D(i.ValFcp),
        ValAliqFcp = D(i.ValAliqFcp),
        ValAliqIcmsInter = D(i.ValAliqIcmsInter),
        ValVbcSt = D(i.ValVbcSt),
        ValAliqMva = D(i.ValAliqMva),
        ValAliqMvaSt = D(i.ValAliqMvaSt),
        ValMvaSt = D(i.ValMvaSt),
        ValFcpUfDest = D(i.ValFcpUfDest),
        ValIcmsUfDest = D(i.ValIcmsUfDest),
        ValIcmsUfRemet = D(i.ValIcmsUfRemet),
        ValPicmsDest = D(i.ValPicmsDest),
        ValPicmsInter = D(i.ValPicmsInter),
        ValPicmsDiferido = D(i.ValPicmsDiferido),
        ValIcmsDiferido = D(i.ValIcmsDiferido),
        ValIcmsOperacao = D(i.ValIcmsOperacao),
        ValPcredSn = D(i.ValPcredSn),
        ValVcredIcmsSn = D(i.ValVcredIcmsSn),
        AliqIcmsSituacaoTributaria = D(i.AliqIcmsSituacaoTributaria),
        ValIcmsDesonerado = D(i.ValIcmsDesonerado),
        ValBcMonoRet = D(i.ValBcMonoRet),
        AliqAdremIcmsRet = D(i.AliqAdremIcmsRet),
        ValVicmsMonoRet = D(i.ValVicmsMonoRet),
        ValPautaIcms = D(i.ValPautaIcms),
        ValVbcFcpSt = D(i.ValVbcFcpSt),
        ValFcpSt = D(i.ValFcpSt),
        ValAliqFcpSt = D(i.ValAliqFcpSt),
        MotDesoneracaoIcms = i.MotDesoneracaoIcms,
        AliqIpi = D(i.AliqIpi),
        ValIpi = D(i.ValIpi),
        FlgFreteNaBaseIpi = i.FlgFreteNaBaseIpi,
        ValPisVbc = D(i.ValPisVbc),
        ValAliqPis = D(i.ValAliqPis),
        ValPis = D(i.ValPis),
        ValCofinsVbc = D(i.ValCofinsVbc),
        ValAliqCofins = D(i.ValAliqCofins),
        ValCofins = D(i.ValCofins),
        CodBeneficioFiscal = i.CodBeneficioFiscal ?? "",
        NumClassTrib = i.NumClassTrib,
        NumCstIbscbs = i.NumCstIbscbs,
        ValAliqIbsEstadual = D(i.ValAliqIbsEstadual),
        ValAliqIbsMunicipal = D(i.ValAliqIbsMunicipal),
        ValAliqCbs = D(i.ValAliqCbs),
        PercReducaoAliquota = D(i.PercReducaoAliquota),
        ValVbcIbscbs = D(i.ValVbcIbscbs),
        ValAliqIs = D(i.ValAliqIs),
        ValIbsEstadual = D(i.ValIbsEstadual),
        ValIbsMunicipal = D(i.ValIbsMunicipal),
        ValCbs = D(i.ValCbs),
    };

    /// <summary>
    /// default(DateOnly) marks a missing due date and is replaced by the emission date taken from
    /// DhEmi. The date is written as yyyy-MM-dd.
    /// </summary>
    private static PagamentoRegistroNfe PagamentoDoRegistro(PagamentoNfe p, DateOnly dataEmissao) => new()
    {
        CodFormaPagamento = p.CodFormaPagamento,
        // Sem vencimento, vale a data da emissão.
        DtaVencimento = (p.DtaVencimento == default ? dataEmissao : p.DtaVencimento).ToString("yyyy-MM-dd", Inv),
        ValPagamento = D(p.ValPagamento),
        ValTroco = D(p.ValTroco),
        NumDias = p.NumDias,
        NumParcela = p.NumParcela,
        NumCnpjAdministradora = SemBranco(p.NumCnpjAdministradora),
        CodOperadoraCartao = p.CodOperadoraCartao,
        CodAutorizacaoCartao = SemBranco(p.CodAutorizacaoCartao),
        DesTefPaymentId = SemBranco(p.DesTefPaymentId),
        NumTefProvedor = p.NumTefProvedor,
        FlgTefEstornado = p.FlgTefEstornado,
    };

    /// <summary>
    /// Every monetary, rate, quantity and weight field in the record goes through this one
    /// conversion, so changing it affects all of them at once.
    /// </summary>
    private static decimal D(double valor) => ArredondamentoErp.ParaDecimal(valor);

    // Os 19 primeiros caracteres, validados no formato local.
    private static string Local19(string texto)
    {
        // The value must be at least 19 characters long, and its prefix must parse exactly in
        // FormatoLocal. A null value also throws ArgumentException here, not
        // ArgumentNullException.
        if (texto != null && texto.Length >= 19
            && DateTime.TryParseExact(texto[..19], FormatoLocal, Inv, DateTimeStyles.None, out _))
        {
            // Returns the validated text itself rather than reformatting the parsed DateTime, so
            // the record keeps the exact characters of the XML.
            return texto[..19];
        }
        throw new ArgumentException(
            $"A tentativa não traz a data/hora do XML no formato yyyy-MM-ddTHH:mm:ss (\"{texto}\").", nameof(texto));
    }

    private static int Inteiro(long valor)
    {
        // Out-of-range values throw instead of being silently truncated by the cast below.
        if (valor is < int.MinValue or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(valor), valor, "Código de cidade fora do inteiro do VO da api.");
        }
        return (int)valor;
    }

    /// <summary>
    /// Trims and upper-cases the value, so " sp " gives "SP" and a blank one stays null.
    /// </summary>
    private static string? Uf(string? uf) => SemBranco(uf)?.ToUpperInvariant();

    /// <summary>Nulo ou só espaço sai null; outro valor sai sem espaços nas pontas.</summary>
    private static string? SemBranco(string? texto)
    {
        var valor = texto?.Trim();
        return string.IsNullOrEmpty(valor) ? null : valor;
    }
}
