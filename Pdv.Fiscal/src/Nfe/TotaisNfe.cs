namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Totalizadores da NF-e (tag "total" da NF-e).
/// </summary>
public sealed record TotaisNfe
{
    /// <summary>
    /// Total da base de cálculo do ICMS (soma da base dos itens).
    /// </summary>
    public double ValTotal { get; init; }

    /// <summary>
    /// Total da nota fiscal (base menos descontos).
    /// </summary>
    public double ValVnf { get; init; }

    /// <summary>
    /// Total de descontos nos itens.
    /// </summary>
    public double ValDesconto { get; init; }

    /// <summary>
    /// Valor do frete.
    /// </summary>
    public double ValFrete { get; init; }

    /// <summary>
    /// Valor do seguro.
    /// </summary>
    public double ValSeguro { get; init; }

    /// <summary>
    /// Valor de outras despesas acessórias.
    /// </summary>
    public double ValAcrescimo { get; init; }

    /// <summary>
    /// Vlr. Base de Cálculo do ICMS (tag "vBC").
    /// </summary>
    public double ValVbc { get; init; }

    /// <summary>
    /// Valor do ICMS destacado.
    /// </summary>
    public double ValIcms { get; init; }

    /// <summary>
    /// Valor do ICMS desonerado.
    /// </summary>
    public double ValIcmsDesonerado { get; init; }

    /// <summary>
    /// Vlr. Base de Cálculo do ICMS ST.
    /// </summary>
    public double ValVbcSt { get; init; }

    /// <summary>
    /// Valor do ICMS ST.
    /// </summary>
    public double ValIcmsSt { get; init; }

    /// <summary>
    /// Valor total da substituição tributária.
    /// </summary>
    public double ValSt { get; init; }

    /// <summary>
    /// Valor do IPI.
    /// </summary>
    public double ValIpi { get; init; }

    /// <summary>
    /// Valor do PIS.
    /// </summary>
    public double ValPis { get; init; }

    /// <summary>
    /// Valor do COFINS.
    /// </summary>
    public double ValCofins { get; init; }

    /// <summary>
    /// Valor do Fundo de Combate à Pobreza (FCP).
    /// </summary>
    public double ValFcp { get; init; }

    /// <summary>
    /// Valor da Base de Cálculo do FCP retido por Substituição Tributária.
    /// </summary>
    public double ValVbcFcpSt { get; init; }

    /// <summary>
    /// Valor do FCP retido por Substituição Tributária.
    /// </summary>
    public double ValFcpSt { get; init; }

    /// <summary>
    /// Valor do FCP da UF destinatária (vFCPUFDest) — EC 87/2015.
    /// </summary>
    public double ValFcpUfDest { get; init; }

    /// <summary>
    /// Valor do ICMS interestadual para UF destino (vICMSUFDest) — EC 87/2015.
    /// </summary>
    public double ValIcmsUfDest { get; init; }

    /// <summary>
    /// Valor do ICMS interestadual para UF remetente (vICMSUFRemet) — EC 87/2015.
    /// </summary>
    public double ValIcmsUfRemet { get; init; }

    /// <summary>
    /// Percentual do ICMS interestadual para a UF de destino.
    /// </summary>
    public double ValPicmsDest { get; init; }

    /// <summary>
    /// Percentual do ICMS interestadual partilhado.
    /// </summary>
    public double ValPicmsInter { get; init; }

    /// <summary>
    /// vBCICMSMonoRet — BC do ICMS monofásico retido anteriormente.
    /// </summary>
    public double ValBcMonoRet { get; init; }

    /// <summary>
    /// vICMSMonoRet — Valor do ICMS monofásico retido anteriormente.
    /// </summary>
    public double ValVicmsMonoRet { get; init; }

    /// <summary>
    /// Valor percentual da alíquota interestadual utilizada.
    /// </summary>
    public double ValAliqInterestadual { get; init; }

    /// <summary>
    /// Valor percentual da alíquota interna da UF de destino.
    /// </summary>
    public double ValAliqInternoDest { get; init; }

    /// <summary>
    /// Valor total de DIFAL UF destino (SN).
    /// </summary>
    public double ValTotalSimplesNacional { get; init; }

    /// <summary>
    /// Soma dos valores dos produtos (vProd).
    /// </summary>
    public double VProd { get; init; }

    /// <summary>
    /// Soma dos descontos dos produtos (vDesc).
    /// </summary>
    public double VDesc { get; init; }

    /// <summary>
    /// Soma de outras despesas acessórias (vOutro).
    /// </summary>
    public double VOutro { get; init; }

    /// <summary>
    /// Valor estimado dos totais de tributos (vTotTrib).
    /// </summary>
    public double VTotTrib { get; init; }

    /// <summary>
    /// Valor da Nota Fiscal após IBS/CBS (vNFTot).
    /// </summary>
    public double? VNfTot { get; set; }

    /// <summary>
    /// Valor da base de cálculo do IBS e da CBS (vBCIBSCBS).
    /// </summary>
    public double VBcIbsCbs { get; set; }

    /// <summary>
    /// Valor total do IBS estadual (vIBSUF).
    /// </summary>
    public double VIbsUf { get; set; }

    /// <summary>
    /// Valor total do IBS municipal (vIBSMun).
    /// </summary>
    public double VIbsMun { get; set; }

    /// <summary>
    /// Valor total do IBS (vIBS).
    /// </summary>
    public double VIbs { get; set; }

    /// <summary>
    /// Valor total da CBS (vCBS).
    /// </summary>
    public double VCbs { get; set; }

    /// <summary>
    /// Somatório dos valores pagos (vPag).
    /// </summary>
    public double ValTotalPago { get; init; }

    /// <summary>
    /// Ajuste de resíduos de arredondamento somado ao vProd do item auxiliar.
    /// </summary>
    public double ValAjusteResiduo { get; init; }

    /// <summary>
    /// Número do item auxiliar ao qual o ajuste de resíduo foi somado.
    /// </summary>
    public int NItemAjusteResiduo { get; init; }
}
