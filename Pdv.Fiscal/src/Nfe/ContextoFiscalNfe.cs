/*
 * Immutable records hold NF-e data. A positional context record bundles a certificate, a store, a
 * list of operation natures, a client, rules, a long-keyed string map and an Ibpt value. The other
 * records expose init-only properties, so their values are fixed once built and instances compare
 * by value.
 */
using System.Collections.Generic;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// The generated constructor requires all seven values and turns each one into an init-only
/// property.
/// </summary>
public sealed record ContextoFiscalNfe(
    CertificadoErpNfe Certificado,
    LojaErpNfe Loja,
    IReadOnlyList<NaturezaOperacaoNfe> Naturezas,
    ClienteErpNfe Cliente,
    RegrasFiscaisNfe Regras,
    IReadOnlyDictionary<long, string> Cfops,
    IbptNfe Ibpt);

public sealed record CertificadoErpNfe
{
    public long CodCertificado { get; init; }

    public int NumSerie { get; init; }

    public long NumPrevisto { get; init; }

    public int TpAmb { get; init; }

    /// <summary>
    /// Text properties default to an empty string, so an unset value is never null.
    /// </summary>
    public string TpoCertificado { get; init; } = "";

    public string TpoCodigoProd { get; init; } = "";

    public bool FlgDestacaEanNfe { get; init; }
}

public sealed record LojaErpNfe
{
    public bool FlgExcluiTitulo { get; init; }

    public string NumCnpjContador { get; init; } = "";

    public double ValAliqSimples { get; init; }

    public double ValAliqRetencaoIr { get; init; }

    public int TpoRegime { get; init; }

    public bool FlgReformaTributaria { get; init; }

    public bool FlgModuloSatNfceNfe { get; init; }

    public string Uf { get; init; } = "";

    public int CodIbge { get; init; }

    public string Cnpj { get; init; } = "";

    public string Ie { get; init; } = "";
}

public sealed record NaturezaOperacaoNfe
{
    public long CodNatureza { get; init; }

    /// <summary>
    /// Unlike CodNatureza, this is nullable, so a missing value stays distinct from zero.
    /// </summary>
    public long? IdInterno { get; init; }

    public string DesNatureza { get; init; } = "";

    public string TpoOperacao { get; init; } = "";
}
