using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pdv.Nucleo.Venda;

namespace Pdv.Fiscal;

/// <summary>
/// Cálculo fiscal da NFC-e (modelo 65, leiaute NFe 4.00): valida o cadastro fiscal dos itens,
/// rateia descontos e acréscimos, calcula ICMS, PIS/COFINS, IBS/CBS, IS e o valor aproximado
/// de tributos (IBPT) e monta os dados da nota.
/// </summary>
public static class CalculadoraNfce
{
    internal const string MensagemExcessoSublimite = "ESTABELECIMENTO IMPEDIDO DE RECOLHER O ICMS/ISS PELO SIMPLES NACIONAL, NOS TERMOS DO 1º DO ART. 20 DA LEI COMPLEMENTAR N° 123, DE 2006 E NÃO GERA O DIREITO A CRÉDITO FISCAL DE IPI.";

    public static ResultadoNfce Montar(VendaFiscal v, ParametrosEmissao p)
    {
        // CRT 2 also counts as normal regime for the CST checks and calculations; crt also decides
        // whether the sublimit message goes in infAdFisco.
        var crt = Crt(v.Loja.TpoRegime);
        // CRT 2 (excesso de sublimite) e 3 (regime normal) vão no CST; os demais vão no CSOSN.
        var regimeNormal = crt is 2 or 3;
        var homolog = p.TpAmb == 2;

        if (v.Loja.FlgReformaTributaria)
        {
            // cClassTrib e CST do IBS/CBS são obrigatórios por item.
            var semCci = v.Itens
                .Where(i => i.ClassTrib.Trim().Length == 0 ||
                            !int.TryParse(i.CstIbsCbs.Trim(), out var cst) ||
                            cst is not (0 or 200 or 220 or 400 or 410 or 550))
                .Select(i => i.Descricao.Trim()).ToList();
            if (semCci.Count > 0)
            {
                return ResultadoNfce.Trava("Reforma Tributária: item(ns) sem classificação tributária válida (cClassTrib/CST): " + string.Join("; ", semCci));
            }
        }

        // CST tributado com alíquota de ICMS zerada trava a emissão.
        if (regimeNormal)
        {
            var zerado = v.Itens.Where(i =>
                    (i.CstIcms.Trim() is "00" or "0" or "20") && i.AliqIcms <= 0)
                .Select(i => i.Descricao.Trim()).ToList();
            if (zerado.Count > 0)
                return ResultadoNfce.Trava("Item(ns) com CST 00/20 e alíquota de ICMS zerada: " + string.Join("; ", zerado));
        }

        // Combustível exige o código e a descrição ANP.
        var semAnp = v.Itens.Where(i => i.FlgCombustivel && (i.CodigoAnp <= 0 || string.IsNullOrWhiteSpace(i.DescricaoAnp)))
            .Select(i => i.Descricao.Trim()).ToList();
        if (semAnp.Count > 0)
            return ResultadoNfce.Trava("Item(ns) derivado(s) de combustível sem código/descrição ANP: " + string.Join("; ", semAnp));

        // O CST/CSOSN do item tem de pertencer ao regime da loja.
        var foraDoRegime = v.Itens.Where(i => !(regimeNormal ? CstsRegimeNormal : CsosnsSimples).Contains(i.CstIcms.Trim()))
            .Select(i => i.Descricao.Trim() + " (" + (i.CstIcms.Trim().Length == 0 ? regimeNormal ? "sem CST" : "sem CSOSN" : (regimeNormal ? "CST " : "CSOSN ") + i.CstIcms.Trim()) + ")").Distinct().ToList();
        if (foraDoRegime.Count > 0)
            return ResultadoNfce.Trava(regimeNormal
                ? RegimePeloCst(v.Loja.TpoRegime) + " e o CST do ICMS do(s) item(ns) não é deste regime (102, 103, 300, 400 e 500 são do Simples Nacional). Confira no ERP o regime da loja e o imposto do produto: " + string.Join("; ", foraDoRegime)
                : "A loja está no Simples Nacional e o CSOSN do(s) item(ns) não é deste regime (00, 20, 40, 60 etc. são CST do regime normal). Confira no ERP o regime da loja e o imposto do produto: " + string.Join("; ", foraDoRegime));

        var itens = new List<ItemCalc>();
        decimal totProd = 0, bcIcms = 0, vIcms = 0, vPis = 0, vCofins = 0, vIs = 0;
        decimal ibsCbsBc = 0, ibsUf = 0, ibsMun = 0, cbs = 0;
        decimal totTrib = 0, totTribEst = 0;

        for (var i = 0; i < v.Itens.Count; i++)
        {
            var it = v.Itens[i];
            var c = new ItemCalc { Fonte = it, NItem = i + 1 };

            // Rateio de desconto e acréscimo da venda sobre a linha.
            var vDescVendaItem = R2(it.ValDescontoItem);
            // fatorDesc is only used to decide whether the item carries a discount; a zero
            // quantity gives 0 instead of dividing by zero.
            var fatorDesc = it.Qtd != 0 ? R2(it.ValDescontoVenda / it.Qtd) : 0m;
            var vAcrescItem = R2(it.ValAcrescimoVenda);

            // O vProd volta ao bruto: líquido mais os descontos, menos o acréscimo.
            c.VUnCom = R2(it.ValVendaBruto);
            var vDescPdvLinha = ItemVenda.DescontoDaLinha(it.Qtd, it.ValDescontoItem);
            // vProd is rebuilt as the gross value: net total plus line and sale discounts minus
            // surcharge. Example: net 9.00, line discount 0.50, sale discount 0.50, surcharge 0
            // gives vProd 10.00.
            c.VProd = it.ValTotalItem + vDescPdvLinha + it.ValDescontoVenda - vAcrescItem;
            // When quantity times unit price differs from vProd by one cent or more, vUnCom is
            // derived from vProd with 10 decimal places so quantity times unit price reproduces
            // vProd.
            if (v.UnitarioComercialPeloVProd && it.Qtd != 0 &&
                Math.Abs(it.Qtd * c.VUnCom - c.VProd) >= 0.01m)
            {
                c.VUnCom = Math.Round(c.VProd / it.Qtd, 10, MidpointRounding.AwayFromZero);
            }

            // O desconto do item (vDesc) soma o desconto de linha e o de venda.
            if (vDescVendaItem > 0 || fatorDesc > 0)
            {
                c.VDesc = vDescPdvLinha + it.ValDescontoVenda;
            }
            if (vAcrescItem > 0)
            {
                c.VOutro = vAcrescItem;
            }

            totProd += c.VProd;
            // Item base for ICMS and PIS/COFINS: vProd - vDesc + vOutro.
            var baseItem = c.VProd - c.VDesc + c.VOutro;

            // ICMS
            if (regimeNormal)
            {
                // "0" vale como 00 e "61" sai como 60.
                var cstNc = it.CstIcms.Trim();
                c.CstIcms = cstNc switch { "0" => "00", "61" => "60", _ => cstNc };
                // 40, 41 e 60 não destacam o ICMS.
                var semDestaqueIcms = c.CstIcms is "60" or "40" or "41";
                if (c.CstIcms == "20" && it.PerReducaoBc > 0)
                {
                    c.ModBc = ModBc(it.TpoCalculoIcms);
                    c.PRedBc = it.PerReducaoBc;
                    // Reduction is a percentage. Example: base 100.00 with 20% reduction gives vBC
                    // 80.00.
                    c.VBc = baseItem * (decimal.One - it.PerReducaoBc / 100);
                }
                else if (c.CstIcms is "30" or "70" && it.PerReducaoBcSt > 0)
                {
                    // Com redução na BC da ST a base não é calculada aqui.
                    c.ModBcSt = ModBcSt(it.TpoCalculoIcmsSt);
                    c.PRedBcSt = it.PerReducaoBcSt;
                    // With reduction on the ST base, vBCST goes out as zero.
                    c.VBcSt = 0;
                }
                else if (c.CstIcms is "10" or "30" or "70")
                {
                    c.ModBcSt = ModBcSt(it.TpoCalculoIcmsSt);
                    c.VBcSt = baseItem;
                }
                else if (!semDestaqueIcms)
                {
                    c.ModBc = ModBc(it.TpoCalculoIcms);
                    c.VBc = baseItem;
                }

                // CST 40, 41 and 60 leave vBC, pICMS and vICMS at zero, so they add nothing to the
                // ICMS totals.
                if (!semDestaqueIcms)
                {
                    c.VBc = R2(c.VBc);
                    c.PIcms = it.AliqIcms;
                    c.VIcms = R2(c.VBc * c.PIcms / 100);
                    bcIcms += c.VBc;
                    vIcms += c.VIcms;
                }
            }
            else
            {
                c.Csosn = it.CstIcms.Trim();
            }

            // PIS/COFINS: só no regime normal; a base pode excluir o ICMS e nunca fica negativa.
            if (regimeNormal)
            {
                var vBcPc = baseItem;
                if (it.ExcluiIcmsBasePisCofins)
                {
                    // Exclusion uses this item's vICMS, which is only non-zero in the normal
                    // regime; the base is then floored at zero.
                    vBcPc -= c.VIcms;
                }
                if (vBcPc < 0)
                {
                    vBcPc = 0;
                }
                c.VBcPis = vBcPc;
                c.PPis = it.AliqPis;
                c.VPis = R2(vBcPc * it.AliqPis / 100);
                c.PCofins = it.AliqCofins;
                c.VCofins = R2(vBcPc * it.AliqCofins / 100);
                vPis += c.VPis;
                vCofins += c.VCofins;
            }

            // IS — Imposto Seletivo: o cClassTrib 000001 calcula sobre o valor do item menos ICMS, PIS e COFINS.
            if (v.Loja.FlgReformaTributaria && it.AliqIs > 0)
            {
                c.TemIs = ClassTribComIs.Contains(it.ClassTrib);
                // Only cClassTrib 000001 computes a value; the other codes in ClassTribComIs emit
                // the IS group with base and value zero.
                if (it.ClassTrib == "000001")
                {
                    c.VBcIs = c.VProd - c.VDesc + c.VOutro - c.VIcms - c.VPis - c.VCofins;
                    c.VIs = R2(c.VBcIs * it.AliqIs / 100);
                }
                vIs += c.VIs;
            }

            // IBS/CBS: CST 400, 410 e 550 não carregam valores.
            if (v.Loja.FlgReformaTributaria)
            {
                c.TemIbsCbs = true;
                // A CST that does not parse becomes 0 and is written as "000"; the validation at
                // the start has already blocked such items.
                var cstIbs = int.TryParse(it.CstIbsCbs.Trim(), out var iv) ? iv : 0;
                c.CstIbsCbs = cstIbs.ToString("000", CultureInfo.InvariantCulture);
                if (cstIbs is not (400 or 410 or 550))
                {
                    // BC = valor do item − ICMS − PIS − COFINS.
                    c.VBcIbs = R2(c.VProd - c.VDesc + c.VOutro - c.VIcms - c.VPis - c.VCofins);

                    // Alíquota reduzida pelo percentual de redução do cadastro.
                    c.VIbsUf = R2(c.VBcIbs * AliqEfetiva(it.AliqIbsEstadual, it.PercReducaoAliquota) / 100);
                    c.VIbsMun = R2(c.VBcIbs * AliqEfetiva(it.AliqIbsMunicipal, it.PercReducaoAliquota) / 100);
                    c.VCbs = R2(c.VBcIbs * AliqEfetiva(it.AliqCbs, it.PercReducaoAliquota) / 100);
                }
                ibsCbsBc += c.VBcIbs;
                ibsUf += c.VIbsUf;
                ibsMun += c.VIbsMun;
                cbs += c.VCbs;
            }

            // IBPT — valor aproximado dos tributos, federal (nacional/importado) e estadual.
            if (it.Ibpt is { } ibpt)
            {
                // The IBPT estimate uses vProd - vDesc, without vOutro.
                var baseTrib = c.VProd - c.VDesc;
                // Origins 0, 3, 4 and 5 take the national percentage; all others take the imported
                // one.
                var nacional = it.CodOrigem is 0 or 3 or 4 or 5;
                var pFed = baseTrib * ((nacional ? ibpt.PercNacional : ibpt.PercImportado) / 100);
                var pEst = baseTrib * (ibpt.PercEstadual / 100);
                // Federal and state portions are rounded separately before summing, matching the
                // per-total sums below.
                var vTot = R2(pFed) + R2(pEst);
                // A zero estimate becomes null so the item omits vTotTrib.
                c.VTotTrib = vTot != 0 ? vTot : null;
                totTrib += R2(pFed);
                totTribEst += R2(pEst);
            }

            itens.Add(c);
        }

        // Diferença de arredondamento do desconto vai para o maior item; a do acréscimo, para o primeiro.
        var maiorIdx = 0;
        for (var i = 1; i < itens.Count; i++)
            if (itens[i].VProd > itens[maiorIdx].VProd) maiorIdx = i;
        var somaDesc = itens.Sum(i => i.VDesc);
        // The sum of item discounts must equal the sale's total discount; the gap is absorbed by
        // the item with the largest vProd, and Math.Abs keeps the adjusted vDesc from going
        // negative. Example: items 0.33 + 0.33 + 0.33 against a 1.00 total leaves 0.01 added to
        // the largest item.
        if (R2(somaDesc) > R2(v.TotalDesconto))
            itens[maiorIdx].VDesc = Math.Abs(itens[maiorIdx].VDesc - (R2(somaDesc) - R2(v.TotalDesconto)));
        else
            itens[maiorIdx].VDesc = Math.Abs(itens[maiorIdx].VDesc + (R2(v.TotalDesconto) - R2(somaDesc)));

        var somaOut = itens.Sum(i => i.VOutro);
        // The surcharge gap always lands on the first item, so with an empty item list this
        // indexing would throw; the same holds for itens[maiorIdx] above.
        if (R2(somaOut) < R2(v.TotalAcrescimo))
            itens[0].VOutro += R2(v.TotalAcrescimo) - R2(somaOut);
        else if (R2(somaOut) > R2(v.TotalAcrescimo))
            itens[0].VOutro -= R2(somaOut) - R2(v.TotalAcrescimo);

        // Os itens que receberam a diferença têm ICMS e IBS/CBS recalculados; base negativa mantém os valores.
        foreach (var idx in maiorIdx == 0 ? new[] { 0 } : new[] { 0, maiorIdx })
        {
            var idxCorrigido = itens[idx];
            var f = idxCorrigido.Fonte;

            if (idxCorrigido.VBc > 0)
            {
                var fatorBc = idxCorrigido.PRedBc > 0 ? decimal.One - idxCorrigido.PRedBc / 100 : decimal.One;
                var novaBc = R2((idxCorrigido.VProd - idxCorrigido.VDesc + idxCorrigido.VOutro) * fatorBc);
                // With a negative recalculated base the item keeps the base and tax from the first
                // pass.
                if (novaBc >= 0)
                {
                    var novoIcms = R2(novaBc * idxCorrigido.PIcms / 100);
                    // The running totals take the difference between new and old values, so they
                    // stay equal to the sum of the items without a second pass.
                    bcIcms += novaBc - idxCorrigido.VBc;
                    vIcms += novoIcms - idxCorrigido.VIcms;
                    idxCorrigido.VBc = novaBc;
                    idxCorrigido.VIcms = novoIcms;
                }
            }
            if (idxCorrigido.TemIbsCbs && idxCorrigido.VBcIbs > 0)
            {
                // The IBS/CBS base uses the already corrected vICMS, so ICMS must be recalculated
                // before this block.
                var novaBcIbs = R2(idxCorrigido.VProd - idxCorrigido.VDesc + idxCorrigido.VOutro -
                                   idxCorrigido.VIcms - idxCorrigido.VPis - idxCorrigido.VCofins);
                if (novaBcIbs >= 0)
                {
                    var novoUf = R2(novaBcIbs * AliqEfetiva(f.AliqIbsEstadual, f.PercReducaoAliquota) / 100);
                    var novoMun = R2(novaBcIbs * AliqEfetiva(f.AliqIbsMunicipal, f.PercReducaoAliquota) / 100);
                    var novoCbs = R2(novaBcIbs * AliqEfetiva(f.AliqCbs, f.PercReducaoAliquota) / 100);
                    ibsCbsBc += novaBcIbs - idxCorrigido.VBcIbs;
                    ibsUf += novoUf - idxCorrigido.VIbsUf;
                    ibsMun += novoMun - idxCorrigido.VIbsMun;
                    cbs += novoCbs - idxCorrigido.VCbs;
                    idxCorrigido.VBcIbs = novaBcIbs;
                    idxCorrigido.VIbsUf = novoUf;
                    idxCorrigido.VIbsMun = novoMun;
                    idxCorrigido.VCbs = novoCbs;
                }
            }
        }

        // Total: vNF = vProd - vDesc + vOutro
        var soProd = R2(totProd);
        var soDesc = R2(v.TotalDesconto);
        var soOut = R2(v.TotalAcrescimo);
        // vNF comes from the sale totals for discount and surcharge, not from the item sums.
        var soNf = R2(soProd - soDesc + soOut);
        var totTotTrib = R2(totTrib) + R2(totTribEst);
        var total = new TotalNfce
        {
            VBc = regimeNormal ? R2(bcIcms) : 0,
            VIcms = regimeNormal ? R2(vIcms) : 0,
            VProd = soProd,
            VDesc = soDesc,
            VPis = vPis,
            VCofins = vCofins,
            VOutro = soOut,
            VNf = soNf,
            VTotTrib = totTotTrib != 0 ? totTotTrib : null,
            VIs = v.Loja.FlgReformaTributaria && vIs > 0 ? vIs : null,
            IbsCbs = v.Loja.FlgReformaTributaria
                ? MontarIbsCbsTot(R2(ibsCbsBc), ibsUf, ibsMun, cbs)
                : null,
            VNfTot = v.Loja.FlgReformaTributaria ? soNf : null
        };

        var dados = new NfceDados
        {
            Ide = new IdeNfce
            {
                CUf = Ufs.CodigoIbge(v.Loja.Uf),
                CNf = p.CNf,
                Serie = p.Serie,
                NNf = p.NNf,
                DhEmi = p.DhEmi,
                CMunFg = v.Loja.CodIbgeCidade,
                // O município do fato gerador do IBS/CBS só vai na venda com indPres 5.
                CMunFgIbs = v.IndPres == 5 ? v.Loja.CodIbgeCidade : null,
                IndPres = v.IndPres,
                TpEmis = p.TpEmis,
                TpAmb = p.TpAmb,
                VerProc = p.VerProc,
                DhCont = p.DhCont,
                XJust = p.XJust
            },
            Emit = new EmitNfce
            {
                Cnpj = v.Loja.Cnpj,
                XNome = v.Loja.RazaoSocial,
                XFant = v.Loja.Fantasia,
                XLgr = v.Loja.Endereco.Trim(),
                Nro = v.Loja.NumEndereco,
                XCpl = v.Loja.Complemento.Trim(),
                XBairro = v.Loja.Bairro.Trim(),
                CMun = v.Loja.CodIbgeCidade,
                XMun = v.Loja.Cidade.Trim(),
                Uf = v.Loja.Uf.Trim(),
                Cep = v.Loja.Cep,
                Fone = v.Loja.Telefone,
                Ie = v.Loja.InscricaoEstadual,
                Crt = crt
            },
            Dest = v.CpfCliente.Trim().Length == 0
                ? null
                : new DestNfce
                {
                    CpfCnpj = ChaveAcesso.SoNumeros(v.CpfCliente),
                    XNome = homolog ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL" : null
                },
            Itens = itens.Select(c => MontarItem(c, regimeNormal, homolog, v.Loja.Uf, v.RemoverEan)).ToList(),
            Total = total,
            Pagamentos = v.Formas.Select(MontarPagamento).ToList(),
            Troco = v.Troco,
            InfAdFisco = crt == 2 ? MensagemExcessoSublimite : null,
            InfCpl = MontarInfCpl(v, totTrib, totTribEst, total.VNf),
            PisCofinsDosItens = itens.Select(c => new PisCofinsDoItem(c.Fonte.Seq, c.VPis, c.VCofins)).ToList()
        };
        return ResultadoNfce.Ok(dados);
    }

    private static ItemNfce MontarItem(ItemCalc c, bool regimeNormal, bool homolog, string ufLoja, bool removerEan)
    {
        var it = c.Fonte;
        // Only a 13-character EAN is kept; anything else, or the flag to remove EANs, sends "SEM
        // GTIN".
        var gtin = !removerEan && it.CodEan.Length == 13 ? it.CodEan : "SEM GTIN";
        // CEST only goes with an NCM present and CST 60 or CSOSN 500.
        var cest = it.Ncm.Trim().Length > 0 && it.CstIcms.Trim() is "60" or "500" ? it.Cest : null;
        var impostos = new List<NodoXml> { MontarIcms(c, regimeNormal, ufLoja) };
        // Fora do regime normal, PIS e COFINS saem com base, alíquota e valor zerados.
        var pis = regimeNormal ? MontarPisCofins("PIS", it.CstPis, c.VBcPis, c.PPis, c.VPis) : MontarPisCofins("PIS", it.CstPis, 0, 0, 0);
        var cofins = regimeNormal ? MontarPisCofins("COFINS", it.CstCofins, c.VBcPis, c.PCofins, c.VCofins) : MontarPisCofins("COFINS", it.CstCofins, 0, 0, 0);
        if (pis != null)
        {
            impostos.Add(pis);
        }
        if (cofins != null)
        {
            impostos.Add(cofins);
        }
        if (c.TemIs)
        {
            impostos.Add(MontarIs(c));
        }
        if (c.TemIbsCbs)
        {
            impostos.Add(MontarIbsCbs(c));
        }
        return new ItemNfce
        {
            NItem = c.NItem,
            CProd = it.CodInterno.Trim().Length == 0 ? "CFOP9999" : it.CodInterno,
            CEan = gtin,
            XProd = homolog && c.NItem == 1
                ? "NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL"
                : Corta(it.Descricao, 120).Trim(),
            Ncm = it.Ncm,
            Cest = cest != null && cest.Length > 0 ? cest : null,
            CBenef = it.CodBeneficioFiscal.Length > 0 ? it.CodBeneficioFiscal : null,
            Cfop = it.Cfop,
            UCom = it.Unidade,
            QCom = it.Qtd,
            VUnCom = c.VUnCom,
            VProd = c.VProd,
            VDesc = c.VDesc > 0 ? c.VDesc : null,
            VOutro = c.VOutro > 0 ? c.VOutro : null,
            CProdAnp = it.FlgCombustivel ? it.CodigoAnp : null,
            DescAnp = it.FlgCombustivel ? it.DescricaoAnp : null,
            UfCons = it.FlgCombustivel ? ufLoja.Trim() : null,
            VTotTrib = c.VTotTrib,
            Impostos = impostos
        };
    }

    /// <summary>
    /// Grupo <c>&lt;ICMS&gt;</c> do NFe 4.00: um filho por CST (ICMS00, ICMS10, ICMS20, ICMS30,
    /// ICMS40, ICMS51, ICMS60, ICMS70, ICMS90) ou CSOSN (ICMSSN102/ICMSSN500).
    /// </summary>
    private static NodoXml MontarIcms(ItemCalc c, bool regimeNormal, string ufLoja)
    {
        if (!regimeNormal)
        {
            var csosn = c.Csosn == "500" ? "ICMSSN500" : "ICMSSN102";
            var cnNota = new[]
            {
                NodoXml.Tag("orig", ((int)c.Fonte.CodOrigem).ToString()),
                NodoXml.Tag("CSOSN", c.Csosn)
            };
            return NodoXml.Grupo("ICMS", [NodoXml.Grupo(csosn, cnNota)]);
        }

        var filhos = new List<NodoXml> { NodoXml.Tag("orig", ((int)c.Fonte.CodOrigem).ToString()), NodoXml.Tag("CST", c.CstIcms) };
        var nomeCst = c.CstIcms switch
        {
            "00" => "ICMS00",
            "10" => "ICMS10",
            "20" => "ICMS20",
            "30" => "ICMS30",
            "40" or "41" or "50" => "ICMS40",
            "51" => "ICMS51",
            "60" => "ICMS60",
            "70" => "ICMS70",
            _ => "ICMS90"
        };

        if (nomeCst is not ("ICMS40" or "ICMS60"))
        {
            // CST 10 and 70 with no modality default to modBC 0; for other CSTs a null modality
            // omits the tag.
            var modBc = c.ModBc ?? (c.CstIcms is "10" or "70" ? 0 : null);
            if (nomeCst == "ICMS51")
            {
                MontarIcms51(filhos, c, modBc, ufLoja);
            }
            else if (nomeCst == "ICMS90")
            {
                MontarIcms90(filhos, c, modBc);
            }
            else if (modBc is int mb && c.CstIcms != "30")
            {
                filhos.Add(NodoXml.Tag("modBC", mb.ToString()));
            }
            if (c.CstIcms is "00" or "20" or "10" or "70")
            {
                // CST 20 and 70 always carry pRedBC, even when zero.
                if (c.PRedBc > 0 || c.CstIcms is "20" or "70")
                {
                    filhos.Add(NodoXml.Tag("pRedBC", De4(c.PRedBc)));
                }
                filhos.Add(NodoXml.Tag("vBC", De2(c.VBc)));
                filhos.Add(NodoXml.Tag("pICMS", De4(c.PIcms)));
                filhos.Add(NodoXml.Tag("vICMS", De2(c.VIcms)));
            }
            // CST 10/30/70: a ST sai com alíquota e valor zerados.
            if (c.CstIcms is "10" or "30" or "70")
            {
                if (c.ModBcSt is int ms)
                {
                    filhos.Add(NodoXml.Tag("modBCST", ms.ToString()));
                }
                if (c.PRedBcSt > 0)
                {
                    filhos.Add(NodoXml.Tag("pRedBCST", De4(c.PRedBcSt)));
                }
                filhos.Add(NodoXml.Tag("vBCST", De2(c.VBcSt)));
                filhos.Add(NodoXml.Tag("pICMSST", De4(0)));
                filhos.Add(NodoXml.Tag("vICMSST", De2(0)));
            }
        }
        return NodoXml.Grupo("ICMS", [new NodoXml { Nome = nomeCst, Filhos = filhos }]);
    }

    /// <summary>
    /// ICMS51 (diferimento): modBC, pRedBC, vBC, pICMS, vICMSOp, pDif, vICMSDif e vICMS. Em RJ e PR
    /// os campos saem sempre, mesmo zerados; nas demais UFs só os que têm valor.
    /// </summary>
    private static void MontarIcms51(List<NodoXml> filhos, ItemCalc c, int? modBc, string ufLoja)
    {
        var uf = ufLoja.Trim().ToUpperInvariant();
        // For RJ and PR every ICMS51 field is emitted, zero or not.
        var qualificada = uf is "RJ" or "PR";
        if (modBc is int mb)
        {
            filhos.Add(NodoXml.Tag("modBC", mb.ToString()));
        }
        if (qualificada || c.PRedBc != 0)
        {
            filhos.Add(NodoXml.Tag("pRedBC", De4(c.PRedBc)));
        }
        if (qualificada || c.VBc != 0)
        {
            filhos.Add(NodoXml.Tag("vBC", De2(c.VBc)));
        }
        if (qualificada || c.PIcms != 0)
        {
            filhos.Add(NodoXml.Tag("pICMS", De4(c.PIcms)));
        }
        if (qualificada)
        {
            filhos.Add(NodoXml.Tag("vICMSOp", De2(0)));
            filhos.Add(NodoXml.Tag("pDif", De4(0)));
            filhos.Add(NodoXml.Tag("vICMSDif", De2(0)));
        }
        if (qualificada || c.VIcms != 0)
        {
            filhos.Add(NodoXml.Tag("vICMS", De2(c.VIcms)));
        }
    }

    /// <summary>ICMS90 (outras): só com base ou valor; modBC, vBC, pRedBC opcional, pICMS e vICMS.</summary>
    private static void MontarIcms90(List<NodoXml> filhos, ItemCalc c, int? modBc)
    {
        // ICMS90 with no base and no value leaves only orig and CST.
        if (c.VBc <= 0 && c.VIcms <= 0)
        {
            return;
        }
        filhos.Add(NodoXml.Tag("modBC", (modBc ?? 0).ToString()));
        filhos.Add(NodoXml.Tag("vBC", De2(c.VBc)));
        if (c.PRedBc != 0)
        {
            filhos.Add(NodoXml.Tag("pRedBC", De4(c.PRedBc)));
        }
        filhos.Add(NodoXml.Tag("pICMS", De4(c.PIcms)));
        filhos.Add(NodoXml.Tag("vICMS", De2(c.VIcms)));
    }

    /// <summary>
    /// CST de PIS/COFINS do cadastro: 1 a 9, 49 e 99 ficam como estão; qualquer outro valor vira 01.
    /// </summary>
    internal static int CstPisCofinsDoLegado(int cstDoCadastro) =>
        cstDoCadastro is >= 1 and <= 9 or 49 or 99 ? cstDoCadastro : 1;

    /// <summary>
    /// Grupo <c>&lt;PIS&gt;</c>/<c>&lt;COFINS&gt;</c>: CST 01/02 no Aliq, 03 no Qtde, 04–09 no NT e os
    /// demais no Outr. Com base, alíquota e valor zerados só emite grupo para os CST 04–09, 49 e 99.
    /// </summary>
    private static NodoXml? MontarPisCofins(string imposto, int cstDoCadastro, decimal vBc, decimal aliq, decimal valor)
    {
        var cst = CstPisCofinsDoLegado(cstDoCadastro);
        // Precedence groups as (cst < 4) or (cst > 9 and not 49/99): an all-zero PIS/COFINS with
        // CST 01–03 or any other outside 4–9, 49 and 99 emits no group.
        if (vBc == 0 && aliq == 0 && valor == 0 && cst is < 4 or > 9 and not (49 or 99))
        {
            return null;
        }
        var grupo = imposto == "PIS" ? "PIS" : "COFINS";
        var tagAliq = imposto == "PIS" ? "pPIS" : "pCOFINS";
        var tagValor = imposto == "PIS" ? "vPIS" : "vCOFINS";
        var nomeCst = cst switch
        {
            1 or 2 => grupo + "Aliq",
            3 => grupo + "Qtde",
            >= 4 and <= 9 => grupo + "NT",
            _ => grupo + "Outr"
        };
        var filhos = new List<NodoXml> { NodoXml.Tag("CST", cst.ToString("00")) };
        if (cst == 3)
        {
            // Por quantidade: base e alíquota em quantidade saem zeradas.
            filhos.Add(NodoXml.Tag("qBCProd", De4(0)));
            filhos.Add(NodoXml.Tag("vAliqProd", De4(0)));
            filhos.Add(NodoXml.Tag(tagValor, De2(valor)));
        }
        else if (!nomeCst.EndsWith("NT", StringComparison.Ordinal))
        {
            filhos.Add(NodoXml.Tag("vBC", De2(vBc)));
            filhos.Add(NodoXml.Tag(tagAliq, De4(aliq)));
            filhos.Add(NodoXml.Tag(tagValor, De2(valor)));
        }
        return NodoXml.Grupo(grupo, [new NodoXml { Nome = nomeCst, Filhos = filhos }]);
    }

    /// <summary>
    /// Grupo <c>&lt;IS&gt;</c> (Imposto Seletivo): CSTIS, cClassTribIS, vBCIS, pIS, uTrib/qTrib
    /// quando houver unidade ou quantidade, e vIS.
    /// </summary>
    private static NodoXml MontarIs(ItemCalc c)
    {
        var filhos = new List<NodoXml>
        {
            NodoXml.Tag("CSTIS", "000"),
            NodoXml.Tag("cClassTribIS", c.Fonte.ClassTrib),
            NodoXml.Tag("vBCIS", De2(c.VBcIs)),
            NodoXml.Tag("pIS", De2(c.Fonte.AliqIs))
        };
        // uTrib is added when there is a unit or a positive quantity, so it can go out empty;
        // qTrib only with non-zero quantity.
        if (c.Fonte.Unidade.Length > 0 || c.Fonte.Qtd > 0)
        {
            filhos.Add(NodoXml.Tag("uTrib", c.Fonte.Unidade));
            if (c.Fonte.Qtd != 0)
            {
                filhos.Add(NodoXml.Tag("qTrib", De4(c.Fonte.Qtd)));
            }
        }
        filhos.Add(NodoXml.Tag("vIS", De2(c.VIs)));
        return new NodoXml { Nome = "IS", Filhos = filhos };
    }

    /// <summary>
    /// Grupo <c>&lt;IBSCBS&gt;</c>: CST + cClassTrib e, fora dos CST 400/410/550, o gIBSCBS com a base,
    /// os grupos de alíquota do IBS estadual, municipal e da CBS e o vIBS.
    /// </summary>
    private static NodoXml MontarIbsCbs(ItemCalc c)
    {
        var it = c.Fonte;
        var filhos = new List<NodoXml> { NodoXml.Tag("CST", c.CstIbsCbs), NodoXml.Tag("cClassTrib", it.ClassTrib) };
        if (c.CstIbsCbs is not ("400" or "410" or "550"))
        {
            var gIbsCbs = new[]
            {
                NodoXml.Tag("vBC", De2(c.VBcIbs)),
                GrupoAliquota("gIBSUF", "pIBSUF", "vIBSUF", it.AliqIbsEstadual, it.PercReducaoAliquota, c.VIbsUf),
                GrupoAliquota("gIBSMun", "pIBSMun", "vIBSMun", it.AliqIbsMunicipal, it.PercReducaoAliquota, c.VIbsMun),
                NodoXml.Tag("vIBS", De2(c.VIbsUf + c.VIbsMun)),
                GrupoAliquota("gCBS", "pCBS", "vCBS", it.AliqCbs, it.PercReducaoAliquota, c.VCbs)
            };
            filhos.Add(NodoXml.Grupo("gIBSCBS", gIbsCbs));
        }
        return new NodoXml { Nome = "IBSCBS", Filhos = filhos };
    }

    /// <summary>
    /// Grupo de alíquota do IBS/CBS; com redução leva o gRed (pRedAliq e pAliqEfet).
    /// </summary>
    private static NodoXml GrupoAliquota(string grupo, string tagAliq, string tagValor, decimal aliq, decimal percReducao, decimal valor)
    {
        var filhos = new List<NodoXml> { NodoXml.Tag(tagAliq, De4(aliq)) };
        if (percReducao > 0)
        {
            filhos.Add(NodoXml.Grupo("gRed", [
                NodoXml.Tag("pRedAliq", De4(percReducao)),
                NodoXml.Tag("pAliqEfet", De4(R2(aliq * (decimal.One - percReducao / 100))))
            ]));
        }
        filhos.Add(NodoXml.Tag(tagValor, De2(valor)));
        return new NodoXml { Nome = grupo, Filhos = filhos };
    }

    /// <summary>
    /// Totais de IBS/CBS: vBCIBSCBS e, quando houver valor, gIBS (gIBSUF, gIBSMun, vIBS) e gCBS,
    /// com diferimento, devolução e crédito presumido zerados.
    /// </summary>
    private static IReadOnlyList<NodoXml> MontarIbsCbsTot(decimal vBcIbsCbs, decimal vIbsUf, decimal vIbsMun, decimal vCbs)
    {
        var filhos = new List<NodoXml> { NodoXml.Tag("vBCIBSCBS", De2(vBcIbsCbs)) };
        var vIbs = vIbsUf + vIbsMun;
        // gIBS and gCBS only appear when their totals are positive.
        if (vIbs > 0)
        {
            filhos.Add(NodoXml.Grupo("gIBS",
            [
                NodoXml.Grupo("gIBSUF", [NodoXml.Tag("vDif", "0.00"), NodoXml.Tag("vDevTrib", "0.00"), NodoXml.Tag("vIBSUF", De2(vIbsUf))]),
                NodoXml.Grupo("gIBSMun", [NodoXml.Tag("vDif", "0.00"), NodoXml.Tag("vDevTrib", "0.00"), NodoXml.Tag("vIBSMun", De2(vIbsMun))]),
                NodoXml.Tag("vIBS", De2(vIbs)),
                NodoXml.Tag("vCredPres", "0.00"),
                NodoXml.Tag("vCredPresCondSus", "0.00")
            ]));
        }
        if (vCbs > 0)
        {
            filhos.Add(NodoXml.Grupo("gCBS", [NodoXml.Tag("vDif", "0.00"), NodoXml.Tag("vDevTrib", "0.00"), NodoXml.Tag("vCBS", De2(vCbs)), NodoXml.Tag("vCredPres", "0.00"), NodoXml.Tag("vCredPresCondSus", "0.00")]));
        }
        return filhos;
    }

    /// <summary>
    /// detPag: meio de pagamento (tPag) pela forma do PDV; cartões e pagamento com NSU levam os dados
    /// de integração (tpIntegra, CNPJ da credenciadora, bandeira e autorização).
    /// </summary>
    private static PagamentoNfce MontarPagamento(FormaFiscal f)
    {
        var comNsu = f.NumTransacao.Trim().Length > 0;
        // Form 10 becomes 17 with a transaction number, otherwise 20; unknown forms fall back to
        // 01.
        var tPag = f.TpoForma switch
        {
            0 => "01",
            1 => "02",
            2 => "03",
            3 => "04",
            5 or 8 => "05",
            4 or 6 or 7 => "99",
            10 => comNsu ? "17" : "20",
            17 => "17",
            _ => "01"
        };
        // Forms 2, 3 and 17 are always cards; form 10 only with an NSU. Without an NSU a card goes
        // out as tpIntegra 2 with no processor, brand or authorization.
        var card = f.TpoForma is 2 or 3 or 17 || f.TpoForma == 10 && comNsu;
        return new PagamentoNfce
        {
            TPag = tPag,
            XPag = f.TpoForma is 4 or 6 or 7 ? f.DesForma + "  " + f.DtaVencimento.ToString("dd/MM/yyyy") : null,
            VPag = R2(f.ValRecebido),
            TpIntegra = card ? (comNsu ? 1 : 2) : null,
            CnpjCredenciadora = card && comNsu && f.CnpjAdministradora.Length > 0 ? f.CnpjAdministradora : null,
            TBand = card && comNsu && f.TBand.Trim().Length == 2 ? f.TBand.Trim() : null,
            CAut = card && comNsu ? f.NumTransacao : null
        };
    }

    /// <summary>
    /// Informações complementares: endereço do PROCON da UF, valor aproximado dos tributos (IBPT)
    /// e a informação complementar da venda.
    /// </summary>
    private static string MontarInfCpl(VendaFiscal v, decimal tribFed, decimal tribEst, decimal vNf)
    {
        var procon = v.Loja.Uf.Trim() switch
        {
            "MT" => "PROCON-MT: Av. Hist. Rubens de Mendonça (Av. do CPA), nº 917,;Bairro Araés, Ed. Executive Center, CEP 78008-000. Fone: 151;",
            "PB" => "PROCON PB - PARQUE SOLON DE LUCENA 234;CENTRO - CEP 58013-131 TELEFONE 83 32186959 OU DISQUE 151;",
            "PR" => "PROCON/PR-www.pr.gov.br/procon (0800)41-1512;R. Alameda Cabral, 184, Centro, Curitiba/PR;CEP 80410-210, FAX(41)3219-7400;",
            "RJ" => "PROCON-RJ: tel. 151, end. Av. Rio Branco, 25 - 5º andar, Centro/RJ;CODECON: tel. 0800 282 7060, end. R. da Alfândega, 8 - Centro/RJ;",
            "RN" => "PROCON Natal R. Seridó, 355 - Petrópolis;Natal/RN-Fones:(84)3232-9050/9051;",
            "DF" => "PROCON DF-SCS VENANCIO 2000 BL B-60 SALA 240 TELEFONE: 151;",
            _ => ""
        };
        // The IBPT source shown is from the last item that has one; with none, the source fields
        // come out empty.
        var ibpt = v.Itens.Select(i => i.Ibpt).LastOrDefault(i => i != null);
        // Percentages are over vNF, guarded against zero. Example: 12.50 federal on 100.00 gives
        // 12,50%.
        var pFed = vNf != 0 ? tribFed / vNf * 100 : 0;
        var pEst = vNf != 0 ? tribEst / vNf * 100 : 0;
        var mensagemIbpt = "Val.Aprox.Impostos Fed R$" + tribFed.ToString("#,##0.00", PtBr) + "(" + pFed.ToString("#,##0.00", PtBr) + "%);" +
            "Val.Aprox.Impostos Est R$" + tribEst.ToString("#,##0.00", PtBr) + "(" + pEst.ToString("#,##0.00", PtBr) + "%);" +
            "Fonte: " + ibpt?.Fonte + " " + ibpt?.Chave + " " + ibpt?.Versao;
        // The parts are joined with ";" even when the PROCON text is empty for the UF.
        return procon + ";" + mensagemIbpt + ";" + v.InfoComplementar;
    }

    /// <summary>Cadastro TpoRegime → CRT.</summary>
    internal static int Crt(int tpoRegime) => tpoRegime switch { 0 or 1 => 1, 2 => 4, 6 => 2, _ => 3 };

    /// <summary>Descrição do regime da loja para a mensagem de CST fora do regime.</summary>
    private static string RegimePeloCst(int tpoRegime) => tpoRegime switch
    {
        3 or 4 => "A loja está no regime normal",
        6 => "A loja está no Simples Nacional com excesso de sublimite, que destaca o ICMS pelo CST do regime normal,",
        5 => "A loja está como Produtor Rural (regime normal)",
        -1 => "A loja está como Pessoa Física (a NFC-e sai no regime normal)",
        _ => $"A loja está com o regime {tpoRegime} (a NFC-e sai no regime normal)"
    };

    private static readonly HashSet<string> CstsRegimeNormal = ["0", "00", "10", "20", "30", "40", "41", "50", "51", "60", "61", "70", "90"];
    private static readonly HashSet<string> CsosnsSimples = ["102", "103", "300", "400", "500"];

    /// <summary>
    /// Modalidade de BC do cadastro para o <c>modBC</c>: -1 e 3 viram 3, 0–2 ficam como estão e
    /// qualquer outro valor vira 0.
    /// </summary>
    private static int ModBc(int tpoCalculo) => tpoCalculo switch { -1 or 3 => 3, 0 or 1 or 2 => tpoCalculo, _ => 0 };

    /// <summary>
    /// Modalidade de BC da ST para o <c>modBCST</c>: -1 e 3 viram 6, 0 vira 4, 1 vira 5 e qualquer
    /// outro valor vira 0.
    /// </summary>
    private static int ModBcSt(int tpoCalculo) => tpoCalculo switch { -1 or 3 => 6, 0 => 4, 1 => 5, _ => 0 };

    /// <summary>
    /// Alíquota efetiva sob o percentual de redução; sem redução devolve a alíquota cheia.
    /// </summary>
    private static decimal AliqEfetiva(decimal aliq, decimal percReducao) =>
        percReducao > 0 ? R2(aliq * (decimal.One - percReducao / 100)) : aliq;

    private static string Corta(string texto, int tamanho) => texto.Length > tamanho ? texto.Substring(0, tamanho) : texto;

    /// <summary>
    /// All 2-decimal money rounding goes through RoundAbnt, so amounts here and in the XML round
    /// the same way.
    /// </summary>
    private static decimal R2(decimal valor) => RoundAbnt.Arredondar(valor, 2);

    private static string De2(decimal v) => GeradorNfceXml.De2(v);

    /// <summary>4 casas decimais, pela mesma regra do <see cref="GeradorNfceXml.De4"/>.</summary>
    private static string De4(decimal v) => GeradorNfceXml.De4(v);

    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>cClassTrib que levam o grupo IS.</summary>
    private static readonly HashSet<string> ClassTribComIs = ["000001", "000040", "000060", "000050"];

    /// <summary>Valores calculados de um item da nota.</summary>
    private sealed class ItemCalc
    {
        public required ItemFiscal Fonte { get; init; }
        public required int NItem { get; init; }
        public decimal VUnCom, VProd, VDesc, VOutro;
        public int? ModBc, ModBcSt;
        public decimal PRedBc, PRedBcSt;
        public decimal VBc, VBcSt;
        public decimal PIcms, VIcms;
        public decimal VBcPis, PPis, VPis;
        public decimal PCofins, VCofins;
        public string CstIcms = "", Csosn = "", CstIbsCbs = "";
        /// <summary>IS (Imposto Seletivo): valores default (false/0) quando o item não leva o IS.</summary>
        public bool TemIs;
        public decimal VBcIs, VIs;
        /// <summary>IBS/CBS: valores default (false/0) quando a loja não está na reforma tributária.</summary>
        public bool TemIbsCbs;
        public decimal VBcIbs, VIbsUf, VIbsMun, VCbs;
        /// <summary>Valor aproximado dos tributos do item (IBPT); null sem tributo.</summary>
        public decimal? VTotTrib;
    }
}
