using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>
/// Saída das folhas desenhadas (<see cref="PaginaImpressa"/>): impressora comum ou arquivo PDF.
/// No Windows as páginas vão como bitmap pela GDI (<see cref="ImpressoraPagina"/>); no Linux
/// vão como PDF pelo CUPS (lp), como os trabalhos crus de <see cref="ImpressoraRaw"/>.
/// </summary>
public static class SaidaDeImpressao
{
    /// <summary>Imprime as páginas. Retorna a falha ou null se o spooler aceitou.</summary>
    public static string? Imprimir(string impressora, IReadOnlyList<PaginaImpressa> paginas, string titulo)
    {
        // Fora do Linux, e nas faltas (sem impressora, sem página), vale o caminho por bitmap.
        if (!OperatingSystem.IsLinux() || string.IsNullOrWhiteSpace(impressora) || paginas.Count == 0)
            return ImpressoraPagina.Imprimir(impressora, paginas.Select(p => p.Bitmap).ToList(), titulo);
        try
        {
            using var pdf = new MemoryStream();
            EscreverPdf(pdf, paginas, titulo);
            return ImpressoraRaw.EnviarNoLinux(impressora, pdf.ToArray(), raw: false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return $"Falha ao imprimir em '{impressora}': {ex.Message}";
        }
    }

    /// <summary>
    /// Grava as páginas em PDF, uma página do PDF por folha, no tamanho dela. Retorna a falha ou
    /// null se gravou; com <paramref name="abrir"/>, o PDF é aberto no visualizador do sistema.
    /// </summary>
    public static string? SalvarPdf(string caminho, IReadOnlyList<PaginaImpressa> paginas, string titulo, bool abrir = false)
    {
        if (paginas.Count == 0)
            return "Nada para salvar: o documento não gerou nenhuma página.";
        try
        {
            var pasta = Path.GetDirectoryName(Path.GetFullPath(caminho));
            if (pasta is not null) Directory.CreateDirectory(pasta);
            using (var arquivo = File.Create(caminho))
                EscreverPdf(arquivo, paginas, titulo);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return $"Não foi possível salvar o PDF: {ex.Message}";
        }
        if (abrir)
        {
            // Sem visualizador de PDF o arquivo continua salvo; a falha ao abrir não é erro.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        return null;
    }

    /// <summary>Nome de arquivo sugerido para o PDF: o nome do documento e a data e hora.</summary>
    public static string NomeSugerido(string nome, DateTime quando)
    {
        var limpo = string.Concat(nome.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return $"{limpo} {quando:yyyy-MM-dd HH-mm-ss}.pdf";
    }

    private static void EscreverPdf(Stream destino, IReadOnlyList<PaginaImpressa> paginas, string titulo)
    {
        using var documento = SKDocument.CreatePdf(destino, new SKDocumentPdfMetadata { Title = titulo });
        foreach (var pagina in paginas)
        {
            // 72 pontos por polegada: a página do PDF tem o tamanho da folha em milímetros.
            float largura = pagina.LarguraMm * 72f / 25.4f, altura = pagina.AlturaMm * 72f / 25.4f;
            var tela = documento.BeginPage(largura, altura);
            tela.DrawBitmap(pagina.Bitmap, SKRect.Create(largura, altura),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
            documento.EndPage();
        }
        documento.Close();
    }
}
