/*
 * Builds DANFE layouts from the XMLs in NotaDeTeste and checks the output. It covers the NFC-e
 * preview text, the page count and ink placement of the A4 NF-e drawn at 72 dpi, and the refusal
 * of an NF-e whose protocol carries another note's key.
 */
using Pdv.Perifericos;
using Xunit;

namespace Pdv.Tests.Perifericos;

public class DanfeTeste
{
    [Fact]
    public void NfceAutorizadaSaiComAChaveEOQr()
    {
        var dados = DanfeDoXml.Montar(NotaDeTeste.Nfce(), NotaDeTeste.Loja);
        // The lines are joined so that Contains can search the whole preview; the access key is
        // expected printed in groups of four digits.
        var texto = string.Join("\n", DanfeNfce.MontarPreview(dados).Select(l => l.Texto));

        Assert.Equal(NotaDeTeste.Qr, dados.QrCode);
        Assert.Contains("3525 0612 3456 7800 0195", texto);
        Assert.Contains(DanfeNfce.MarcaQr, texto);
        Assert.Contains("135250000001234", texto);
        Assert.Contains("PÃO DE QUEIJO", texto);
    }

    [Fact]
    public void NfeComMaisItensQueUmaFolhaSaiEmDuasFolhasComAContinuacao()
    {
        var infCpl = string.Join(" ", Enumerable.Repeat("Informacao complementar do contribuinte que ocupa bastante espaco.", 14));
        // Twenty items and fourteen repeats of the long infCpl text push the layout past one
        // sheet.
        var dados = DanfeNfeDoXml.Montar(NotaDeTeste.Nfe(20, infCpl));

        var paginas = DanfeNfeA4.Montar(dados, null, 72f);
        try
        {
            Assert.Equal(2, paginas.Count);
            Assert.All(paginas, p => Assert.Equal((210f, 297f), (p.LarguraMm, p.AlturaMm)));
            // 12 itens na primeira folha e 8 na segunda (180 + 8 × 11 = 268 pt); a continuação
            // das informações complementares vem logo abaixo deles.
            Assert.True(Tinta(paginas[1], 272, 300) > 0, "continuação abaixo dos itens da segunda folha");
            // No ink between 420 and 800 pt shows that the continuation stops well before the foot
            // of the second sheet.
            Assert.Equal(0, Tinta(paginas[1], 420, 800));
        }
        finally
        {
            // The pages hold bitmaps, so they are disposed in finally even when an assertion
            // fails.
            foreach (var p in paginas) p.Dispose();
        }
    }

    [Fact]
    public void NfeComProtocoloDeOutraNotaERecusada()
    {
        // The infNFe Id carries the NF-e key while the protocol carries the NFC-e key, so Montar
        // throws and its message starts with MensagemChave.
        var erro = Assert.Throws<ArgumentException>(() =>
            DanfeNfeDoXml.Montar(NotaDeTeste.Nfe(1, "", NotaDeTeste.ChaveNfce)));
        Assert.StartsWith(DanfeNfeDoXml.MensagemChave, erro.Message);
    }

    // Pixels escuros numa faixa da folha (em pontos, a 72 dpi um ponto é um pixel), na área útil.
    private static int Tinta(PaginaImpressa pagina, int de, int ate)
    {
        var tinta = 0;
        // Rows are shifted by 14 px and columns limited to 20..559, so the band 272..300 scans
        // rows 286 to 313. A pixel counts as ink when its red channel is below 128, which suits
        // black on a white page.
        for (var y = de + 14; y < Math.Min(ate + 14, pagina.Bitmap.Height); y++)
            for (var x = 20; x < 560; x++)
                if (pagina.Bitmap.GetPixel(x, y).Red < 128) tinta++;
        return tinta;
    }
}
