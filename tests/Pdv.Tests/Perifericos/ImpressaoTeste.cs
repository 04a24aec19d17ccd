/*
 * Prints through the lp command in stubs/bin, which is put first in PATH and writes each job as a
 * file into the folder named by PDV_LP_PASTA; each test then reads the job back and checks its
 * bytes. xUnit builds a new instance for every test, so each test gets its own temporary folder,
 * created by the field initializer and deleted by Dispose. The cases are the thermal receipt in
 * ESC/POS with logo and QR as raster, the drawer pulse, an unknown printer, the printer list and
 * PDF output.
 */
using System.Runtime.CompilerServices;
using Pdv.Perifericos;
using SkiaSharp;
using Xunit;

namespace Pdv.Tests.Perifericos;

/// <summary>Impressão pelo stand-in do CUPS (stubs/bin/lp), que grava cada trabalho numa pasta.</summary>
public class ImpressaoTeste : IDisposable
{
    private readonly DirectoryInfo _pasta = Directory.CreateTempSubdirectory("pdv-lp-");

    public ImpressaoTeste() => ImprimirNoLpDeMentira(_pasta);

    /// <summary>O stubs/bin primeiro no PATH: cada trabalho do lp de mentira vai para <paramref name="pasta"/>.</summary>
    internal static void ImprimirNoLpDeMentira(DirectoryInfo pasta)
    {
        // The path is resolved from this source file's folder at build time, three levels up, so
        // it does not depend on the working directory.
        var bin = Path.GetFullPath(Path.Combine(Pasta(), "..", "..", "..", "stubs", "bin"));
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The prefix check stops PATH from growing each time a test's constructor calls this
        // again; the ':' separator assumes a Unix-like system.
        if (!path.StartsWith(bin + ":", StringComparison.Ordinal)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        Environment.SetEnvironmentVariable("PDV_LP_PASTA", pasta.FullName);
    }

    public void Dispose() => _pasta.Delete(recursive: true);

    private static string Pasta([CallerFilePath] string arquivo = "") => Path.GetDirectoryName(arquivo)!;

    /// <summary>
    /// Assert.Single fails the test when the job left no file with that extension, or more than
    /// one.
    /// </summary>
    private byte[] Trabalho(string extensao) => File.ReadAllBytes(Assert.Single(_pasta.GetFiles("*." + extensao)).FullName);

    [Fact]
    public void CupomDaVendaSaiNaTermicaComPaginaDeCodigoLogoQrECorte()
    {
        var logo = Path.Combine(_pasta.FullName, "logo.png");
        // A white 120x60 PNG with a black rectangle gives the logo something dark to rasterize.
        using (var bitmap = new SKBitmap(120, 60))
        using (var tela = new SKCanvas(bitmap))
        {
            tela.Clear(SKColors.White);
            tela.DrawRect(10, 10, 100, 40, new SKPaint { Color = SKColors.Black });
            File.WriteAllBytes(logo, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        var dados = DanfeDoXml.Montar(NotaDeTeste.Nfce(), NotaDeTeste.Loja);
        var raster = LogoEscPos.CabecalhoRaster(logo, ComprovanteCaixa.CabecalhoComIe(NotaDeTeste.Loja, dados.InscricaoEstadual), 384);

        // Enviar returns null on success and the error text otherwise.
        Assert.Null(ImpressoraRaw.Enviar("Termica", DanfeNfce.GerarBytes(dados, raster), "DANFE NFC-e"));

        var bytes = Trabalho("raw");
        // ESC @ resets the printer and ESC t 2 selects the code page, and the job ends with the GS
        // V cut command.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 0x02 }, bytes[..5]);
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, bytes[^4..]);
        // Counts each GS v 0 sequence; the range stops three bytes before the end so that i + 2
        // stays inside the array.
        var rasters = Enumerable.Range(0, bytes.Length - 3).Count(i => bytes[i] == 0x1D && bytes[i + 1] == 0x76 && bytes[i + 2] == 0x30);
        Assert.True(rasters >= 2, "logo e QR saem como raster GS v 0");
        // "PÃO" em CP850: o Ã é 0xC7.
        Assert.Contains("50-C7-4F", BitConverter.ToString(bytes));
    }

    [Fact]
    public void GavetaMandaOPulsoPelaImpressora()
    {
        Assert.Null(Gaveta.Abrir("Termica"));
        // The entire job is the ESC p pulse on pin 0 with on and off times of 25 and 250.
        Assert.Equal(new byte[] { 27, 112, 0, 25, 250 }, Trabalho("raw"));
    }

    [Fact]
    public void ImpressoraQueOCupsNaoTemDevolveOErroDoLp()
    {
        // lp exits with 1 for a printer it does not know, the returned text starts with that exit
        // code, and no job file is written.
        var erro = ImpressoraRaw.Enviar("Inexistente", [1, 2, 3], "teste");
        Assert.StartsWith("lp devolveu 1", erro);
        Assert.Empty(_pasta.GetFiles("*.raw"));
    }

    [Fact]
    public void ListaAsImpressorasDoCups() =>
        Assert.Equal(["Laser", "Termica"], Impressoras.Listar());

    [Fact]
    public void FolhaSaiComoPdfNaImpressoraESalvaEmArquivo()
    {
        var paginas = ExtratoDeUmaFolha();
        // The pages reach the printer as a PDF, checked by the %PDF header. SalvarPdf writes the
        // same pages to a file and creates the sub folder, which does not exist beforehand.
        Assert.Null(SaidaDeImpressao.Imprimir("Laser", paginas, "Teste"));
        Assert.Equal("%PDF"u8.ToArray(), Trabalho("pdf")[..4]);

        var arquivo = Path.Combine(_pasta.FullName, "sub", "folha.pdf");
        Assert.Null(SaidaDeImpressao.SalvarPdf(arquivo, paginas, "Teste"));
        Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(arquivo)[..4]);
    }

    private static IReadOnlyList<PaginaImpressa> ExtratoDeUmaFolha() =>
        [DocumentosA4.Gerencial("TESTE", [new LinhaCupom("linha de teste")], NotaDeTeste.Loja, FormatoImpressao.A4, null, 72f, "operador")];
}
