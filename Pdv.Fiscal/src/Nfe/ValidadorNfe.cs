/*
 * Runs the cross-field checks of an NF-e draft before it is emitted and returns every refusal
 * found, not just the first. Validar calls the private checks in a fixed order, and each one
 * appends to one shared list. Two checks pass results forward: Destinatario returns whether the
 * recipient is abroad, which makes Operacao skip its UF-based checks, and RegrasDosItens returns
 * the items without a fiscal rule, for which Itens skips the tax checks. Numeros reports whether
 * every number is finite, and only then are the sums, payment totals and billing totals compared
 * in decimal. Juntar finally merges these refusals with the ones already in the draft and drops
 * repeats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pdv.Fiscal.Nfe;

// A validação da NF-e antes de emitir (P7). A montagem já tem suas recusas por campo (ItensNfe, DestinatarioNfe,
// IcmsNfe, CobrancaNfe, PagamentosNfe). Estas são as regras que olham mais de um item, os totais ou o elo entre
// os dados do PDV (regime do ERP) e os registros da venda.
public static partial class ValidadorNfe
{
    /// <summary>
    /// Layout limits on counts. Going over one adds a LIMITE_LEIAUTE refusal but does not stop the
    /// other checks.
    /// </summary>
    private const int MaximoItens = 990;
    private const int MaximoPagamentos = 100;
    private const int MaximoDuplicatas = 120;
    /// <summary>
    /// Either this UF or the IBGE code below marks the recipient as abroad in Destinatario. In
    /// LocalEntrega this UF only skips the municipality-in-UF check.
    /// </summary>
    private const string UfExterior = "EX";
    private const int IbgeExterior = 9999999;

    /// <summary>
    /// UFs where Operacao refuses indicator 2 (exempt contributor) in an interstate note (IdDest
    /// 2). The comparison is ordinal, so the lookup uses the upper-cased value from Sigla.
    /// </summary>
    private static readonly HashSet<string> UfsSemIsentoInterestadual = new(StringComparer.Ordinal)
    {
        "AM", "BA", "CE", "GO", "MG", "MS", "MT", "PE", "RN", "SE", "SP"
    };

    /// <summary>
    /// The IBS/CBS CST values IbsCbs accepts. They are compared ordinally with the text returned by
    /// TributosNfe.CstIbsCbs, and any other value gives a B14 refusal.
    /// </summary>
    private static readonly HashSet<string> CstIbsCbsDaV1 = new(StringComparer.Ordinal)
    {
        "000", "200", "220", "400", "410", "550"
    };

    /// <summary>
    /// Inv is used for numbers placed in messages and for parsing in Dec. PtBr is used only to
    /// format money in Dinheiro, so 1234.5 shows as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Message set for the recipient's address fields. When a field is blank, CampoDoEndereco uses
    /// CodigoVazio with the first message. When the field is too short, it uses code B3 with the
    /// second message.
    /// </summary>
    private static readonly GrupoDoEndereco EnderecoDoDestinatario = new(
        "DEST_ENDERECO",
        nome => "Preencha o campo " + nome + " do destinatário.",
        nome => "Destinatário: o campo " + nome + " ficou vazio ou curto demais depois de tirar os caracteres que a NF-e não aceita. Corrija o cadastro do cliente.");

    /// <summary>
    /// The same pair of messages for the delivery address. Blank fields here share the
    /// ENTREGA_ENDERECO code that LocalEntrega also uses for a missing CEP or city.
    /// </summary>
    private static readonly GrupoDoEndereco EnderecoDaEntrega = new(
        "ENTREGA_ENDERECO",
        nome => "Preencha o " + nome + " do local de entrega.",
        nome => "Local de entrega: o campo " + nome + " ficou vazio ou curto demais depois de tirar os caracteres que a NF-e não aceita. Corrija o local de entrega.");

    /// <summary>
    /// Numeric fields of each item that Numeros checks. None sets PodeSerNegativo, so each must be
    /// finite and not below -0.005. A field added here joins both checks, and its name appears in
    /// the message and as the refusal's field.
    /// </summary>
    internal static readonly CampoNumerico<ItemNfeCalculado>[] NumerosDoItem =
    {
        new("QtdItem", i => i.QtdItem),
        new("ValUnitario", i => i.ValUnitario),
        new("Subtotal", i => i.Subtotal),
        new("ValDesconto", i => i.ValDesconto),
        new("ValDescontoItem", i => i.ValDescontoItem),
        new("ValDescontoPerc", i => i.ValDescontoPerc),
        new("ValFrete", i => i.ValFrete),
        new("ValSeguro", i => i.ValSeguro),
        new("ValAcrescimo", i => i.ValAcrescimo),
        new("ValVbc", i => i.ValVbc),
        new("ValPredbc", i => i.ValPredbc),
        new("AliqIcms", i => i.AliqIcms),
        new("ValIcms", i => i.ValIcms),
        new("ValBaseIcmsRetido", i => i.ValBaseIcmsRetido),
        new("ValIcmsRetido", i => i.ValIcmsRetido),
        new("ValIcmsst", i => i.ValIcmsst),
        new("ValMva", i => i.ValMva),
        new("ValRedIcms", i => i.ValRedIcms),
        new("ValRedIcmsst", i => i.ValRedIcmsst),
        new("ValFcp", i => i.ValFcp),
        new("ValAliqFcp", i => i.ValAliqFcp),
        new("ValAliqIcmsInter", i => i.ValAliqIcmsInter),
        new("ValVbcSt", i => i.ValVbcSt),
        new("ValAliqMva", i => i.ValAliqMva),
        new("ValAliqMvaSt", i => i.ValAliqMvaSt),
        new("ValMvaSt", i => i.ValMvaSt),
        new("ValFcpUfDest", i => i.ValFcpUfDest),
        new("ValIcmsUfDest", i => i.ValIcmsUfDest),
        new("ValIcmsUfRemet", i => i.ValIcmsUfRemet),
        new("ValPicmsDest", i => i.ValPicmsDest),
        new("ValPicmsInter", i => i.ValPicmsInter),
        new("ValPicmsDiferido", i => i.ValPicmsDiferido),
        new("ValIcmsDiferido", i => i.ValIcmsDiferido),
        new("ValIcmsOperacao", i => i.ValIcmsOperacao),
        new("ValPcredSn", i => i.ValPcredSn),
        new("ValVcredIcmsSn", i => i.ValVcredIcmsSn),
        new("AliqIcmsSituacaoTributaria", i => i.AliqIcmsSituacaoTributaria),
        new("ValIcmsDesonerado", i => i.ValIcmsDesonerado),
        new("ValBcMonoRet", i => i.ValBcMonoRet),
        new("AliqAdremIcmsRet", i => i.AliqAdremIcmsRet),
        new("ValVicmsMonoRet", i => i.ValVicmsMonoRet),
        new("ValPautaIcms", i => i.ValPautaIcms),
        new("ValVbcFcpSt", i => i.ValVbcFcpSt),
        new("ValFcpSt", i => i.ValFcpSt),
        new("ValAliqFcpSt", i => i.ValAliqFcpSt),
        new("AliqIpi", i => i.AliqIpi),
        new("ValIpi", i => i.ValIpi),
        new("ValPisVbc", i => i.ValPisVbc),
        new("ValAliqPis", i => i.ValAliqPis),
        new("ValPis", i => i.ValPis),
        new("ValCofinsVbc", i => i.ValCofinsVbc),
        new("ValAliqCofins", i => i.ValAliqCofins),
        new("ValCofins", i => i.ValCofins),
        new("ValAliqIbsEstadual", i => i.ValAliqIbsEstadual),
        new("ValAliqIbsMunicipal", i => i.ValAliqIbsMunicipal),
        new("ValAliqCbs", i => i.ValAliqCbs),
        new("PercReducaoAliquota", i => i.PercReducaoAliquota),
        new("ValVbcIbscbs", i => i.ValVbcIbscbs),
        new("ValAliqIs", i => i.ValAliqIs),
        new("ValIbsEstadual", i => i.ValIbsEstadual),
        new("ValIbsMunicipal", i => i.ValIbsMunicipal),
        new("ValCbs", i => i.ValCbs),
        new("PRedBcSt", i => i.PRedBcSt),
        new("VTotTrib", i => i.VTotTrib),
    };

    /// <summary>
    /// Note totals checked by Numeros with no prefix. Only ValAjusteResiduo may be negative. A null
    /// VNfTot is read as 0, so it passes both checks.
    /// </summary>
    internal static readonly CampoNumerico<TotaisNfe>[] NumerosDosTotais =
    {
        new("ValTotal", t => t.ValTotal),
        new("ValVnf", t => t.ValVnf),
        new("ValDesconto", t => t.ValDesconto),
        new("ValFrete", t => t.ValFrete),
        new("ValSeguro", t => t.ValSeguro),
        new("ValAcrescimo", t => t.ValAcrescimo),
        new("ValVbc", t => t.ValVbc),
        new("ValIcms", t => t.ValIcms),
        new("ValIcmsDesonerado", t => t.ValIcmsDesonerado),
        new("ValVbcSt", t => t.ValVbcSt),
        new("ValIcmsSt", t => t.ValIcmsSt),
        new("ValSt", t => t.ValSt),
        new("ValIpi", t => t.ValIpi),
        new("ValPis", t => t.ValPis),
        new("ValCofins", t => t.ValCofins),
        new("ValFcp", t => t.ValFcp),
        new("ValVbcFcpSt", t => t.ValVbcFcpSt),
        new("ValFcpSt", t => t.ValFcpSt),
        new("ValFcpUfDest", t => t.ValFcpUfDest),
        new("ValIcmsUfDest", t => t.ValIcmsUfDest),
        new("ValIcmsUfRemet", t => t.ValIcmsUfRemet),
        new("ValPicmsDest", t => t.ValPicmsDest),
        new("ValPicmsInter", t => t.ValPicmsInter),
        new("ValBcMonoRet", t => t.ValBcMonoRet),
        new("ValVicmsMonoRet", t => t.ValVicmsMonoRet),
        new("ValAliqInterestadual", t => t.ValAliqInterestadual),
        new("ValAliqInternoDest", t => t.ValAliqInternoDest),
        new("ValTotalSimplesNacional", t => t.ValTotalSimplesNacional),
        new("VProd", t => t.VProd),
        new("VDesc", t => t.VDesc),
        new("VOutro", t => t.VOutro),
        new("VTotTrib", t => t.VTotTrib),
        new("VNfTot", t => t.VNfTot.GetValueOrDefault()),
        new("VBcIbsCbs", t => t.VBcIbsCbs),
        new("VIbsUf", t => t.VIbsUf),
        new("VIbsMun", t => t.VIbsMun),
        new("VIbs", t => t.VIbs),
        new("VCbs", t => t.VCbs),
        new("ValTotalPago", t => t.ValTotalPago),
        new("ValAjusteResiduo", t => t.ValAjusteResiduo, true),
    };

    /// <summary>
    /// Fields of each payment. Numeros prefixes their names with the payment's 1-based position,
    /// for example "pag[2]/ValTroco".
    /// </summary>
    internal static readonly CampoNumerico<PagamentoNfe>[] NumerosDoPagamento =
    {
        new("ValPagamento", p => p.ValPagamento),
        new("ValTroco", p => p.ValTroco),
    };

    /// <summary>
    /// Billing totals, prefixed "cobr/" in refusals. Cobranca later compares the same three values
    /// after rounding.
    /// </summary>
    internal static readonly CampoNumerico<CobrancaNfe>[] NumerosDaCobranca =
    {
        new("VOrig", c => c.VOrig),
        new("VDesc", c => c.VDesc),
        new("VLiq", c => c.VLiq),
    };

    /// <summary>
    /// Value of each installment. The prefix uses the installment's own NDup, not its position in
    /// the list.
    /// </summary>
    internal static readonly CampoNumerico<DuplicataNfe>[] NumerosDaDuplicata =
    {
        new("VDup", d => d.VDup),
    };

    /// <summary>
    /// Transport weights, prefixed "transp/".
    /// </summary>
    internal static readonly CampoNumerico<TransporteNfe>[] NumerosDoTransporte =
    {
        new("ValPesoBruto", t => t.ValPesoBruto),
        new("ValPesoLiquido", t => t.ValPesoLiquido),
    };

    /// <summary>
    /// Collects refusals from all checks against the ERP context, the sale, the operator's choices
    /// and the computed draft. tpAmbLocal is the environment the PDV is in, and it must match the
    /// certificate's. An empty list means nothing blocks emission.
    /// </summary>
    public static IReadOnlyList<RecusaNfe> Validar(ContextoFiscalNfe contexto, VendaNfe venda, EscolhasNfe escolhas, NfeRascunho rascunho, int tpAmbLocal)
    {
        // Only these four arguments are checked for null here.
        ArgumentNullException.ThrowIfNull(contexto);
        ArgumentNullException.ThrowIfNull(venda);
        ArgumentNullException.ThrowIfNull(escolhas);
        ArgumentNullException.ThrowIfNull(rascunho);

        // The single list every private check appends to. No check reads it or removes from it, so
        // the order of refusals follows the order of the calls below.
        var recusas = new List<RecusaNfe>();
        Certificado(contexto.Certificado, tpAmbLocal, recusas);
        Loja(contexto.Loja, venda.Emitente, rascunho.Emitente, recusas);
        Natureza(contexto, escolhas, rascunho, recusas);
        // True only when the recipient is abroad. In that case Destinatario has already added its
        // one refusal and skipped the rest of its checks.
        bool exterior = Destinatario(rascunho, recusas);
        Operacao(contexto, venda, escolhas, rascunho, exterior, recusas);
        LocalEntrega(rascunho, recusas);
        Presenca(rascunho, recusas);
        // 1-based item numbers whose fiscal rule could not be resolved. Itens still checks their
        // product data but skips FCP, tax and IBS/CBS checks for them.
        HashSet<int> semRegra = RegrasDosItens(contexto, venda, escolhas, recusas);
        Itens(rascunho, escolhas, semRegra, recusas);
        // False when any numeric field is NaN or infinite. The sum check, payment totals and
        // billing totals below then do not run.
        bool finitos = Numeros(rascunho, recusas);
        if (finitos)
        {
            recusas.AddRange(TotaisNfeCalculo.ConferirSomatorios(rascunho.Itens, rascunho.Totais));
        }
        // Payments and billing still check counts and payment types without finite numbers. Only
        // the money comparisons depend on finitos.
        Pagamentos(rascunho, finitos, recusas);
        Cobranca(rascunho.Cobranca, finitos, recusas);
        Transporte(rascunho, recusas);
        InformacoesAdicionais(rascunho, recusas);
        // The draft's own refusals come first, and a local refusal that repeats one of them is
        // dropped.
        return Juntar(rascunho.Recusas, recusas);
    }

    /// <summary>
    /// Standalone check of the access key's numeric code, outside Validar. It returns null when
    /// CodigoNumericoNfe.Valido accepts the pair, and otherwise a CNF_INVALIDO refusal on field
    /// "cNF".
    /// </summary>
    public static RecusaNfe? ConferirCodigoNumerico(int cNf, long numNF)
    {
        if (!CodigoNumericoNfe.Valido(cNf, numNF))
        {
            return new RecusaNfe("CNF_INVALIDO", "O código numérico da chave (cNF) não é aceito pela SEFAZ: é igual ao número da nota ou forma uma sequência (rejeição 897). Gere a NF-e de novo.", null, "cNF");
        }
        return null;
    }

    /// <summary>
    /// Compares the environment against the local one only when it is 1 or 2, so an invalid
    /// environment gives one refusal, not two. The certificate type is trimmed and must equal "A1"
    /// in any case. A null type is shown as "não informado".
    /// </summary>
    private static void Certificado(CertificadoErpNfe certificado, int tpAmbLocal, List<RecusaNfe> r)
    {
        if (certificado.TpAmb is not (1 or 2))
        {
            r.Add(new RecusaNfe("B1", "O ambiente do certificado da loja no ERP não é 1 (produção) nem 2 (homologação). Confira o certificado da loja no ERP e faça a carga.", null, "tpAmb"));
        }
        else if (tpAmbLocal != certificado.TpAmb)
        {
            r.Add(new RecusaNfe("AMBIENTE_DIVERGENTE", $"O ambiente do certificado mudou no ERP ({NomeAmbiente(certificado.TpAmb)}), e o PDV está em {NomeAmbiente(tpAmbLocal)}. Faça a carga dos dados antes de emitir a NF-e.", null, "tpAmb"));
        }

        string tipo = (certificado.TpoCertificado ?? "").Trim();
        if (!tipo.Equals("A1", StringComparison.OrdinalIgnoreCase))
        {
            r.Add(new RecusaNfe("CERTIFICADO_NAO_A1", "O certificado digital da loja no ERP é do tipo " + (tipo.Length > 0 ? tipo : "não informado") + ". O PDV só emite NF-e com certificado A1.", null, "certificado"));
        }
    }

    /// <summary>
    /// Environment label for messages. Values other than 1 and 2 appear as digits, for example 3
    /// becomes "ambiente 3".
    /// </summary>
    private static string NomeAmbiente(int tpAmb) => tpAmb switch
    {
        1 => "produção",
        2 => "homologação",
        _ => "ambiente " + tpAmb.ToString(Inv),
    };

    /// <summary>
    /// Checks the store in three copies: the ERP record (loja), the PDV's local data (local) and
    /// the draft's emitter (emitente). Every check is independent, so one bad record can add
    /// several refusals.
    /// </summary>
    private static void Loja(LojaErpNfe loja, EmitenteLocalNfe local, EmitenteNfe emitente, List<RecusaNfe> r)
    {
        if (!loja.FlgModuloSatNfceNfe)
        {
            r.Add(new RecusaNfe("LOJA_SEM_MODULO_FISCAL", "A loja não tem o módulo fiscal de NF-e liberado no ERP. Fale com o suporte.", null, "loja"));
        }

        // The same 0..6 range RegrasDosItens requires before it calls CalculadoraNfce.Crt.
        if (loja.TpoRegime is < 0 or > 6)
        {
            r.Add(new RecusaNfe("V01", "Regime tributário da loja (" + loja.TpoRegime.ToString(Inv) + ") não é suportado na NF-e. Verifique o cadastro da loja no ERP.", null, "CRT"));
        }

        // Documento drops punctuation and upper-cases, so "12.345.678/0001-90" and
        // "12345678000190" compare equal. A CNPJ mismatch and an IBGE mismatch share one B3
        // refusal.
        if (Documento(local.Cnpj) != Documento(loja.Cnpj) || local.CodIbge != loja.CodIbge)
        {
            r.Add(new RecusaNfe("B3", "Os dados da loja no PDV (CNPJ ou município) estão diferentes dos do ERP. Faça a carga dos dados e tente de novo.", null, "emit"));
        }

        // The letter test runs first, so an alphanumeric CNPJ always gets its own message whatever
        // its length.
        string cnpj = Documento(emitente.Cnpj);
        if (TemLetra(cnpj))
        {
            r.Add(new RecusaNfe("B2", "O CNPJ da loja tem letras (CNPJ alfanumérico). O PDV ainda não emite NF-e para esse CNPJ: emita esta NF-e pelo ERP.", null, "emit/CNPJ"));
        }
        else if (cnpj.Length != 14)
        {
            r.Add(new RecusaNfe("B2", "O CNPJ da loja não tem 14 dígitos. Confira o cadastro da loja no ERP e faça a carga.", null, "emit/CNPJ"));
        }

        // Empty digits are allowed (the message treats this as ISENTO). One digit or more than 14
        // is refused, so "12" passes and "7" does not.
        if (ChaveAcesso.SoNumeros(emitente.Ie ?? "").Length is > 14 or 1)
        {
            r.Add(new RecusaNfe("B3", "A inscrição estadual da loja é inválida: precisa ter de 2 a 14 dígitos (ou ficar vazia, para ISENTO). Confira o cadastro da loja no ERP.", null, "emit/IE"));
        }

        // Legal name goes through S1, is cut to 59 by CortarComoErp, and must then pass
        // Obrigatorio with at least 2 characters. The address fields use S2Cortado; the street
        // number needs only 1 character, and the city goes through S2 without the cut.
        TextoDaLoja(SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S1(emitente.RazaoSocial), 59), 2, "emit/xNome", "razão social", r);
        TextoDaLoja(S2Cortado(emitente.Endereco), 2, "enderEmit/xLgr", "endereço", r);
        TextoDaLoja(S2Cortado(emitente.Numero), 1, "enderEmit/nro", "número", r);
        TextoDaLoja(S2Cortado(emitente.Bairro), 2, "enderEmit/xBairro", "bairro", r);
        TextoDaLoja(SaneadorTextoNfe.S2(emitente.Cidade), 2, "enderEmit/xMun", "cidade", r);

        // Uses the draft emitter's IBGE code and UF. An unknown UF or a code that is not 7 digits
        // also fails here.
        if (!MunicipioDaUf(emitente.CodIbge, Sigla(emitente.Uf)))
        {
            r.Add(new RecusaNfe("B3", "O município da loja (código IBGE) não pertence à UF da loja. Confira o cadastro da loja no ERP e faça a carga.", null, "enderEmit/cMun"));
        }

        // Only an empty CEP or one with more than 8 digits is refused here.
        if (ChaveAcesso.SoNumeros(emitente.Cep ?? "").Length is > 8 or 0)
        {
            r.Add(new RecusaNfe("B4", "O CEP da loja não tem 8 dígitos. Corrija o cadastro da loja.", null, "enderEmit/CEP"));
        }
    }

    /// <summary>
    /// Every store text refusal uses code B3. Only the field path and the field name in the message
    /// tell them apart.
    /// </summary>
    private static void TextoDaLoja(string texto, int minimo, string campo, string nome, List<RecusaNfe> r)
    {
        if (Obrigatorio(texto, minimo, 60))
        {
            return;
        }
        r.Add(new RecusaNfe("B3", "Cadastro da loja: o campo " + nome + " ficou vazio ou curto demais depois de tirar os caracteres que a NF-e não aceita. Corrija o cadastro da loja.", null, campo));
    }

    /// <summary>
    /// Looks up the chosen nature among those from the ERP. When none matches, it stops, because
    /// the type and description checks need the nature record. "Remessa" and "Devolucao" are
    /// refused in any case. The draft's NatOp is checked separately, after S2, for at least one
    /// character.
    /// </summary>
    private static void Natureza(ContextoFiscalNfe contexto, EscolhasNfe escolhas, NfeRascunho rascunho, List<RecusaNfe> r)
    {
        NaturezaOperacaoNfe? natureza = contexto.Naturezas.FirstOrDefault(n => n.CodNatureza == escolhas.CodNatureza);
        if (natureza is null)
        {
            r.Add(new RecusaNfe("NATUREZA_AUSENTE", "A natureza de operação escolhida (" + escolhas.CodNatureza.ToString(Inv) + ") não veio do ERP. Escolha outra natureza ou abra a NF-e de novo.", null, "natOp"));
            return;
        }

        if (string.Equals(natureza.TpoOperacao, "Remessa", StringComparison.OrdinalIgnoreCase)
            || string.Equals(natureza.TpoOperacao, "Devolucao", StringComparison.OrdinalIgnoreCase))
        {
            r.Add(new RecusaNfe("V17", "A natureza " + natureza.DesNatureza.Trim() + " não é de venda normal. Na v1 o PDV só emite NF-e de venda.", null, "natOp"));
        }

        if (!Obrigatorio(SaneadorTextoNfe.S2(rascunho.NatOp), 1, 60))
        {
            r.Add(new RecusaNfe("B3", "A descrição da natureza de operação ficou vazia depois de tirar os caracteres que a NF-e não aceita. Corrija a natureza no ERP.", null, "natOp"));
        }
    }

    /// <summary>
    /// Returns the abroad flag for Operacao. An export stops right after its refusal, so document,
    /// name, address and IE are not checked for it.
    /// </summary>
    private static bool Destinatario(NfeRascunho rascunho, List<RecusaNfe> r)
    {
        DestinatarioNfe destinatario = rascunho.Destinatario;
        string uf = Sigla(destinatario.Uf);

        if (uf == UfExterior || destinatario.CodIbge == IbgeExterior)
        {
            r.Add(new RecusaNfe("V13", "Exportação não é emitida pelo PDV nesta versão.", null, "dest"));
            return true;
        }

        // A 14-character document with a letter gets B2. Any other value must pass the CPF or CNPJ
        // check. The field path follows the length: more than 11 characters points to dest/CNPJ,
        // otherwise dest/CPF, so an empty document is reported on dest/CPF.
        string documento = Documento(destinatario.NumCpf);
        if (documento.Length == 14 && TemLetra(documento))
        {
            r.Add(new RecusaNfe("B2", "O CNPJ do destinatário tem letras (CNPJ alfanumérico). O PDV ainda não emite NF-e para esse CNPJ: emita esta NF-e pelo ERP.", null, "dest/CNPJ"));
        }
        else if (!CpfValido(documento) && !CnpjValido(documento))
        {
            r.Add(new RecusaNfe("DEST_DOCUMENTO", "O CPF/CNPJ do destinatário é inválido: precisa ter 11 (CPF) ou 14 (CNPJ) dígitos, com o dígito verificador certo. Corrija o cadastro do cliente.", null, documento.Length > 11 ? "dest/CNPJ" : "dest/CPF"));
        }

        // Same treatment as the store name but with S3: cut to 59, then at least 2 characters.
        if (!Obrigatorio(SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S3(destinatario.DesNome), 59), 2, 60))
        {
            r.Add(new RecusaNfe("B3", "O nome do destinatário ficou vazio ou curto demais depois de tirar os caracteres que a NF-e não aceita. Corrija o nome do cliente.", null, "dest/xNome"));
        }

        CampoDoEndereco(EnderecoDoDestinatario, destinatario.DesEndereco, 2, "enderDest/xLgr", "endereço", r);
        CampoDoEndereco(EnderecoDoDestinatario, destinatario.NumEndereco, 1, "enderDest/nro", "número", r);
        CampoDoEndereco(EnderecoDoDestinatario, destinatario.DesBairro, 2, "enderDest/xBairro", "bairro", r);

        // City name, IBGE code and UF are needed together. If any is missing, the only refusal is
        // "choose the city", and the municipality-UF check is skipped.
        if (!string.IsNullOrWhiteSpace(destinatario.DesCidade) && destinatario.CodIbge is int codIbge && uf.Length != 0)
        {
            CampoDoEndereco(EnderecoDoDestinatario, destinatario.DesCidade, 2, "enderDest/xMun", "cidade", r);
            if (!MunicipioDaUf(codIbge, uf))
            {
                r.Add(new RecusaNfe("DEST_MUNICIPIO_UF", "O município do destinatário não pertence à UF " + uf + " (rejeição 275). Confira a cidade do cliente.", null, "enderDest/cMun"));
            }
        }
        else
        {
            r.Add(new RecusaNfe("DEST_ENDERECO", "Escolha a cidade do destinatário.", null, "enderDest/xMun"));
        }

        // The recipient's CEP is optional here: only more than 8 digits is refused.
        if (ChaveAcesso.SoNumeros(destinatario.NumCep ?? "").Length > 8)
        {
            r.Add(new RecusaNfe("B4", "O CEP do destinatário tem mais de 8 dígitos. Corrija o CEP ou deixe em branco.", null, "enderDest/CEP"));
        }

        // SUFRAMA is optional, and when it has digits it must have 8 or 9.
        string suframa = ChaveAcesso.SoNumeros(destinatario.NumInscricaoSuframa ?? "");
        if (suframa.Length > 0 && suframa.Length is not (8 or 9))
        {
            r.Add(new RecusaNfe("B21", "A inscrição na SUFRAMA do destinatário precisa ter 8 ou 9 dígitos. Corrija ou apague a SUFRAMA.", null, "dest/ISUF"));
        }

        // The draft's indicator is trimmed, and a null becomes empty, which InscricaoEstadual
        // refuses.
        InscricaoEstadual(destinatario, (rascunho.IndIeDest ?? "").Trim(), r);
        return false;
    }

    /// <summary>
    /// A blank text gets the group's empty-field code. Otherwise the S2 text must pass Obrigatorio
    /// with minimo..60 characters, or it gets B3 with the group's short-field message. At most one
    /// refusal per field.
    /// </summary>
    private static void CampoDoEndereco(GrupoDoEndereco grupo, string? texto, int minimo, string campo, string nome, List<RecusaNfe> r)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            r.Add(new RecusaNfe(grupo.CodigoVazio, grupo.Vazio(nome), null, campo));
            return;
        }

        if (!Obrigatorio(SaneadorTextoNfe.S2(texto), minimo, 60))
        {
            r.Add(new RecusaNfe("B3", grupo.Curto(nome), null, campo));
        }
    }

    /// <summary>
    /// The indicator must be 1, 2 or 9, or it is refused and the IE is not looked at. The IE comes
    /// from NumRg, and "ISENTO" in any case counts as no IE. Indicator 2 has no further check here.
    /// </summary>
    private static void InscricaoEstadual(DestinatarioNfe destinatario, string indicador, List<RecusaNfe> r)
    {
        if (indicador is not ("1" or "2" or "9"))
        {
            r.Add(new RecusaNfe("DEST_INDICADOR_IE", "Escolha o indicador de IE do destinatário: 1 (contribuinte), 2 (contribuinte isento) ou 9 (não contribuinte).", null, "indIEDest"));
            return;
        }

        string ie = (destinatario.NumRg ?? "").Trim();
        bool temIe = ie.Length > 0 && !ie.Equals("ISENTO", StringComparison.OrdinalIgnoreCase);
        string digitos = ChaveAcesso.SoNumeros(ie);
        bool tamanhoValido = digitos.Length is >= 2 and <= 14;

        if (indicador == "1")
        {
            // Indicator 1 needs an IE with 2 to 14 digits, so blank, "ISENTO" or a one-digit IE
            // are all refused.
            if (!temIe || !tamanhoValido)
            {
                r.Add(new RecusaNfe("DEST_IE_OBRIGATORIA", "Destinatário contribuinte (indicador 1) precisa de inscrição estadual válida, de 2 a 14 dígitos. Informe a IE ou mude o indicador.", null, "dest/IE"));
            }
            return;
        }

        // Indicator 9 refuses an IE only for a person type other than "F" whose IE has 1 or more
        // than 14 digits. A text IE with no digits passes.
        if (indicador == "9" && temIe && destinatario.TpoPessoa != "F" && digitos.Length > 0 && !tamanhoValido)
        {
            r.Add(new RecusaNfe("DEST_IE_OBRIGATORIA", "A inscrição estadual do destinatário é inválida: precisa ter de 2 a 14 dígitos. Corrija ou apague a IE.", null, "dest/IE"));
        }
    }

    /// <summary>
    /// The two final-consumer checks run even for a recipient abroad. Every check after the abroad
    /// return needs a UF inside the country.
    /// </summary>
    private static void Operacao(ContextoFiscalNfe contexto, VendaNfe venda, EscolhasNfe escolhas, NfeRascunho rascunho, bool exterior, List<RecusaNfe> r)
    {
        string indicador = (rascunho.IndIeDest ?? "").Trim();
        if (indicador == "9" && rascunho.IndFinal != 1)
        {
            r.Add(new RecusaNfe("DEST_IND9_CONSUMIDOR_FINAL", "Destinatário não contribuinte (indicador 9) só pode ser consumidor final (rejeição 696). Marque consumidor final ou mude o indicador de IE.", null, "indFinal"));
        }

        if (rascunho.RetiradaNaLoja && rascunho.IndFinal != 1)
        {
            r.Add(new RecusaNfe("RETIRADA_CONSUMIDOR_FINAL", "Retirada na loja só pode ser marcada para consumidor final (rejeição 773). Marque consumidor final ou desmarque a retirada.", null, "indFinal"));
        }

        if (exterior)
        {
            return;
        }

        string ufDestinatario = Sigla(rascunho.Destinatario.Uf);
        // Uses the draft's indicator and destination (IdDest 2 for interstate) and the recipient's
        // UF from the draft.
        if (indicador == "2" && rascunho.IdDest == 2 && UfsSemIsentoInterestadual.Contains(ufDestinatario))
        {
            r.Add(new RecusaNfe("DEST_IND2_INTERESTADUAL", "A SEFAZ de " + ufDestinatario + " não aceita destinatário contribuinte isento (indicador 2) em operação interestadual (rejeição 805). Confira a inscrição estadual do cliente e mude o indicador.", null, "indIEDest"));
        }

        // RegraFiscalNfe decides the operation's UF. When it is empty, the DIFAL and IBPT checks
        // are skipped.
        string ufEfetiva = RegraFiscalNfe.UfEfetiva(contexto, escolhas);
        if (ufEfetiva.Length == 0)
        {
            return;
        }

        // DIFAL is tested on the sale's items with the indicator and final-consumer flag from the
        // screen choices, not the draft. One matching item adds a single refusal for the whole
        // note.
        bool dentro = RegraFiscalNfe.DentroDoEstado(ufEfetiva, contexto.Loja.Uf);
        string indicadorTela = escolhas.Destinatario.TpoInscricaoEstadual.Trim();
        bool consumidorFinal = escolhas.Destinatario.FlgConsumidorFinal;
        if (venda.Itens.Any(i => IcmsNfe.ExigeDifal(dentro, consumidorFinal, indicadorTela, i.FlgDerivadoCombustivel)))
        {
            r.Add(IcmsNfe.RecusaDifal(ufEfetiva, indicadorTela));
        }

        // The IBPT data must come for the same UF as the operation. An empty IBPT UF shows as
        // "nenhuma UF".
        string ufIbpt = RegraFiscalNfe.Sigla(contexto.Ibpt.Uf);
        if (ufIbpt != ufEfetiva)
        {
            r.Add(new RecusaNfe("IBPT_UF", $"Os tributos aproximados (IBPT) vieram para {(ufIbpt.Length > 0 ? ufIbpt : "nenhuma UF")}, e a operação é para {ufEfetiva}. Abra a NF-e de novo para buscar os dados do ERP.", null, "ibpt"));
        }
    }

    /// <summary>
    /// IndicadorPresenca.RecusaNfe returns a message, or null when IndPres is accepted.
    /// </summary>
    private static void Presenca(NfeRascunho rascunho, List<RecusaNfe> r)
    {
        string? motivo = IndicadorPresenca.RecusaNfe(rascunho.IndPres);
        if (motivo != null)
        {
            r.Add(new RecusaNfe("INDICADOR_PRESENCA", motivo, null, "indPres"));
        }

        // UFs are compared trimmed and case-insensitive, so a pickup with a different UF is
        // accepted only with IndPres 1.
        if (rascunho.RetiradaNaLoja && rascunho.IndPres != 1
            && !string.Equals(rascunho.Destinatario.Uf.Trim(), rascunho.Emitente.Uf.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            r.Add(new RecusaNfe("RETIRADA_NAO_PRESENCIAL", "Retirada na loja de cliente de outra UF só é aceita em venda presencial (rejeição 773). Desmarque a retirada ou volte à Finalização e escolha 1 – Presencial no INDICADOR DE PRESENÇA.", null, "indPres"));
        }
    }

    /// <summary>
    /// Runs only when the draft has a delivery place. The checks are independent until the city,
    /// where a missing city ends the method.
    /// </summary>
    private static void LocalEntrega(NfeRascunho rascunho, List<RecusaNfe> r)
    {
        LocalEntregaNfe? entrega = rascunho.LocalEntrega;
        if (entrega is null)
        {
            return;
        }

        DestinatarioNfe destinatario = rascunho.Destinatario;

        if (rascunho.RetiradaNaLoja)
        {
            r.Add(new RecusaNfe("ENTREGA_COM_RETIRADA", "Com entrega em outro endereço, marque NÃO em RETIRADA NA LOJA.", null, "entrega"));
        }

        // The delivery document may be blank when the recipient's document is a valid CPF or CNPJ.
        // If both are unusable, the field path is chosen by the recipient's document length.
        string documento = Documento(entrega.NumCpfCnpj);
        if (documento.Length == 0)
        {
            string documentoDestinatario = Documento(destinatario.NumCpf);
            if (!CpfValido(documentoDestinatario) && !CnpjValido(documentoDestinatario))
            {
                r.Add(new RecusaNfe("ENTREGA_DOCUMENTO", "Informe o CPF/CNPJ de quem recebe a entrega.", null, documentoDestinatario.Length > 11 ? "entrega/CNPJ" : "entrega/CPF"));
            }
        }
        else if (documento.Length == 14 && TemLetra(documento))
        {
            r.Add(new RecusaNfe("B2", "O CNPJ do local de entrega tem letras (CNPJ alfanumérico). O PDV ainda não emite NF-e para esse CNPJ: emita esta NF-e pelo ERP.", null, "entrega/CNPJ"));
        }
        else if (!CpfValido(documento) && !CnpjValido(documento))
        {
            r.Add(new RecusaNfe("ENTREGA_DOCUMENTO", "CPF/CNPJ do local de entrega inválido.", null, documento.Length > 11 ? "entrega/CNPJ" : "entrega/CPF"));
        }

        // The name is optional. When given, it follows the recipient-name rule: S3, cut to 59, at
        // least 2 characters.
        if (!string.IsNullOrWhiteSpace(entrega.DesNome)
            && !Obrigatorio(SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S3(entrega.DesNome), 59), 2, 60))
        {
            r.Add(new RecusaNfe("B3", "O nome do local de entrega ficou vazio ou curto demais depois de tirar os caracteres que a NF-e não aceita. Corrija o nome ou deixe em branco para usar o do destinatário.", null, "entrega/xNome"));
        }

        CampoDoEndereco(EnderecoDaEntrega, entrega.DesEndereco, 2, "entrega/xLgr", "endereço", r);
        CampoDoEndereco(EnderecoDaEntrega, entrega.NumEndereco, 1, "entrega/nro", "número", r);
        CampoDoEndereco(EnderecoDaEntrega, entrega.DesBairro, 2, "entrega/xBairro", "bairro", r);

        // Unlike the recipient, the delivery CEP is required, with exactly 8 digits.
        string cep = ChaveAcesso.SoNumeros(entrega.NumCep ?? "");
        if (cep.Length == 0)
        {
            r.Add(new RecusaNfe("ENTREGA_ENDERECO", "Preencha o CEP do local de entrega.", null, "entrega/CEP"));
        }
        else if (cep.Length != 8)
        {
            r.Add(new RecusaNfe("B4", "O CEP do local de entrega deve ter 8 dígitos.", null, "entrega/CEP"));
        }

        string uf = Sigla(entrega.Uf);
        // Name, a positive CodCidade, an IBGE code and a UF are all needed. Without them, the
        // return skips the municipality and same-UF checks.
        if (string.IsNullOrWhiteSpace(entrega.DesCidade) || !(entrega.CodCidade > 0L) || entrega.CodIbge is not int codIbge || uf.Length == 0)
        {
            r.Add(new RecusaNfe("ENTREGA_ENDERECO", "Escolha a cidade do local de entrega.", null, "entrega/xMun"));
            return;
        }

        CampoDoEndereco(EnderecoDaEntrega, entrega.DesCidade, 2, "entrega/xMun", "cidade", r);
        // The UF "EX" skips the municipality check but still has to equal the recipient's UF
        // below.
        if (uf != UfExterior && !MunicipioDaUf(codIbge, uf))
        {
            r.Add(new RecusaNfe("ENTREGA_MUNICIPIO_UF", "A cidade do local de entrega não pertence à UF " + uf + ".", null, "entrega/cMun"));
        }

        // When the recipient has no UF, no comparison is made.
        string ufDestinatario = Sigla(destinatario.Uf);
        if (ufDestinatario.Length > 0 && uf != ufDestinatario)
        {
            r.Add(new RecusaNfe("ENTREGA_OUTRA_UF", $"Entrega em outra UF ({uf}) não é emitida pelo PDV: a UF do local de entrega tem de ser a do destinatário ({ufDestinatario}).", null, "entrega/UF"));
        }
    }

    /// <summary>
    /// Walks the sale's items, not the draft's, numbering them 1-based by position. For each one,
    /// it builds a minimal ItemNfeCalculado with only identification fields, so IcmsNfe and
    /// TributosNfe can label their refusals. It then resolves the fiscal rule for the whole-note
    /// conditions.
    /// </summary>
    private static HashSet<int> RegrasDosItens(ContextoFiscalNfe contexto, VendaNfe venda, EscolhasNfe escolhas, List<RecusaNfe> r)
    {
        var semRegra = new HashSet<int>();
        CondicoesNotaNfe condicoes = CondicoesNotaNfe.Da(contexto, escolhas);
        int regime = contexto.Loja.TpoRegime;
        // An out-of-range regime gives crt 0, because Loja has already refused it.
        int crt = regime >= 0 && regime <= 6 ? CalculadoraNfce.Crt(regime) : 0;

        for (int indice = 0; indice < venda.Itens.Count; indice++)
        {
            ItemVendaNfe item = venda.Itens[indice];
            int nItem = indice + 1;
            var calculado = new ItemNfeCalculado
            {
                NumItem = nItem,
                Seq = item.Seq,
                CodProduto = item.CodProduto,
                DesDescricaoProduto = item.Descricao,
            };

            RegraDoItemNfe regraDoItem = RegraFiscalNfe.Resolver(contexto.Regras, item, nItem, condicoes);
            if (regraDoItem.Recusa is not null)
            {
                r.Add(regraDoItem.Recusa);
            }

            ImpostoItemNfe? regra = regraDoItem.Regra;
            if (regra is null)
            {
                semRegra.Add(nItem);
                // Without a rule there is no CST, so only the V12 refusals from IcmsNfe.Recusar
                // with an empty CST are kept.
                r.AddRange(IcmsNfe.Recusar(calculado with { NumCst = "" }, crt, item.FlgDerivadoCombustivel)
                    .Where(x => x.Codigo == "V12"));
            }
            else
            {
                // With a rule, the CFOP is computed with any CFOP the operator typed for this
                // item. Then come the ICMS checks with the rule's CST and the class-trib check,
                // each adding what it returns.
                CfopDoItemNfe cfop = CfopNfe.Calcular(regra, condicoes, contexto.Cfops, escolhas.CfopPorItem, item, nItem);
                if (cfop.Recusa is not null)
                {
                    r.Add(cfop.Recusa);
                }

                r.AddRange(IcmsNfe.Recusar(calculado with { NumCst = IcmsNfe.NumCst(regra.CodIcmsSituacaoTributaria) }, crt, item.FlgDerivadoCombustivel));

                RecusaNfe? classTrib = TributosNfe.RecusaClassTrib(calculado, contexto.Loja.FlgReformaTributaria, item.IdClassTrib, regra, venda.ClassesTributarias);
                if (classTrib is not null)
                {
                    r.Add(classTrib);
                }
            }
        }

        return semRegra;
    }

    /// <summary>
    /// Checks product data on the draft's items. Too many items or none is reported once on "det",
    /// and every item is still checked. Each refusal carries the item number and a label like "42 -
    /// description".
    /// </summary>
    private static void Itens(NfeRascunho rascunho, EscolhasNfe escolhas, HashSet<int> semRegra, List<RecusaNfe> r)
    {
        IReadOnlyList<ItemNfeCalculado> itens = rascunho.Itens;
        if (itens.Count == 0)
        {
            r.Add(new RecusaNfe("LIMITE_LEIAUTE", "A NF-e não tem nenhum produto.", null, "det"));
        }
        else if (itens.Count > MaximoItens)
        {
            r.Add(new RecusaNfe("LIMITE_LEIAUTE", $"A NF-e aceita no máximo {MaximoItens} produtos, e esta venda tem {itens.Count}. Emita esta NF-e pelo ERP.", null, "det"));
        }

        bool reformaTributaria = rascunho.Emitente.FlgReformaTributaria;
        foreach (ItemNfeCalculado item in itens)
        {
            string produto = Produto(item);
            int nItem = item.NumItem;

            // Description goes through Aparar, then S4, is cut to 119, and must pass Obrigatorio
            // with 1..120 characters.
            if (!Obrigatorio(SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S4(SaneadorTextoNfe.Aparar(item.DesDescricaoProduto ?? "")), 119), 1, 120))
            {
                r.Add(new RecusaNfe("B3", produto + ": a descrição do produto ficou vazia depois de tirar os caracteres que a NF-e não aceita. Corrija o cadastro do produto.", nItem, "prod/xProd"));
            }

            // cProd is the XML code when there is one. Otherwise it is the internal code
            // left-padded with zeros to 13, so "42" becomes "0000000000042". Only a length above
            // 60 is refused.
            string cProd = string.IsNullOrEmpty(item.CProdXml) ? (item.CodInternoProduto ?? "").PadLeft(13, '0') : item.CProdXml;
            if (cProd.Length > 60)
            {
                r.Add(new RecusaNfe("B8", $"{produto}: o código do produto na NF-e tem {cProd.Length} caracteres, e o máximo é 60. Corrija o código no cadastro do produto.", nItem, "prod/cProd"));
            }

            // Trimmed; a null or empty GTIN fails.
            if (!EanValido((item.CEanXml ?? "").Trim()))
            {
                r.Add(new RecusaNfe("B6", produto + ": o código de barras (GTIN) não é aceito na NF-e: precisa ter 8, 12, 13 ou 14 dígitos, só números. Corrija o código de barras no cadastro do produto.", nItem, "prod/cEAN"));
            }

            // A wrong length gets one B5 message, with its own wording for a missing NCM. Only an
            // 8-digit NCM is then tested for the "3808" prefix.
            string ncm = ChaveAcesso.SoNumeros(item.NumNcm ?? "");
            if (ncm.Length != 8)
            {
                r.Add(new RecusaNfe("B5", produto + ": " + (ncm.Length == 0 ? "o produto está sem NCM" : "o NCM " + ncm + " é inválido") + "; a NF-e exige NCM de 8 dígitos. Corrija o NCM no cadastro do produto.", nItem, "prod/NCM"));
            }
            else if (ncm.StartsWith("3808", StringComparison.Ordinal))
            {
                r.Add(new RecusaNfe("B20", produto + ": o NCM " + ncm + " é de defensivo agrícola e exige receituário agronômico, que o PDV não emite nesta versão. Emita esta NF-e pelo ERP.", nItem, "prod/NCM"));
            }

            // Registration type "S", trimmed and in any case, marks a service.
            if (string.Equals((item.TpoRegistro ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase))
            {
                r.Add(new RecusaNfe("B20", produto + ": é um serviço, e a NF-e desta versão é só para produtos. Retire o serviço da venda ou use a ordem de serviço.", nItem, "prod"));
            }

            // CEST is optional, and when it has digits it must have 7.
            string cest = ChaveAcesso.SoNumeros(item.NumCest ?? "");
            if (cest.Length > 0 && cest.Length != 7)
            {
                r.Add(new RecusaNfe("B6", produto + ": o CEST precisa ter 7 dígitos. Corrija o CEST no cadastro do produto.", nItem, "prod/CEST"));
            }

            // cBenef is optional; when present, CBenefValido decides.
            if (!string.IsNullOrEmpty(item.CodBeneficioFiscal) && !CBenefValido(item.CodBeneficioFiscal))
            {
                r.Add(new RecusaNfe("B6", produto + ": o código de benefício fiscal (cBenef) da regra fiscal é inválido: precisa ter 8 ou 10 caracteres, ou ser SEM CBENEF. Corrija a regra fiscal no ERP.", nItem, "prod/cBenef"));
            }

            // After S2, a unit longer than 6 gets B7, and only a shorter one is tested for being
            // empty.
            string unidade = SaneadorTextoNfe.S2(item.DesUnidadeProduto);
            if (unidade.Length > 6)
            {
                r.Add(new RecusaNfe("B7", produto + ": a unidade \"" + unidade + "\" tem mais de 6 caracteres, o máximo da NF-e. Corrija a unidade no cadastro do produto.", nItem, "prod/uCom"));
            }
            else if (!Obrigatorio(unidade, 1, 6))
            {
                r.Add(new RecusaNfe("B3", produto + ": o produto está sem unidade. Corrija o cadastro do produto.", nItem, "prod/uCom"));
            }

            // Digitado says whether the operator typed a CFOP for this item, which makes
            // CfopDoItem require a sale CFOP.
            CfopDoItem(item, produto, rascunho.IdDest, Digitado(escolhas, nItem), r);

            // These checks need the item's fiscal rule, so items in semRegra skip them. Any
            // non-zero FCP, positive or negative, is refused.
            if (!semRegra.Contains(nItem))
            {
                if (item.ValFcp is > 0d or < 0d)
                {
                    r.Add(new RecusaNfe("B11", produto + ": há FCP calculado no item, que a NF-e desta versão não escreve. Avise o suporte.", nItem, "vFCP"));
                }

                r.AddRange(TributosNfe.RecusasDoItem(item));

                // IBS/CBS is checked only when the emitter is under the reform flag and the item
                // has a class.
                if (reformaTributaria && !string.IsNullOrWhiteSpace(item.NumClassTrib))
                {
                    IbsCbs(item, produto, item.NumClassTrib.Trim(), r);
                }
            }
        }
    }

    /// <summary>
    /// An empty CFOP is not checked here. A CFOP needs 4 ASCII digits and a first digit in 1, 2, 3,
    /// 5, 6 or 7. The expected first digit is 6 for IdDest 2 and 5 otherwise. Example: IdDest 2
    /// with 5102 gives CFOP_DESTINO saying it is an in-state operation.
    /// </summary>
    private static void CfopDoItem(ItemNfeCalculado item, string produto, int idDest, bool digitado, List<RecusaNfe> r)
    {
        string cfop = (item.NumCfop ?? "").Trim();
        if (cfop.Length == 0)
        {
            return;
        }

        if (cfop.Length != 4 || !cfop.All(char.IsAsciiDigit) || "123567".IndexOf(cfop[0]) < 0)
        {
            r.Add(new RecusaNfe("CFOP_INVALIDO", produto + ": o CFOP \"" + cfop + "\" é inválido: precisa ter 4 dígitos e começar por 5 (dentro do estado) ou 6 (outra UF).", item.NumItem, "CFOP"));
            return;
        }

        char esperado = idDest == 2 ? '6' : '5';
        if (cfop[0] == esperado)
        {
            // When the direction matches, only a CFOP typed by the operator is tested. The CFOP
            // computed from the rule is accepted as is.
            if (digitado && !CfopDeVenda(cfop))
            {
                r.Add(new RecusaNfe("CFOP_FORA_V1", $"{produto}: o CFOP {cfop} digitado não é de venda. Devolução, remessa, retorno e outras saídas (como {esperado}.929) ficam fora desta versão: use um CFOP de venda ({esperado}.1xx ou {esperado}.401 a {esperado}.409) ou apague o CFOP digitado para usar o da regra fiscal.", item.NumItem, "CFOP"));
            }
            return;
        }

        // 1, 2 and 3 all fall into the default and are described as entries.
        string tipo = cfop[0] switch
        {
            '5' => "é de operação dentro do estado",
            '6' => "é de operação com outra UF",
            '7' => "é de exportação",
            _ => "é de entrada",
        };
        string destino = idDest == 2 ? "para outra UF" : "dentro do estado";
        r.Add(new RecusaNfe("CFOP_DESTINO", $"{produto}: o CFOP {cfop} {tipo}, mas a NF-e é {destino}. Use um CFOP que comece por {esperado} (rejeição 732).", item.NumItem, "CFOP"));
    }

    /// <summary>
    /// Both checks can fire for the same item. The class needs exactly 6 ASCII digits, and the CST,
    /// after TributosNfe.CstIbsCbs, must be in CstIbsCbsDaV1.
    /// </summary>
    private static void IbsCbs(ItemNfeCalculado item, string produto, string classe, List<RecusaNfe> r)
    {
        if (classe.Length != 6 || !classe.All(char.IsAsciiDigit))
        {
            r.Add(new RecusaNfe("B14", produto + ": a classificação tributária do IBS/CBS (" + classe + ") precisa ter 6 dígitos. Corrija a classificação no ERP e faça a carga.", item.NumItem, "cClassTrib"));
        }

        string cst = TributosNfe.CstIbsCbs(item.NumCstIbscbs);
        if (!CstIbsCbsDaV1.Contains(cst))
        {
            r.Add(new RecusaNfe("B14", produto + ": o CST " + cst + " do IBS/CBS não é emitido pelo PDV nesta versão (aceitos: 000, 200, 220, 400, 410 e 550). Emita esta NF-e pelo ERP.", item.NumItem, "IBSCBS/CST"));
        }
    }

    /// <summary>
    /// Each item is checked on its own, so its refusals carry its number. Every note-level field
    /// goes into one list and gets at most one refusal of each kind, labelled "NF-e". VTroco is
    /// added directly and may not be negative. Returns false if any value anywhere is not finite.
    /// </summary>
    private static bool Numeros(NfeRascunho rascunho, List<RecusaNfe> r)
    {
        bool finitos = true;
        foreach (ItemNfeCalculado item in rascunho.Itens)
        {
            finitos &= ConferirNumeros(Campos(NumerosDoItem, item, ""), Produto(item), item.NumItem, r);
        }

        var campos = new List<(string Nome, double Valor, bool PodeSerNegativo)>();
        campos.AddRange(Campos(NumerosDosTotais, rascunho.Totais, ""));
        campos.Add(("VTroco", rascunho.VTroco, false));
        for (int i = 0; i < rascunho.Pagamentos.Count; i++)
        {
            campos.AddRange(Campos(NumerosDoPagamento, rascunho.Pagamentos[i], $"pag[{i + 1}]/"));
        }
        campos.AddRange(Campos(NumerosDaCobranca, rascunho.Cobranca, "cobr/"));
        foreach (DuplicataNfe duplicata in rascunho.Cobranca.Duplicatas)
        {
            campos.AddRange(Campos(NumerosDaDuplicata, duplicata, "dup[" + duplicata.NDup + "]/"));
        }
        campos.AddRange(Campos(NumerosDoTransporte, rascunho.Transporte, "transp/"));

        finitos &= ConferirNumeros(campos, "NF-e", null, r);
        return finitos;
    }

    /// <summary>
    /// A non-finite value goes only to the first list. Below -0.005 counts as negative, so -0.004
    /// passes and -0.005 is refused unless the field allows it. At most two refusals, each pointing
    /// at its first field. The result ignores negatives.
    /// </summary>
    private static bool ConferirNumeros(IEnumerable<(string Nome, double Valor, bool PodeSerNegativo)> campos, string quem, int? nItem, List<RecusaNfe> r)
    {
        var naoCalculados = new List<string>();
        var negativos = new List<string>();
        foreach (var (nome, valor, podeSerNegativo) in campos)
        {
            if (!double.IsFinite(valor))
            {
                naoCalculados.Add(nome);
            }
            else if (valor <= -0.005 && !podeSerNegativo)
            {
                negativos.Add(nome);
            }
        }

        if (naoCalculados.Count > 0)
        {
            r.Add(new RecusaNfe("V19", quem + ": não foi possível calcular " + string.Join(", ", naoCalculados) + ". Avise o suporte.", nItem, naoCalculados[0]));
        }

        if (negativos.Count > 0)
        {
            r.Add(new RecusaNfe("V18", quem + ": valor negativo em " + string.Join(", ", negativos) + ". Verifique desconto e regra fiscal.", nItem, negativos[0]));
        }

        return naoCalculados.Count == 0;
    }

    /// <summary>
    /// Pairs each table entry with the object's value and prefixes its name; for example, "cobr/"
    /// and "VLiq" become "cobr/VLiq". It is evaluated lazily, when the caller enumerates it.
    /// </summary>
    private static IEnumerable<(string Nome, double Valor, bool PodeSerNegativo)> Campos<T>(CampoNumerico<T>[] campos, T objeto, string prefixo) =>
        campos.Select(c => (prefixo + c.Nome, c.Valor(objeto), c.PodeSerNegativo));

    /// <summary>
    /// Checks how many payments there are, the type of each, and, when the numbers are finite,
    /// troco per payment, total troco and net paid against the note's total.
    /// </summary>
    private static void Pagamentos(NfeRascunho rascunho, bool finitos, List<RecusaNfe> r)
    {
        IReadOnlyList<PagamentoNfe> pagamentos = rascunho.Pagamentos;
        if (pagamentos.Count == 0)
        {
            r.Add(new RecusaNfe("LIMITE_LEIAUTE", "A venda não tem forma de pagamento.", null, "pag"));
        }
        else if (pagamentos.Count > MaximoPagamentos)
        {
            r.Add(new RecusaNfe("LIMITE_LEIAUTE", $"A NF-e aceita no máximo {MaximoPagamentos} formas de pagamento, e esta venda tem {pagamentos.Count}. Emita esta NF-e pelo ERP.", null, "pag"));
        }

        decimal totalPago = 0m;
        decimal totalTroco = 0m;
        for (int i = 0; i < pagamentos.Count; i++)
        {
            PagamentoNfe pagamento = pagamentos[i];
            string caminho = $"pag[{i + 1}]";
            string nome = $"Forma de pagamento {i + 1}";
            string tPag = (pagamento.TPag ?? "").Trim();

            // Form 13 or tPag "90" means no payment, so any positive value there is refused.
            if ((pagamento.TpoForma == 13 || tPag == "90") && pagamento.ValPagamento > 0d)
            {
                r.Add(new RecusaNfe("B15", nome + ": \"sem pagamento\" não pode ter valor numa venda paga. Corrija a forma de pagamento na Finalização.", null, caminho + "/tPag"));
            }

            if (tPag.Length == 0)
            {
                r.Add(new RecusaNfe("PAGAMENTO_INVALIDO", nome + ": sem o tipo de pagamento da NF-e (tPag). Avise o suporte.", null, caminho + "/tPag"));
            }
            else if (tPag == "99" && SaneadorTextoNfe.G(pagamento.XPag, 60).Length == 0)
            {
                r.Add(new RecusaNfe("PAGAMENTO_INVALIDO", nome + ": pagamento do tipo 99 (outros) precisa da descrição (xPag). Avise o suporte.", null, caminho + "/xPag"));
            }

            if (finitos)
            {
                // Values are rounded by FormatoErp.Arredonda and parsed to decimal, so the
                // equality tests below compare exact cents, not doubles. A payment's troco may not
                // exceed its own value.
                decimal valor = Dec(FormatoErp.Arredonda(pagamento.ValPagamento));
                decimal troco = Dec(FormatoErp.Arredonda(pagamento.ValTroco));
                if (troco > valor)
                {
                    r.Add(new RecusaNfe("PAGAMENTO_INVALIDO", $"{nome}: o troco (R$ {Dinheiro(troco)}) é maior que o valor pago nela (R$ {Dinheiro(valor)}).", null, caminho + "/vTroco"));
                }
                totalPago += valor;
                totalTroco += troco;
            }
        }

        // Without finite numbers the sums above were not built, and without payments there is
        // nothing to compare.
        if (!finitos || pagamentos.Count == 0)
        {
            return;
        }

        // The sum of troco per payment must equal the note's VTroco.
        decimal trocoNota = Dec(FormatoErp.Arredonda(rascunho.VTroco));
        if (totalTroco != trocoNota)
        {
            r.Add(new RecusaNfe("PAGAMENTO_INVALIDO", $"O troco da NF-e (R$ {Dinheiro(trocoNota)}) difere da soma do troco das formas de pagamento (R$ {Dinheiro(totalTroco)}).", null, "pag/vTroco"));
        }

        decimal totalNota = Dec(FormatoErp.Arredonda(rascunho.Totais.ValVnf));
        // Net paid is total paid minus troco. Example: 50 + 60 paid with troco 10 gives 100, which
        // must equal vNF. With vNF 98, the difference is 2.
        decimal pagoLiquido = totalPago - trocoNota;
        if (pagoLiquido != totalNota)
        {
            decimal diferenca = Math.Abs(totalNota - pagoLiquido);
            r.Add(new RecusaNfe("V11", $"O total da NF-e (R$ {Dinheiro(totalNota)}) difere do total pago (R$ {Dinheiro(pagoLiquido)}) em R$ {Dinheiro(diferenca)}: {CausasDaDiferenca(rascunho, diferenca)}. A NF-e não pode ser emitida para esta venda.", null, "vNF"));
        }
    }

    /// <summary>
    /// Names the components whose truncated totals are above zero and that can make vNF differ from
    /// what was paid: IPI, ST, FCP-ST and the exempted ICMS that TotaisNfeCalculo says is deducted.
    /// With none, MotorFiscalNfe.MotivoSemCausa gives the text.
    /// </summary>
    private static string CausasDaDiferenca(NfeRascunho rascunho, decimal diferenca)
    {
        TotaisNfe totais = rascunho.Totais;
        var causas = new List<string>();
        if (ArredondamentoErp.Truncate(totais.ValIpi) > 0d)
        {
            causas.Add("IPI");
        }
        if (ArredondamentoErp.Truncate(totais.ValSt) > 0d)
        {
            causas.Add("ST");
        }
        if (ArredondamentoErp.Truncate(totais.ValFcpSt) > 0d)
        {
            causas.Add("FCP-ST");
        }
        if (ArredondamentoErp.Truncate(TotaisNfeCalculo.DesoneradoQueAbate(rascunho.Itens, rascunho.Emitente.Uf)) > 0d)
        {
            causas.Add("ICMS desonerado");
        }

        if (causas.Count == 0)
        {
            return MotorFiscalNfe.MotivoSemCausa(rascunho.Itens, diferenca);
        }
        return string.Join(", ", causas);
    }

    /// <summary>
    /// The count limit is checked even with non-finite numbers. Then the rounded billing must
    /// close: no zero installment, liquid equal to original minus discount, and liquid equal to the
    /// sum of installments. Example: 100 minus 10 is 90, and installments of 45 and 45 close it.
    /// With no installments the sum is 0, so only a liquid of 0 closes.
    /// </summary>
    private static void Cobranca(CobrancaNfe cobranca, bool finitos, List<RecusaNfe> r)
    {
        if (cobranca.Duplicatas.Count > MaximoDuplicatas)
        {
            r.Add(new RecusaNfe("LIMITE_LEIAUTE", $"A NF-e aceita no máximo {MaximoDuplicatas} duplicatas, e esta venda tem {cobranca.Duplicatas.Count}. Emita esta NF-e pelo ERP.", null, "cobr/dup"));
        }

        if (!finitos)
        {
            return;
        }

        decimal original = Dec(FormatoErp.Arredonda(cobranca.VOrig));
        decimal desconto = Dec(FormatoErp.Arredonda(cobranca.VDesc));
        decimal liquido = Dec(FormatoErp.Arredonda(cobranca.VLiq));
        decimal somaDuplicatas = 0m;
        bool duplicataZerada = false;
        foreach (DuplicataNfe duplicata in cobranca.Duplicatas)
        {
            decimal valor = Dec(FormatoErp.Arredonda(duplicata.VDup));
            duplicataZerada |= valor == 0m;
            somaDuplicatas += valor;
        }

        if (!duplicataZerada && liquido == original - desconto && liquido == somaDuplicatas)
        {
            return;
        }

        r.Add(new RecusaNfe("FATURA_NAO_FECHA", $"A fatura não fecha: valor original R$ {Dinheiro(original)} menos desconto R$ {Dinheiro(desconto)}, líquido R$ {Dinheiro(liquido)}, duplicatas R$ {Dinheiro(somaDuplicatas)}" + (duplicataZerada ? ", com duplicata zerada" : "") + " (rejeição 851). Avise o suporte.", null, "cobr/fat"));
    }

    /// <summary>O transporte: modalidade do leiaute, documento da transportadora e placa do veículo quando informados.</summary>
    private static void Transporte(NfeRascunho rascunho, List<RecusaNfe> r)
    {
        // No transport means nothing to check. A blank modality counts as "9", an invalid one
        // stops, and "9" skips the carrier and vehicle checks.
        TransporteNfe t = rascunho.Transporte;
        if (t is null) return;
        string modFrete = string.IsNullOrWhiteSpace(t.NumModFrete) ? "9" : t.NumModFrete.Trim();
        if (modFrete is not ("0" or "1" or "2" or "3" or "4" or "9"))
        {
            r.Add(new RecusaNfe("TRANSPORTE_INVALIDO", $"Modalidade de frete {modFrete} inválida: use 0, 1, 2, 3, 4 ou 9.", null, "transp/modFrete"));
            return;
        }
        if (modFrete == "9") return;
        // The carrier document is optional. Documento keeps letters, so an alphanumeric one fails
        // both CPF and CNPJ checks.
        string documento = Documento(t.NumCpfCnpj);
        if (documento.Length > 0 && !CpfValido(documento) && !CnpjValido(documento))
            r.Add(new RecusaNfe("TRANSPORTE_INVALIDO", "O CPF/CNPJ da transportadora é inválido. Corrija o cadastro da transportadora.", null, "transporta/CNPJ"));
        // Once the placa has ASCII letters or digits, it must pass PlacaValida, and the vehicle UF
        // after Sigla must have 2 characters.
        string placa = Documento(t.DesPlaca);
        if (placa.Length > 0 && (!PlacaValida(placa) || Sigla(t.DesUfVeiculo).Length != 2))
            r.Add(new RecusaNfe("TRANSPORTE_INVALIDO", "A placa do veículo é inválida ou está sem UF. Corrija os dados do veículo.", null, "veicTransp/placa"));
    }

    /// <summary>
    /// Skipped for regime 6. Otherwise InfAdFisco, after Aparar, may have at most 2000 characters.
    /// </summary>
    private static void InformacoesAdicionais(NfeRascunho rascunho, List<RecusaNfe> r)
    {
        if (rascunho.Emitente.TpoRegime == 6)
        {
            return;
        }

        if (SaneadorTextoNfe.Aparar(rascunho.InfAdFisco ?? "").Length <= 2000)
        {
            return;
        }

        r.Add(new RecusaNfe("V16", "As informações ao fisco passaram de 2.000 caracteres (textos das regras fiscais e observação). Reduza a observação.", null, "infAdFisco"));
    }

    /// <summary>
    /// The draft's refusals are copied first, as they are. Each local refusal is added only if no
    /// refusal already in the list repeats it, including ones added earlier from this list.
    /// </summary>
    private static IReadOnlyList<RecusaNfe> Juntar(IReadOnlyList<RecusaNfe> doMotor, List<RecusaNfe> daqui)
    {
        var todas = new List<RecusaNfe>(doMotor);
        foreach (RecusaNfe recusa in daqui)
        {
            if (!todas.Any(existente => Repete(existente, recusa)))
            {
                todas.Add(recusa);
            }
        }
        return todas;
    }

    /// <summary>
    /// Same code and item number make a repeat. For a code of the form V plus two digits the field
    /// is ignored, and any other code also needs the same field. Example: two B3 refusals on
    /// different fields are both kept.
    /// </summary>
    private static bool Repete(RecusaNfe existente, RecusaNfe nova) =>
        existente.Codigo == nova.Codigo
        && existente.NItem == nova.NItem
        && (CodigoDoMotor(nova.Codigo) || existente.Campo == nova.Campo);

    /// <summary>
    /// "V12" matches, while "V1" or "VAB" do not.
    /// </summary>
    private static bool CodigoDoMotor(string codigo) =>
        codigo.Length == 3 && codigo[0] == 'V' && char.IsAsciiDigit(codigo[1]) && char.IsAsciiDigit(codigo[2]);

    /// <summary>
    /// True only when the operator left a non-blank CFOP for this item number.
    /// </summary>
    private static bool Digitado(EscolhasNfe escolhas, int nItem) =>
        escolhas.CfopPorItem.TryGetValue(nItem, out var cfop) && !string.IsNullOrWhiteSpace(cfop);

    /// <summary>
    /// Needs a 4-character CFOP, which CfopDoItem ensures. The second digit is 1 and the last two
    /// are not "00" (5102 yes, 5100 no), or the digits after the first are 4, 0 and a non-zero
    /// (5405 yes, 5400 no).
    /// </summary>
    private static bool CfopDeVenda(string cfop) =>
        (cfop[1] == '1' && cfop.Substring(2) != "00")
        || (cfop[1] == '4' && cfop[2] == '0' && cfop[3] != '0');

    /// <summary>
    /// Runs the text through G with the maximum, then EhTString with the minimum and maximum
    /// lengths.
    /// </summary>
    private static bool Obrigatorio(string texto, int minimo, int maximo) =>
        SaneadorTextoNfe.EhTString(SaneadorTextoNfe.G(texto, maximo), minimo, maximo);

    /// <summary>
    /// S2 followed by the ERP cut at 59, used for the store's address parts.
    /// </summary>
    private static string S2Cortado(string texto) =>
        SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S2(texto), 59);

    /// <summary>
    /// Keeps only ASCII letters and digits, upper-cased. "123.456.789-09" becomes "12345678909",
    /// "ab-12" becomes "AB12", and null becomes "".
    /// </summary>
    private static string Documento(string? texto) =>
        new string((texto ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static bool TemLetra(string documento) => documento.Any(char.IsAsciiLetter);

    /// <summary>
    /// Null becomes "", and " sp " becomes "SP".
    /// </summary>
    private static string Sigla(string? uf) => (uf ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Only 2-character siglas are looked up. The InvalidOperationException from Ufs.CodigoIbge
    /// becomes null, so an unknown UF just fails the municipality check.
    /// </summary>
    private static int? CodigoUf(string sigla)
    {
        if (sigla.Length != 2)
        {
            return null;
        }

        try
        {
            return Ufs.CodigoIbge(sigla);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The code must have 7 digits, and its first two must equal the UF's code. Integer division by
    /// 100000 takes them: 4312345 / 100000 = 43.
    /// </summary>
    private static bool MunicipioDaUf(int codIbge, string uf)
    {
        if (CodigoUf(uf) is not int codigoUf || codIbge < 1000000 || codIbge > 9999999)
        {
            return false;
        }
        return codIbge / 100000 == codigoUf;
    }

    /// <summary>
    /// Eleven ASCII digits, not all equal, with both check digits computed by DvModulo11 using
    /// weights up to 11.
    /// </summary>
    private static bool CpfValido(string documento)
    {
        if (documento.Length != 11 || !documento.All(char.IsAsciiDigit))
        {
            return false;
        }

        if (documento.All(c => c == documento[0]))
        {
            return false;
        }

        return documento[9] - '0' == DvModulo11(documento.Substring(0, 9), 11)
            && documento[10] - '0' == DvModulo11(documento.Substring(0, 10), 11);
    }

    /// <summary>
    /// Fourteen ASCII digits, not all equal. The weights cycle from 2 to 9 for both check digits.
    /// </summary>
    private static bool CnpjValido(string documento)
    {
        if (documento.Length != 14 || !documento.All(char.IsAsciiDigit))
        {
            return false;
        }

        if (documento.All(c => c == documento[0]))
        {
            return false;
        }

        return documento[12] - '0' == DvModulo11(documento.Substring(0, 12), 9)
            && documento[13] - '0' == DvModulo11(documento.Substring(0, 13), 9);
    }

    /// <summary>
    /// Weights start at 2 on the rightmost digit and go back to 2 after pesoMaximo. Remainders 0
    /// and 1 give 0; otherwise the digit is 11 minus the remainder. Example: "123456789" with
    /// maximum 11 sums to 210, and 210 % 11 = 1, so the digit is 0.
    /// </summary>
    private static int DvModulo11(string corpo, int pesoMaximo)
    {
        int soma = 0;
        int peso = 2;
        for (int i = corpo.Length - 1; i >= 0; i--)
        {
            soma += (corpo[i] - '0') * peso;
            peso = peso == pesoMaximo ? 2 : peso + 1;
        }

        int resto = soma % 11;
        return resto >= 2 ? 11 - resto : 0;
    }

    /// <summary>
    /// "SEM GTIN" must match exactly, in upper case. Otherwise 8, 12, 13 or 14 ASCII digits.
    /// </summary>
    private static bool EanValido(string ean) =>
        ean == "SEM GTIN" || (ean.Length is 8 or 12 or 13 or 14 && ean.All(char.IsAsciiDigit));

    /// <summary>
    /// "SEM CBENEF" exactly, or 8 or 10 characters each from '!' to char 255.
    /// </summary>
    private static bool CBenefValido(string cBenef) =>
        cBenef == "SEM CBENEF" || (cBenef.Length is 8 or 10 && cBenef.All(c => c >= '!' && c <= 255));

    /// <summary>
    /// Any 7-character placa is accepted. Shorter or longer ones must be upper-case letters
    /// followed by digits, as 2+4, 3+3 or 4+3, so "AB1234" and "ABC123" pass.
    /// </summary>
    private static bool PlacaValida(string placa)
    {
        if (placa.Length == 7)
        {
            return true;
        }

        return LetrasEDigitos(placa, 2, 4)
            || LetrasEDigitos(placa, 3, 4)
            || LetrasEDigitos(placa, 3, 3)
            || LetrasEDigitos(placa, 4, 3);
    }

    /// <summary>
    /// The length must equal letras plus digitos, with the letters first.
    /// </summary>
    private static bool LetrasEDigitos(string placa, int letras, int digitos) =>
        placa.Length == letras + digitos
        && placa.Substring(0, letras).All(char.IsAsciiLetterUpper)
        && placa.Substring(letras).All(char.IsAsciiDigit);

    /// <summary>
    /// Label used to start item messages, for example "42 - Parafuso". The description is trimmed,
    /// and a null one is empty.
    /// </summary>
    private static string Produto(ItemNfeCalculado item) =>
        item.CodProduto.ToString(Inv) + " - " + (item.DesDescricaoProduto ?? "").Trim();

    /// <summary>
    /// Only a leading sign and a decimal point are allowed, in invariant culture, so "12.50" parses
    /// and "1,234.50" throws FormatException.
    /// </summary>
    private static decimal Dec(string texto) =>
        decimal.Parse(texto, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv);

    /// <summary>
    /// pt-BR money format with two decimals, so 1234.5 becomes "1.234,50".
    /// </summary>
    private static string Dinheiro(decimal valor) => valor.ToString("#,##0.00", PtBr);

    /// <summary>
    /// Codes and message builders for one address group. Each Func gets the field's display name.
    /// </summary>
    private sealed record GrupoDoEndereco(string CodigoVazio, Func<string, string> Vazio, Func<string, string> Curto);

    /// <summary>
    /// One named numeric field read from a T. PodeSerNegativo defaults to false, so a field must
    /// set it explicitly to allow negatives.
    /// </summary>
    internal readonly record struct CampoNumerico<T>(string Nome, Func<T, double> Valor, bool PodeSerNegativo = false);
}
