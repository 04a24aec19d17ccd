using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;
using Pdv.Fiscal.Nfe;
using Pdv.Sync.Operacao;

namespace Pdv.Sync.Api;

/// <summary>
/// Segundo passo do registro fiscal de NF-e do pdv no ERP: passa o que está no outbox do pdv
/// para o ERP e apaga do outbox o que o ERP confirmar.
/// <para>
/// Cada erro é marcado no outbox (tentativas e mensagem) para a tela mostrar; quando o ERP não
/// responde ou não autoriza, a fila para nesse item e o resto fica para o próximo ciclo.
/// </para>
/// </summary>
public sealed class EtapaRegistroNfe
{
    private readonly ServicoNfe _servicoNfe;
    private readonly Func<int, long, CancellationToken, Task<VendaLocalNfe?>> _buscarVenda;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly PastasNfe _pastas;
    private readonly Func<DateTimeOffset> _relogio;
    private readonly Func<RegistroNfeSaida, IReadOnlyList<string>> _conferirRegistro;
    private readonly Func<DenegacaoNfeSaida, IReadOnlyList<string>> _conferirDenegada;

    /// <summary>
    /// <paramref name="fabrica"/> abre a conexão em que a venda local de cada nota é procurada.
    /// </summary>
    public EtapaRegistroNfe(ServicoNfe servicoNfe, FabricaConexao fabrica, int codEmpresa, int codLoja,
        PastasNfe pastas, Func<DateTimeOffset> relogio)
        : this(servicoNfe, BuscarVendaNoBanco(fabrica ?? throw new ArgumentNullException(nameof(fabrica)), codEmpresa, codLoja),
            codEmpresa, codLoja, pastas, relogio, null, null)
    {
    }

    /// <summary>
    /// This constructor takes the sale lookup and both checks as delegates. A null check falls back
    /// to ConferenciaRegistroNfe run against the record's own XML.
    /// </summary>
    internal EtapaRegistroNfe(ServicoNfe servicoNfe, Func<int, long, CancellationToken, Task<VendaLocalNfe?>> buscarVenda,
        int codEmpresa, int codLoja, PastasNfe pastas, Func<DateTimeOffset> relogio,
        Func<RegistroNfeSaida, IReadOnlyList<string>>? conferirRegistro = null, Func<DenegacaoNfeSaida, IReadOnlyList<string>>? conferirDenegada = null)
    {
        _servicoNfe = servicoNfe ?? throw new ArgumentNullException(nameof(servicoNfe));
        _buscarVenda = buscarVenda ?? throw new ArgumentNullException(nameof(buscarVenda));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _pastas = pastas ?? throw new ArgumentNullException(nameof(pastas));
        _relogio = relogio ?? throw new ArgumentNullException(nameof(relogio));
        _conferirRegistro = conferirRegistro ?? (r => ConferenciaRegistroNfe.Conferir(r, r.Xml));
        _conferirDenegada = conferirDenegada ?? (d => ConferenciaRegistroNfe.ConferirDenegada(d, d.Xml));
    }

    /// <summary>
    /// Processa o outbox em ordem. Devolve quantos itens foram registrados (apagados do outbox)
    /// e quantos falharam — <paramref name="avisos"/> recebe a mensagem dos que ficaram para o
    /// operador ver na tela. O erro inesperado de um item não interrompe os demais.
    /// </summary>
    public async Task<(int Registradas, int Falhas)> EnviarSemTravaAsync(List<string> avisos, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(avisos);
        var registradas = 0;
        var falhas = 0;

        // Items are handled in the order Listar returns them. Only an Interrompida outcome ends
        // the loop early.
        foreach (var item in OutboxRegistroNfe.Listar(_pastas, _codEmpresa, _codLoja))
        {
            // Cancellation is checked only between items. Once the token is cancelled, the catch
            // filter below no longer matches, so the exception propagates instead of being counted
            // as a failure.
            ct.ThrowIfCancellationRequested();
            DesfechoItem desfecho;
            try
            {
                desfecho = await ProcessarAsync(item, avisos, ct).ConfigureAwait(false);
            }
            catch (Exception erro) when (erro is not OutOfMemoryException && !ct.IsCancellationRequested)
            {
                // o erro inesperado de UM item desativa só esse item — não devora o resto da fila
                await RegistrarFalhaInesperadaAsync(item, erro, ct).ConfigureAwait(false);
                desfecho = DesfechoItem.Falhou;
            }

            // Aguardando bumps neither counter: a sale still waiting for its ERP id is neither
            // registered nor failed.
            switch (desfecho)
            {
                case DesfechoItem.Registrada: registradas++; break;
                case DesfechoItem.Falhou: falhas++; break;
                // This counts as one failure and returns at once. The remaining items are neither
                // sent nor counted and stay for the next cycle.
                case DesfechoItem.Interrompida:
                    falhas++;
                    return (registradas, falhas);
            }
        }
        return (registradas, falhas);
    }

    private async Task<DesfechoItem> ProcessarAsync(ItemOutboxNfe item, List<string> avisos, CancellationToken ct)
    {
        var agora = _relogio();

        // The type and its payload must agree. An unknown type, or a type without its payload,
        // only adds its situation to the warnings and counts as a failure, with no attempt
        // recorded.
        if (item.Tipo == TipoOutboxNfe.Autorizada && item.Registro is { } registro)
            return await AutorizadaAsync(item, registro, agora, avisos, ct).ConfigureAwait(false);

        if (item.Tipo == TipoOutboxNfe.Denegada && item.Denegacao is { } denegacao)
            return await DenegadaAsync(item, denegacao, agora, avisos, ct).ConfigureAwait(false);

        avisos.Add(OutboxRegistroNfe.Situacao(item, agora).Texto);
        return DesfechoItem.Falhou;
    }

    private async Task<DesfechoItem> AutorizadaAsync(ItemOutboxNfe item, RegistroNfeSaida registro, DateTimeOffset agora, List<string> avisos, CancellationToken ct)
    {
        var venda = await _buscarVenda(item.Serie, item.NumNF, ct).ConfigureAwait(false);
        // With no local sale, nothing is written to the outbox and the attempt count is unchanged.
        if (venda == null)
        {
            avisos.Add($"NF-e nº {item.NumNF} autorizada sem a venda local (reinicie o PDV para a recuperação).");
            return DesfechoItem.Falhou;
        }

        // CodVendaOrigem comes from coalesce(..., 0), so 0 means the sale has no ERP id yet.
        // VendaSemId takes FlgEnviado: if the sale was already sent but still has no id, the
        // outcome is Falhou; otherwise it is Aguardando.
        if (venda.CodVendaOrigem <= 0)
        {
            // venda ainda sem id no ERP: marca a espera (e o motivo) e NÃO toca no ERP
            var atualizado = item with { VendaSemId = venda.FlgEnviado };
            // The file is rewritten only when the flag changes, so repeated waiting cycles leave
            // it alone.
            if (atualizado.VendaSemId != item.VendaSemId)
                await RegravarAsync(atualizado, ct).ConfigureAwait(false);
            Avisar(avisos, atualizado, agora);
            return venda.FlgEnviado ? DesfechoItem.Falhou : DesfechoItem.Aguardando;
        }

        // The sale has an id from here on, so any failure saved below clears VendaSemId.
        var atual = item with { VendaSemId = false };
        // The check runs on the record with IdVenda filled in, i.e. exactly what will be sent.
        var registroComId = registro with { IdVenda = venda.CodVendaOrigem };

        // conferido aqui, antes do envio: havendo divergência com o XML, o registro no ERP não acontece
        var divergencias = _conferirRegistro(registroComId);
        if (divergencias.Count > 0)
            return await RecusaLocalAsync(atual, divergencias, agora, avisos, ct).ConfigureAwait(false);

        var resultado = await _servicoNfe.RegistrarAsync(registroComId, ct).ConfigureAwait(false);
        if (resultado.Erro is { } erro)
            return await ErroAsync(atual, erro, agora, avisos, ct).ConfigureAwait(false);

        // Only the key of the original item is used, to delete it.
        return Concluir(item);
    }

    private async Task<DesfechoItem> DenegadaAsync(ItemOutboxNfe item, DenegacaoNfeSaida denegacao, DateTimeOffset agora, List<string> avisos, CancellationToken ct)
    {
        // Denied notes are checked and sent without any local sale lookup.
        var divergencias = _conferirDenegada(denegacao);
        if (divergencias.Count > 0)
            return await RecusaLocalAsync(item, divergencias, agora, avisos, ct).ConfigureAwait(false);

        var resultado = await _servicoNfe.RegistrarDenegadaAsync(denegacao, ct).ConfigureAwait(false);
        return resultado.Erro is { } erro
            ? await ErroAsync(item, erro, agora, avisos, ct).ConfigureAwait(false)
            : Concluir(item);
    }

    private async Task<DesfechoItem> RecusaLocalAsync(ItemOutboxNfe item, IReadOnlyList<string> divergencias, DateTimeOffset agora, List<string> avisos, CancellationToken ct)
    {
        // trava de integridade: falhou a conferência antes do envio — o ERP não foi procurado
        // e o item fica marcado pedindo intervenção
        var primeira = divergencias[0];
        // The code is the text before the first ": " when that separator is not at position 0.
        // "CNPJ: diverge" gives "CNPJ"; no separator, or a leading ": ", gives
        // CONFERENCIA_REGISTRO.
        var separador = primeira.IndexOf(": ", StringComparison.Ordinal);
        var codigo = separador > 0 ? primeira[..separador] : "CONFERENCIA_REGISTRO";
        // With 5 divergences, the first 3 are trimmed and joined by spaces, followed by " (e mais
        // 2)".
        var resumo = string.Join(" ", divergencias.Take(3).Select(d => d.Trim()))
            + (divergencias.Count > 3 ? $" (e mais {divergencias.Count - 3})" : "");
        var atualizado = item with
        {
            Tentativas = item.Tentativas + 1,
            UltimaTentativa = agora,
            UltimoCodigo = codigo,
            UltimoTexto = "conferência do PDV antes do envio: " + resumo,
            ExigeIntervencao = true,
        };
        await RegravarAsync(atualizado, ct).ConfigureAwait(false);
        Avisar(avisos, atualizado, agora);
        return DesfechoItem.Falhou;
    }

    private async Task<DesfechoItem> ErroAsync(ItemOutboxNfe item, ErroApiNfe erro, DateTimeOffset agora, List<string> avisos, CancellationToken ct)
    {
        // sem resposta, ou o ERP sem autorizar: o ERP não mudou nada e a fila para aqui; um item que
        // já pedia intervenção guarda a falha anterior em vez da mensagem desta tentativa
        var semNovidade = erro.SemResposta || erro.NaoAutorizado;
        // The earlier code and text are kept only when there is no news and the item already
        // required intervention.
        var adiado = semNovidade && item.ExigeIntervencao;

        var atualizado = item with
        {
            Tentativas = item.Tentativas + 1,
            UltimaTentativa = agora,
            UltimoCodigo = adiado ? item.UltimoCodigo : erro.Codigo,
            UltimoTexto = adiado ? item.UltimoTexto : erro.Texto,
            ExigeIntervencao = semNovidade ? item.ExigeIntervencao : erro.ExigeIntervencao,
        };
        await RegravarAsync(atualizado, ct).ConfigureAwait(false);
        Avisar(avisos, atualizado, agora);
        // No news stops the queue; the following items wait for the next cycle.
        return semNovidade ? DesfechoItem.Interrompida : DesfechoItem.Falhou;
    }

    /// <summary>O ERP confirmou o registro: o item sai do outbox.</summary>
    private DesfechoItem Concluir(ItemOutboxNfe item)
    {
        OutboxRegistroNfe.Apagar(_pastas, item.Chave);
        return DesfechoItem.Registrada;
    }

    /// <summary>
    /// Item que parou num erro inesperado não pode travar a fila inteira: registra a tentativa
    /// (e a mensagem, quando ainda não há uma pedindo intervenção).
    /// </summary>
    private async Task RegistrarFalhaInesperadaAsync(ItemOutboxNfe item, Exception erro, CancellationToken ct)
    {
        // Items of any other type are not rewritten.
        if (item.Tipo is not (TipoOutboxNfe.Autorizada or TipoOutboxNfe.Denegada))
            return;
        try
        {
            // The clock is read again because the exception may have come before any time was
            // saved.
            var agora = _relogio();
            await RegravarAsync(item with
            {
                Tentativas = item.Tentativas + 1,
                UltimaTentativa = agora,
                UltimoCodigo = item.ExigeIntervencao ? item.UltimoCodigo : null,
                UltimoTexto = item.ExigeIntervencao ? item.UltimoTexto : "Falha inesperada no envio: " + erro.Message,
            }, ct).ConfigureAwait(false);
        }
        catch (Exception gravar) when (gravar is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            // não conseguiu regravar: o item fica como está
        }
    }

    /// <summary>
    /// Falha de E/S ao regravar o outbox (disco travado) é engolida: o próximo ciclo tenta de novo.
    /// </summary>
    private async Task RegravarAsync(ItemOutboxNfe item, CancellationToken ct)
    {
        try
        {
            // Only IOException is swallowed. Any other exception reaches the caller; during
            // processing, that is the per-item catch in EnviarSemTravaAsync.
            await OutboxRegistroNfe.AtualizarAsync(_pastas, item, ct).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // o item segue como estava no arquivo
        }
    }

    private static void Avisar(List<string> avisos, ItemOutboxNfe item, DateTimeOffset agora)
    {
        var situacao = OutboxRegistroNfe.Situacao(item, agora);
        // A Nenhum situation adds no warning.
        if (situacao.Nivel != NivelRegistroNfe.Nenhum)
            avisos.Add(situacao.Texto);
    }

    /// <summary>
    /// A venda local de uma NF-e (série e número), na empresa e loja do PDV.
    /// </summary>
    private static Func<int, long, CancellationToken, Task<VendaLocalNfe?>> BuscarVendaNoBanco(FabricaConexao fabrica, int codEmpresa, int codLoja)
        => async (serie, numNf, ct) =>
        {
            // Each lookup opens its own connection and disposes of it after the query.
            await using var conexao = await fabrica.AbrirAsync(ct).ConfigureAwait(false);
            // Coalesce turns nulls into 0/false, so a null flg_nfe means "not an NF-e". If several
            // sales share the series and number, the lowest cod_venda wins. No row gives null.
            return await conexao.QueryFirstOrDefaultAsync<VendaLocalNfe>(new CommandDefinition(
                """
                select cod_venda::bigint                              as CodVenda,
                       cast(coalesce(cod_venda_origem, 0) as bigint)  as CodVendaOrigem,
                       coalesce(flg_enviado, false)                   as FlgEnviado,
                       coalesce(flg_cancelado, false)                 as FlgCancelado
                from tb_venda
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and coalesce(flg_nfe, false)
                  and num_serie = @serie and num_nf = @numNf
                order by cod_venda
                limit 1
                """,
                new { codEmpresa, codLoja, serie, numNf }, cancellationToken: ct)).ConfigureAwait(false);
        };

    private enum DesfechoItem { Registrada, Aguardando, Falhou, Interrompida }
}
