using System.Security.Cryptography.X509Certificates;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Fiscal;

/// <summary>Reenvio das NFC-e parkeadas em contingência, na mesma tela, sem aguardar a próxima emissão.</summary>
/// <remarks>
/// <para>
/// Lê as vendas <c>flg_contigencia = true</c> com a chave já reservada, carrega o XML
/// assinado da pasta de contingência e manda para a SEFAZ no tpAmb do <i>próprio XML</i>
/// — a nota não muda de identidade. Autorizada: grava <c>protNFe</c> no XML, salva na
/// pasta de autorizadas e tira a venda da contingência, com protocolo e cStat.
/// </para>
/// <para>
/// Rejeição (rejeição do SEFAZ ou erro de schema): a nota fica com flg_contigencia
/// preservado e mensagem própria — o reenvio não a derruba nem a apaga.
/// Indisponibilidade: a rodada para e a nota fica na fila para a próxima rodada.
/// </para>
/// <para>
/// A consulta por chave só roda em duplicidade ou "fora de prazo", nunca em
/// indisponibilidade.
/// </para>
/// </remarks>
public sealed class RetransmissorContingencia
{
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly PastasFiscaisDoLegado _legado;

    public RetransmissorContingencia(FabricaConexao fabrica, int codEmpresa, int codLoja,
        PastasFiscaisDoLegado? legado = null)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _legado = legado ?? PastasFiscaisDoLegado.Padrao;
    }

    /// <summary>
    /// Uma rodada de reenvio das NFC-e em contingência.
    /// </summary>
    public async Task<ResultadoRetransmissao> RetransmitirAsync(
        IProgress<string>? progresso = null, CancellationToken ct = default)
    {
        // Uma rodada por vez: se já existe uma em andamento, esta volta sem fazer nada.
        if (!await Porta.WaitAsync(0, ct).ConfigureAwait(false))
            return ResultadoRetransmissao.Nada;
        try
        {
            return await RodadaComLegadoAsync(progresso, ct).ConfigureAwait(false);
        }
        finally
        {
            Porta.Release();
        }
    }

    /// <summary>
    /// A migração do PDV antigo roda dentro da mesma porta da rodada, antes dela: traz
    /// as NFC-e parkeadas em contingência lá antes do reenvio.
    /// </summary>
    private async Task<ResultadoRetransmissao> RodadaComLegadoAsync(
        IProgress<string>? progresso, CancellationToken ct)
    {
        // Import runs before the pending query so invoices brought over from the older system are
        // picked up in this same round.
        var importadas = await ImportarDoLegadoAsync(ct).ConfigureAwait(false);
        var rodada = await RodadaAsync(progresso, ct).ConfigureAwait(false);
        // With no legacy messages and no legacy invoice missing its XML, the round result goes
        // back unchanged; otherwise legacy messages come first in the combined list.
        if (importadas.Recados.Count == 0 && importadas.SemXml == 0) return rodada;
        return rodada with
        {
            Recados = [.. importadas.Recados, .. rodada.Recados],
            SemXmlDoLegado = importadas.SemXml,
        };
    }

    /// <summary>
    /// Não derruba o reenvio: o que já está aqui pode ser autorizado.
    /// </summary>
    private async Task<ResultadoContingenciaDoLegado> ImportarDoLegadoAsync(CancellationToken ct)
    {
        try
        {
            return await new ContingenciaDoLegado(_fabrica, _codEmpresa, _codLoja, _legado)
                .ImportarAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            // Import failure becomes a message with zero counts so the resend of invoices already
            // in the table still runs; cancellation and out-of-memory are not caught here and
            // still propagate.
            return new ResultadoContingenciaDoLegado(0, 0,
                ["Não foi possível preparar as NFC-e em contingência do PDV antigo: " + ex.Message]);
        }
    }

    private async Task<ResultadoRetransmissao> RodadaAsync(
        IProgress<string>? progresso, CancellationToken ct)
    {
        List<(long Cod, string Chave)> pendentes;
        string senha, uf, tpAmb;
        byte[]? pfx;
        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            const string sqlPendentes = """
                select cod_venda, cast(coalesce(des_chave_nfce, '') as text)
                from tb_venda
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and flg_contigencia = true
                  and coalesce(des_chave_nfce, '') <> ''
                order by dta_venda
                """;
            // Ordered by sale date, so the oldest offline invoices are resent first; only rows
            // with a reserved key are read, because the key names the XML file.
            pendentes = (await conexao.QueryAsync<(long, string)>(new CommandDefinition(
                sqlPendentes, new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false)).AsList();

            // Returning before the certificate and state queries means an empty queue never
            // reports a missing certificate or missing state.
            if (pendentes.Count == 0) return ResultadoRetransmissao.Nada;

            const string sqlCert = """
                select certificadodigital,
                       cast(coalesce(des_senha, '') as text),
                       cast(coalesce(tpo_ambiente, '2') as text)
                from tb_certificado_digital
                order by cod_certificado
                limit 1
                """;
            (pfx, senha, tpAmb) = await conexao.QueryFirstOrDefaultAsync<(byte[]?, string, string)>(
                new CommandDefinition(sqlCert, cancellationToken: ct)).ConfigureAwait(false);

            const string sqlUf = """
                select cast(coalesce(e.des_sigla, '') as text)
                from tb_loja l
                join tb_cidade c on c.cod_cidade = l.cod_cidade
                join tb_estado e on e.cod_estado = c.cod_estado
                where l.id = @codLoja and l.cod_empresa = @codEmpresa
                limit 1
                """;
            uf = await conexao.ExecuteScalarAsync<string>(new CommandDefinition(
                sqlUf, new { codLoja = _codLoja, codEmpresa = _codEmpresa },
                cancellationToken: ct)).ConfigureAwait(false) ?? "";
        }

        if (pfx is null || pfx.Length == 0)
            return new ResultadoRetransmissao(0, 0, false,
                ["Certificado digital não cadastrado — faça a carga de configurações."]);
        if (uf.Trim().Length == 0)
            return new ResultadoRetransmissao(0, 0, false,
                ["A loja está sem cidade/UF na carga — não dá para saber a SEFAZ de destino."]);

        // Anything other than "1" is treated as 2; this value is only a fallback for XML whose own
        // tpAmb cannot be read.
        var ambiente = tpAmb.Trim() == "1" ? 1 : 2;
        using var cert = X509CertificateLoader.LoadPkcs12(pfx, senha,
            X509KeyStorageFlags.UserKeySet);
        var transporte = new TransporteSefaz(cert);

        var falhas = new List<string>();
        int enviadas = 0, rejeitadas = 0, semXml = 0, indeterminadas = 0;

        foreach (var (codVenda, chaveVenda) in pendentes)
        {
            ct.ThrowIfCancellationRequested();
            var chave = chaveVenda.Trim();
            // The file name must match how the emitter parked it: key plus "-nfe.xml" in the
            // contingency folder.
            var arquivoContingencia = Path.Combine(EmissorNfce.PastaContingencia, chave + "-nfe.xml");

            // Sem o XML assinado a nota não tem como ser reenviada.
            if (!File.Exists(arquivoContingencia)) { semXml++; continue; }

            progresso?.Report("Aguarde, enviando NFC-e em contingência…");
            string nfeAssinada;
            try { nfeAssinada = await File.ReadAllTextAsync(arquivoContingencia, ct).ConfigureAwait(false); }
            catch (IOException) { semXml++; continue; }

            // Local e remoto não se misturam: o XML parkeado na pasta de contingência
            // precisa passar na validação antes de ir no lote, e o resultado do SEFAZ
            // precisa passar pela chave antes de qualquer consulta ou mensagem na tela.
            if (!AssinadorNfce.VerificarParaChave(nfeAssinada, chave))
            {
                indeterminadas++;
                // Counted as indeterminate, not rejected: nothing was sent, and the sale keeps its
                // contingency flag.
                falhas.Add($"NFC-e {NumeroDaChave(chave)}: XML local inválido, corrompido ou pertencente a outra chave; "
                    + "contingência mantida.");
                continue;
            }

            var recado = RecadoForaDoSchema(chave, nfeAssinada);
            // Schema errors are caught locally so an invalid batch is never sent; the invoice
            // stays queued until it is corrected.
            if (recado is not null) { rejeitadas++; falhas.Add(recado); continue; }

            var ambienteDoXml = AmbienteDoXml(nfeAssinada);
            RetornoAutorizacao retorno;
            try
            {
                // The environment from the XML takes precedence over the certificate's, so the
                // invoice is authorized in the environment it was signed for.
                retorno = await transporte.EnviarAsync(
                    nfeAssinada,
                    IdLote(chave),
                    uf,
                    ambienteDoXml ?? ambiente,
                    ct).ConfigureAwait(false);
            }
            catch (SefazIndisponivelException ex)
            {
                falhas.Add("A SEFAZ continua sem responder: " + ex.Message);
                // Unavailability ends the whole round: the remaining invoices stay queued and the
                // result is marked so the caller can retry later.
                return new ResultadoRetransmissao(enviadas, rejeitadas, true, falhas)
                {
                    SemXml = semXml,
                    Indeterminadas = indeterminadas,
                };
            }

            // Authorization only counts when the returned protocol matches this key, signature and
            // digest; a bare cStat of 100 is not enough.
            if (retorno.AutorizaDocumento(chave, nfeAssinada))
            {
                await RegularizarAsync(codVenda, chave, nfeAssinada, retorno.ProtNfeXml,
                    retorno.Protocolo, retorno.CStatNota, ambienteDoXml ?? ambiente, arquivoContingencia, ct)
                    .ConfigureAwait(false);
                enviadas++;
                continue;
            }

            // cStat 100 or 150 without a matching protocol is kept in contingency rather than
            // marked as sent or rejected.
            if (retorno.CStatNota is 100 or 150)
            {
                indeterminadas++;
                falhas.Add($"NFC-e {NumeroDaChave(chave)}: situação indeterminada; a SEFAZ informou autorização, "
                    + "mas chave/assinatura/digest do protocolo não correspondem ao XML local. Contingência mantida.");
                continue;
            }

            // Duplicidade também é consultada: ela não diz se a nota autorizada com essa chave corresponde ao nosso XML.
            // Com a consulta confirmando chave, assinatura e digest, a autorização vale de fato.
            var foraDePrazo = retorno.XMotivoNota.Contains("fora de prazo", StringComparison.OrdinalIgnoreCase);
            // Only duplicate or "fora de prazo" outcomes trigger a query by key; any other cStat
            // is final for this round.
            if (retorno.Duplicidade || foraDePrazo)
            {
                RetornoConsulta consulta;
                try { consulta = await transporte.ConsultarAsync(chave, uf, ambienteDoXml ?? ambiente, ct).ConfigureAwait(false); }
                catch (SefazIndisponivelException ex)
                {
                    falhas.Add("A SEFAZ continua sem responder: " + ex.Message);
                    return new ResultadoRetransmissao(enviadas, rejeitadas, true, falhas)
                    {
                        SemXml = semXml,
                        Indeterminadas = indeterminadas,
                    };
                }
                if (consulta.AutorizaDocumento(chave, nfeAssinada))
                {
                    await RegularizarAsync(codVenda, chave, nfeAssinada, consulta.ProtNfeXml,
                        consulta.Protocolo, consulta.CStat, ambienteDoXml ?? ambiente, arquivoContingencia, ct)
                        .ConfigureAwait(false);
                    enviadas++;
                }
                else if (consulta.CStat is 100 or 150)
                {
                    indeterminadas++;
                    falhas.Add($"NFC-e {NumeroDaChave(chave)}: situação indeterminada; a consulta retornou autorização, "
                        + "mas chave/assinatura/digest do protocolo não correspondem ao XML local. Contingência mantida.");
                }
                else
                {
                    rejeitadas++;
                    falhas.Add($"NFC-e {NumeroDaChave(chave)}: {consulta.CStat} - {consulta.XMotivo}");
                }
                continue;
            }

            // cStat 0 means no individual result was read, so the batch status decides between
            // rejection and keeping the invoice in contingency.
            if (retorno.CStatNota == 0)
            {
                var (enviada, msg) = SemResultadoIndividual(chave, retorno);
                if (enviada) rejeitadas++; else indeterminadas++;
                falhas.Add(msg);
                continue;
            }

            rejeitadas++;
            falhas.Add($"NFC-e {NumeroDaChave(chave)}: {retorno.CStatNota} - {retorno.XMotivoNota}");
        }

        return new ResultadoRetransmissao(enviadas, rejeitadas, false, falhas)
        {
            SemXml = semXml,
            Indeterminadas = indeterminadas,
        };
    }

    private async Task RegularizarAsync(long codVenda, string chave, string nfeAssinada,
        string protNfeXml, string protocolo, int cStat, int tpAmb,
        string arquivoContingencia, CancellationToken ct)
    {
        // The procNFe file wraps the signed NFe unchanged, followed by the protocol; the signed
        // content is never re-serialized.
        var xml = "<nfeProc versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">"
            + nfeAssinada + protNfeXml + "</nfeProc>";
        // The authorized XML is saved before the database update, so a failed update still leaves
        // the proof of authorization on disk.
        EmissorNfce.SalvarXmlDuravel(EmissorNfce.PastaAutorizadas, chave, xml);

        // If this throws, the contingency file is not deleted and the sale stays flagged; the
        // exception propagates and ends the round.
        await GravarRegularizacaoAsync(codVenda, protocolo, cStat, tpAmb, ct).ConfigureAwait(false);

        // O XML autorizado já está salvo; o da contingência sai da pasta.
        try { File.Delete(arquivoContingencia); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    /// <summary>
    /// UPDATE em conexão própria e curta; se a venda não for encontrada, a regularização falha.
    /// </summary>
    private async Task GravarRegularizacaoAsync(long codVenda, string protocolo, int cStat,
        int tpAmb, CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        const string sql = """
            update tb_venda
            set flg_contigencia = false,
                des_protocolo_nfce = @protocolo,
                des_status_nfce = @status,
                tpo_ambiente_nfce = @tpAmb
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
              and cod_venda = @codVenda
            """;
        // Exactly one row must change; zero means the sale is gone or belongs to another company
        // or store.
        if (await conexao.ExecuteAsync(new CommandDefinition(sql, new
            {
                protocolo, status = cStat.ToString(), tpAmb,
                codEmpresa = _codEmpresa, codLoja = _codLoja, codVenda
            }, cancellationToken: ct)).ConfigureAwait(false) != 1)
            throw new InvalidOperationException(
                $"A NFC-e da venda {codVenda} foi autorizada, mas a venda contingente não foi encontrada para regularização.");
    }

    // Valida como veio, sem reescrever o arquivo.
    internal static string? RecadoForaDoSchema(string chave, string nfe)
    {
        IReadOnlyList<string> erros;
        // If building or validating the batch throws, it is not reported as a schema error; the
        // invoice goes on to be sent and the authority's answer decides.
        try { erros = ValidadorSchemaNfce.ValidarLote(TransporteSefaz.MontarLote(nfe, IdLote(chave))); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
        if (erros.Count == 0) return null;
        // At most two errors are listed; for 5 errors the message shows two and adds "(e mais 3
        // erro(s))".
        return $"NFC-e {NumeroDaChave(chave)}: não enviada, o XML não passou na validação do schema da SEFAZ; "
            + "corrija a nota na tela de contingência. " + string.Join(" | ", erros.Take(2))
            + (erros.Count > 2 ? $" (e mais {erros.Count - 2} erro(s))" : "");
    }

    /// <remarks>
    /// <c>cStat=0</c> é ausência de leitura, não recusa. 103-105 são os códigos de lote
    /// recebido/em processamento/não processado — nessa faixa, ou sem cStat de lote, a
    /// nota fica em contingência; fora dela, o lote foi recusado.
    /// </remarks>
    internal static (bool Rejeitada, string Mensagem) SemResultadoIndividual(string chave, RetornoAutorizacao retorno)
    {
        var lote = retorno.CStatLote;
        // Batch 0 (unread) or 103 to 105 keeps the invoice in contingency; any other batch cStat
        // is counted as a rejection.
        if (lote is 0 or >= 103 and <= 105)
            return (false, $"NFC-e {NumeroDaChave(chave)}: a SEFAZ não informou resultado individual; contingência mantida para nova conciliação.");
        return (true, $"NFC-e {NumeroDaChave(chave)}: lote recusado pela SEFAZ, "
            + $"Rejeição {retorno.CStatLote}: {retorno.XMotivoLote}");
    }

    /// <summary>Ambiente do XML salvo, para o lote respeitar o mesmo ambiente.</summary>
    private static int? AmbienteDoXml(string nfe)
    {
        var m = System.Text.RegularExpressions.Regex.Match(nfe, @"<tpAmb>([12])</tpAmb>");
        // Only the first tpAmb in the document is read, and only the values 1 or 2; anything else
        // gives null and the certificate's environment is used.
        return m.Success ? m.Groups[1].Value[0] - '0' : null;
    }

    /// <remarks>
    /// <c>idLote</c> é o código numérico da própria chave; chave fora de 44 dígitos usa 1.
    /// </remarks>
    private static long IdLote(string chave)
        => chave.Length == 44 ? ChaveAcesso.ExtrairCodigoNumerico(chave) : 1;

    /// <summary>
    /// A key that is not 44 characters is shown as is, so messages still identify the invoice.
    /// </summary>
    private static string NumeroDaChave(string chave)
        => chave.Length == 44 ? ChaveAcesso.ExtrairNumero(chave).ToString(System.Globalization.CultureInfo.InvariantCulture) : chave;

    /// <summary>
    /// Static, so it spans every instance in the process: two retransmitters for different stores
    /// still never run a round at the same time.
    /// </summary>
    private static readonly SemaphoreSlim Porta = new(1, 1);
}
