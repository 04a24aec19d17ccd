/*
 * Immutable record holding one line item's codes, texts and decimal amounts, with value-based
 * equality and no logic of its own.
 */
namespace Pdv.Perifericos;

public sealed record ItemDanfe(
    string Codigo,
    string Descricao,
    string Ncm,
    string OrigemCst,
    bool Csosn,
    string Cfop,
    string Unidade,
    decimal Quantidade,
    decimal Unitario,
    decimal VDesc,
    decimal VProd,
    decimal VBc,
    decimal VIcms,
    decimal VIpi,
    decimal PIcms,
    decimal PIpi);
