using System.Collections.Concurrent;
using System.Text.Json;

namespace Pdv.Tef;

/// <summary>
/// Jornal de transações TEF do PDV — persiste cada transação no disco do ponto de venda, para
/// que uma queda de energia ou do computador não deixe uma transação sem registro.
///
/// Duas pastas em %LocalAppData%\VotiPdv\tef\:
/// - <c>pendentes\</c>: transações abertas, um arquivo por transação, reescrito inteiro a cada
///   atualização.
/// - <c>historico\yyyyMM\</c>: transações concluídas, arquivadas pelo mês em que foram criadas.
///
/// Gravações do mesmo id dentro do processo são serializadas por uma trava por id;
/// <see cref="MarcarAsync"/> só grava se o arquivo pendente ainda existe e não está concluído.
/// </summary>
public sealed class JornalTef
{
    // Relógio injetável: o teste fixa a data.
    private readonly Func<DateTime> _hoje;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    // 64 faixas: gravações de transações diferentes só esperam uma a outra quando caem na mesma.
    private static readonly SemaphoreSlim[] Travas =
        Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    /// <summary>
    /// Ids that hash to the same one of the 64 stripes share a semaphore, so unrelated transactions
    /// can briefly wait on each other; the mask keeps the index non-negative even for a negative
    /// hash.
    /// </summary>
    private static SemaphoreSlim TravaDe(Guid id) =>
        Travas[(id.GetHashCode() & int.MaxValue) % Travas.Length];

    // Marcas de campo avulso gravadas por MarcarAsync — por chave, com o valor mais recente —
    // repostas em cada gravação até a conclusão da transação. Só em memória.
    private static readonly ConcurrentDictionary<Guid, Dictionary<string, string>> Marcas = new();

    /// <summary>
    /// Re-applies in-memory marks over whatever DadosProvedor the caller holds, so a later save
    /// from a stale object does not drop a mark written by MarcarAsync.
    /// </summary>
    private static void ReporMarcas(TransacaoTef transacao)
    {
        if (!Marcas.TryGetValue(transacao.Id, out var marcas)) return;
        if (marcas.All(m => transacao.DadosProvedor.TryGetValue(m.Key, out var atual) && atual == m.Value))
            return; // não custa uma cópia do dicionário por gravação à toa
        // Replaces the dictionary instead of editing it, so a dictionary the caller shares
        // elsewhere is not changed underneath it.
        var reposicao = new Dictionary<string, string>(transacao.DadosProvedor);
        foreach (var (chave, valor) in marcas) reposicao[chave] = valor;
        transacao.DadosProvedor = reposicao;
    }

    /// <param name="pastaBase">Pasta do jornal; por omissão, <see cref="PastaPadrao"/>.</param>
    /// <param name="hoje">
    /// Relógio da data de hoje usado na listagem do histórico; por omissão, a data de hoje.
    /// </param>
    public JornalTef(string? pastaBase = null, Func<DateTime>? hoje = null)
    {
        // An empty or whitespace-only path falls back to the default folder, exactly as null does.
        var pasta = string.IsNullOrWhiteSpace(pastaBase) ? PastaPadrao : pastaBase;
        PastaPendentes = Path.Combine(pasta, "pendentes");
        PastaHistorico = Path.Combine(pasta, "historico");
        _hoje = hoje ?? (() => DateTime.Today);
    }

    /// <summary>Pasta padrão do jornal, dentro de LocalApplicationData.</summary>
    public static string PastaPadrao =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxbemexPdv", "tef");

    public string PastaPendentes { get; }
    public string PastaHistorico { get; }

    /// <summary>
    /// Grava o estado atual, com a gravação do disco descarregada antes de voltar (FlushToDisk).
    /// </summary>
    public async Task GravarAsync(TransacaoTef transacao, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        var trava = TravaDe(transacao.Id);
        await trava.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked under the lock so a concluded transaction can never be rewritten into the
            // pending folder and then look open again.
            if (transacao.Estado == EstadoTransacaoTef.Concluida
                || File.Exists(ArquivoHistorico(transacao))
                || await ConcluidaNoDiscoAsync(ArquivoPendente(transacao), ct).ConfigureAwait(false))
                throw new InvalidOperationException(
                    "Transação TEF concluída não volta para os pendentes; use Concluir.");
            ReporMarcas(transacao);
            transacao.AtualizadaEm = DateTimeOffset.Now;
            await GravarDuravelAsync(ArquivoPendente(transacao), transacao, ct).ConfigureAwait(false);
        }
        finally { trava.Release(); }
    }

    /// <summary>
    /// Marca um campo avulso e só grava se a transação ainda está aberta nos pendentes:
    /// false se já foi concluída (em memória ou no disco) ou se o arquivo sumiu.
    /// </summary>
    public async Task<bool> MarcarAsync(TransacaoTef transacao, string chave, string? valor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentException.ThrowIfNullOrWhiteSpace(chave);
        var trava = TravaDe(transacao.Id);
        await trava.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The in-memory object receives the mark even when the method returns false and
            // nothing is written to disk.
            transacao.DadosProvedor = new Dictionary<string, string>(transacao.DadosProvedor) { [chave] = valor ?? "" };
            var pendente = ArquivoPendente(transacao);
            if (transacao.Estado == EstadoTransacaoTef.Concluida || !File.Exists(pendente))
                return false;
            // The caller's copy may be stale: another object for the same id may already have
            // concluded it on disk, and rewriting the file would reopen it.
            var dados = await ConcluidaNoDiscoAsync(pendente, ct).ConfigureAwait(false);
            if (dados) return false;
            // Memoriza a marca para as gravações futuras deste processo.
            var marcasTransacao = Marcas.TryGetValue(transacao.Id, out var atuais)
                ? new Dictionary<string, string>(atuais) : new Dictionary<string, string>();
            marcasTransacao[chave] = valor ?? "";
            Marcas[transacao.Id] = marcasTransacao;
            ReporMarcas(transacao);
            transacao.AtualizadaEm = DateTimeOffset.Now;
            await GravarDuravelAsync(pendente, transacao, ct).ConfigureAwait(false);
            return true;
        }
        finally { trava.Release(); }
    }

    /// <summary>
    /// Escreve um campo avulso no arquivo do histórico, se a transação já foi concluída e
    /// movida para lá; false caso contrário.
    /// </summary>
    public async Task<bool> MarcarNoHistoricoAsync(TransacaoTef transacao, string chave, string? valor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentException.ThrowIfNullOrWhiteSpace(chave);
        var trava = TravaDe(transacao.Id);
        await trava.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The month folder comes from CriadaEm in local time, the same rule MoverParaHistorico
            // uses; a different rule would look in the wrong month.
            var arquivo = ArquivoHistorico(transacao);
            if (!File.Exists(arquivo)) return false;
            TransacaoTef? noDisco;
            await using (var stream = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read))
                noDisco = await JsonSerializer.DeserializeAsync<TransacaoTef>(stream, Json, ct).ConfigureAwait(false);
            // Writes only to a file that is really this id and concluded; anything else found
            // under that name is left untouched.
            if (noDisco == null || noDisco.Id != transacao.Id || noDisco.Estado != EstadoTransacaoTef.Concluida) return false;
            noDisco.DadosProvedor = new Dictionary<string, string>(noDisco.DadosProvedor) { [chave] = valor ?? "" };
            await GravarDuravelAsync(arquivo, noDisco, ct).ConfigureAwait(false);
            return true;
        }
        finally { trava.Release(); }
    }

    /// <summary>
    /// Grava o desfecho e move para o histórico do mês em que a transação foi criada.
    /// Devolve a mensagem de erro, se houver; null quando tudo deu certo.
    /// </summary>
    public async Task<string?> ConcluirAsync(TransacaoTef transacao, DesfechoTef desfecho, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        var trava = TravaDe(transacao.Id);
        // A cancellation while waiting is returned as a message instead of thrown, matching this
        // method's contract of reporting errors as strings.
        try
        {
            await trava.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            return ex.Message;
        }
        try
        {
            if (!File.Exists(ArquivoPendente(transacao)) && File.Exists(ArquivoHistorico(transacao)))
                return "Transação TEF já concluída e arquivada no histórico.";
            // Saved first so that a failed write restores the caller's object to its earlier state
            // instead of leaving it marked concluded.
            var estadoAnterior = transacao.Estado;
            var desfechoAnterior = transacao.Desfecho;
            ReporMarcas(transacao);
            transacao.Estado = EstadoTransacaoTef.Concluida;
            transacao.Desfecho = desfecho;
            transacao.AtualizadaEm = DateTimeOffset.Now;
            var pendente = ArquivoPendente(transacao);
            try
            {
                // The concluded state is made durable in the pending file before the move; if the
                // move then fails, ListarAbertasAsync finds it concluded and archives it later.
                await GravarDuravelAsync(pendente, transacao, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                transacao.Estado = estadoAnterior;
                transacao.Desfecho = desfechoAnterior;
                return ex.Message;
            }
            // Marks are forgotten only after the durable write has succeeded; a failed write keeps
            // them for the retry.
            Marcas.TryRemove(transacao.Id, out _);
            return MoverParaHistorico(pendente, transacao.CriadaEm);
        }
        finally { trava.Release(); }
    }

    /// <summary>
    /// Transações abertas da empresa e loja, da mais antiga para a mais nova. Arquivos
    /// concluídos que ficaram nos pendentes são movidos para o histórico.
    /// </summary>
    public async Task<LeituraJornalTef> ListarAbertasAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        var abertas = new List<TransacaoTef>();
        var avisos = new List<string>();
        if (!Directory.Exists(PastaPendentes))
            return new LeituraJornalTef(abertas, avisos);

        // The pattern also matches files of every till in that store, because the till number
        // comes after the store code.
        foreach (var arquivo in Directory.EnumerateFiles(PastaPendentes, $"tef-{codEmpresa}-{codLoja}-*.json"))
        {
            ct.ThrowIfCancellationRequested();
            TransacaoTef? transacao;
            try
            {
                await using var stream = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read);
                transacao = await JsonSerializer.DeserializeAsync<TransacaoTef>(stream, Json, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && ex is not OperationCanceledException)
            {
                avisos.Add($"Registro TEF ilegível '{Path.GetFileName(arquivo)}': {ex.Message}");
                continue;
            }
            if (transacao == null || transacao.Id == Guid.Empty)
            {
                avisos.Add($"Registro TEF inválido '{Path.GetFileName(arquivo)}'.");
                continue;
            }
            // A concluded file is archived and skipped, so it never comes back as open.
            if (transacao.Estado == EstadoTransacaoTef.Concluida)
            {
                // Concluída que não saiu dos pendentes: aposenta-a nesta leitura.
                var falha = MoverParaHistorico(arquivo, transacao.CriadaEm);
                if (falha != null) avisos.Add($"Registro TEF concluído não saiu dos pendentes: {falha}");
                continue;
            }
            ReporMarcas(transacao);
            abertas.Add(transacao);
        }
        var transacoes = new List<TransacaoTef>();
        transacoes.AddRange(abertas.OrderBy(t => t.CriadaEm));
        return new LeituraJornalTef(transacoes, avisos);
    }

    /// <summary>
    /// Transações concluídas nos últimos meses, da mais nova para a mais antiga.
    /// </summary>
    /// <param name="meses">Quantos meses, a partir do atual, percorrer (no mínimo 1).</param>
    public async Task<IReadOnlyList<TransacaoTef>> ListarHistoricoAsync(int codEmpresa, int codLoja, int meses, CancellationToken ct = default)
    {
        var achadas = new List<TransacaoTef>();
        if (!Directory.Exists(PastaHistorico)) return achadas;

        var hoje = _hoje();
        var mes = new DateTime(hoje.Year, hoje.Month, 1);
        // Zero or a negative number still reads the current month. Example: today 2024-03-15 with
        // meses=3 reads 202403, 202402, 202401.
        for (int m = 0; m < Math.Max(1, meses); m++)
        {
            var path = Path.Combine(PastaHistorico, mes.ToString("yyyyMM"));
            if (Directory.Exists(path))
                foreach (var arquivo in Directory.EnumerateFiles(path, $"tef-{codEmpresa}-{codLoja}-*.json"))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    await using var stream = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var transacao = await JsonSerializer.DeserializeAsync<TransacaoTef>(stream, Json, ct).ConfigureAwait(false);
                    if (transacao != null && transacao.Id != Guid.Empty) achadas.Add(transacao);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException && ex is not OperationCanceledException)
                {
                    // Um arquivo ilegível não interrompe a listagem.
                }
            }
            mes = mes.AddMonths(-1);
        }
        var transacoes = new List<TransacaoTef>();
        // Ordered by last update, not by creation, so a recently marked old operation moves to the
        // top.
        transacoes.AddRange(achadas.OrderByDescending(t => t.AtualizadaEm));
        return transacoes;
    }
    /// <summary>
    /// This ignores the till and does not catch I/O errors, unlike ExisteAbertaDoCaixa.
    /// </summary>
    public bool ExisteAberta(int codEmpresa, int codLoja)
    {
        return Directory.Exists(PastaPendentes)
            && Directory.EnumerateFiles(PastaPendentes, $"tef-{codEmpresa}-{codLoja}-*.json").Any();
    }

    /// <summary>
    /// Há transação aberta DESTE caixa. Erros de E/S ou de permissão na pasta respondem false.
    /// </summary>
    public bool ExisteAbertaDoCaixa(int codEmpresa, int codLoja, int numCaixa)
    {
        try
        {
            return Directory.Exists(PastaPendentes)
                && Directory.EnumerateFiles(PastaPendentes, $"tef-{codEmpresa}-{codLoja}-{numCaixa}-*.json").Any();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Verdadeiro se o arquivo pendente no disco já está concluído; false se não está ou se
    /// não pôde ser lido.
    /// </summary>
    private static async Task<bool> ConcluidaNoDiscoAsync(string pendente, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(pendente, FileMode.Open, FileAccess.Read, FileShare.Read);
            var transacao = await JsonSerializer.DeserializeAsync<TransacaoTef>(stream, Json, ct).ConfigureAwait(false);
            // Parsing but not concluded, or a null document, both count as not concluded.
            return transacao?.Estado == EstadoTransacaoTef.Concluida;
        }
        catch (Exception ex) when (ex is IOException
                                   || ex is UnauthorizedAccessException
                                   || ex is JsonException)
        {
            // Ilegível não prova conclusão.
            return false;
        }
    }

    private string ArquivoPendente(TransacaoTef t) =>
        Path.Combine(PastaPendentes,
            $"tef-{t.CodEmpresa}-{t.CodLoja}-{t.NumCaixa}-{t.Id:N}.json");

    private string ArquivoHistorico(TransacaoTef t) =>
        Path.Combine(PastaHistorico, t.CriadaEm.LocalDateTime.ToString("yyyyMM"),
            Path.GetFileName(ArquivoPendente(t)));

    /// <summary>Devolve o erro de E/S, se houver — o pendente fica para a próxima varredura.</summary>
    private string? MoverParaHistorico(string pendente, DateTimeOffset criadaEm)
    {
        try
        {
            var pasta = Path.Combine(PastaHistorico, criadaEm.LocalDateTime.ToString("yyyyMM"));
            Directory.CreateDirectory(pasta);
            // Overwrite handles the case where an earlier attempt already copied this file into
            // history.
            File.Move(pendente, Path.Combine(pasta, Path.GetFileName(pendente)), overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return ex.Message;
        }
    }

    private static async Task GravarDuravelAsync(string arquivo, TransacaoTef transacao, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        // A unique temporary name lets an interrupted write leave the real file whole; the final
        // move swaps in the complete content.
        var temporario = arquivo + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = new FileStream(
                temporario, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 16384, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, transacao, Json, ct).ConfigureAwait(false);
                // FlushAsync drains the .NET buffer; Flush(true) then asks the OS to push it to
                // the device before the rename makes it visible.
                await stream.FlushAsync(ct).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporario, arquivo, overwrite: true);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { File.Delete(temporario); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
            throw;
        }
    }
}
