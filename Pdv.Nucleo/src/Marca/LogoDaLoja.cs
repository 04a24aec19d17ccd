using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pdv.Nucleo.Marca;

/// <summary>
/// Caminho, utilitarios e fluxo offline-first da logo da loja.
/// </summary>
/// <remarks>
/// A logo de cada loja fica em <c>{raiz}\{codEmpresa}-{codLoja}\logo.png</c>, acompanhada da
/// chave (<c>chave.txt</c>), do marcador de loja sem logo (<c>sem-logo.txt</c>) e do registro do
/// ultimo download falho (<c>falha.txt</c>).
/// </remarks>
public static class LogoDaLoja
{
    /// <summary>
    /// Logo antiga da loja: <c>C:\PDV\Imagens\logocupom.png</c>.
    /// </summary>
    /// <remarks>
    /// Usada SOMENTE como fallback de leitura, via <see cref="Caminho(int, int, string, string)"/>.
    /// Nunca e' escrita por este fluxo.
    /// </remarks>
    public const string CaminhoDoLegado = @"C:\PDV\Imagens\logocupom.png";

    /// <summary>Nome da logo na pasta da loja.</summary>
    public const string NomeDoArquivo = "logo.png";

    /// <summary>Registro da ultima logo gravada com sucesso: URL + data da alteracao no ERP.</summary>
    public const string NomeDaChave = "chave.txt";

    /// <summary>
    /// Marcador de que o ERP nao tem logo para a loja, registrado com a chave ja vista.
    /// </summary>
    public const string NomeDoSemLogo = "sem-logo.txt";

    /// <summary>
    /// Ultimo download falho: chave + momento UTC. Enquanto for recente E a chave nao mudar, a
    /// proxima tentativa e' <em>atrasada</em> em vez de repetida a cada abertura.
    /// </summary>
    public const string NomeDaFalha = "falha.txt";

    /// <summary>
    /// Lado maior da logo guardada em disco, em pixels.
    /// </summary>
    public const int LadoMaximo = 600;

    /// <summary>
    /// Limite TOTAL de <see cref="AtualizarAsync"/> — GET da logo + download + normalizacao +
    /// gravacao.
    /// </summary>
    public static readonly TimeSpan LimiteTotal = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Quanto a tela de acesso espera por <see cref="AtualizarAsync"/> antes de exibir.
    /// </summary>
    public static readonly TimeSpan EsperaNoLogin = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Intervalo entre novas tentativas DEPOIS de um download falho com a mesma chave. Uma chave
    /// nova da loja dispensa esta espera.
    /// </summary>
    public static readonly TimeSpan EsperaAposFalha = TimeSpan.FromHours(6);

    /// <summary>Resultado neutro, usado quando o fluxo nao tem nada a fazer.</summary>
    private static readonly ResultadoLogoLoja Nada = new(false, false, "");

    /// <summary>Raiz das logos das lojas, dentro do LocalApplicationData do usuario.</summary>
    public static string PastaRaiz
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv", "LogoLoja");
        }
    }

    /// <summary>Pasta da loja.</summary>
    public static string PastaDaLoja(string raiz, int codEmpresa, int codLoja)
    {
        return Path.Combine(raiz, $"{codEmpresa}-{codLoja}");
    }

    /// <summary>Arquivo da logo da loja.</summary>
    public static string ArquivoDaLoja(string raiz, int codEmpresa, int codLoja)
    {
        return Path.Combine(PastaDaLoja(raiz, codEmpresa, codLoja), NomeDoArquivo);
    }

    /// <summary>Registro da chave gravada junto com a logo.</summary>
    public static string ArquivoDaChave(string raiz, int codEmpresa, int codLoja)
    {
        return Path.Combine(PastaDaLoja(raiz, codEmpresa, codLoja), NomeDaChave);
    }

    /// <summary>Marcador de loja sem logo.</summary>
    public static string ArquivoSemLogo(string raiz, int codEmpresa, int codLoja)
    {
        return Path.Combine(PastaDaLoja(raiz, codEmpresa, codLoja), NomeDoSemLogo);
    }

    /// <summary>Historico do ultimo download falho.</summary>
    public static string ArquivoDaFalha(string raiz, int codEmpresa, int codLoja)
    {
        return Path.Combine(PastaDaLoja(raiz, codEmpresa, codLoja), NomeDaFalha);
    }

    /// <summary>
    /// Caminho da logo da loja ou null quando ela nao pode ser mostrada. Nunca faz rede: quem
    /// atualiza o arquivo e' <see cref="AtualizarAsync"/>.
    /// </summary>
    public static string Caminho(int codEmpresa, int codLoja)
    {
        // The legacy fallback is only offered on Windows, since it is a drive-letter path.
        return Caminho(codEmpresa, codLoja, PastaRaiz, OperatingSystem.IsWindows() ? CaminhoDoLegado : null);
    }

    /// <summary>
    /// Caminho da logo para o CLIENTE. Diferenca para <see cref="Caminho(int,int)"/>: NAO tem
    /// fallback para <see cref="CaminhoDoLegado"/>.
    /// </summary>
    public static string CaminhoDoCliente(int codEmpresa, int codLoja)
    {
        return Caminho(codEmpresa, codLoja, PastaRaiz, legado: null);
    }

    /// <summary>
    /// Nucleo testavel do caminho, com a raiz e o legado informados pelo chamador.
    /// </summary>
    public static string Caminho(int codEmpresa, int codLoja, string raiz, string legado)
    {
        try
        {
            var arquivo = ArquivoDaLoja(raiz, codEmpresa, codLoja);
            // The store's own file wins over the sem-logo marker, so a logo written later shows
            // even if a stale marker is left over.
            if (File.Exists(arquivo))
            {
                return arquivo;
            }

            // Marcador de loja sem logo: decide sem cair para o legado.
            if (File.Exists(ArquivoSemLogo(raiz, codEmpresa, codLoja)))
            {
                return null;
            }

            // The legacy path is used only when it is absolute, so a relative value never resolves
            // against the process working directory.
            if (!string.IsNullOrWhiteSpace(legado)
                && Path.IsPathFullyQualified(legado)
                && File.Exists(legado))
            {
                return legado;
            }
        }
        catch (Exception excecao)
            when (excecao is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Raiz ou caminho ilegivel: sem logo, sem propagar a excecao.
        }

        return null;
    }

    /// <summary>
    /// Chave de uma logo: URL + data de alteracao no ERP.
    /// </summary>
    public static string Chave(string url, string dtaAlteracao)
    {
        return url.Trim() + "\n" + (dtaAlteracao ?? "").Trim();
    }

    /// <summary>
    /// Se <paramref name="gravada"/> e' a mesma chave que <paramref name="chave"/>, ignorando
    /// o formato da quebra de linha e os espacos nas pontas.
    /// </summary>
    private static bool MesmaChave(string gravada, string chave)
    {
        // Only the stored text has CRLF turned into LF, since a key built by Chave only uses "\n".
        return string.Equals(gravada.Replace("\r\n", "\n").Trim(), chave.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Se e' preciso baixar o arquivo outra vez: sem arquivo, sem data de alteracao, sem chave
    /// gravada ou com chave diferente.
    /// </summary>
    public static bool PrecisaBaixar(string chaveGravada, bool arquivoExiste, string url, string dtaAlteracao)
    {
        if (!arquivoExiste)
        {
            return true;
        }

        // Sem data de alteracao nao da para provar que o arquivo e' o atual.
        if (string.IsNullOrWhiteSpace(dtaAlteracao))
        {
            return true;
        }

        return chaveGravada == null || !MesmaChave(chaveGravada, Chave(url, dtaAlteracao));
    }

    /// <summary>
    /// Se a proxima tentativa deve esperar (<see cref="EsperaAposFalha"/>): a chave registrada
    /// e' a mesma e o download falhou ha pouco. Conteudo estranho conta como sem falha recente.
    /// </summary>
    public static bool FalhaRecente(string conteudoDaFalha, string chave, DateTime agoraUtc)
    {
        if (string.IsNullOrWhiteSpace(conteudoDaFalha))
        {
            return false;
        }

        // Expected content is the two-line key, a newline and the time; the last line is the time
        // and everything before it is the key, so keys containing "\n" still split correctly.
        var linhas = conteudoDaFalha.Replace("\r\n", "\n").TrimEnd('\n');
        var quebra = linhas.LastIndexOf('\n');
        if (quebra < 0)
        {
            return false;
        }

        if (!MesmaChave(linhas[..quebra], chave))
        {
            return false;
        }

        // Momento gravado no formato "O" do .NET.
        if (!DateTime.TryParse(linhas[(quebra + 1)..].Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var quando))
        {
            return false;
        }

        // A failure time in the future (clock moved back) gives a negative span and counts as no
        // recent failure, so a skewed clock never blocks retries for longer than six hours.
        var faz = agoraUtc.ToUniversalTime() - quando.ToUniversalTime();
        return faz >= TimeSpan.Zero && faz < EsperaAposFalha;
    }

    /// <summary>
    /// Atualiza o arquivo da logo da loja. Offline-first: qualquer falha (endpoint que nao
    /// responde, URL invalida, imagem que nao abre, sem escrita na raiz) e' absorvida — o
    /// arquivo anterior fica valendo.
    /// </summary>
    /// <param name="codEmpresa">Empresa da loja.</param>
    /// <param name="codLoja">Loja.</param>
    /// <param name="buscar">GET da logo da loja na API do ERP; pode devolver null.</param>
    /// <param name="baixar">Baixa o arquivo da imagem em <c>UrlLogo</c>.</param>
    /// <param name="normalizar">Reduz a imagem ao <see cref="LadoMaximo"/>; devolve <c>null</c> se nao abrir.</param>
    /// <param name="raiz">Raiz final; null = <see cref="PastaRaiz"/>.</param>
    /// <param name="ct">Cancelamento do chamador.</param>
    public static async Task<ResultadoLogoLoja> AtualizarAsync(
        int codEmpresa, int codLoja,
        BuscarLogoDaLojaNaApi buscar, BaixarLogoDaLoja baixar, NormalizarLogoDaLoja normalizar,
        string raiz = null, CancellationToken ct = default)
    {
        if (buscar == null || baixar == null || normalizar == null)
        {
            return Nada;
        }

        raiz ??= PastaRaiz;

        var pasta = PastaDaLoja(raiz, codEmpresa, codLoja);
        var arquivoDaFalha = ArquivoDaFalha(raiz, codEmpresa, codLoja);

        // Links the caller's token with the 10-second limit, so either one cancels the whole flow,
        // including the writes.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(LimiteTotal);
        string chaveEmDownload = null;

        try
        {
            var api = await buscar(limite.Token).ConfigureAwait(false);
            if (api == null)
            {
                return Diagnostico(DiagnosticoLogoLoja.NaoObtido(codEmpresa, codLoja));
            }

            // A response for another store is rejected before any file of this store is touched.
            if (api.IdLoja != codLoja)
            {
                return Diagnostico(DiagnosticoLogoLoja.DeOutraLoja(codLoja, api.IdLoja));
            }

            // Anything other than an explicit true, including null, means the read was not
            // confirmed and nothing on disk changes.
            if (api.LogoLido != true)
            {
                return Diagnostico(DiagnosticoLogoLoja.LeituraNaoConfirmada(codLoja));
            }

            var arquivo = ArquivoDaLoja(raiz, codEmpresa, codLoja);
            var arquivoDaChave = ArquivoDaChave(raiz, codEmpresa, codLoja);
            var arquivoSemLogo = ArquivoSemLogo(raiz, codEmpresa, codLoja);

            // A confirmed read with an empty URL means the ERP has no logo: the cached logo and
            // key are deleted.
            if (string.IsNullOrWhiteSpace(api.UrlLogo))
            {
                return Apagar(codLoja, pasta, arquivo, arquivoDaChave, arquivoSemLogo, arquivoDaFalha);
            }

            var url = api.UrlLogo.Trim();

            if (!UrlDeRede(url))
            {
                return Diagnostico(DiagnosticoLogoLoja.UrlInvalida(codLoja, url));
            }

            var chave = Chave(url, api.DtaAlteracao);

            var arquivoExiste = File.Exists(arquivo);
            // The key is only read when the logo exists; without the logo PrecisaBaixar returns
            // true anyway.
            var chaveGravada = arquivoExiste ? LerTexto(arquivoDaChave) : null;
            if (!PrecisaBaixar(chaveGravada, arquivoExiste, url, api.DtaAlteracao))
            {
                return Nada;
            }

            // Mesma chave que acabou em "ERP sem logo": nao repete o download toda abertura.
            var semLogoAntes = LerTexto(arquivoSemLogo);
            if (semLogoAntes != null && MesmaChave(semLogoAntes, chave))
            {
                return Nada;
            }

            // Mesma chave que falhou ha pouco: atrasa a proxima tentativa.
            if (FalhaRecente(LerTexto(arquivoDaFalha), chave, DateTime.UtcNow))
            {
                return Nada;
            }

            // Set just before the download and cleared right after it, so the cancellation handler
            // can tell whether the timeout hit the download or another step.
            chaveEmDownload = chave;
            var download = await baixar(url, limite.Token).ConfigureAwait(false);
            chaveEmDownload = null;

            // Arquivo ausente no servidor: registra como sem logo, nao como falha.
            if (download.Status == StatusDownloadLogo.Ausente)
            {
                // Stores the key in sem-logo.txt so the same URL and date skip the download on
                // later openings; a new key clears the match and allows one more try.
                Marcar(pasta, arquivoSemLogo, chave);
                Remover(arquivoDaFalha);
                return Diagnostico(DiagnosticoLogoLoja.ArquivoAusenteNoServidor(codLoja, url));
            }

            // Any status other than Baixado or Ausente, or an empty body, counts as a failure and
            // starts the six-hour wait for this key.
            if (download.Status != StatusDownloadLogo.Baixado || download.Bytes == null || download.Bytes.Length == 0)
            {
                MarcarFalha(pasta, arquivoDaFalha, chave);
                return Diagnostico(DiagnosticoLogoLoja.DownloadFalhou(codLoja, url,
                    string.IsNullOrWhiteSpace(download.Motivo) ? "sem detalhe" : download.Motivo));
            }

            // Imagem que nao abre nao substitui o arquivo bom em uso.
            var bytesDaLogo = normalizar(download.Bytes, LadoMaximo);
            // Null or empty output means the image did not open; the previous logo.png stays in
            // place and this key waits out EsperaAposFalha.
            if (bytesDaLogo == null || bytesDaLogo.Length == 0)
            {
                MarcarFalha(pasta, arquivoDaFalha, chave);
                return Diagnostico(DiagnosticoLogoLoja.ImagemInvalida(codLoja));
            }

            try
            {
                Directory.CreateDirectory(pasta);

                // O arquivo novo e' gravado completo num temporario da propria pasta e so depois
                // substitui o definitivo, para quem le a logo nunca encontrar um PNG pela metade.
                await GravarTrocandoAsync(arquivo, bytesDaLogo, limite.Token).ConfigureAwait(false);
                // The key is written after the image, so if the second write fails the old or
                // missing key no longer matches and the next run downloads again instead of
                // trusting a stale pair.
                await GravarTrocandoAsync(arquivoDaChave, Encoding.UTF8.GetBytes(chave), limite.Token).ConfigureAwait(false);
            }
            catch (Exception excecao)
                when (excecao is IOException or UnauthorizedAccessException)
            {
                return Diagnostico(DiagnosticoLogoLoja.ErroDeDisco(codLoja, excecao.Message));
            }

            // These run only after both writes succeed; a disk error above returns early and
            // leaves the markers as they were.
            Remover(arquivoSemLogo);
            Remover(arquivoDaFalha);
            return new ResultadoLogoLoja(true, false, DiagnosticoLogoLoja.Atualizado(codLoja, api.DtaAlteracao));
        }
        catch (OperationCanceledException)
        {
            // Only a cancellation during the download itself is recorded as a failure; a timeout
            // on the ERP GET leaves no falha.txt, so the next opening tries again at once.
            if (chaveEmDownload != null)
            {
                MarcarFalha(pasta, arquivoDaFalha, chaveEmDownload);
            }

            return Diagnostico(DiagnosticoLogoLoja.TempoEsgotado(codLoja));
        }
        catch (Exception excecao) when (excecao is not OutOfMemoryException)
        {
            return Diagnostico(DiagnosticoLogoLoja.FalhaInesperada(codLoja, excecao.GetType().Name, excecao.Message));
        }
    }

    /// <summary>Se <c>UrlLogo</c> e' uma URL absoluta http ou https.</summary>
    public static bool UrlDeRede(string url)
    {
        // Rejects file:, relative and other schemes before anything is downloaded; null gives
        // false.
        return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    private static ResultadoLogoLoja Apagar(int codLoja, string pasta, string arquivo, string arquivoDaChave, string arquivoSemLogo, string arquivoDaFalha)
    {
        try
        {
            var eraLogoDeVerdade = File.Exists(arquivo);
            if (eraLogoDeVerdade)
            {
                File.Delete(arquivo);
            }

            // Logo e chave andam juntas: sem a logo, a chave solta tambem sai.
            if (File.Exists(arquivoDaChave))
            {
                File.Delete(arquivoDaChave);
            }

            // A ausencia confirmada fica registrada num marcador vazio.
            var jaRegistrada = LerTexto(arquivoSemLogo);
            // A marker that is missing or holds a key is rewritten as empty; an empty marker
            // matches no key, so the sem-logo check before the download never skips it.
            if (jaRegistrada == null || jaRegistrada.Length > 0)
            {
                Directory.CreateDirectory(pasta);
                File.WriteAllText(arquivoSemLogo, "");
            }

            // A loja esta apenas sem logo: um registro de falha anterior nao vale mais.
            Remover(arquivoDaFalha);

            // Only the removal of a real logo is reported as a change; a store that already had no
            // logo returns the neutral result.
            return eraLogoDeVerdade
                ? new ResultadoLogoLoja(false, true, DiagnosticoLogoLoja.RemovidoNoErp(codLoja))
                : Nada;
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        {
            return Diagnostico(DiagnosticoLogoLoja.ErroDeDisco(codLoja, excecao.Message));
        }
    }

    /// <summary>
    /// Grava o conteudo no destino so depois de completo: temporario na mesma pasta e
    /// <c>File.Move</c> com overwrite. O temporario e' sempre apagado ao sair.
    /// </summary>
    private static async Task GravarTrocandoAsync(string destino, byte[] conteudo, CancellationToken ct)
    {
        // Mesma pasta do final: a troca pelo Move e' um rename so.
        var temporario = destino + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporario, conteudo, ct).ConfigureAwait(false);
            File.Move(temporario, destino, overwrite: true);
        }
        finally
        {
            // After a successful Move the temporary no longer exists and this does nothing; after
            // a failure or cancellation it removes the partial file.
            Remover(temporario);
        }
    }

    private static void MarcarFalha(string pasta, string arquivoDaFalha, string chave)
    {
        // The "O" format round-trips with RoundtripKind in FalhaRecente and keeps the UTC marker.
        Marcar(pasta, arquivoDaFalha, chave + "\n" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    private static void Marcar(string pasta, string arquivo, string conteudo)
    {
        try
        {
            Directory.CreateDirectory(pasta);
            File.WriteAllText(arquivo, conteudo);
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        {
            // Sem escrita na pasta: o marcador fica sem gravar, sem travar o PDV.
        }
    }

    private static string LerTexto(string arquivo)
    {
        try
        {
            // Both a missing file and a read error give null, so callers treat an unreadable
            // marker as absent.
            return File.Exists(arquivo) ? File.ReadAllText(arquivo) : null;
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void Remover(string arquivo)
    {
        try
        {
            if (File.Exists(arquivo))
            {
                File.Delete(arquivo);
            }
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        {
            // Chave/marcador soltos nao estragam a ultima logo boa: so vao gastar uma tentativa extra.
        }
    }

    private static ResultadoLogoLoja Diagnostico(string frase)
    {
        return new ResultadoLogoLoja(false, false, frase);
    }
}
