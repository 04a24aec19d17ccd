namespace Pdv.Fiscal;

/// <summary>Venda pronta para o XML da nota.</summary>
public sealed class VendaFiscal
{
    public required LojaFiscal Loja { get; init; }
    public IReadOnlyList<ItemFiscal> Itens { get; set; }
    public IReadOnlyList<FormaFiscal> Formas { get; set; }
    public decimal TotalDesconto { get; set; }
    public decimal TotalAcrescimo { get; set; }
    /// <summary>
    /// Change defaults to zero when it is not set.
    /// </summary>
    public decimal Troco { get; set; }
    /// <summary>true = unitário comercial calculado a partir do VProd do item.</summary>
    public bool UnitarioComercialPeloVProd { get; set; } = false;
    /// <summary>
    /// Grava cEAN/cEANTrib como "SEM GTIN"; default false.
    /// </summary>
    public bool RemoverEan { get; set; } = false;
    public string CpfCliente { get; init; } = "";
    public string InfoComplementar { get; set; } = "";
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public int IndPres { get; set; } = 1;
}

/// <summary>Emitente da venda.</summary>
public sealed class LojaFiscal
{
    /// <summary>CNPJ normalizado (só dígitos).</summary>
    public required string Cnpj { get; init; }
    public required string RazaoSocial { get; init; }
    public string Fantasia { get; init; } = "";
    public required string Endereco { get; init; }
    public required string NumEndereco { get; init; }
    public required string Bairro { get; init; }
    public required int CodIbgeCidade { get; init; }
    public required string Cidade { get; init; }
    public required string Uf { get; init; }
    /// <summary>Normalizado (só dígitos); zero quando o campo chegou vazio.</summary>
    public required int Cep { get; init; }
    public string Complemento { get; init; } = "";
    public string Telefone { get; init; } = "";
    public required int TpoRegime { get; init; }
    public required string InscricaoEstadual { get; init; }
    /// <summary>Loja na reforma tributária — decide gIBSCBS no item da NFC-e.</summary>
    public required bool FlgReformaTributaria { get; init; }
}

/// <summary>Item da venda com os campos fiscais de ITENS_STK_FISCAL/ITENS_STK/PRODUTOS.</summary>
public sealed class ItemFiscal
{
    public int Seq { get; init; }
    /// <summary>
    /// cProd is the internal code, not the EAN.
    /// </summary>
    public required string CodInterno { get; init; }   // ERP: ITEM — o cProd da nota é o código interno
    public required string Descricao { get; init; }
    public string CodEan { get; init; } = "";
    public string Ncm { get; init; } = "";
    public string Cest { get; init; } = "";
    public string CodBeneficioFiscal { get; init; } = "";
    public required string Cfop { get; init; }
    /// <summary>Unidade de venda, usada em uCom e uTrib.</summary>
    public string Unidade { get; init; } = "";
    public required decimal Qtd { get; init; }
    /// <summary>
    /// Unit price; multiplied by Qtd it gives the gross value of the item.
    /// </summary>
    public required decimal ValVendaBruto { get; init; }   // VAL_VENDA (× qtd é o bruto do item)
    /// <summary>
    /// Holds the item total that VProd is taken from, with two decimal places.
    /// </summary>
    public required decimal ValTotalItem { get; init; }    // VAL_VENDA total — origem do VProd (com duas casas)
    public decimal ValDescontoItem { get; init; }          // desconto do próprio item
    /// <summary>
    /// This item's share of the sale discount, written as vDesc; the item's own discount is
    /// ValDescontoItem.
    /// </summary>
    public decimal ValDescontoVenda { get; init; }         // desconto da venda rateado (vDesc)
    /// <summary>
    /// This item's share of the sale surcharge, written as vOutro.
    /// </summary>
    public decimal ValAcrescimoVenda { get; init; }        // acréscimo da venda rateado (vOutro)
    /// <summary>
    /// Raw origin code as stored on the product.
    /// </summary>
    public int CodOrigem { get; init; }                    // PRODUTOS.COD_ORIGEM cru
    public string CstIcms { get; init; } = "";             // ITENS_STK_FISCAL.CST_ICMS
    /// <summary>
    /// Minus one means the item had no row in ITENS_STK_FISCAL; zero is a real value.
    /// </summary>
    public int TpoCalculoIcms { get; init; } = -1;         // ITENS_STK_FISCAL.TPO_CALCULO_ICMS (-1 = sem linha)
    public decimal AliqIcms { get; init; }                 // ITENS_STK_FISCAL.ALIQ_ICMS
    public decimal PerReducaoBc { get; init; }             // ITENS_STK_FISCAL.PER_REDUCAO_BC
    /// <summary>
    /// Minus one means there is no ICMS ST calculation type for the item.
    /// </summary>
    public int TpoCalculoIcmsSt { get; init; } = -1;       // ITENS_STK_FISCAL.TPO_CALCULO_ICMSST
    public decimal PerReducaoBcSt { get; init; }           // ITENS_STK_FISCAL.PER_REDUCAO_BC_ST
    public int CstPis { get; init; }                       // ITENS_STK_FISCAL.CST_PIS
    public decimal AliqPis { get; init; }                  // ITENS_STK_FISCAL.ALIQ_PIS
    public int CstCofins { get; init; }                    // ITENS_STK_FISCAL.CST_COFINS
    public decimal AliqCofins { get; init; }               // ITENS_STK_FISCAL.ALIQ_COFINS
    public bool ExcluiIcmsBasePisCofins { get; init; }     // ITENS_STK_FISCAL.EXCLUI_ICMS_BASE_PIS_COFINS
    public string ClassTrib { get; init; } = "";           // ITENS_STK_FISCAL.COD_CLASSIFICACAO_TRIBUTARIA
    public string CstIbsCbs { get; init; } = "";           // ITENS_STK_FISCAL.CST_IBS_CBS
    public decimal AliqIbsEstadual { get; init; }          // ITENS_STK_FISCAL.ALIQ_IBS_ESTADUAL
    public decimal AliqIbsMunicipal { get; init; }         // ITENS_STK_FISCAL.ALIQ_IBS_MUNICIPAL
    public decimal AliqCbs { get; init; }                  // ITENS_STK_FISCAL.ALIQ_CBS
    public decimal AliqIs { get; init; }                   // ITENS_STK_FISCAL.ALIQ_IS
    public decimal PercReducaoAliquota { get; init; }      // ITENS_STK_FISCAL.PERC_REDUCAO_ALIQUOTA
    public bool FlgCombustivel { get; init; }              // PRODUTOS.FLG_COMBUSTIVEL
    public int CodigoAnp { get; init; }                    // PRODUTOS.CODIGO_ANP (cProdANP)
    public string DescricaoAnp { get; init; } = "";        // PRODUTOS.DESCRICAO_ANP
    /// <summary>
    /// Null when the item has no approximate tax percentages.
    /// </summary>
    public IbptItem? Ibpt { get; init; }                    // tributos aproximados (IBPT); null quando não há
}

/// <summary>Percentuais aproximados de tributos (IBPT) do item.</summary>
public sealed record IbptItem(decimal PercNacional, decimal PercImportado, decimal PercEstadual,
                              string Chave, string Versao, string Fonte);

/// <summary>Uma forma de pagamento da venda.</summary>
public sealed class FormaFiscal
{
    /// <summary>
    /// Written as tPag.
    /// </summary>
    public required int TpoForma { get; init; }        // tPag
    /// <summary>
    /// Informative only; the payment type comes from TpoForma.
    /// </summary>
    public string DesForma { get; init; } = "";        // só informativo
    public required decimal ValRecebido { get; init; }
    public string NumTransacao { get; init; } = "";
    public DateTime DtaVencimento { get; init; }
    /// <summary>
    /// Empty when neither the TEF requester CNPJ nor the acquirer CNPJ exists.
    /// </summary>
    public string CnpjAdministradora { get; init; } = "";  // TEF: cnpjReq, senão cnpjAde, senão ""
    public string TBand { get; init; } = "";           // bandeira do cartão (tBand)
}

/// <summary>Parâmetros de emissão da nota.</summary>
public sealed class ParametrosEmissao
{
    public required int Serie { get; init; }
    public required long NNf { get; init; }
    public required int CNf { get; init; }
    public required DateTimeOffset DhEmi { get; init; }
    public required int TpAmb { get; init; }
    /// <summary>
    /// 1 is normal issuance and 9 is offline contingency.
    /// </summary>
    public int TpEmis { get; init; } = 1;   // 1 normal; 9 contingência offline
    /// <summary>
    /// Contingency time, used together with XJust.
    /// </summary>
    public DateTimeOffset? DhCont { get; init; }
    public string? XJust { get; init; }                    // justificativa da contingência
    public required string VerProc { get; init; }
}
