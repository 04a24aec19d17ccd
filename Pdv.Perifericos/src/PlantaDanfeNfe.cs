/*
 * Holds the whole layout of the DANFE on an A4 sheet of 595 × 842 pt. The plain constants give the
 * margins and the absolute tops of each block inside the usable area. Each CaixaDanfeNfe field
 * gives a box relative to the top of its own block, so a box's page position is its block top plus
 * its Y. The grouped lists and Caixas expose those boxes by block or by name.
 * PaginacaoDanfeNfe.Repartir reads the item tops, the capacities, SobraContinuacao and Folga to
 * split items and continuation lines across sheets.
 */
using SkiaSharp;

namespace Pdv.Perifericos;

// Geometria do DANFE em pontos: margens da folha, topos dos blocos e as caixas de cada quadro,
// medidas a partir do topo do próprio bloco. A pintura e a paginação leem só daqui.
internal static class PlantaDanfeNfe
{
    // ---------------- Folha A4 e margens ----------------
    public const float MargemEsquerdaPt = 14f;
    /// <summary>
    /// Top and bottom margins are both 14 pt, so the usable height below works out to 842 − 14 − 14
    /// = 814 pt.
    /// </summary>
    public const float MargemTopoPt = 14f;
    /// <summary>
    /// The right margin is 2 pt wider than the left one, so the usable width is 595 − 14 − 16 = 565
    /// pt.
    /// </summary>
    public const float MargemDireitaPt = 16f;
    public const float MargemBasePt = 14f;

    /// <summary>
    /// CanhotoNfe ends at 478 + 87 = 565 and CanhotoPicote at 1 + 564 = 565, so both reach exactly
    /// this width.
    /// </summary>
    public const float LarguraUtilPt = 595f - MargemEsquerdaPt - MargemDireitaPt;
    /// <summary>
    /// Repartir uses these 814 pt as the base of the continuation section when the last sheet is
    /// not the first. It also uses them as the limit of each continuation-only sheet.
    /// </summary>
    public const float AlturaUtilPt = 842f - MargemTopoPt - MargemBasePt;

    // ---------------- Bloco fixo de cima ----------------
    public const float TopoCanhoto = 0f;
    /// <summary>
    /// 41 is the canhoto's full height: CanhotoRecebimento (21) plus CanhotoDataEmissao (20).
    /// CanhotoPicote sits at Y 41.
    /// </summary>
    public const float TopoEmitente = 41f;
    /// <summary>
    /// The emitente block starts at 41 and is AlturaEmitente (151) tall, so the destinatário starts
    /// at 41 + 151 = 192.
    /// </summary>
    public const float TopoDestinatario = 192f;
    /// <summary>
    /// The lowest destinatário boxes start at Y 59 and are 24 tall, so they end 83 pt down; 192 +
    /// 83 = 275.
    /// </summary>
    public const float TopoFatura = 275f;
    /// <summary>
    /// This leaves 40 pt for the fatura block, whose grade ends at 9 + 28 = 37 inside it.
    /// </summary>
    public const float TopoEntrega = 315f;
    /// <summary>
    /// The entrega block is 88 pt tall; its last row of boxes ends at 59 + 24 = 83.
    /// </summary>
    public const float TopoImposto = 403f;
    /// <summary>
    /// The imposto block is 60 pt tall; its second row ends at 34 + 24 = 58.
    /// </summary>
    public const float TopoTransporte = 463f;
    /// <summary>
    /// 545 − 463 = 82, which is exactly where the third transporte row ends (58 + 24).
    /// </summary>
    public const float TopoCabecalhoItens = 545f;
    /// <summary>
    /// 545 + AlturaCabecalhoItens (29) = 574. Repartir starts first-sheet items here, plus any
    /// deslocamentoPt.
    /// </summary>
    public const float TopoItens = 574f;
    /// <summary>
    /// First-sheet items stop here. Rodapé boxes reach 11 + 93 = 104 pt below this top, to 810,
    /// inside the 814 pt usable height. Repartir also uses this value as the base for continuation
    /// lines when the last sheet is the first.
    /// </summary>
    public const float TopoRodape = 706f;

    /// <summary>
    /// The emitente block's lowest boxes, the inscrição row, start at Y 127 and are 24 tall, ending
    /// at 151.
    /// </summary>
    public const float AlturaEmitente = 151f;
    /// <summary>
    /// ItensFaixa starts at Y 12 and is 17 tall, so the items header ends 29 pt below its top.
    /// </summary>
    public const float AlturaCabecalhoItens = 29f;

    // ---------------- Cabeçalho e itens da continuação ----------------
    public const float TopoCabecalhoItensSeguintes = 151f;
    /// <summary>
    /// The continuation header starts at 151, the same value as AlturaEmitente. Items follow at 151
    /// + 29 = 180. Repartir places continuation-only sheets at the header top, 151, and not at 180.
    /// </summary>
    public const float TopoItensSeguintes = TopoCabecalhoItensSeguintes + AlturaCabecalhoItens;

    // Espaço para itens: na primeira folha até o rodapé; nas seguintes até a base da área útil.
    public const float CapacidadeItensFolha1 = TopoRodape - TopoItens;
    /// <summary>
    /// Worked values: 706 − 574 = 132 pt on the first sheet and 814 − 180 = 634 pt on later ones.
    /// With 11 pt rows, Repartir adds a row only while the running sum stays within capacity +
    /// Folga. That gives 12 rows (132) on the first sheet and 57 rows (627) on a later one.
    /// </summary>
    public const float CapacidadeItensSeguintes = AlturaUtilPt - TopoItensSeguintes;

    // Linha de item e descrição do produto.
    public const float AlturaLinhaItem = 11f;
    /// <summary>
    /// Descriptions use a 6 pt font on 7 pt lines. Their 128 pt width is 2 pt narrower than the
    /// Descricao column, which runs from 50 to 180.
    /// </summary>
    public const float AlturaLinhaDescricao = 7f;
    public const float LarguraDescricao = 128f;
    public const float FonteDescricao = 6f;
    public const float PrimeiraLinhaDescricao = 7.6f;

    // Seção de continuação: respiro, título, margem e a sobra reservada no fim da folha.
    public const float RespiroContinuacao = 4f;
    /// <summary>
    /// Respiro, title and margin add up to 4 + 11 + 3 = 18 pt.
    /// </summary>
    public const float TituloContinuacao = 11f;
    public const float MargemContinuacao = 3f;
    /// <summary>
    /// Caber in PaginacaoDanfeNfe subtracts these 21 pt from every space before counting
    /// continuation lines. On a sheet of its own that space is 814 − 151 = 663 pt, leaving 642 pt
    /// for lines.
    /// </summary>
    public const float SobraContinuacao = 21f;

    /// <summary>
    /// Each list property builds a new list on every access, so callers never share one instance.
    /// Inner labels such as the canhoto texts and CanhotoPicote are left out of these lists; they
    /// appear in Caixas.
    /// </summary>
    public static IReadOnlyList<CaixaDanfeNfe> QuadrosCanhoto =>
    [
        CanhotoRecebimento, CanhotoDataEmissao, CanhotoDataRecebimento, CanhotoRecebedor, CanhotoNfe,
    ];

    /// <summary>
    /// The natureza, protocolo and inscrição boxes are included here because their Y values, 103
    /// and 127, fall inside the 151 pt emitente block.
    /// </summary>
    public static IReadOnlyList<CaixaDanfeNfe> QuadrosEmitente =>
    [
        EmitenteQuadro, DanfeQuadro, DanfeTipo, FiscoQuadro, ChaveQuadro, NaturezaQuadro, ProtocoloQuadro,
        IeQuadro, IestQuadro, CnpjQuadro,
    ];

    /// <summary>
    /// Twelve field boxes in three rows at Y 11, 35 and 59; DestTitulo is not among them.
    /// </summary>
    public static IReadOnlyList<CaixaDanfeNfe> QuadrosDestinatario =>
    [
        DestNome, DestDocumento, DestEmissao, DestEndereco, DestBairro, DestCep, DestSaida,
        DestMunicipio, DestFone, DestUf, DestIe, DestHora,
    ];

    public static IReadOnlyList<CaixaDanfeNfe> QuadrosEntrega =>
    [
        EntregaNome, EntregaDocumento, EntregaEndereco, EntregaBairro, EntregaCep,
        EntregaMunicipio, EntregaUf,
    ];

    /// <summary>
    /// Twelve boxes in two rows at Y 10 and 34; ImpostoTitulo is left out.
    /// </summary>
    public static IReadOnlyList<CaixaDanfeNfe> QuadrosImposto =>
    [
        ImpostoBaseIcms, ImpostoIcms, ImpostoBaseSt, ImpostoSt, ImpostoProdutos, ImpostoDeson,
        ImpostoFrete, ImpostoSeguro, ImpostoDesconto, ImpostoOutras, ImpostoIpi, ImpostoTotalNota,
    ];

    /// <summary>
    /// Sixteen boxes in three rows at Y 10, 34 and 58; TranspTitulo is left out.
    /// </summary>
    public static IReadOnlyList<CaixaDanfeNfe> QuadrosTransporte =>
    [
        TranspNome, TranspFrete, TranspAntt, TranspPlaca, TranspUfVeiculo, TranspDocumento, TranspEndereco,
        TranspMunicipio, TranspUf, TranspIe, TranspQuantidade, TranspEspecie, TranspMarca, TranspNumeracao,
        TranspPesoBruto, TranspPesoLiquido,
    ];

    public static IReadOnlyList<CaixaDanfeNfe> QuadrosRodape => [RodapeComplementares, RodapeFisco];

    /// <summary>
    /// Builds a new dictionary with ordinal, case-sensitive keys on every call, so lookups must
    /// match the spelling exactly. The Item.* entries come from ColunasItens with Y 0 and height
    /// AlturaLinhaItem. For example, Item.Descricao becomes X 50, L 130, A 11. Because the
    /// initializer uses the indexer, a repeated key would keep its last value instead of throwing.
    /// </summary>
    public static IReadOnlyDictionary<string, CaixaDanfeNfe> Caixas() =>
        new Dictionary<string, CaixaDanfeNfe>(StringComparer.Ordinal)
        {
            ["Tarja"] = Tarja,
            ["CanhotoRecebimento"] = CanhotoRecebimento, ["CanhotoDataEmissao"] = CanhotoDataEmissao,
            ["CanhotoDataRecebimento"] = CanhotoDataRecebimento, ["CanhotoRecebedor"] = CanhotoRecebedor,
            ["CanhotoNfe"] = CanhotoNfe, ["CanhotoPicote"] = CanhotoPicote,
            ["CanhotoTextoRecebemos"] = CanhotoTextoRecebemos,
            ["CanhotoTextoDestinatario"] = CanhotoTextoDestinatario, ["CanhotoTextoValor"] = CanhotoTextoValor,
            ["CanhotoTextoEmissao"] = CanhotoTextoEmissao, ["CanhotoTextoNfe"] = CanhotoTextoNfe,
            ["CanhotoTextoNumero"] = CanhotoTextoNumero, ["CanhotoTextoSerie"] = CanhotoTextoSerie,
            ["EmitenteQuadro"] = EmitenteQuadro, ["EmitenteLogo"] = EmitenteLogo,
            ["EmitenteNome"] = EmitenteNome, ["EmitenteEndereco"] = EmitenteEndereco,
            ["EmitenteMunicipio"] = EmitenteMunicipio, ["EmitenteTelefone"] = EmitenteTelefone,
            ["EmitenteCelular"] = EmitenteCelular, ["EmitenteEmail"] = EmitenteEmail,
            ["DanfeQuadro"] = DanfeQuadro, ["DanfeTitulo"] = DanfeTitulo,
            ["DanfeDescricao"] = DanfeDescricao, ["DanfeEntrada"] = DanfeEntrada,
            ["DanfeSaida"] = DanfeSaida, ["DanfeTipo"] = DanfeTipo, ["DanfeNumero"] = DanfeNumero,
            ["DanfeSerie"] = DanfeSerie, ["DanfeFolha"] = DanfeFolha,
            ["FiscoQuadro"] = FiscoQuadro, ["FiscoRotulo"] = FiscoRotulo, ["FiscoBarras"] = FiscoBarras,
            ["ChaveQuadro"] = ChaveQuadro, ["ChaveRotulo"] = ChaveRotulo, ["ChaveTexto"] = ChaveTexto,
            ["Consulta"] = Consulta, ["NaturezaQuadro"] = NaturezaQuadro,
            ["ProtocoloQuadro"] = ProtocoloQuadro, ["IeQuadro"] = IeQuadro,
            ["IestQuadro"] = IestQuadro, ["CnpjQuadro"] = CnpjQuadro,
            ["DestTitulo"] = DestTitulo, ["DestNome"] = DestNome, ["DestDocumento"] = DestDocumento,
            ["DestEmissao"] = DestEmissao, ["DestEndereco"] = DestEndereco, ["DestBairro"] = DestBairro,
            ["DestCep"] = DestCep, ["DestSaida"] = DestSaida, ["DestMunicipio"] = DestMunicipio,
            ["DestFone"] = DestFone, ["DestUf"] = DestUf, ["DestIe"] = DestIe, ["DestHora"] = DestHora,
            ["FaturaTitulo"] = FaturaTitulo, ["FaturaGrade"] = FaturaGrade,
            ["EntregaTitulo"] = EntregaTitulo, ["EntregaNome"] = EntregaNome,
            ["EntregaDocumento"] = EntregaDocumento, ["EntregaEndereco"] = EntregaEndereco,
            ["EntregaBairro"] = EntregaBairro, ["EntregaCep"] = EntregaCep,
            ["EntregaMunicipio"] = EntregaMunicipio, ["EntregaUf"] = EntregaUf,
            ["ImpostoTitulo"] = ImpostoTitulo, ["ImpostoBaseIcms"] = ImpostoBaseIcms,
            ["ImpostoIcms"] = ImpostoIcms, ["ImpostoBaseSt"] = ImpostoBaseSt, ["ImpostoSt"] = ImpostoSt,
            ["ImpostoProdutos"] = ImpostoProdutos, ["ImpostoDeson"] = ImpostoDeson,
            ["ImpostoFrete"] = ImpostoFrete, ["ImpostoSeguro"] = ImpostoSeguro,
            ["ImpostoDesconto"] = ImpostoDesconto, ["ImpostoOutras"] = ImpostoOutras,
            ["ImpostoIpi"] = ImpostoIpi, ["ImpostoTotalNota"] = ImpostoTotalNota,
            ["TranspTitulo"] = TranspTitulo, ["TranspNome"] = TranspNome, ["TranspFrete"] = TranspFrete,
            ["TranspAntt"] = TranspAntt, ["TranspPlaca"] = TranspPlaca, ["TranspUfVeiculo"] = TranspUfVeiculo,
            ["TranspDocumento"] = TranspDocumento, ["TranspEndereco"] = TranspEndereco,
            ["TranspMunicipio"] = TranspMunicipio, ["TranspUf"] = TranspUf, ["TranspIe"] = TranspIe,
            ["TranspQuantidade"] = TranspQuantidade, ["TranspEspecie"] = TranspEspecie,
            ["TranspMarca"] = TranspMarca, ["TranspNumeracao"] = TranspNumeracao,
            ["TranspPesoBruto"] = TranspPesoBruto, ["TranspPesoLiquido"] = TranspPesoLiquido,
            ["ItensTitulo"] = ItensTitulo, ["ItensFaixa"] = ItensFaixa,
            ["ItensRotuloValor"] = ItensRotuloValor, ["ItensRotuloAliquotas"] = ItensRotuloAliquotas,
            ["ItensRotuloValorIcms"] = ItensRotuloValorIcms, ["ItensRotuloValorIpi"] = ItensRotuloValorIpi,
            ["ItensRotuloAliqIcms"] = ItensRotuloAliqIcms, ["ItensRotuloAliqIpi"] = ItensRotuloAliqIpi,
            ["RodapeTitulo"] = RodapeTitulo, ["RodapeComplementares"] = RodapeComplementares,
            ["RodapeComplementaresRotulo"] = RodapeComplementaresRotulo, ["RodapeFisco"] = RodapeFisco,
            ["RodapeFiscoRotulo"] = RodapeFiscoRotulo,
            ["RodapeInfAdFisco"] = RodapeInfAdFisco, ["RodapeInfCpl"] = RodapeInfCpl,
            ["Item.Codigo"] = new CaixaDanfeNfe(ColunasItens[0].X, 0f, ColunasItens[0].L, AlturaLinhaItem, false),
            ["Item.Descricao"] = new CaixaDanfeNfe(ColunasItens[1].X, 0f, ColunasItens[1].L, AlturaLinhaItem, false),
            ["Item.Ncm"] = new CaixaDanfeNfe(ColunasItens[2].X, 0f, ColunasItens[2].L, AlturaLinhaItem, false),
            ["Item.OrigemCst"] = new CaixaDanfeNfe(ColunasItens[3].X, 0f, ColunasItens[3].L, AlturaLinhaItem, false),
            ["Item.Cfop"] = new CaixaDanfeNfe(ColunasItens[4].X, 0f, ColunasItens[4].L, AlturaLinhaItem, false),
            ["Item.Unidade"] = new CaixaDanfeNfe(ColunasItens[5].X, 0f, ColunasItens[5].L, AlturaLinhaItem, false),
            ["Item.Quantidade"] = new CaixaDanfeNfe(ColunasItens[6].X, 0f, ColunasItens[6].L, AlturaLinhaItem, false),
            ["Item.Unitario"] = new CaixaDanfeNfe(ColunasItens[7].X, 0f, ColunasItens[7].L, AlturaLinhaItem, false),
            ["Item.Desconto"] = new CaixaDanfeNfe(ColunasItens[8].X, 0f, ColunasItens[8].L, AlturaLinhaItem, false),
            ["Item.Total"] = new CaixaDanfeNfe(ColunasItens[9].X, 0f, ColunasItens[9].L, AlturaLinhaItem, false),
            ["Item.BaseIcms"] = new CaixaDanfeNfe(ColunasItens[10].X, 0f, ColunasItens[10].L, AlturaLinhaItem, false),
            ["Item.ValorIcms"] = new CaixaDanfeNfe(ColunasItens[11].X, 0f, ColunasItens[11].L, AlturaLinhaItem, false),
            ["Item.ValorIpi"] = new CaixaDanfeNfe(ColunasItens[12].X, 0f, ColunasItens[12].L, AlturaLinhaItem, false),
            ["Item.AliqIcms"] = new CaixaDanfeNfe(ColunasItens[13].X, 0f, ColunasItens[13].L, AlturaLinhaItem, false),
            ["Item.AliqIpi"] = new CaixaDanfeNfe(ColunasItens[14].X, 0f, ColunasItens[14].L, AlturaLinhaItem, false),
        };

    // ---------------- 1. Tarja superior ----------------
    public static readonly CaixaDanfeNfe Tarja =
        new(19f, 240f, 527f, 59f, false);

    // ---------------- 2. Canhoto ----------------
    public static readonly CaixaDanfeNfe CanhotoRecebimento =
        new(0f, 0f, 476f, 21f, false);
    /// <summary>
    /// The second canhoto row starts at Y 21, right below CanhotoRecebimento (0 + 21).
    /// </summary>
    public static readonly CaixaDanfeNfe CanhotoDataEmissao =
        new(0f, 21f, 77f, 20f, false);
    public static readonly CaixaDanfeNfe CanhotoDataRecebimento =
        new(78f, 21f, 77f, 20f, false);
    public static readonly CaixaDanfeNfe CanhotoRecebedor =
        new(156f, 21f, 320f, 19f, false);
    /// <summary>
    /// CanhotoNfe spans both rows (A 40) on the right, next to CanhotoRecebimento, which ends at
    /// 476.
    /// </summary>
    public static readonly CaixaDanfeNfe CanhotoNfe =
        new(478f, 0f, 87f, 40f, false);
    /// <summary>
    /// A 1 pt strip across the full width at Y 41, the same value as TopoEmitente.
    /// </summary>
    public static readonly CaixaDanfeNfe CanhotoPicote =
        new(1f, 41f, 564f, 1f, false);

    /// <summary>
    /// Canhoto text boxes sit a point or two inside the quadros they label, so the text clears the
    /// border.
    /// </summary>
    public static readonly CaixaDanfeNfe CanhotoTextoRecebemos =
        new(2f, 1f, 474f, 8f, false);
    public static readonly CaixaDanfeNfe CanhotoTextoDestinatario =
        new(2f, 10f, 372f, 10f, false);
    public static readonly CaixaDanfeNfe CanhotoTextoValor =
        new(376f, 10f, 96f, 10f, false);
    public static readonly CaixaDanfeNfe CanhotoTextoEmissao =
        new(3f, 30f, 73f, 11f, false);
    public static readonly CaixaDanfeNfe CanhotoTextoNfe =
        new(478f, 1f, 87f, 8f, false);
    public static readonly CaixaDanfeNfe CanhotoTextoNumero =
        new(482f, 7f, 83f, 11f, false);
    public static readonly CaixaDanfeNfe CanhotoTextoSerie =
        new(482f, 18f, 83f, 14f, false);

    // ---------------- 3. Emitente, DANFE, consulta e chave ----------------
    public static readonly CaixaDanfeNfe EmitenteQuadro =
        new(0f, 7f, 271f, 96f, false);
    /// <summary>
    /// The logo occupies X 3 to 63; the emitente text column starts at 65, just to its right.
    /// </summary>
    public static readonly CaixaDanfeNfe EmitenteLogo =
        new(3f, 25f, 60f, 59f, false);
    public static readonly CaixaDanfeNfe EmitenteNome =
        new(65f, 8f, 204f, 28f, false);
    public static readonly CaixaDanfeNfe EmitenteEndereco =
        new(65f, 35f, 204f, 24f, false);
    public static readonly CaixaDanfeNfe EmitenteMunicipio =
        new(65f, 61f, 204f, 13f, false);
    /// <summary>
    /// Telefone and Celular share the row at Y 75 with 80 pt each; Celular starts at 153, 8 pt
    /// after Telefone ends at 145.
    /// </summary>
    public static readonly CaixaDanfeNfe EmitenteTelefone =
        new(65f, 75f, 80f, 13f, false);
    public static readonly CaixaDanfeNfe EmitenteCelular =
        new(153f, 75f, 80f, 13f, false);
    public static readonly CaixaDanfeNfe EmitenteEmail =
        new(65f, 89f, 204f, 13f, false);

    /// <summary>
    /// Starts at 271, where EmitenteQuadro (0 + 271) ends; FiscoQuadro starts at 271 + 74 = 345.
    /// </summary>
    public static readonly CaixaDanfeNfe DanfeQuadro =
        new(271f, 7f, 74f, 96f, false);
    public static readonly CaixaDanfeNfe DanfeTitulo =
        new(273f, 9f, 74f, 9f, false);
    public static readonly CaixaDanfeNfe DanfeDescricao =
        new(273f, 20f, 74f, 23f, false);
    public static readonly CaixaDanfeNfe DanfeEntrada =
        new(274f, 50f, 48f, 8f, false);
    public static readonly CaixaDanfeNfe DanfeSaida =
        new(274f, 56f, 48f, 8f, false);
    /// <summary>
    /// One of three boxes with CantoVivo true, along with ChaveQuadro and ItensFaixa. It sits right
    /// of DanfeEntrada and DanfeSaida, which end at 274 + 48 = 322.
    /// </summary>
    public static readonly CaixaDanfeNfe DanfeTipo =
        new(326f, 50f, 12f, 13f, true);
    public static readonly CaixaDanfeNfe DanfeNumero =
        new(274f, 65f, 69f, 14f, false);
    public static readonly CaixaDanfeNfe DanfeSerie =
        new(273f, 82f, 69f, 8f, false);
    public static readonly CaixaDanfeNfe DanfeFolha =
        new(274f, 91f, 68f, 8f, false);

    /// <summary>
    /// Ends at 8 + 95 = 103, the same bottom as EmitenteQuadro and DanfeQuadro (7 + 96).
    /// </summary>
    public static readonly CaixaDanfeNfe FiscoQuadro =
        new(345f, 8f, 220f, 95f, false);
    public static readonly CaixaDanfeNfe FiscoRotulo =
        new(347f, 9f, 208f, 8f, false);
    public static readonly CaixaDanfeNfe FiscoBarras =
        new(353f, 17f, 202f, 30f, false);
    /// <summary>
    /// The chave occupies Y 49 to 75, and Consulta fills the rest down to 75 + 28 = 103.
    /// </summary>
    public static readonly CaixaDanfeNfe ChaveQuadro =
        new(345f, 49f, 219f, 26f, true);
    public static readonly CaixaDanfeNfe ChaveRotulo =
        new(347f, 50f, 212f, 8f, false);
    public static readonly CaixaDanfeNfe ChaveTexto =
        new(347f, 60f, 217f, 12f, false);
    public static readonly CaixaDanfeNfe Consulta =
        new(345f, 75f, 210f, 28f, false);

    // ---------------- 4. Natureza, protocolo e inscrições ----------------
    public static readonly CaixaDanfeNfe NaturezaQuadro =
        new(0f, 103f, 345f, 24f, false);
    /// <summary>
    /// The natureza/protocolo row runs from 103 to 127: widths 345 + 220 = 565.
    /// </summary>
    public static readonly CaixaDanfeNfe ProtocoloQuadro =
        new(345f, 103f, 220f, 24f, false);
    /// <summary>
    /// The inscrição row runs from 127 to 151: widths 188 + 188 + 189 = 565.
    /// </summary>
    public static readonly CaixaDanfeNfe IeQuadro =
        new(0f, 127f, 188f, 24f, false);
    public static readonly CaixaDanfeNfe IestQuadro =
        new(188f, 127f, 188f, 24f, false);
    public static readonly CaixaDanfeNfe CnpjQuadro =
        new(376f, 127f, 189f, 24f, false);

    // ---------------- 5. Destinatário e faturas ----------------
    public static readonly CaixaDanfeNfe DestTitulo =
        new(0f, 2f, 563f, 8f, false);
    /// <summary>
    /// First destinatário row: widths 345 + 136 + 82 = 563, matching DestTitulo's width.
    /// </summary>
    public static readonly CaixaDanfeNfe DestNome =
        new(0f, 11f, 345f, 24f, false);
    public static readonly CaixaDanfeNfe DestDocumento =
        new(345f, 11f, 136f, 24f, false);
    public static readonly CaixaDanfeNfe DestEmissao =
        new(481f, 11f, 82f, 24f, false);
    /// <summary>
    /// Second row: widths 276 + 134 + 71 + 82 = 563.
    /// </summary>
    public static readonly CaixaDanfeNfe DestEndereco =
        new(0f, 35f, 276f, 24f, false);
    public static readonly CaixaDanfeNfe DestBairro =
        new(276f, 35f, 134f, 24f, false);
    public static readonly CaixaDanfeNfe DestCep =
        new(410f, 35f, 71f, 24f, false);
    public static readonly CaixaDanfeNfe DestSaida =
        new(481f, 35f, 82f, 24f, false);
    public static readonly CaixaDanfeNfe DestMunicipio =
        new(0f, 59f, 199f, 24f, false);
    public static readonly CaixaDanfeNfe DestFone =
        new(200f, 59f, 127f, 24f, false);
    public static readonly CaixaDanfeNfe DestUf =
        new(331f, 59f, 30f, 24f, false);
    public static readonly CaixaDanfeNfe DestIe =
        new(362f, 59f, 119f, 24f, false);
    public static readonly CaixaDanfeNfe DestHora =
        new(482f, 59f, 82f, 24f, false);

    /// <summary>
    /// Ten duplicatas per row at 56 pt each.
    /// </summary>
    public const int DuplicatasPorLinha = 10;
    public const float LarguraDuplicata = 56f;
    public static readonly CaixaDanfeNfe FaturaTitulo =
        new(1f, 0f, 563f, 8f, false);
    public static readonly CaixaDanfeNfe FaturaGrade =
        new(3f, 9f, 556f, 28f, false);
    public const float AlturaLinhaFatura = 14f;
    /// <summary>
    /// Two rows of 14 pt give 28 pt, the height of FaturaGrade, which spans Y 9 to 37 inside the 40
    /// pt fatura block.
    /// </summary>
    public const int LinhasFaturaSemCrescer = 2;

    // ---------------- 6. Entrega ----------------
    public static readonly CaixaDanfeNfe EntregaTitulo =
        new(0f, 2f, 563f, 8f, false);
    /// <summary>
    /// Entrega rows also total 563 pt: 427 + 136, 345 + 145 + 71 with 1 pt gaps, and 533 + 30.
    /// </summary>
    public static readonly CaixaDanfeNfe EntregaNome =
        new(0f, 11f, 427f, 24f, false);
    public static readonly CaixaDanfeNfe EntregaDocumento =
        new(427f, 11f, 136f, 24f, false);
    public static readonly CaixaDanfeNfe EntregaEndereco =
        new(0f, 35f, 345f, 24f, false);
    public static readonly CaixaDanfeNfe EntregaBairro =
        new(346f, 35f, 145f, 24f, false);
    public static readonly CaixaDanfeNfe EntregaCep =
        new(492f, 35f, 71f, 24f, false);
    public static readonly CaixaDanfeNfe EntregaMunicipio =
        new(0f, 59f, 533f, 24f, false);
    public static readonly CaixaDanfeNfe EntregaUf =
        new(533f, 59f, 30f, 24f, false);

    // ---------------- 7. Cálculo do imposto ----------------
    public static readonly CaixaDanfeNfe ImpostoTitulo =
        new(0f, 1f, 563f, 8f, false);
    /// <summary>
    /// The first row holds five boxes from X 1 to 453 + 109 = 562; the second row runs from 1 to
    /// 471 + 92 = 563.
    /// </summary>
    public static readonly CaixaDanfeNfe ImpostoBaseIcms =
        new(1f, 10f, 113f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoIcms =
        new(114f, 10f, 113f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoBaseSt =
        new(227f, 10f, 113f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoSt =
        new(340f, 10f, 113f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoProdutos =
        new(453f, 10f, 109f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoDeson =
        new(1f, 34f, 90f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoFrete =
        new(91f, 34f, 72f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoSeguro =
        new(163f, 34f, 72f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoDesconto =
        new(235f, 34f, 58f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoOutras =
        new(293f, 34f, 100f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoIpi =
        new(393f, 34f, 78f, 24f, false);
    public static readonly CaixaDanfeNfe ImpostoTotalNota =
        new(471f, 34f, 92f, 24f, false);

    // ---------------- 8. Transportadora e volumes ----------------
    public static readonly CaixaDanfeNfe TranspTitulo =
        new(1f, 1f, 560f, 8f, false);
    /// <summary>
    /// Three 24 pt rows at Y 10, 34 and 58; the last ends at 82, the gap between TopoTransporte and
    /// TopoCabecalhoItens.
    /// </summary>
    public static readonly CaixaDanfeNfe TranspNome =
        new(1f, 10f, 226f, 24f, false);
    public static readonly CaixaDanfeNfe TranspFrete =
        new(227f, 10f, 68f, 24f, false);
    public static readonly CaixaDanfeNfe TranspAntt =
        new(295f, 10f, 68f, 24f, false);
    public static readonly CaixaDanfeNfe TranspPlaca =
        new(363f, 10f, 68f, 24f, false);
    public static readonly CaixaDanfeNfe TranspUfVeiculo =
        new(431f, 10f, 28f, 24f, false);
    public static readonly CaixaDanfeNfe TranspDocumento =
        new(459f, 10f, 107f, 24f, false);
    public static readonly CaixaDanfeNfe TranspEndereco =
        new(1f, 34f, 226f, 24f, false);
    public static readonly CaixaDanfeNfe TranspMunicipio =
        new(227f, 34f, 204f, 24f, false);
    public static readonly CaixaDanfeNfe TranspUf =
        new(431f, 34f, 28f, 24f, false);
    public static readonly CaixaDanfeNfe TranspIe =
        new(459f, 34f, 107f, 24f, false);
    public static readonly CaixaDanfeNfe TranspQuantidade =
        new(1f, 58f, 75f, 24f, false);
    public static readonly CaixaDanfeNfe TranspEspecie =
        new(76f, 58f, 75f, 24f, false);
    public static readonly CaixaDanfeNfe TranspMarca =
        new(151f, 58f, 76f, 24f, false);
    public static readonly CaixaDanfeNfe TranspNumeracao =
        new(227f, 58f, 140f, 24f, false);
    public static readonly CaixaDanfeNfe TranspPesoBruto =
        new(367f, 58f, 104f, 24f, false);
    public static readonly CaixaDanfeNfe TranspPesoLiquido =
        new(471f, 58f, 95f, 24f, false);

    // ---------------- 9. Itens da NFe ----------------
    public static readonly CaixaDanfeNfe ItensTitulo =
        new(0f, 3f, 563f, 8f, false);
    /// <summary>
    /// This band runs from Y 12 to 29 under the items title and gives AlturaCabecalhoItens its 29
    /// pt.
    /// </summary>
    public static readonly CaixaDanfeNfe ItensFaixa =
        new(0f, 12f, 564f, 17f, true);
    /// <summary>
    /// The grouped labels cover two columns each: Valor spans 465 to 519 over ValorIcms and
    /// ValorIpi, and Alíquotas spans 519 to 563 over AliqIcms and AliqIpi.
    /// </summary>
    public static readonly CaixaDanfeNfe ItensRotuloValor =
        new(465f, 12f, 54f, 9f, false);
    public static readonly CaixaDanfeNfe ItensRotuloAliquotas =
        new(519f, 12f, 44f, 9f, false);
    /// <summary>
    /// The lower labels split at 492 and 541, the two values in DivisoesSoEmbaixo.
    /// </summary>
    public static readonly CaixaDanfeNfe ItensRotuloValorIcms =
        new(465f, 21f, 27f, 8f, false);
    public static readonly CaixaDanfeNfe ItensRotuloValorIpi =
        new(492f, 21f, 27f, 8f, false);
    public static readonly CaixaDanfeNfe ItensRotuloAliqIcms =
        new(519f, 21f, 22f, 8f, false);
    public static readonly CaixaDanfeNfe ItensRotuloAliqIpi =
        new(541f, 21f, 22f, 8f, false);

    // ---------------- Geometria dos itens ----------------
    // X e L em pt; cada coluna começa onde a anterior termina.
    public static readonly IReadOnlyList<ColunaItemDanfe> ColunasItens =
    [
        new("Codigo", 1f, 50f - 1f),
        new("Descricao", 50f, 180f - 50f),
        new("Ncm", 180f, 212f - 180f),
        new("OrigemCst", 212f, 245f - 212f),
        new("Cfop", 245f, 267f - 245f),
        new("Unidade", 267f, 287f - 267f),
        new("Quantidade", 287f, 316f - 287f),
        new("Unitario", 316f, 356f - 316f),
        new("Desconto", 356f, 390f - 356f),
        new("Total", 390f, 430f - 390f),
        new("BaseIcms", 430f, 465f - 430f),
        new("ValorIcms", 465f, 492f - 465f),
        new("ValorIpi", 492f, 519f - 492f),
        new("AliqIcms", 519f, 541f - 519f),
        new("AliqIpi", 541f, 563f - 541f),
    ];

    // Divisórias de coluna dos itens; as de DivisoesSoEmbaixo ficam só sob os rótulos agrupados
    // de valor e alíquotas.
    public static readonly IReadOnlyList<float> DivisoesItens =
        [1f, 50f, 180f, 212f, 245f, 267f, 287f, 316f, 356f, 390f, 430f, 465f, 492f, 519f, 541f, 563f];

    /// <summary>
    /// 492 and 541 split the grouped header: Valor into ICMS/IPI and Alíquotas into ICMS/IPI. They
    /// start at Y 21, below the grouped labels, and not across the 12 to 21 band.
    /// </summary>
    public static readonly IReadOnlyList<float> DivisoesSoEmbaixo = [492f, 541f];

    // ---------------- 10. Cálculo do ISSQN e dados adicionais ----------------
    public static readonly CaixaDanfeNfe RodapeTitulo =
        new(0f, 0f, 563f, 8f, false);
    /// <summary>
    /// Complementares spans X 1 to 414 and Fisco spans 414 to 564, both 93 pt tall from Y 11,
    /// ending 104 pt below TopoRodape.
    /// </summary>
    public static readonly CaixaDanfeNfe RodapeComplementares =
        new(1f, 11f, 413f, 93f, false);
    public static readonly CaixaDanfeNfe RodapeComplementaresRotulo =
        new(3f, 11f, 398f, 8f, false);
    public static readonly CaixaDanfeNfe RodapeFisco =
        new(414f, 11f, 150f, 93f, false);
    public static readonly CaixaDanfeNfe RodapeFiscoRotulo =
        new(414f, 11f, 148f, 8f, false);
    /// <summary>
    /// InfAdFisco (Y 20 to 34) and InfCpl (Y 34 to 96) split the complementares quadro below its 8
    /// pt label.
    /// </summary>
    public static readonly CaixaDanfeNfe RodapeInfAdFisco =
        new(5f, 20f, 407f, 14f, false);
    public static readonly CaixaDanfeNfe RodapeInfCpl =
        new(4f, 34f, 408f, 62f, false);

    // Informação adicional: área do texto no rodapé, fontes e interlinhas.
    public const float TopoTextoRodape = 20f;
    /// <summary>
    /// The text area runs from 20 to 20 + 82 = 102, inside the quadro's bottom at 11 + 93 = 104.
    /// </summary>
    public const float AlturaTextoRodape = 82f;
    public const float XTextoAdicional = 5f;
    /// <summary>
    /// 5 + 404 = 409, inside RodapeComplementares, which ends at 414.
    /// </summary>
    public const float LarguraTextoAdicional = 404f;
    public const float FonteInfAdFisco = 5f;
    /// <summary>
    /// RodapeInfAdFisco is 14 pt tall, so 6 pt lines fit 2 whole lines.
    /// </summary>
    public const float AlturaLinhaInfAdFisco = 6f;
    public const float FonteInfCpl = 7f;
    /// <summary>
    /// RodapeInfCpl is 62 pt tall, so 8.5 pt lines fit 7 whole lines (62 / 8.5 ≈ 7.3).
    /// </summary>
    public const float AlturaLinhaInfCpl = 8.5f;

    // ---------------- Geometria da folha no papel ----------------

    // Espessura do traço da borda e raio do canto dos quadros.
    public const float TracoMm = 0.2f;
    /// <summary>
    /// Unlike TracoMm just above, which is in millimetres, this radius is in points like the rest
    /// of the plan.
    /// </summary>
    public const float RaioPt = 3f;

    // Folga para o arredondamento de float nas comparações de altura.
    public const float Folga = 0.01f;
}

/// <summary>Caixa do DANFE em pt: X, Y (do topo do bloco), largura L e altura A. Os quadros têm
/// cantos de raio <see cref="PlantaDanfeNfe.RaioPt"/>, salvo os de canto vivo (caixas de dentro).</summary>
internal sealed record CaixaDanfeNfe(float X, float Y, float L, float A, bool CantoVivo);

/// <summary>Coluna da tabela de itens: nome, início X e largura L em pt.</summary>
internal sealed record ColunaItemDanfe(string Nome, float X, float L);
