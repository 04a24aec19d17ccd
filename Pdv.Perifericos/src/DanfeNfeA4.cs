/*
 * Renders the DANFE of an NF-e as A4 printed pages. Montar first uses a scratch page at the same
 * dpi to wrap every item description and the complementary information. It turns those wrapped
 * lines into row heights and works out how far a long invoice block pushes the blocks below it. It
 * passes all of this to PaginacaoDanfeNfe.Repartir, which returns one plan per sheet. For each
 * plan it creates a page and calls the block helpers; every position comes from PlantaDanfeNfe in
 * points and is converted to millimetres through Mm, X and Y. Each helper adds its own block top
 * to those positions. The first sheet gets every block, and later sheets carry only the issuer,
 * the item grid and any continuation text.
 */
using System.Globalization;
using SkiaSharp;
using ZXing.OneD;
using P = Pdv.Perifericos.PlantaDanfeNfe;

namespace Pdv.Perifericos;

/// <summary>
/// DANFE da NF-e (modelo 55) em folhas A4, desenhado sobre a geometria de <see cref="PlantaDanfeNfe"/>
/// e repartido por <see cref="PaginacaoDanfeNfe"/>: a primeira folha leva canhoto, emitente,
/// destinatário, fatura, entrega, imposto, transporte, itens e dados adicionais; as seguintes,
/// o emitente e os itens que sobraram. O que não cabe nas informações complementares segue em
/// linhas de continuação.
/// </summary>
public static class DanfeNfeA4
{
    /// <summary>
    /// Fixed pt-BR culture, so amounts print like 1.234,56 and dates as dd/MM/yyyy whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// Font sizes, in points, for field labels, field values and item rows.
    /// </summary>
    private const float Rotulo = 5f, Valor = 7f, FonteItem = 5.5f;

    /// <summary>
    /// The pages in the returned list are created here and are not disposed here, unlike the
    /// scratch page.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> Montar(DadosDanfeNfe d, string? caminhoLogo, float dpi)
    {
        ArgumentNullException.ThrowIfNull(d);
        // As quebras de texto são medidas numa folha de rascunho na mesma resolução.
        using var rascunho = new PaginaImpressa(1f, 1f, dpi);
        // The scratch page is disposed only when Montar returns, so medida stays usable for the
        // whole loop, including the call to Rodape.
        var medida = new DocumentoA4(rascunho);
        // Each description is wrapped once and the same line lists are later handed to Itens, so
        // paging and drawing agree on how many lines every item takes.
        var descricoes = d.Itens.Select(i => medida.Quebrar(i.Descricao, Mm(P.LarguraDescricao), P.FonteDescricao)).ToList();
        // Row height is one base item row plus one description line for each wrapped line after
        // the first. An empty wrap counts as one line, so for example three lines give
        // AlturaLinhaItem + 2 × AlturaLinhaDescricao.
        var alturas = descricoes.Select(l => P.AlturaLinhaItem + (Math.Max(1, l.Count) - 1) * P.AlturaLinhaDescricao).ToList();
        // A null InfCpl is wrapped as an empty string, which gives no continuation lines.
        var complementares = medida.Quebrar(d.InfCpl ?? "", Mm(P.LarguraTextoAdicional), P.FonteInfCpl);
        // The footer holds as many whole lines as its box height allows, truncated; a 60 pt box
        // with 7 pt lines holds 8.
        var noRodape = (int)(P.RodapeInfCpl.A / P.AlturaLinhaInfCpl);
        // Every complementary line past the footer's capacity becomes one continuation row of
        // fixed height; the list is empty when everything fits.
        var continuacao = complementares.Skip(noRodape).Select(_ => P.AlturaLinhaInfCpl).ToList();
        // A fatura cresce além das linhas que cabem no bloco e empurra o que vem abaixo dela.
        var linhasFatura = (d.Duplicatas.Count + P.DuplicatasPorLinha - 1) / P.DuplicatasPorLinha;
        // linhasFatura is a ceiling division, so 7 duplicates at 3 per row give 3 rows. Only the
        // rows beyond LinhasFaturaSemCrescer shift later blocks; with fewer rows the shift is
        // zero.
        var deslocamento = Math.Max(0, linhasFatura - P.LinhasFaturaSemCrescer) * P.AlturaLinhaFatura;

        // The planner gets the item heights, the continuation heights, the invoice shift and the
        // footer capacity. Its plans drive the sheet number, the item range, the item top and the
        // continuation slice used below.
        var folhas = PaginacaoDanfeNfe.Repartir(alturas, continuacao, deslocamento, noRodape);
        var paginas = new List<PaginaImpressa>();
        foreach (var folha in folhas)
        {
            // Each sheet is a new A4 page at the caller's dpi and is added to the result before
            // anything is drawn on it.
            var pagina = new PaginaImpressa(FormatoImpressao.A4, dpi);
            paginas.Add(pagina);
            var doc = new DocumentoA4(pagina);
            // This default applies to later sheets; the first sheet replaces it with its own
            // shifted top.
            var topoCabecalhoItens = P.TopoCabecalhoItensSeguintes;
            if (folha.Primeira)
            {
                Canhoto(doc, d);
                // The total sheet count comes from the plan list, so "FOLHA n/m" is right on every
                // sheet.
                Emitente(doc, d, caminhoLogo, P.TopoEmitente, folha.Numero, folhas.Count);
                Destinatario(doc, d);
                Fatura(doc, d, linhasFatura);
                // The delivery block is drawn only when there is one. Imposto and Transporte keep
                // the same positions with or without it and move only by the invoice shift.
                if (d.Entrega is { } entrega) Entrega(doc, entrega, P.TopoEntrega + deslocamento);
                Imposto(doc, d.Totais, P.TopoImposto + deslocamento);
                Transporte(doc, d.Transporte, P.TopoTransporte + deslocamento);
                // The footer sits at a fixed top and does not move with the invoice shift. It
                // receives only the lines that fit; the rest are printed through Continuacao.
                Rodape(doc, d, medida, complementares.Take(noRodape));
                // The item header moves down with the invoice so it stays under the blocks above
                // it.
                topoCabecalhoItens = P.TopoCabecalhoItens + deslocamento;
            }
            else
            {
                // On later sheets the issuer block starts right at the top margin, since there is
                // no stub above it.
                Emitente(doc, d, caminhoLogo, 0f, folha.Numero, folhas.Count);
            }
            CabecalhoItens(doc, d, topoCabecalhoItens);
            // Item rows begin where the item header ends.
            Itens(doc, d, descricoes, folha, topoCabecalhoItens + P.AlturaCabecalhoItens);
            // PrimeiraLinhaContinuacao indexes the full complementares list, including the lines
            // already printed in the footer.
            if (folha.LinhasContinuacao > 0)
                Continuacao(doc, complementares.Skip(folha.PrimeiraLinhaContinuacao).Take(folha.LinhasContinuacao).ToList(),
                    folha.TopoContinuacaoPt);
            // The watermark is drawn last on every sheet, after all the other content.
            Tarja(doc, d.Tarja);
        }
        return paginas;
    }

    /// <summary>
    /// Converts points to millimetres: 72 pt equals 25.4 mm.
    /// </summary>
    private static float Mm(float pt) => pt * 25.4f / 72f;
    /// <summary>
    /// Plan boxes are measured from the margins; X adds the left margin before converting.
    /// </summary>
    private static float X(CaixaDanfeNfe c) => Mm(P.MargemEsquerdaPt + c.X);
    /// <summary>
    /// Y adds the top margin and the block's own top, so one box definition can be reused at
    /// different heights, as the issuer block is on the first and later sheets.
    /// </summary>
    private static float Y(CaixaDanfeNfe c, float topo) => Mm(P.MargemTopoPt + topo + c.Y);

    /// <summary>
    /// Boxes marked CantoVivo get square corners; all other boxes get the plan's corner radius.
    /// </summary>
    private static void Quadro(DocumentoA4 doc, CaixaDanfeNfe c, float topo) =>
        doc.ContornoEm(X(c), Y(c, topo), Mm(c.L), Mm(c.A), c.CantoVivo ? 0f : Mm(P.RaioPt), P.TracoMm);

    private static void Quadros(DocumentoA4 doc, IEnumerable<CaixaDanfeNfe> quadros, float topo)
    {
        foreach (var c in quadros) Quadro(doc, c, topo);
    }

    /// <summary>Texto dentro da caixa, na linha de base a <paramref name="baseLinhaPt"/> do topo dela.</summary>
    private static void Texto(DocumentoA4 doc, CaixaDanfeNfe c, float topo, string? texto, float tamanho,
        bool negrito = false, float baseLinhaPt = 0f, bool centro = false)
    {
        // If no baseline is given, the text sits at three quarters of the box height. A
        // baseLinhaPt of zero means "use the default", so a baseline exactly at the top of the box
        // cannot be requested.
        var y = Y(c, topo) + Mm(baseLinhaPt > 0 ? baseLinhaPt : c.A * 0.75f);
        // Centred text spans the whole box width. Left-aligned text starts 2 pt in and is given
        // the box width less 3 pt as its limit.
        if (centro) doc.EmCentro(texto ?? "", X(c), Mm(c.L), y, tamanho, negrito);
        else doc.EmCortado(texto ?? "", X(c) + Mm(2f), y, Mm(c.L - 3f), tamanho, negrito);
    }

    /// <summary>Campo do formulário: rótulo pequeno no alto e o valor embaixo.</summary>
    private static void Campo(DocumentoA4 doc, CaixaDanfeNfe c, float topo, string rotulo, string? valor, bool direita = false)
    {
        // The label baseline is 7 pt below the box top and the value baseline is 5 pt above its
        // bottom. A right-aligned value ends 2 pt before the right edge.
        Texto(doc, c, topo, rotulo, Rotulo, baseLinhaPt: 7f);
        if (direita) doc.EmDireita(valor ?? "", X(c) + Mm(c.L - 2f), Y(c, topo) + Mm(c.A - 5f), Valor, true);
        else Texto(doc, c, topo, valor, Valor, true, c.A - 5f);
    }

    private static void Canhoto(DocumentoA4 doc, DadosDanfeNfe d)
    {
        const float t = P.TopoCanhoto;
        Quadros(doc, P.QuadrosCanhoto, t);
        Texto(doc, P.CanhotoTextoRecebemos, t, $"RECEBEMOS DE {d.Emitente.Nome} OS PRODUTOS E/OU SERVIÇOS CONSTANTES DA NOTA FISCAL ELETRÔNICA INDICADA AO LADO", Rotulo);
        // With no recipient the line shows only the label, since concatenating null adds nothing.
        Texto(doc, P.CanhotoTextoDestinatario, t, "DESTINATÁRIO: " + d.Destinatario?.Nome, Rotulo);
        Texto(doc, P.CanhotoTextoValor, t, "VALOR TOTAL: R$ " + Moeda(d.Totais.VNf), Rotulo);
        Texto(doc, P.CanhotoDataEmissao, t, "DATA DE EMISSÃO", Rotulo, baseLinhaPt: 7f);
        Texto(doc, P.CanhotoTextoEmissao, t, d.DhEmi.ToString("dd/MM/yyyy", PtBr), Valor, true);
        Texto(doc, P.CanhotoDataRecebimento, t, "DATA DE RECEBIMENTO", Rotulo, baseLinhaPt: 7f);
        Texto(doc, P.CanhotoRecebedor, t, "IDENTIFICAÇÃO E ASSINATURA DO RECEBEDOR", Rotulo, baseLinhaPt: 7f);
        Texto(doc, P.CanhotoTextoNfe, t, "NF-e", 8f, true, centro: true);
        // Numero groups the NF-e number in threes, the same way as on the issuer block.
        Texto(doc, P.CanhotoTextoNumero, t, "Nº " + Numero(d.NNf), 8f, true);
        Texto(doc, P.CanhotoTextoSerie, t, "SÉRIE " + d.Serie.ToString("000", PtBr), 8f, true);
        var picote = P.CanhotoPicote;
        // The dashed perforation line runs along the top edge of the picote box, not through its
        // middle.
        doc.LinhaEm(X(picote), Y(picote, t), X(picote) + Mm(picote.L), Y(picote, t), P.TracoMm, tracejada: true);
    }

    private static void Emitente(DocumentoA4 doc, DadosDanfeNfe d, string? caminhoLogo, float t, int folha, int folhas)
    {
        var e = d.Emitente;
        Quadros(doc, P.QuadrosEmitente, t);
        // The logo is optional; without a path the logo box stays empty.
        if (caminhoLogo is not null)
        {
            var logo = P.EmitenteLogo;
            doc.LogoEm(caminhoLogo, X(logo), Y(logo, t), Mm(logo.L), Mm(logo.A), centrado: true);
        }
        Texto(doc, P.EmitenteNome, t, e.Nome, 9f, true, 12f);
        // The single Replace collapses the double space left when Complemento is empty, so "Rua A,
        // 10  - Centro" becomes "Rua A, 10 - Centro".
        Texto(doc, P.EmitenteEndereco, t, $"{e.Logradouro}, {e.Numero} {e.Complemento} - {e.Bairro}".Replace("  ", " "), 7f, baseLinhaPt: 10f);
        Texto(doc, P.EmitenteMunicipio, t, $"{e.Municipio} / {e.Uf}  CEP: {e.Cep}", 7f);
        Texto(doc, P.EmitenteTelefone, t, "Fone: " + d.Contato.Telefone, 7f);
        Texto(doc, P.EmitenteCelular, t, "Cel: " + d.Contato.Celular, 7f);
        Texto(doc, P.EmitenteEmail, t, d.Contato.Email, 7f);

        Texto(doc, P.DanfeTitulo, t, "DANFE", 11f, true, 9f, centro: true);
        var descricao = P.DanfeDescricao;
        Texto(doc, descricao, t, "Documento Auxiliar da", 5.5f, baseLinhaPt: 7f, centro: true);
        Texto(doc, descricao, t, "Nota Fiscal Eletrônica", 5.5f, baseLinhaPt: 14f, centro: true);
        Texto(doc, P.DanfeEntrada, t, "0 - ENTRADA", 6f);
        Texto(doc, P.DanfeSaida, t, "1 - SAÍDA", 6f);
        // TpNf is printed as a bare number in the box beside the "0 - ENTRADA" and "1 - SAÍDA"
        // captions.
        Texto(doc, P.DanfeTipo, t, d.TpNf.ToString(PtBr), 9f, true, centro: true);
        Texto(doc, P.DanfeNumero, t, "Nº " + Numero(d.NNf), 8f, true, centro: true);
        Texto(doc, P.DanfeSerie, t, "SÉRIE " + d.Serie.ToString("000", PtBr), 7f, true, centro: true);
        Texto(doc, P.DanfeFolha, t, $"FOLHA {folha}/{folhas}", 7f, centro: true);

        Texto(doc, P.FiscoRotulo, t, "CONTROLE DO FISCO", Rotulo);
        var barras = P.FiscoBarras;
        // No barcode is drawn for an empty key. ZXing's Code128Writer.encode returns the bar
        // modules as booleans, which BarrasEm spreads over the box.
        if (d.Chave.Length > 0)
            doc.BarrasEm(new Code128Writer().encode(d.Chave), X(barras), Y(barras, t), Mm(barras.L), Mm(barras.A));
        Texto(doc, P.ChaveRotulo, t, "CHAVE DE ACESSO", Rotulo);
        // Chave prints the key in blocks of four characters.
        Texto(doc, P.ChaveTexto, t, Chave(d.Chave), 6.5f, true, centro: true);
        Texto(doc, P.Consulta, t, "Consulta de autenticidade no portal nacional da NF-e", 6.5f, baseLinhaPt: 11f, centro: true);
        Texto(doc, P.Consulta, t, "ou no site da Sefaz Autorizadora", 6.5f, baseLinhaPt: 19f, centro: true);

        Campo(doc, P.NaturezaQuadro, t, "NATUREZA DA OPERAÇÃO", d.NatOp);
        Campo(doc, P.ProtocoloQuadro, t, "PROTOCOLO DE AUTORIZAÇÃO DE USO",
            $"{d.Protocolo} {d.DhRecbto:dd/MM/yyyy HH:mm:ss}".Trim());
        Campo(doc, P.IeQuadro, t, "INSCRIÇÃO ESTADUAL", e.Ie);
        Campo(doc, P.IestQuadro, t, "INSC. ESTADUAL DO SUBST. TRIB.", e.Iest);
        Campo(doc, P.CnpjQuadro, t, "CNPJ", Documento(e.Documento));
    }

    private static void Destinatario(DocumentoA4 doc, DadosDanfeNfe d)
    {
        const float t = P.TopoDestinatario;
        // The recipient may be null; every field that depends on it then prints blank, while the
        // issue date still appears.
        var p = d.Destinatario;
        Texto(doc, P.DestTitulo, t, "DESTINATÁRIO / REMETENTE", 6f, true);
        Quadros(doc, P.QuadrosDestinatario, t);
        Campo(doc, P.DestNome, t, "NOME / RAZÃO SOCIAL", p?.Nome);
        Campo(doc, P.DestDocumento, t, "CNPJ / CPF", Documento(p?.Documento));
        Campo(doc, P.DestEmissao, t, "DATA DA EMISSÃO", d.DhEmi.ToString("dd/MM/yyyy", PtBr));
        // TrimEnd drops the trailing space left by an empty Complemento.
        Campo(doc, P.DestEndereco, t, "ENDEREÇO", p is null ? "" : $"{p.Logradouro}, {p.Numero} {p.Complemento}".TrimEnd());
        Campo(doc, P.DestBairro, t, "BAIRRO / DISTRITO", p?.Bairro);
        Campo(doc, P.DestCep, t, "CEP", p?.Cep);
        // A missing exit or entry date leaves both the date field and the hour field blank.
        Campo(doc, P.DestSaida, t, "DATA DA SAÍDA/ENTRADA", d.DhSaiEnt?.ToString("dd/MM/yyyy", PtBr));
        Campo(doc, P.DestMunicipio, t, "MUNICÍPIO", p?.Municipio);
        Campo(doc, P.DestFone, t, "FONE / FAX", p?.Fone);
        Campo(doc, P.DestUf, t, "UF", p?.Uf);
        Campo(doc, P.DestIe, t, "INSCRIÇÃO ESTADUAL", d.IeDestinatario);
        Campo(doc, P.DestHora, t, "HORA DA SAÍDA/ENTRADA", d.DhSaiEnt?.ToString("HH:mm:ss", PtBr));
    }

    private static void Fatura(DocumentoA4 doc, DadosDanfeNfe d, int linhas)
    {
        const float t = P.TopoFatura;
        Texto(doc, P.FaturaTitulo, t, "FATURA / DUPLICATAS", 6f, true);
        var grade = P.FaturaGrade;
        for (var i = 0; i < d.Duplicatas.Count; i++)
        {
            var dup = d.Duplicatas[i];
            // Duplicates fill the grid row by row: with 5 per row, index 7 goes to column 2, row
            // 1.
            var x = X(grade) + Mm((i % P.DuplicatasPorLinha) * P.LarguraDuplicata);
            var y = Y(grade, t) + Mm((i / P.DuplicatasPorLinha) * P.AlturaLinhaFatura);
            // Each duplicate takes two text lines, at 6 pt and 12 pt below the top of its row.
            doc.Em($"{dup.Numero} {dup.Vencimento:dd/MM/yyyy}", x, y + Mm(6f), 5f);
            doc.Em("R$ " + Moeda(dup.Valor), x, y + Mm(12f), 5f, true);
        }
        // The frame is never shorter than LinhasFaturaSemCrescer rows and grows with extra rows.
        // This matches the shift computed in Montar, so the blocks below start just under it.
        var altura = Math.Max(linhas, P.LinhasFaturaSemCrescer) * P.AlturaLinhaFatura;
        doc.ContornoEm(X(grade), Y(grade, t), Mm(grade.L), Mm(altura), Mm(P.RaioPt), P.TracoMm);
    }

    private static void Entrega(DocumentoA4 doc, PessoaDanfe p, float t)
    {
        Texto(doc, P.EntregaTitulo, t, "INFORMAÇÕES DO LOCAL DE ENTREGA", 6f, true);
        Quadros(doc, P.QuadrosEntrega, t);
        Campo(doc, P.EntregaNome, t, "NOME / RAZÃO SOCIAL", p.Nome);
        Campo(doc, P.EntregaDocumento, t, "CNPJ / CPF", Documento(p.Documento));
        Campo(doc, P.EntregaEndereco, t, "ENDEREÇO", $"{p.Logradouro}, {p.Numero} {p.Complemento}".TrimEnd());
        Campo(doc, P.EntregaBairro, t, "BAIRRO / DISTRITO", p.Bairro);
        Campo(doc, P.EntregaCep, t, "CEP", p.Cep);
        Campo(doc, P.EntregaMunicipio, t, "MUNICÍPIO", p.Municipio);
        Campo(doc, P.EntregaUf, t, "UF", p.Uf);
    }

    /// <summary>
    /// All tax totals are right-aligned; Moeda prints zero as 0,00 rather than leaving the field
    /// blank.
    /// </summary>
    private static void Imposto(DocumentoA4 doc, TotaisDanfe v, float t)
    {
        Texto(doc, P.ImpostoTitulo, t, "CÁLCULO DO IMPOSTO", 6f, true);
        Quadros(doc, P.QuadrosImposto, t);
        Campo(doc, P.ImpostoBaseIcms, t, "BASE DE CÁLC. DO ICMS", Moeda(v.VBc), true);
        Campo(doc, P.ImpostoIcms, t, "VALOR DO ICMS", Moeda(v.VIcms), true);
        Campo(doc, P.ImpostoBaseSt, t, "BASE DE CÁLC. ICMS S.T.", Moeda(v.VBcSt), true);
        Campo(doc, P.ImpostoSt, t, "VALOR DO ICMS SUBST.", Moeda(v.VSt), true);
        Campo(doc, P.ImpostoProdutos, t, "VALOR TOTAL DOS PRODUTOS", Moeda(v.VProd), true);
        Campo(doc, P.ImpostoDeson, t, "VALOR DO ICMS DESONERADO", Moeda(v.VIcmsDeson), true);
        Campo(doc, P.ImpostoFrete, t, "VALOR DO FRETE", Moeda(v.VFrete), true);
        Campo(doc, P.ImpostoSeguro, t, "VALOR DO SEGURO", Moeda(v.VSeg), true);
        Campo(doc, P.ImpostoDesconto, t, "DESCONTO", Moeda(v.VDesc), true);
        Campo(doc, P.ImpostoOutras, t, "OUTRAS DESPESAS", Moeda(v.VOutro), true);
        Campo(doc, P.ImpostoIpi, t, "VALOR TOTAL DO IPI", Moeda(v.VIpi), true);
        Campo(doc, P.ImpostoTotalNota, t, "VALOR TOTAL DA NOTA", Moeda(v.VNf), true);
    }

    private static void Transporte(DocumentoA4 doc, TransporteDanfe tr, float t)
    {
        Texto(doc, P.TranspTitulo, t, "TRANSPORTADOR / VOLUMES TRANSPORTADOS", 6f, true);
        Quadros(doc, P.QuadrosTransporte, t);
        Campo(doc, P.TranspNome, t, "NOME / RAZÃO SOCIAL", tr.Nome);
        // Known freight modes are shown as code plus meaning; any other value is printed as
        // received.
        Campo(doc, P.TranspFrete, t, "FRETE", tr.ModFrete switch
        {
            "0" => "0-Remetente", "1" => "1-Destinatário", "2" => "2-Terceiros",
            "3" => "3-Próp. Remet.", "4" => "4-Próp. Dest.", "9" => "9-Sem Frete", _ => tr.ModFrete,
        });
        Campo(doc, P.TranspAntt, t, "CÓDIGO ANTT", tr.Rntc);
        Campo(doc, P.TranspPlaca, t, "PLACA DO VEÍCULO", tr.Placa);
        Campo(doc, P.TranspUfVeiculo, t, "UF", tr.UfVeiculo);
        Campo(doc, P.TranspDocumento, t, "CNPJ / CPF", Documento(tr.Documento));
        Campo(doc, P.TranspEndereco, t, "ENDEREÇO", tr.Endereco);
        Campo(doc, P.TranspMunicipio, t, "MUNICÍPIO", tr.Municipio);
        Campo(doc, P.TranspUf, t, "UF", tr.Uf);
        Campo(doc, P.TranspIe, t, "INSCRIÇÃO ESTADUAL", tr.Ie);
        Campo(doc, P.TranspQuantidade, t, "QUANTIDADE", tr.QVol);
        Campo(doc, P.TranspEspecie, t, "ESPÉCIE", tr.Especie);
        Campo(doc, P.TranspMarca, t, "MARCA", tr.Marca);
        Campo(doc, P.TranspNumeracao, t, "NUMERAÇÃO", tr.NVol);
        // Weights print with three decimals; a missing weight leaves the field blank.
        Campo(doc, P.TranspPesoBruto, t, "PESO BRUTO", tr.PesoB?.ToString("N3", PtBr), true);
        Campo(doc, P.TranspPesoLiquido, t, "PESO LÍQUIDO", tr.PesoL?.ToString("N3", PtBr), true);
    }

    /// <summary>
    /// Labels are indexed like P.ColunasItens; index 3 may be swapped at draw time.
    /// </summary>
    private static readonly string[] RotulosColunas =
    [
        "CÓDIGO", "DESCRIÇÃO DO PRODUTO / SERVIÇO", "NCM/SH", "O/CST", "CFOP", "UN", "QUANT.", "VALOR UNIT.",
        "VALOR DESC.", "VALOR TOTAL", "B.CÁLC ICMS",
    ];

    private static void CabecalhoItens(DocumentoA4 doc, DadosDanfeNfe d, float t)
    {
        Texto(doc, P.ItensTitulo, t, "DADOS DOS PRODUTOS / SERVIÇOS", 6f, true);
        var faixa = P.ItensFaixa;
        Quadro(doc, faixa, t);
        for (var i = 0; i < RotulosColunas.Length; i++)
        {
            // One item with Csosn is enough to relabel the tax-status column for the whole sheet.
            var rotulo = i == 3 && d.Itens.Any(it => it.Csosn) ? "O/CSOSN" : RotulosColunas[i];
            var c = P.ColunasItens[i];
            doc.EmCentro(rotulo, Mm(P.MargemEsquerdaPt + c.X), Mm(c.L), Y(faixa, t) + Mm(10.5f), 4.5f);
        }
        // These group headings sit above the ICMS and IPI sub-columns of value and rate.
        Texto(doc, P.ItensRotuloValor, t, "VALOR", 5f, true, 7f, true);
        Texto(doc, P.ItensRotuloAliquotas, t, "ALÍQUOTAS", 5f, true, 7f, true);
        Texto(doc, P.ItensRotuloValorIcms, t, "ICMS", 5f, true, 6f, true);
        Texto(doc, P.ItensRotuloValorIpi, t, "IPI", 5f, true, 6f, true);
        Texto(doc, P.ItensRotuloAliqIcms, t, "ICMS", 5f, true, 6f, true);
        Texto(doc, P.ItensRotuloAliqIpi, t, "IPI", 5f, true, 6f, true);
        var baixo = Y(faixa, t) + Mm(faixa.A);
        // This horizontal rule splits the VALOR and ALÍQUOTAS headings from the ICMS and IPI
        // sub-labels, at the top of the sub-label row.
        doc.LinhaEm(Mm(P.MargemEsquerdaPt + P.ItensRotuloValor.X), Y(P.ItensRotuloValorIcms, t),
            Mm(P.MargemEsquerdaPt + P.ItensRotuloAliqIpi.X + P.ItensRotuloAliqIpi.L), Y(P.ItensRotuloValorIcms, t), P.TracoMm);
        foreach (var x in P.DivisoesItens)
        {
            // Dividers listed in DivisoesSoEmbaixo start at the sub-label row, so they split only
            // the ICMS/IPI sub-columns and not the group headings.
            var topo = P.DivisoesSoEmbaixo.Contains(x) ? Y(P.ItensRotuloValorIcms, t) : Y(faixa, t);
            doc.LinhaEm(Mm(P.MargemEsquerdaPt + x), topo, Mm(P.MargemEsquerdaPt + x), baixo, P.TracoMm);
        }
    }

    private static void Itens(DocumentoA4 doc, DadosDanfeNfe d, List<IReadOnlyList<string>> descricoes,
        FolhaPlanejadaDanfe folha, float topoItens)
    {
        // y is in points from the top margin and starts at the plan's item top; topoItens is used
        // only as the upper end of the column dividers.
        var y = folha.TopoItensPt;
        for (var n = folha.PrimeiroItem; n < folha.PrimeiroItem + folha.QuantidadeItens; n++)
        {
            var i = d.Itens[n];
            // There are 15 values but only 11 header labels, so P.ColunasItens is indexed up to 14
            // here. Slot 1 stays empty because the description is drawn on its own, and the rates
            // also go through Moeda, so they show two decimals.
            string[] valores =
            [
                i.Codigo, "", i.Ncm, i.OrigemCst, i.Cfop, i.Unidade, i.Quantidade.ToString("N4", PtBr),
                i.Unitario.ToString("N4", PtBr), Moeda(i.VDesc), Moeda(i.VProd), Moeda(i.VBc), Moeda(i.VIcms),
                Moeda(i.VIpi), Moeda(i.PIcms), Moeda(i.PIpi),
            ];
            var baseLinha = Mm(P.MargemTopoPt + y + P.PrimeiraLinhaDescricao);
            for (var c = 0; c < valores.Length; c++)
            {
                var col = P.ColunasItens[c];
                // Columns from index 6 on are numeric and end 1.5 pt before the column's right
                // edge. The others start 1.5 pt in and get the column width less 2 pt; column 1 is
                // skipped.
                if (c >= 6) doc.EmDireita(valores[c], Mm(P.MargemEsquerdaPt + col.X + col.L - 1.5f), baseLinha, FonteItem);
                else if (c != 1) doc.EmCortado(valores[c], Mm(P.MargemEsquerdaPt + col.X + 1.5f), baseLinha, Mm(col.L - 2f), FonteItem);
            }
            var descricao = P.ColunasItens[1];
            var linhas = descricoes[n];
            for (var l = 0; l < linhas.Count; l++)
                doc.Em(linhas[l], Mm(P.MargemEsquerdaPt + descricao.X + 1.5f), baseLinha + Mm(l * P.AlturaLinhaDescricao), P.FonteDescricao);
            // Same height formula as in Montar, so rows land where the planner expected them.
            y += P.AlturaLinhaItem + (Math.Max(1, linhas.Count) - 1) * P.AlturaLinhaDescricao;
        }
        // As divisórias das colunas descem até o fim dos itens da folha.
        var fim = Mm(P.MargemTopoPt + Math.Max(y, folha.TopoItensPt));
        // The Max stops the dividers from running upward when a sheet has no item rows; they then
        // end at the item top.
        foreach (var x in P.DivisoesItens)
            doc.LinhaEm(Mm(P.MargemEsquerdaPt + x), Mm(P.MargemTopoPt + topoItens), Mm(P.MargemEsquerdaPt + x), fim, P.TracoMm);
        // The closing rule spans from the first divider to the last.
        doc.LinhaEm(Mm(P.MargemEsquerdaPt + P.DivisoesItens[0]), fim, Mm(P.MargemEsquerdaPt + P.DivisoesItens[^1]), fim, P.TracoMm);
    }

    private static void Rodape(DocumentoA4 doc, DadosDanfeNfe d, DocumentoA4 medida, IEnumerable<string> complementares)
    {
        const float t = P.TopoRodape;
        Texto(doc, P.RodapeTitulo, t, "DADOS ADICIONAIS", 6f, true);
        Quadros(doc, P.QuadrosRodape, t);
        Texto(doc, P.RodapeComplementaresRotulo, t, "INFORMAÇÕES COMPLEMENTARES", Rotulo, true);
        Texto(doc, P.RodapeFiscoRotulo, t, "RESERVADO AO FISCO", Rotulo, true);
        // The fiscal text is wrapped on the scratch page and limited to what fits in its box;
        // lines beyond that are not drawn anywhere.
        var fisco = medida.Quebrar(d.InfAdFisco ?? "", Mm(P.LarguraTextoAdicional), P.FonteInfAdFisco);
        // The first baseline sits one line height below the text top, and each following line goes
        // one line lower.
        var y = Mm(P.MargemTopoPt + t + P.TopoTextoRodape + P.AlturaLinhaInfAdFisco);
        foreach (var linha in fisco.Take((int)(P.RodapeInfAdFisco.A / P.AlturaLinhaInfAdFisco)))
        {
            doc.Em(linha, Mm(P.MargemEsquerdaPt + P.XTextoAdicional), y, P.FonteInfAdFisco);
            y += Mm(P.AlturaLinhaInfAdFisco);
        }
        // The complementary lines start one line height below the top of their box, the same
        // spacing Montar assumed when counting how many fit.
        y = Y(P.RodapeInfCpl, t) + Mm(P.AlturaLinhaInfCpl);
        foreach (var linha in complementares)
        {
            doc.Em(linha, Mm(P.MargemEsquerdaPt + P.XTextoAdicional), y, P.FonteInfCpl);
            y += Mm(P.AlturaLinhaInfCpl);
        }
    }

    private static void Continuacao(DocumentoA4 doc, IReadOnlyList<string> linhas, float topoPt)
    {
        // The box starts RespiroContinuacao below the top the plan gives for it.
        var topo = topoPt + P.RespiroContinuacao;
        // The height is title + top and bottom margin + one line per text line; 4 lines give
        // TituloContinuacao + 2 × MargemContinuacao + 4 × AlturaLinhaInfCpl.
        var altura = P.TituloContinuacao + 2 * P.MargemContinuacao + linhas.Count * P.AlturaLinhaInfCpl;
        doc.ContornoEm(Mm(P.MargemEsquerdaPt), Mm(P.MargemTopoPt + topo), Mm(P.LarguraUtilPt - 1f), Mm(altura), Mm(P.RaioPt), P.TracoMm);
        doc.Em("INFORMAÇÕES COMPLEMENTARES (CONTINUAÇÃO)", Mm(P.MargemEsquerdaPt + P.XTextoAdicional),
            Mm(P.MargemTopoPt + topo + P.TituloContinuacao - 2f), 6f, true);
        var y = topo + P.TituloContinuacao + P.MargemContinuacao;
        foreach (var linha in linhas)
        {
            // y advances before each line is drawn, so every baseline falls at the bottom of its
            // line.
            y += P.AlturaLinhaInfCpl;
            doc.Em(linha, Mm(P.MargemEsquerdaPt + P.XTextoAdicional), Mm(P.MargemTopoPt + y), P.FonteInfCpl);
        }
    }

    private static void Tarja(DocumentoA4 doc, TarjaDanfeNfe tarja)
    {
        var texto = tarja switch
        {
            TarjaDanfeNfe.Homologacao => "SEM VALOR FISCAL - HOMOLOGAÇÃO",
            TarjaDanfeNfe.Cancelada => "NF-e CANCELADA",
            TarjaDanfeNfe.Denegada => "NF-e DENEGADA",
            _ => null,
        };
        // Watermark values other than the three listed draw nothing.
        if (texto is null) return;
        var c = P.Tarja;
        // The watermark is placed from the top margin only, so it sits at the same spot on every
        // sheet, centred horizontally, in half-transparent red.
        doc.EmCor(texto, X(c) + Mm(c.L / 2), Y(c, 0f) + Mm(c.A * 0.7f), 26f, SKTextAlign.Center, true, "#80B00000");
    }

    private static string Moeda(decimal valor) => valor.ToString("N2", PtBr);

    /// <summary>
    /// The pt-BR group separator turns 123 into 000.000.123.
    /// </summary>
    private static string Numero(long numero) => numero.ToString("000,000,000", PtBr);

    /// <summary>
    /// Splits into groups of four with the last group possibly shorter: a 44-character key gives 11
    /// groups, and an empty key gives an empty string.
    /// </summary>
    private static string Chave(string chave) =>
        string.Join(" ", Enumerable.Range(0, (chave.Length + 3) / 4).Select(i => chave.Substring(i * 4, Math.Min(4, chave.Length - i * 4))));

    /// <summary>
    /// 14 digits get the CNPJ mask and 11 digits the CPF mask. Anything else, including values with
    /// punctuation, is printed as given, and null prints as empty.
    /// </summary>
    private static string Documento(string? documento) => documento switch
    {
        { Length: 14 } c when c.All(char.IsAsciiDigit) => $"{c[..2]}.{c[2..5]}.{c[5..8]}/{c[8..12]}-{c[12..]}",
        { Length: 11 } c when c.All(char.IsAsciiDigit) => $"{c[..3]}.{c[3..6]}.{c[6..9]}-{c[9..]}",
        _ => documento ?? "",
    };
}
