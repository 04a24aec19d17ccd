namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Identificação da NF-e (infNFe/ide), com <c>dhEmi</c> (data + hora com fuso).
/// </summary>
public sealed record IdentificacaoNfe(
    int CUf,
    long NumNF,
    int Serie,
    int CNf,
    DateTimeOffset DhEmi,
    int TpAmb,
    string VerProc,
    string CnpjEmitente)
{
    /// <summary>Chave de acesso (44 dígitos), montada pelo código da UF + data de emissão + CNPJ emitente + mod 55 + série + número + tpEmis 1 + CNF.</summary>
    public string Chave => ChaveAcesso.Montar(
        CUf,
        DhEmi.DateTime,
        CnpjEmitente,
        55,
        Serie,
        NumNF,
        1,
        CNf);
}
