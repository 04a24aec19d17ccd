using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pdv.Dados.Conexao;
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>
/// Journal local da venda com resultado fiscal. Ele é gravado antes de a venda ser gravada no
/// banco e só é apagado depois dessa gravação. Assim, se a gravação falhar, o resultado fiscal
/// já obtido é reaproveitado no próximo boot e nunca se emite outra nota/cupom para a mesma venda.
/// </summary>
internal sealed class JornalVendaFiscal
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _arquivo;
    private Registro _registro;

    private JornalVendaFiscal(string arquivo, Registro registro)
    {
        _arquivo = arquivo;
        _registro = registro;
    }

    /// <summary>Indica se a venda do journal já tem um resultado fiscal válido.</summary>
    public bool TemResultadoFiscal => TemResultadoFiscalValido(_registro.Venda);

    /// <summary>Opções de serialização do formato persistido do journal.</summary>
    internal static System.Text.Json.JsonSerializerOptions OpcoesJson => Json;

    internal string Arquivo => _arquivo;
    public int CodEmpresa => _registro.CodEmpresa;
    public int CodLoja => _registro.CodLoja;
    public int NumCaixa => _registro.NumCaixa;
    public int CodUsuario => _registro.CodUsuario;
    public DateTimeOffset CriadoEm => _registro.CriadoEm;
    public VendaParaGravar Venda => _registro.Venda;

    /// <summary>Estado exclusivo das vendas com NF-e. Uma NFC-e nunca carrega estes campos.</summary>
    public EstadoNfeJournal Nfe => _registro.Nfe;
    public bool EhNfe => EhJournalNfe(_registro);

    /// <summary>Todas as tentativas de envio desta venda, em ordem.</summary>
    public IReadOnlyList<TentativaNfe> TentativasNfe =>
        [.. TentativasDe(_registro.Nfe).Select(t => t.Tentativa)];

    /// <summary>A reserva de numeração viva (última reserva sem descarte e não consumida), se houver.</summary>
    public ReservaNfeJournal ReservaAtiva => ReservaAtivaDe(_registro.Nfe);

    /// <summary>A última tentativa autorizada (com protocolo e nfeProc), se houver.</summary>
    public TentativaNfeJournal TentativaNfeAutorizada => TentativaAutorizadaDe(_registro.Nfe);

    private static string PastaPadrao => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SolnoLio", "fiscal", "vendas-pendentes");

    public static Task<JornalVendaFiscal> CriarAsync(int codEmpresa, int codLoja, int numCaixa,
                                                     int codUsuario, VendaParaGravar venda,
                                                     string? pasta = null,
                                                     CancellationToken ct = default) =>
        CriarComEstadoAsync(codEmpresa, codLoja, numCaixa, codUsuario, venda, nfe: null, pasta, ct);

    /// <summary>
    /// Cria o journal de uma venda que vai ser faturada como NF-e: ele nasce com o estado NF-e
    /// (cupom reservado + escolhas) e sem reservas nem tentativas.
    /// <paramref name="venda"/> precisa estar SEM resultado fiscal (nem Fiscal nem Nfe).
    /// </summary>
    public static Task<JornalVendaFiscal> CriarNfeAsync(int codEmpresa, int codLoja, int numCaixa,
                                                        int codUsuario, VendaParaGravar venda,
                                                        long numCupom, EscolhasNfe escolhas,
                                                        string? pasta = null,
                                                        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(venda);
        ArgumentNullException.ThrowIfNull(escolhas);
        // The coupon must already be reserved, because DadosNfeDaAutorizada copies NumCupom into
        // the sale data.
        if (numCupom <= 0)
            throw new ArgumentOutOfRangeException(nameof(numCupom), numCupom,
                                                  "O journal da NF-e precisa do cupom reservado.");
        if (venda.Fiscal is not null || venda.Nfe is not null)
            throw new ArgumentException("O journal da NF-e nasce com a venda sem resultado fiscal " +
                                        "(nem NFC-e, nem NF-e).", nameof(venda));
        // NF-e journals are refused for sales with a service order or service sale.
        if (venda.OrdemServico is not null || venda.VendaServicos is not null)
            throw new ArgumentException("A NF-e não fatura ordem de serviço nesta versão.",
                                        nameof(venda));
        return CriarComEstadoAsync(codEmpresa, codLoja, numCaixa, codUsuario, venda,
                                   new EstadoNfeJournal(numCupom, escolhas, [], []), pasta, ct);
    }

    internal static async Task<JornalVendaFiscal> AbrirAsync(string arquivo,
                                                            CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(arquivo);
        Registro? lido;
        try
        {
            lido = await LerAsync(arquivo, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(
                $"Journal fiscal ilegível '{Path.GetFileName(arquivo)}': {ex.Message}", ex);
        }

        // A file that parses but has no sale is treated as unreadable, just like malformed JSON.
        if (lido is null || lido.Venda is null)
            throw new InvalidDataException(
                $"Journal fiscal inválido '{Path.GetFileName(arquivo)}'.");
        return new JornalVendaFiscal(arquivo, lido);
    }

    /// <summary>
    /// The in-memory record is replaced only after the durable write succeeds. If the write fails,
    /// memory and disk still hold the same prior state.
    /// </summary>
    public async Task AtualizarAsync(VendaParaGravar venda, CancellationToken ct = default)
    {
        var atualizado = _registro with { Venda = venda };
        await GravarDuravelAsync(_arquivo, atualizado, ct).ConfigureAwait(false);
        _registro = atualizado;
    }

    /// <summary>
    /// Registra uma tentativa fiscal INDETERMINADA no MESMO arquivo do journal que guarda a venda,
    /// para que o boot a identifique junto com a venda interrompida.
    /// </summary>
    public async Task RegistrarIndeterminadaAsync(
        Pdv.Fiscal.SituacaoFiscalIndeterminadaException situacao,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(situacao);
        var indeterminada = new TentativaFiscalIndeterminada(
            situacao.Chave, situacao.Numero, situacao.Serie, situacao.XmlAssinado,
            situacao.CaminhoXml, situacao.Message, DateTimeOffset.Now);
        // The indeterminate attempt goes into the same record and file as the sale, so one rename
        // makes both visible together at boot.
        var atualizado = _registro with { Indeterminada = indeterminada };
        await GravarDuravelAsync(_arquivo, atualizado, ct).ConfigureAwait(false);
        _registro = atualizado;
    }

    // ============================================================ estado da NF-e
    //
    // Todos os passos abaixo gravam o journal de forma durável antes de devolver o controle.

    /// <summary>
    /// Grava uma reserva de numeração. Se já existe reserva sem descarte com o mesmo número e
    /// série, nada é gravado.
    /// </summary>
    public async Task RegistrarReservaNfeAsync(NumeracaoNfe numeracao, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(numeracao);
        var estado = EstadoNfeObrigatorio();
        // Range 1 to 999,999,999, nine digits; series 0 to 999.
        if (numeracao.NumNF is < 1 or > 999999999)
            throw new ArgumentOutOfRangeException(nameof(numeracao), numeracao.NumNF,
                                                  "Número da NF-e fora de 1 a 999.999.999.");
        if (numeracao.Serie is < 0 or > 999)
            throw new ArgumentOutOfRangeException(nameof(numeracao), numeracao.Serie,
                                                  "Série da NF-e fora de 0 a 999.");

        var atual = ReservasDe(estado);
        // A repeated call with the same number and series finds the live entry and writes nothing,
        // so retries do not add duplicate reservations. A reservation with the same number that
        // was discarded earlier does not block a new one.
        if (atual.Any(r => r.NumNF == numeracao.NumNF && r.Serie == numeracao.Serie &&
                           r.Descarte is null))
            return;
        var reserva = new ReservaNfeJournal(numeracao.NumNF, numeracao.Serie,
                                            numeracao.CodCertificado, DateTimeOffset.Now);
        // The new reservation goes at the end, so it becomes the one ReservaAtivaDe sees as live.
        await GravarEstadoNfeAsync(estado with { Reservas = [.. atual, reserva] }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Descarta a reserva ATIVA. Ela permanece no journal como registro histórico.
    /// </summary>
    public async Task<ReservaNfeJournal?> DescartarReservaNfeAsync(string? motivo,
                                                                    CancellationToken ct = default)
    {
        var estado = EstadoNfeObrigatorio();
        var ativa = ReservaAtivaDe(estado);
        if (ativa is null) return null;
        var descartada = ativa with { Descarte = string.IsNullOrWhiteSpace(motivo) ? "descartada"
                                                                                   : motivo.Trim() };
        var lista = ReservasDe(estado).ToList();
        // Overwriting the last slot is correct only because ReservaAtivaDe returns the last
        // reservation, never an earlier one. The discarded entry stays in the list as history, and
        // RegistrarReservaNfeAsync will not treat it as live.
        lista[^1] = descartada;
        await GravarEstadoNfeAsync(estado with { Reservas = lista }, ct).ConfigureAwait(false);
        return descartada;
    }

    /// <summary>
    /// Atualiza as escolhas da NF-e antes de uma tentativa nova.
    /// </summary>
    public async Task AtualizarEscolhasNfeAsync(EscolhasNfe escolhas, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(escolhas);
        var estado = EstadoNfeObrigatorio();
        await GravarEstadoNfeAsync(estado with { Escolhas = escolhas }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Grava a tentativa, o registro sem protocolo e os itens fiscais. A tentativa precisa
    /// corresponder à reserva ativa e a venda não pode ter tentativa autorizada.
    /// </summary>
    public async Task RegistrarTentativaNfeAsync(
        TentativaNfe tentativa, RegistroNfeSaida registroSemProtocolo,
        IReadOnlyList<ItemFiscalNfeVenda> itensFiscais, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tentativa);
        ArgumentNullException.ThrowIfNull(registroSemProtocolo);
        ArgumentNullException.ThrowIfNull(itensFiscais);
        var estado = EstadoNfeObrigatorio();
        if (!string.Equals(registroSemProtocolo.Chave, tentativa.Chave, StringComparison.Ordinal))
            throw new ArgumentException("O registro não é o desta tentativa (chave diferente).",
                                        nameof(registroSemProtocolo));
        // Checks the attempt's own state, not its result. Once any attempt is Autorizada, no
        // further attempt is recorded for this sale.
        var autorizada = TentativasDe(estado).FirstOrDefault(
            t => t.Tentativa.Estado == EstadoTentativaNfe.Autorizada);
        if (autorizada is not null)
            throw new InvalidOperationException($"A venda já tem NF-e autorizada (chave " +
                $"{autorizada.Tentativa.Chave}): não emita outra.");
        var reserva = ReservaAtivaDe(estado);
        // The attempt must carry the number and series of the live reservation. An attempt for a
        // discarded or consumed number is refused before anything is persisted.
        if (reserva is null || reserva.NumNF != tentativa.NumNF || reserva.Serie != tentativa.Serie)
            throw new InvalidOperationException($"A NF-e nº {tentativa.NumNF} (série " +
                $"{tentativa.Serie}) não é a reserva ativa deste journal: " +
                "nada é transmitido.");
        var nova = new TentativaNfeJournal(tentativa, registroSemProtocolo,
                                            [.. itensFiscais], null);
        var tentativas = TentativasDe(estado).ToList();
        // Mesma identidade = chave+CriadaEm: a tentativa já gravada é substituída.
        var existente = tentativas.FindLastIndex(t => MesmaTentativa(t.Tentativa, tentativa));
        if (existente >= 0) tentativas[existente] = nova; else tentativas.Add(nova);
        await GravarEstadoNfeAsync(estado with { Tentativas = tentativas }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Atualiza uma tentativa JÁ no journal sem mexer no resultado nem nos itens fiscais;
    /// o XML assinado já gravado é preservado quando a nova versão não o traz.
    /// </summary>
    public async Task AtualizarTentativaNfeAsync(TentativaNfe tentativa,
                                                 CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tentativa);
        var estado = EstadoNfeObrigatorio();
        var tentativas = TentativasDe(estado).ToList();
        var index = tentativas.FindLastIndex(t => MesmaTentativa(t.Tentativa, tentativa));
        if (index < 0)
            throw new InvalidOperationException(
                $"A tentativa da chave {tentativa.Chave} não está no journal da NF-e.");
        var atual = tentativas[index];
        tentativas[index] = atual with { Tentativa = ComXml(tentativa, atual.Tentativa) };
        await GravarEstadoNfeAsync(estado with { Tentativas = tentativas }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Grava o resultado de uma tentativa no journal. Sem tentativa correspondente, o resultado
    /// só é ignorado quando o número não foi consumido.
    /// </summary>
    public async Task RegistrarResultadoNfeAsync(NfeResultado resultado,
                                                 CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        ArgumentNullException.ThrowIfNull(resultado.Tentativa);
        var estado = EstadoNfeObrigatorio();
        var tentativas = TentativasDe(estado).ToList();
        // Identidade pelo DigestValue primeiro; sem ele, por chave+CriadaEm.
        var index = IndiceDoResultado(tentativas, resultado.Tentativa);
        if (index < 0)
        {
            // A result that consumed no number can be dropped when it matches nothing. A consumed
            // number with no matching attempt is an error, so the number is not lost silently.
            if (!resultado.NumeroConsumido) return;
            throw new InvalidOperationException(
                $"O resultado {resultado.Desfecho} da chave {resultado.Tentativa.Chave} não " +
                "corresponde a nenhuma tentativa do journal da NF-e.");
        }
        var atual = tentativas[index];
        tentativas[index] = atual with
        {
            Tentativa = ComXml(resultado.Tentativa, atual.Tentativa),
            Resultado = resultado,
        };
        await GravarEstadoNfeAsync(estado with { Tentativas = tentativas }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A venda com os dados da NF-e autorizada, ou null se o journal não tem NF-e autorizada.
    /// </summary>
    public VendaParaGravar? VendaComNfeAutorizada() => VendaComNfeAutorizadaDe(_registro);

    /// <summary>
    /// O registro de saída completo (com protocolo) da tentativa autorizada, se houver.
    /// </summary>
    public RegistroNfeSaida? RegistroNfeAutorizado()
    {
        var autorizada = TentativaAutorizadaDe(_registro.Nfe);
        return autorizada is null
            ? null
            : MontadorRegistroNfe.Completar(autorizada.RegistroSemProtocolo!, autorizada.Resultado);
    }

    /// <summary>
    /// Monta os dados da NF-e da venda a partir de uma tentativa autorizada. Lança exceção quando
    /// a tentativa não tem desfecho Autorizada ou não tem protocolo.
    /// </summary>
    internal static DadosNfeVenda DadosNfeDaAutorizada(
        EstadoNfeJournal estado, TentativaNfeJournal autorizada)
    {
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(autorizada);
        var resultado = autorizada.Resultado;
        if (resultado is null || resultado.Desfecho != DesfechoNfe.Autorizada ||
            string.IsNullOrWhiteSpace(resultado.Protocolo))
            throw new ArgumentException(
                "A tentativa não está autorizada (sem desfecho Autorizada ou sem protocolo).",
                nameof(autorizada));
        var tentativa = autorizada.Tentativa;
        return new DadosNfeVenda(
            tentativa.NumNF,
            tentativa.Serie,
            tentativa.Chave,
            resultado.Protocolo,
            autorizada.RegistroSemProtocolo?.Capa?.CodNaturezaOperacao ?? estado.Escolhas.CodNatureza,
            tentativa.TpAmb,
            estado.NumCupom,
            Itens: [.. autorizada.ItensFiscais ?? []]);
    }

    /// <summary>
    /// Exclui o journal depois da gravação da venda.
    /// Retorna um aviso quando o arquivo não pode ser removido; nesse caso ele permanece e o
    /// próximo boot identificará a pendência em vez de emitir outro fiscal.
    /// </summary>
    public string? Concluir()
    {
        try
        {
            File.Delete(_arquivo);
            // On some platforms deleting a file that is still open only marks it for removal, so
            // its existence is checked again. A file that remains becomes a boot pendency, not a
            // second emission.
            return File.Exists(_arquivo) ? "O arquivo do journal continuou presente após a exclusão." : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return ex.Message;
        }
    }

    public static Task<ResultadoRecuperacao> RecuperarAsync(
        FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa,
        string? pasta = null, CancellationToken ct = default) =>
        RecuperarAsync(
            (codUsuario, venda, c) => ChaveNfeNoTef.GravarAsync(
                venda, codEmpresa, codLoja,
                new VendaRepositorio(fabrica, codEmpresa, codLoja, numCaixa, codUsuario)
                    .GravarAsync, c),
            codEmpresa, codLoja, numCaixa, pasta, null, ct,
            (auditoria, c) => new VendaRepositorio(
                    fabrica, codEmpresa, codLoja, numCaixa, auditoria.CodUsuario)
                .RegistrarAuditoriaSeFaltarAsync(auditoria.Tipo, auditoria.Obs,
                    MarcaDaChave(auditoria.Obs),
                    auditoria.Valor, auditoria.NumCupom, 0, c));

    internal static async Task<ResultadoRecuperacao> RecuperarAsync(
        Func<int, VendaParaGravar, CancellationToken, Task> gravar,
        int codEmpresa,
        int codLoja,
        int numCaixa,
        string? pasta = null,
        Pdv.Fiscal.Nfe.PastasNfe? pastasNfe = null,
        CancellationToken ct = default,
        Func<AuditoriaNfeNoBoot, CancellationToken, Task>? auditarAutorizadaSeFaltar = null)
    {
        ArgumentNullException.ThrowIfNull(gravar);
        var auditarAutorizada = auditarAutorizadaSeFaltar;
        var avisos = new List<string>();
        // NF-e sem autorização confirmada viram pendências; as recuperadas viram informações.
        var nfePendentes = new List<NfePendenteNoBoot>();
        var informacoes = new List<string>();
        var recuperadas = 0;
        var recuperadasNfe = 0;
        var pastaJournal = pasta ?? PastaPadrao;
        if (!Directory.Exists(pastaJournal))
            return new ResultadoRecuperacao(0, avisos);
        // The mask has no box number, so journals from other boxes of the same store are found and
        // reported instead of being silently ignored.
        var mascara = $"venda-{codEmpresa}-{codLoja}-*.json";

        // ToArray takes a snapshot of the file list first, because the loop deletes files from the
        // same folder.
        foreach (var arquivo in Directory.EnumerateFiles(pastaJournal, mascara).ToArray())
        {
            ct.ThrowIfCancellationRequested();
            Registro? registro;
            try
            {
                registro = await LerAsync(arquivo, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                avisos.Add($"Journal fiscal ilegível '{Path.GetFileName(arquivo)}': {ex.Message}");
                continue;
            }

            // The company and store in the file content must match the ones in the file name. A
            // renamed or mismatched file is reported as invalid.
            if (registro is null || registro.CodEmpresa != codEmpresa || registro.CodLoja != codLoja ||
                registro.Venda is null)
            {
                avisos.Add($"Journal fiscal inválido '{Path.GetFileName(arquivo)}'.");
                continue;
            }
            if (registro.NumCaixa != numCaixa)
            {
                // O journal de outro caixa não é reaproveitado aqui, mas o operador é avisado.
                avisos.Add($"Existe uma finalização fiscal pendente do caixa {registro.NumCaixa}. " +
                           $"Configure este terminal como caixa {registro.NumCaixa} para recuperá-la antes de vender.");
                continue;
            }

            // ================ Journals de NF-e
            if (EhJournalNfe(registro))
            {
                // Any NF-e journal without a confirmed authorization is left on disk and reported
                // as pending. No new emission is attempted here.
                var ehNfe = VendaComNfeAutorizadaDe(registro);
                if (ehNfe is null || ehNfe.Nfe is null)
                {
                    var aviso = AvisoNfePendente(registro);
                    avisos.Add(aviso);
                    nfePendentes.Add(new NfePendenteNoBoot(arquivo, aviso));
                    continue;
                }
                try
                {
                    // When no NF-e folders are given, the default folders are used.
                    await RecuperarNfeAutorizadaAsync(arquivo, registro, ehNfe, gravar,
                        pastasNfe ?? Pdv.Fiscal.Nfe.PastasNfe.Padrao, auditarAutorizada, ct)
                        .ConfigureAwait(false);
                    recuperadas++;
                    recuperadasNfe++;
                    informacoes.Add($"Venda com NF-e nº {ehNfe.Nfe.NumNf} recuperada com segurança. " +
                                    "Se o DANFE não saiu, reimprima pela tela Vendas.");
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    avisos.Add($"Não foi possível recuperar a venda com NF-e nº {ehNfe.Nfe.NumNf}: {ex.Message}");
                }
                continue;
            }

            // An NFC-e journal without a complete fiscal result is never written as a sale. It
            // stays on disk so the operator can check the XMLs.
            if (!TemResultadoFiscalValido(registro.Venda))
            {
                // Sem resultado fiscal o journal continua no disco; o aviso identifica a
                // tentativa indeterminada, quando houver.
                if (registro.Indeterminada is { } ind)
                {
                    var chave = string.IsNullOrWhiteSpace(ind.Chave) ? "não identificada" : ind.Chave;
                    avisos.Add($"Tentativa fiscal indeterminada de {registro.CriadoEm.LocalDateTime:g}; " +
                               $"chave {chave}, nNF {ind.Numero}, série {ind.Serie}. " +
                               $"XML preservado em '{ind.CaminhoXml}'.");
                }
                else
                {
                    avisos.Add($"Existe uma finalização fiscal interrompida em {registro.CriadoEm.LocalDateTime:g}; " +
                               "confira os XMLs antes de emitir outra NFC-e.");
                }
                continue;
            }

            try
            {
                // The write comes before the delete. A crash between the two leaves the journal,
                // so the next boot writes the sale again.
                await gravar(registro.CodUsuario, registro.Venda, ct).ConfigureAwait(false);
                File.Delete(arquivo);
                recuperadas++;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                avisos.Add($"Não foi possível recuperar a venda fiscal {registro.Venda.Fiscal?.NumNfce}: " +
                           ex.Message);
            }
        }
        return new ResultadoRecuperacao(recuperadas, avisos)
        {
            NfePendentes = nfePendentes,
            Informacoes = informacoes,
            RecuperadasNfe = recuperadasNfe,
        };
    }

    /// <summary>
    /// O trecho da observação a partir da última ocorrência de «CHAVE », ou vazio.
    /// </summary>
    internal static string MarcaDaChave(string? obs)
    {
        var o = obs ?? "";
        var i = o.LastIndexOf("CHAVE ", StringComparison.Ordinal);
        // Example: "NF 12 CHAVE 3519..." yields "CHAVE 3519...". With no marker, or with a null
        // observation, the result is empty.
        return i >= 0 ? o[i..].Trim() : "";
    }

    /// <summary>
    /// As transações TEF que já estão nas vendas dos journals pendentes, com os nomes dos
    /// arquivos que não puderam ser lidos.
    /// </summary>
    public static async Task<(IReadOnlySet<Guid> Transacoes, IReadOnlyList<string> Ilegiveis)>
    TransacoesTefPendentesAsync(string? pasta = null, CancellationToken ct = default)
    {
        var transacoes = new HashSet<Guid>();
        List<string> ilegiveis = [];
        var pastaJournal = pasta ?? PastaPadrao;
        if (!Directory.Exists(pastaJournal))
            return (transacoes, ilegiveis);
        // This scans every company, store and box, so a TEF transaction held by any pending
        // journal is reported.
        foreach (var arquivo in Directory.EnumerateFiles(pastaJournal, "venda-*.json"))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var reg = await LerAsync(arquivo, ct).ConfigureAwait(false);
                foreach (var forma in reg?.Venda?.Formas ?? [])
                {
                    if (forma.TefTransacao is { } t)
                        transacoes.Add(t);
                }
                foreach (var forma in reg?.Venda?.VendaServicos?.Formas ?? [])
                {
                    if (forma.TefTransacao is { } t)
                        transacoes.Add(t);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && ex is not OperationCanceledException)
            {
                // O arquivo ilegível é devolvido para o chamador montar o aviso.
                ilegiveis.Add(Path.GetFileName(arquivo));
            }
        }
        return (transacoes, ilegiveis);
    }

    public static bool ExistePendente(int codEmpresa, int codLoja, int numCaixa, string? pasta = null)
    {
        var pastaJournal = pasta ?? PastaPadrao;
        return Directory.Exists(pastaJournal) &&
               Directory.EnumerateFiles(
                   pastaJournal,
                   $"venda-{codEmpresa}-{codLoja}-{numCaixa}-*.json").Any();
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. Company, store and box lead the name so
    /// the boot and ExistePendente masks can filter by them.
    /// </summary>
    private static string NomeArquivo(int codEmpresa, int codLoja, int numCaixa, Guid operacao) =>
        $"venda-{codEmpresa}-{codLoja}-{numCaixa}-{operacao:N}.json";

    /// <summary>
    /// Indica se os dados fiscais de uma venda estão completos: NF-e com chave modelo 55 e
    /// protocolo, ou NFC-e com chave e protocolo (dispensado em contingência).
    /// </summary>
    internal static bool TemResultadoFiscalValido(VendaParaGravar? venda)
    {
        if (venda is null) return false;

        if (venda.Nfe is { } nfe)
        {
            // A sale carrying both NFC-e and NF-e data is never considered complete.
            if (venda.Fiscal is not null || nfe.NumNf <= 0) return false;
            var chave = nfe.Chave?.Trim() ?? "";
            return ChaveNumerica(chave)
                && string.CompareOrdinal(chave, 20, "55", 0, 2) == 0
                && !string.IsNullOrWhiteSpace(nfe.Protocolo);
        }

        if (venda.Fiscal is not { } f || f.NumNfce <= 0) return false;
        if (!ChaveNumerica(f.Chave?.Trim() ?? "")) return false;
        // In contingency an NFC-e counts as complete without a protocol. Otherwise the protocol is
        // required.
        return f.Contingencia || !string.IsNullOrWhiteSpace(f.Protocolo);
    }

    /// <summary>Chave fiscal = 44 dígitos.</summary>
    private static bool ChaveNumerica(string chave) =>
        chave.Length == 44 && chave.All(c => c is >= '0' and <= '9');

    // ======================================================================= helpers NF-e

    private static bool EhJournalNfe(Registro registro) =>
        registro.Nfe is not null || registro.Venda?.Nfe is not null;

    private EstadoNfeJournal EstadoNfeObrigatorio() =>
        _registro.Nfe ?? throw new InvalidOperationException(
            "Este journal é de NFC-e: os passos da NF-e só valem no journal criado por CriarNfeAsync.");

    private async Task GravarEstadoNfeAsync(EstadoNfeJournal estado, CancellationToken ct)
    {
        var atualizado = _registro with { Nfe = estado };
        await GravarDuravelAsync(_arquivo, atualizado, ct).ConfigureAwait(false);
        _registro = atualizado;
    }

    private static IReadOnlyList<ReservaNfeJournal> ReservasDe(EstadoNfeJournal? estado) =>
        estado?.Reservas ?? [];

    /// <summary>
    /// Null entries or entries without an attempt in the persisted list are skipped, so they cannot
    /// break the lookups.
    /// </summary>
    private static IEnumerable<TentativaNfeJournal> TentativasDe(EstadoNfeJournal? estado) =>
        (estado?.Tentativas ?? []).Where(t => t?.Tentativa is not null);

    /// <summary>
    /// A reserva de numeração viva: a ÚLTIMA reserva registrada, sem descarte e ainda não
    /// consumida por uma tentativa com o mesmo número e série.
    /// </summary>
    private static ReservaNfeJournal? ReservaAtivaDe(EstadoNfeJournal? estado)
    {
        var reservas = ReservasDe(estado);
        if (reservas.Count == 0) return null;
        var ultima = reservas[^1];
        if (ultima is null || ultima.Descarte is not null) return null;
        // A reservation stops being live once an attempt with the same number and series reaches
        // Autorizada, Denegada or Abandonada (the number was used or voided). Any other state keeps the reservation live.
        var consumida = TentativasDe(estado).Any(t =>
            t.Tentativa.NumNF == ultima.NumNF && t.Tentativa.Serie == ultima.Serie &&
            t.Tentativa.Estado is EstadoTentativaNfe.Autorizada or
            EstadoTentativaNfe.Denegada or EstadoTentativaNfe.Abandonada);
        return consumida ? null : ultima;
    }

    /// <summary>
    /// The last attempt counts as authorized only if it has a protocol, an nfeProc and the record
    /// without protocol, because RegistroNfeAutorizado and recovery need all three.
    /// </summary>
    private static TentativaNfeJournal? TentativaAutorizadaDe(EstadoNfeJournal? estado) =>
        TentativasDe(estado).LastOrDefault(t =>
            t.Resultado is { Desfecho: DesfechoNfe.Autorizada } &&
            !string.IsNullOrWhiteSpace(t.Resultado.Protocolo) &&
            !string.IsNullOrWhiteSpace(t.Resultado.NfeProc) && t.RegistroSemProtocolo is not null);

    private static VendaParaGravar? VendaComNfeAutorizadaDe(Registro registro)
    {
        var venda = registro.Venda;
        if (venda is null) return null;
        // Venda que já traz os dados da NF-e (ou que tem resultado de NFC-e).
        if (venda.Nfe is not null)
            return TemResultadoFiscalValido(venda) ? venda : null;
        // A sale holding NFC-e data is not rebuilt from NF-e attempts.
        if (venda.Fiscal is not null) return null;
        var autorizada = TentativaAutorizadaDe(registro.Nfe);
        if (autorizada is null) return null;
        var resgatada = venda with
        {
            Nfe = DadosNfeDaAutorizada(registro.Nfe!, autorizada),
        };
        // The rebuilt sale is checked again, so an attempt whose key is not model 55 or is
        // malformed still yields null.
        return TemResultadoFiscalValido(resgatada) ? resgatada : null;
    }

    private static int IndiceDoResultado(List<TentativaNfeJournal> tentativas, TentativaNfe doResultado)
    {
        var digest = doResultado.DigestValue ?? "";
        if (digest.Length > 0)
        {
            var exato = tentativas.FindLastIndex(t =>
                t?.Tentativa is not null &&
                string.Equals(t.Tentativa.DigestValue, digest, StringComparison.Ordinal));
            if (exato >= 0) return exato;
        }
        return tentativas.FindLastIndex(t => t?.Tentativa is not null &&
                                             MesmaTentativa(t.Tentativa, doResultado));
    }

    private static bool MesmaTentativa(TentativaNfe a, TentativaNfe b) =>
        string.Equals(a.Chave, b.Chave, StringComparison.Ordinal) && a.CriadaEm == b.CriadaEm;

    /// <summary>
    /// Preserva o XML assinado já gravado quando a nova versão da tentativa não o traz.
    /// </summary>
    private static TentativaNfe ComXml(TentativaNfe nova, TentativaNfe existente) =>
        string.IsNullOrEmpty(nova.XmlAssinado) && !string.IsNullOrEmpty(existente.XmlAssinado)
            ? nova with { XmlAssinado = existente.XmlAssinado }
            : nova;

    private static (long NumNF, int Serie)? UltimaNumeracao(EstadoNfeJournal? estado)
    {
        var tentativa = TentativasDe(estado).LastOrDefault();
        if (tentativa is not null) return (tentativa.Tentativa.NumNF, tentativa.Tentativa.Serie);
        // Attempts win over reservations, so the warning shows the number actually sent. With
        // neither, the warning says the interruption came before numbering.
        var reserva = ReservasDe(estado).LastOrDefault(r => r is not null);
        return reserva is null ? null : (reserva.NumNF, reserva.Serie);
    }

    private static string AvisoNfePendente(Registro registro)
    {
        var numeracao = UltimaNumeracao(registro.Nfe);
        if (numeracao is null)
            return $"Existe uma NF-e interrompida em {registro.CriadoEm.LocalDateTime:g}, antes da numeração. " +
                   "Reinicie o PDV para concluí-la.";
        var (nNf, serie) = numeracao.Value;
        return $"NF-e nº {nNf} (série {serie}) de {registro.CriadoEm.LocalDateTime:g} pendente de conclusão. " +
               "NÃO emita outra NF-e para esta venda: conecte a internet e reinicie o PDV para concluí-la.";
    }

    /// <summary>
    /// Recupera uma venda com NF-e autorizada: grava no journal a venda com os dados da NF-e,
    /// registra a saída autorizada (se ainda não registrada), audita (sem que uma falha da
    /// auditoria impeça a gravação), grava a venda e apaga o journal.
    /// </summary>
    private static async Task RecuperarNfeAutorizadaAsync(
        string arquivo, Registro registro, VendaParaGravar venda,
        Func<int, VendaParaGravar, CancellationToken, Task> gravar,
        Pdv.Fiscal.Nfe.PastasNfe pastasNfe,
        Func<AuditoriaNfeNoBoot, CancellationToken, Task>? auditarSeFaltar,
        CancellationToken ct)
    {
        var nfe = venda.Nfe!;

        // The sale rebuilt from the attempts is persisted into the journal before anything else.
        // If a later step fails, the next boot already finds the NF-e data in the sale itself.
        if (!ReferenceEquals(venda, registro.Venda))
            await GravarDuravelAsync(arquivo, registro with { Venda = venda }, ct).ConfigureAwait(false);

        // Registro da saída autorizada (idempotente: não re-grava se já existe).
        if (!Pdv.Fiscal.Nfe.OutboxRegistroNfe.Existe(pastasNfe, nfe.Chave))
        {
            var autorizada = TentativaAutorizadaDe(registro.Nfe);
            if (autorizada is null || !string.Equals(autorizada.Tentativa.Chave, nfe.Chave, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "o journal não tem a tentativa autorizada desta chave para montar o registro no ERP. " +
                    "Chame o suporte.");
            var registroCompleto = MontadorRegistroNfe.Completar(autorizada.RegistroSemProtocolo!, autorizada.Resultado);
            await Pdv.Fiscal.Nfe.OutboxRegistroNfe.GravarAutorizadaAsync(
                pastasNfe, registro.CodEmpresa, registro.CodLoja, registro.NumCaixa,
                registroCompleto, DateTimeOffset.Now, ct).ConfigureAwait(false);
        }

        // Uma falha da auditoria nunca cancela a gravação da venda.
        if (auditarSeFaltar is not null)
        {
            try
            {
                await auditarSeFaltar(
                    new AuditoriaNfeNoBoot(registro.CodUsuario, "NF-E AUTORIZADA",
                        FluxoEmissaoNfe.TextoAuditoriaAutorizada(nfe.NumNf, nfe.Serie, nfe.Chave),
                        venda.ValTotal, nfe.NumCupom, 0),
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException) { }
        }

        // The journal is deleted only after the sale is written. If the write throws, the file
        // remains and the next boot repeats the steps, which the checks above keep idempotent.
        await gravar(registro.CodUsuario, venda, ct).ConfigureAwait(false);
        File.Delete(arquivo);
    }

    private static async Task<JornalVendaFiscal> CriarComEstadoAsync(
        int codEmpresa, int codLoja, int numCaixa, int codUsuario, VendaParaGravar venda,
        EstadoNfeJournal? nfe, string? pasta, CancellationToken ct)
    {
        var operacao = Guid.NewGuid();
        var registro = new Registro(operacao, codEmpresa, codLoja, numCaixa, codUsuario,
                                    DateTimeOffset.Now, venda, Nfe: nfe);
        var pastaJournal = pasta ?? PastaPadrao;
        var arquivo = Path.Combine(pastaJournal, NomeArquivo(codEmpresa, codLoja, numCaixa, operacao));
        await GravarDuravelAsync(arquivo, registro, ct).ConfigureAwait(false);
        return new JornalVendaFiscal(arquivo, registro);
    }

    private static async Task<Registro?> LerAsync(string arquivo, CancellationToken ct)
    {
        await using var stream = new FileStream(arquivo, FileMode.Open, FileAccess.Read,
                                                FileShare.Read);
        return await JsonSerializer.DeserializeAsync<Registro>(stream, Json, ct)
                                   .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes to a uniquely named temp file and then moves it over the journal, so a crash
    /// mid-write leaves either the old journal or the new one, never a truncated file. The temp
    /// name always differs from the real name, and the recovery mask needs the name to end in
    /// ".json", so a leftover temp file is never read as a journal.
    /// </summary>
    private static async Task GravarDuravelAsync(string arquivo, Registro registro,
                                                 CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        var temporario = arquivo + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = new FileStream(temporario, FileMode.CreateNew,
                                                     FileAccess.Write, FileShare.None,
                                                     16 * 1024,
                                                     FileOptions.WriteThrough |
                                                     FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, registro, Json, ct)
                                   .ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                // FlushAsync only empties the .NET buffer; Flush(flushToDisk: true) asks the OS to
                // push the bytes to the device before the move makes the file visible under the
                // real name.
                stream.Flush(flushToDisk: true);
            }
            // The move happens only after the stream is disposed, because the file cannot be
            // renamed while this handle holds it with FileShare.None.
            File.Move(temporario, arquivo, overwrite: true);
        }
        catch
        {
            try
            {
                File.Delete(temporario);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A exceção original é a que interessa ao chamador.
            }
            // The bare rethrow keeps the original exception and stack after the temp file has been
            // cleaned up.
            throw;
        }
    }

    private sealed record Registro(
        Guid Operacao, int CodEmpresa, int CodLoja, int NumCaixa, int CodUsuario,
        DateTimeOffset CriadoEm, VendaParaGravar Venda, TentativaFiscalIndeterminada? Indeterminada = null,
        EstadoNfeJournal? Nfe = null);

    private sealed record TentativaFiscalIndeterminada(
        string? Chave, long Numero, int Serie, string? XmlAssinado, string? CaminhoXml,
        string Motivo, DateTimeOffset RegistradaEm);

    internal sealed record ResultadoRecuperacao(int Recuperadas, IReadOnlyList<string> Avisos)
    {
        public IReadOnlyList<NfePendenteNoBoot> NfePendentes { get; init; } = [];
        public IReadOnlyList<string> Informacoes { get; init; } = [];
        public int RecuperadasNfe { get; init; }
    }

    /// <summary>
    /// Journal de NF-e sem autorização confirmada que ficou pendente no boot, com o aviso exibido.
    /// </summary>
    internal sealed record NfePendenteNoBoot(string Arquivo, string Aviso);
}
