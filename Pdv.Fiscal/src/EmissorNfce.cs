/*
 * Issues an NFC-e for a sale. It reserves the next fiscal number for the store's CNPJ, loads the
 * stored PKCS#12 certificate, then builds, signs and schema-checks the XML. The XML is either
 * transmitted to the Sefaz (tpEmis 1) or, in offline contingency (tpEmis 9), only signed and
 * written to disk. Confirmed outcomes save the XML durably, run the caller's persistence callback
 * and advance the number through the reservation. Whenever the outcome with the Sefaz cannot be
 * known, the signed XML is preserved and a SituacaoFiscalIndeterminadaException is thrown.
 * EmitirAsync is the public entry point, and the reservation is disposed in a finally on all of
 * its paths.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Venda;

namespace Pdv.Fiscal;

/// <summary>Orquestrador da emissão da NFC-e 4.00. Orquestra Domínio + Infraestrutura:
/// pega os dados da venda, monta o XML, assina, transmite (SOAP versionado por mod, layout 4.00) e
/// devolve o resultado pro frontend gravar no banco + DANFE. Em contingência off-line NFC-e
/// (tpEmis = 9) enquanto Sefaz fora do ar (NT 2020.006 v1.50 — o SVC-* ficou obsoleto pra NFC-e).</summary>
/// <remarks>Inicializar: <c>new EmissorNfce(fabrica, codEmpresa, codLoja, numCaixa)</c>.</remarks>
public sealed class EmissorNfce
{
    /// <summary>
    /// Scoped to one company, store and cash register; its reservation supplies both the fiscal
    /// configuration and the number to use.
    /// </summary>
    private readonly ConfiguracaoFiscalRepositorio _config;
    /// <summary>
    /// Used as the NFC-e series in Montar and as the register identifier passed to
    /// RegistroRecusaNfce.
    /// </summary>
    private readonly int _numCaixa;

    public EmissorNfce(FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa)
    {
        _config = new ConfiguracaoFiscalRepositorio(fabrica, codEmpresa, codLoja, numCaixa);
        _numCaixa = numCaixa;
    }

    /// <summary>Pasta (no dispositivo) onde o nfeProc (XML assinado + protocolo) das NFC-e autorizadas fica
    /// guardado por chave.</summary>
    public static string PastaAutorizadas => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv", "fiscal", "autorizadas");

    /// <summary>
    /// Receives the XML signed in offline contingency, one file per access key, named
    /// "&lt;chave&gt;-nfe.xml" by SalvarXmlDuravel.
    /// </summary>
    public static string PastaContingencia => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv", "fiscal", "contingencia");

    /// <summary>
    /// Default target of CriarSituacaoIndeterminada, which preserves the signed XML here whenever
    /// the outcome with the Sefaz is unknown.
    /// </summary>
    public static string PastaIndeterminadas => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv", "fiscal", "indeterminadas");

    /// <param name="forcarContingencia">true = manda direto em contingência off-line NFC-e (tpEmis 9), sem
    /// nem tentar a Sefaz normal.</param>
    /// <param name="persistirVendaLocal">Persistência da venda local, executada antes de confirmar o número fiscal.</param>
    public async Task<ResultadoEmissao> EmitirAsync(VendaFiscal venda, string verProc, bool forcarContingencia = false,
        string? justificativa = null,
        Func<ResultadoEmissao, CancellationToken, Task>? persistirVendaLocal = null,
        CancellationToken ct = default)
    {
        ResultadoEmissao resultado;
        try
        {
            // Every returned result, whether authorized, contingency, rejection or failure, is
            // recorded below; exceptions other than the indeterminate one propagate without being
            // recorded.
            resultado = await EmitirSemRegistroAsync(venda, verProc, forcarContingencia, justificativa,
                persistirVendaLocal, ct).ConfigureAwait(false);
        }
        catch (SituacaoFiscalIndeterminadaException ex)
        {
            // A NFC-e pode ter sido autorizada; o operador precisa do número para conciliar antes de repetir.
            RegistroRecusaNfce.Registrar(ex, _numCaixa);
            // A bare rethrow keeps the original exception and stack after recording it.
            throw;
        }
        RegistroRecusaNfce.Registrar(resultado, _numCaixa);
        return resultado;
    }

    private async Task<ResultadoEmissao> EmitirSemRegistroAsync(VendaFiscal venda, string verProc, bool forcarContingencia,
        string? justificativa,
        Func<ResultadoEmissao, CancellationToken, Task>? persistirVendaLocal,
        CancellationToken ct)
    {
        // Reserva segura: nenhum outro caixa pode assinar usando o mesmo número fiscal.
        var reserva = await _config.ReservarAsync(venda.Loja.Cnpj, ct).ConfigureAwait(false);
        try
        {
            // A null reservation means no certificate or configuration was loaded; finally then
            // has nothing to dispose.
            if (reserva is null)
                return ResultadoEmissao.Falha("Certificado digital não cadastrado — faça a carga de configurações.");
            var config = reserva.Configuracao;

            // The certificate is disposed when this method ends, which happens only after the
            // emission path it is passed to has been awaited.
            using var certificado = X509CertificateLoader.LoadPkcs12(config.CertificadoPfx, config.SenhaCertificado,
                X509KeyStorageFlags.UserKeySet);

            if (forcarContingencia)
            {
                // When the store forbids contingency, the failure is returned before anything is
                // signed, and the number is not confirmed.
                if (!config.PermiteContingencia)
                    return ResultadoEmissao.Falha("Sem internet não é possivel transmitir NFC-e.");

                // A null justification falls back to a fixed text, because offline contingency
                // requires xJust.
                return await EmitirOfflineAsync(venda, verProc, config, reserva, certificado,
                    justificativa ?? "Sem internet na loja", persistirVendaLocal, ct).ConfigureAwait(false);
            }

            // Only the indeterminate exception is handled here; rejections return as results, so
            // ConfirmarAsync is not called for them.
            try
            {
                return await EmitirNormalAsync(venda, verProc, config, reserva, certificado,
                    persistirVendaLocal, ct).ConfigureAwait(false);
            }
            catch (SituacaoFiscalIndeterminadaException situacao)
            {
                // O documento pode existir; a numeração avança para que uma próxima venda não reutilize o número.
                try { await reserva.ConfirmarAsync(config.ProximoNumero, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception guardaEx) when (guardaEx is not OutOfMemoryException)
                {
                    // If advancing the number also fails, a new indeterminate exception keeps the
                    // original key, number, series, XML and path, and carries both errors in an
                    // AggregateException; CancellationToken.None keeps caller cancellation from
                    // aborting that advance.
                    throw new SituacaoFiscalIndeterminadaException(situacao.Message +
                        " Além disso, não foi possível avançar a numeração fiscal; mantenha este caixa bloqueado até a conciliação.",
                        situacao.Chave, situacao.Numero, situacao.Serie, situacao.XmlAssinado,
                        situacao.CaminhoXml, new AggregateException(situacao, guardaEx));
                }
                // The advance succeeded, so the original indeterminate exception propagates
                // unchanged.
                throw;
            }
        }
        finally { if (reserva is not null) await reserva.DisposeAsync(); }
    }

    /// <summary>
    /// Online flow: build, add the QR code, sign, check the schema and send. The response then
    /// leads to authorization, a duplicity query, an indeterminate exception or a rejection result.
    /// </summary>
    private async Task<ResultadoEmissao> EmitirNormalAsync(VendaFiscal venda, string verProc, ConfiguracaoFiscal config,
        ReservaNumeroFiscal reserva, X509Certificate2 certificado,
        Func<ResultadoEmissao, CancellationToken, Task>? persistirVendaLocal, CancellationToken ct)
    {
        // Emissão normal (online), tpEmis 1.
        var (dados, chave, parametros, erro) = Montar(venda, verProc, config, tpEmis: 1, null);
        // The calculator's error message is returned, and nothing has been signed or sent at this
        // point.
        if (dados is null) return ResultadoEmissao.Falha(erro);

        var uf = venda.Loja.Uf.Trim();
        // Online, the QR code is built from the key, environment and CSC before signing; the
        // offline variant instead needs the signature digest and is inserted afterwards.
        dados.Supl = new SuplNfce { QrCode = QrCodeNfce.Montar(chave, config.TpAmb, config.IdCsc, config.Csc, UrlsNfce.QrCode(uf, config.TpAmb)), UrlChave = UrlsNfce.Consulta(uf, config.TpAmb) };

        var nfceAssinada = AssinadorNfce.Assinar(GeradorNfceXml.Gerar(dados, chave), certificado);    // <infNFe> dentro de <NFe>
        // A schema failure comes back as a result with no call to the Sefaz.
        ResultadoEmissao? recusa = RecusaDoSchema(nfceAssinada, chave, parametros);
        if (recusa is not null) return recusa;
        var transporte = new TransporteSefaz(certificado);

        RetornoAutorizacao retorno;
        try
        {
            // Any transport failure is treated as an unknown outcome, because the request may have
            // reached the Sefaz and been authorized.
            retorno = await transporte.EnviarAsync(nfceAssinada, parametros.CNf, uf, config.TpAmb, ct).ConfigureAwait(false);
        }
        catch (SefazIndisponivelException priEx)
        {
            throw CriarSituacaoIndeterminada(chave, nfceAssinada,
                "A transmissão da NFC-e perdeu o desfecho; a SEFAZ pode tê-la autorizado. " +
                "Consulte a chave antes de emitir novamente. Detalhe: " + priEx.Message, priEx);
        }

        // cStat 100 or 150 with a protocol matching this key and signed XML concludes as
        // authorized; a mismatch throws instead of returning false.
        if (ValidarAutorizacao(retorno, chave, nfceAssinada))
            return await ConcluirAutorizadaAsync(nfceAssinada, chave, parametros,
                retorno.ProtNfeXml, retorno.Protocolo, retorno.CStatNota, retorno.XMotivoNota,
                config.TpAmb, dados.PisCofinsDosItens, reserva, persistirVendaLocal, ct).ConfigureAwait(false);

        // An individual result that names another key or no key throws here, before duplicity or
        // rejection are interpreted.
        ValidarVinculoDoResultadoIndividual(retorno, chave, nfceAssinada);   // nenhuma resposta pode ser visivelmente de outra nota
        // On duplicity the key is queried. Only a query returning authorization for this same XML
        // concludes it, using the query's protocol; any other query answer is indeterminate.
        if (retorno.Duplicidade)
        {
            RetornoConsulta consulta;
            try
            {
                consulta = await transporte.ConsultarAsync(chave, uf, config.TpAmb, ct).ConfigureAwait(false);
            }
            catch (SefazIndisponivelException consEx)
            {
                throw CriarSituacaoIndeterminada(chave, nfceAssinada,
                    "NFC-e possivelmente autorizada, mas não foi possível consultar o protocolo: " + consEx.Message, consEx);
            }
            if (ValidarConsulta(consulta, chave, nfceAssinada))
                return await ConcluirAutorizadaAsync(nfceAssinada, chave, parametros,
                    consulta.ProtNfeXml, consulta.Protocolo, consulta.CStat, consulta.XMotivo,
                    config.TpAmb, dados.PisCofinsDosItens, reserva, persistirVendaLocal, ct).ConfigureAwait(false);

            throw CriarSituacaoIndeterminada(chave, nfceAssinada,
                $"Não foi possível confirmar a NFC-e duplicada: {consulta.CStat} - {consulta.XMotivo}");
        }
        // Without an individual status, a batch status of 0 or from 103 to 105 gives no per-note
        // verdict, so it is treated as an unknown outcome rather than a rejection.
        if (retorno.CStatNota == 0 &&
            (retorno.CStatLote == 0 || retorno.CStatLote is >= 103 and <= 105))
        {
            throw CriarSituacaoIndeterminada(chave, nfceAssinada,
                $"A SEFAZ devolveu {retorno.CStatLote} - {retorno.XMotivoLote}, " +
                "mas não informou o resultado individual da NFC-e.");
        }

        // What remains is a rejection. The individual status is preferred, otherwise the batch one
        // is used: for example, CStatNota 0 with CStatLote 215 yields cStat 215 and the message
        // "Rejeição 215: " plus the batch reason, with QR context appended when it applies.
        return new ResultadoEmissao(false, false, chave, parametros.NNf, parametros.Serie, "",
            retorno.CStatNota == 0 ? retorno.CStatLote : retorno.CStatNota,
            retorno.CStatNota == 0 ? retorno.XMotivoLote : retorno.XMotivoNota, nfceAssinada,
            ComContextoDoQrCode(retorno.CStatNota == 0
                ? $"Rejeição {retorno.CStatLote}: {retorno.XMotivoLote}"
                : $"Rejeição {retorno.CStatNota}: {retorno.XMotivoNota}",
                config.TpAmb, config.IdCsc)) { TpAmb = config.TpAmb };
    }

    /// <summary>O hash do QR Code depende de tpAmb + idCSC + CSC + chave. Esses
    /// dados só entram no QR Code — a chave de acesso da NFC-e não inclui tpAmb/idCSC (a chave
    /// identifica a nota independente do ambiente). Se a mensagem falar de hash/QR Code/CSC, anota
    /// o contexto que esta transmissão usou (tpAmb real + idCSC do caixa).</summary>
    internal static string ComContextoDoQrCode(string mensagem, int tpAmb, string idCsc)
    {
        // Messages that do not mention hash, CSC or QR Code are returned unchanged.
        if (!FalaDoQrCode(mensagem)) return mensagem;
        // Only tpAmb 1 is labeled production; any other value is labeled homologation.
        var ambiente = tpAmb == 1 ? "PRODUÇÃO" : "HOMOLOGAÇÃO";
        return mensagem + "\r\n\r\nO QR Code foi assinado com o CSC deste caixa (idCSC " + idCsc.Trim() +
               ") em " + ambiente + ". O CSC vale por ambiente: confira no ERP se o CSC cadastrado " +
               "nesta loja é o do ambiente do certificado.";
    }

    /// <summary>
    /// Case-insensitive match: "hash" or "CSC" anywhere, or both "QR" and "Code" anywhere in the
    /// message.
    /// </summary>
    private static bool FalaDoQrCode(string mensagem) =>
        mensagem.Contains("hash", StringComparison.OrdinalIgnoreCase) ||
        mensagem.Contains("CSC", StringComparison.OrdinalIgnoreCase) ||
        (mensagem.Contains("QR", StringComparison.OrdinalIgnoreCase) &&
         mensagem.Contains("Code", StringComparison.OrdinalIgnoreCase)) ||
        mensagem.Contains("QRCode", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false for any status other than 100 or 150, so the caller can go on to check for
    /// duplicity or rejection. Returns true only when the protocol binds to this key and signed
    /// XML, and throws otherwise; pastaIndeterminadas can redirect where the XML is preserved.
    /// </summary>
    internal static bool ValidarAutorizacao(RetornoAutorizacao retorno, string chave, string xmlAssinado,
        string? pastaIndeterminadas = null)
    {
        if (retorno.CStatNota is not (100 or 150)) return false;
        if (retorno.AutorizaDocumento(chave, xmlAssinado)) return true;
        throw CriarSituacaoIndeterminada(chave, xmlAssinado,
            "A SEFAZ informou autorização, mas o protocolo não corresponde à chave, assinatura e digest do XML enviado.", null, pastaIndeterminadas);
    }

    /// <summary>
    /// Same three-way rule as ValidarAutorizacao, applied to the answer of a query by key.
    /// </summary>
    internal static bool ValidarConsulta(RetornoConsulta retorno, string chave, string xmlAssinado,
        string? pastaIndeterminadas = null)
    {
        if (retorno.CStat is not (100 or 150)) return false;
        if (retorno.AutorizaDocumento(chave, xmlAssinado)) return true;
        throw CriarSituacaoIndeterminada(chave, xmlAssinado,
            "A consulta retornou autorização, mas o protocolo não corresponde à chave, assinatura e digest do XML enviado.", null, pastaIndeterminadas);
    }

    /// <summary>
    /// A zero individual status is accepted as-is; a non-zero one must carry exactly the sent key
    /// (ordinal comparison), otherwise the outcome is indeterminate.
    /// </summary>
    internal static void ValidarVinculoDoResultadoIndividual(RetornoAutorizacao retorno, string chave, string xmlAssinado,
        string? pastaIndeterminadas = null)
    {
        if (retorno.CStatNota == 0 || string.Equals(retorno.Chave, chave, StringComparison.Ordinal)) return;
        throw CriarSituacaoIndeterminada(chave, xmlAssinado,
            $"A SEFAZ devolveu o resultado individual {retorno.CStatNota}, " +
            "mas ele pertence a outra chave ou não identifica a NFC-e enviada.", null, pastaIndeterminadas);
    }

    private async Task<ResultadoEmissao> ConcluirAutorizadaAsync(string nfeAssinada, string chave,
        ParametrosEmissao parametros, string protNfeXml, string protocolo, int cStat, string motivo, int tpAmb,
        IReadOnlyList<PisCofinsDoItem> pisCofinsDosItens, ReservaNumeroFiscal reserva,
        Func<ResultadoEmissao, CancellationToken, Task>? persistirVendaLocal, CancellationToken ct)
    {
        // The nfeProc is the signed NFe followed by the protNFe inside a 4.00 wrapper; despite its
        // name, path holds this XML text.
        var path = "<nfeProc versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">" + nfeAssinada + protNfeXml + "</nfeProc>";
        try
        {
            SalvarXmlDuravel(PastaAutorizadas, chave, path);
        }
        catch (PersistenciaXmlFiscalException ex)
        {
            // Even though the Sefaz authorized the note, failing to store the nfeProc is reported
            // as indeterminate, so the XML is preserved through the fallback folder.
            throw CriarSituacaoIndeterminada(chave, nfeAssinada,
                "A NFC-e foi autorizada (protocolo " + protocolo + "), mas o nfeProc não pôde ser salvo de forma durável.", ex);
        }

        // Authorized flag true and contingency flag false; the nfeProc text is the XML carried by
        // the result.
        var resultado = new ResultadoEmissao(true, false, chave, parametros.NNf, parametros.Serie,
            protocolo, cStat, motivo, path)
        { TpAmb = tpAmb, PisCofinsDosItens = pisCofinsDosItens };

        // Runs only after the nfeProc is on disk, so the local sale is never persisted for an
        // authorized note whose XML was not kept.
        await PersistirResultadoComFallbackDaNumeracaoAsync(resultado, parametros.NNf, reserva,
            persistirVendaLocal, ct).ConfigureAwait(false);
        return resultado;
    }

    /// <summary>
    /// Offline flow: build with tpEmis 9, sign, insert the QR block, check the schema and save to
    /// the contingency folder, without calling any Sefaz service.
    /// </summary>
    private async Task<ResultadoEmissao> EmitirOfflineAsync(VendaFiscal venda, string verProc,
        ConfiguracaoFiscal config, ReservaNumeroFiscal reserva, X509Certificate2 certificado,
        string justificativa,
        Func<ResultadoEmissao, CancellationToken, Task>? persistirVendaLocal, CancellationToken ct)
    {
        // Contingência off-line da NFC-e — tpEmis = 9 + dhCont + xJust. Nenhum serviço web da Sefaz é
        // chamado aqui: a nota é só assinada + carregada de QR Code e gravada na pasta de contingência.
        var (dados, chave, parametros, erro) = Montar(venda, verProc, config, tpEmis: 9, justificativa);
        if (dados is null) return ResultadoEmissao.Falha(erro);

        var path = MontarOfflineAssinada(dados, chave, config.TpAmb, config.IdCsc, config.Csc,
            venda.Loja.Uf.Trim(), certificado);

        ResultadoEmissao? recusaOff = RecusaDoSchema(path, chave, parametros);
        if (recusaOff is not null) return recusaOff;

        // A PersistenciaXmlFiscalException here is not caught in this class, so it escapes
        // EmitirAsync without being recorded and without confirming the number.
        SalvarXmlDuravel(PastaContingencia, chave, path);
        // Contingency flag true, empty protocol and cStat 0, because no Sefaz response exists.
        var resultado = new ResultadoEmissao(false, true, chave, parametros.NNf, parametros.Serie, "", 0,
            $"Emitida em contingência offline: {justificativa}", path)
        { TpAmb = config.TpAmb, PisCofinsDosItens = dados.PisCofinsDosItens };
        await PersistirResultadoComFallbackDaNumeracaoAsync(resultado, parametros.NNf, reserva,
            persistirVendaLocal, ct).ConfigureAwait(false);
        return resultado;
    }

    private static async Task PersistirResultadoComFallbackDaNumeracaoAsync(ResultadoEmissao resultado,
        long numero, ReservaNumeroFiscal reserva,
        Func<ResultadoEmissao, CancellationToken, Task>? persistirVendaLocal, CancellationToken ct)
    {
        // Sem callback de persistência, só confirma o avanço da numeração.
        if (persistirVendaLocal is null)
        {
            // CancellationToken.None lets the number advance even if the caller has already
            // cancelled.
            await reserva.ConfirmarAsync(numero, CancellationToken.None).ConfigureAwait(false);
            return;
        }

        try
        {
            // When the callback completes, this method returns without calling ConfirmarAsync
            // itself.
            await persistirVendaLocal(resultado, ct).ConfigureAwait(false);
        }
        catch (Exception persistEx) when (persistEx is not OutOfMemoryException)
        {
            // Documento/XML existem, mas a venda local falhou. O número não pode ser reutilizado nem
            // perdido silenciosamente: ou confirma o avanço, ou expõe os dois caminhos em AggregateException.
            try { await reserva.ConfirmarAsync(numero, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception guardaEx) when (guardaEx is not OutOfMemoryException)
            {
                // Both errors are surfaced together, so neither the persistence failure nor the
                // numbering failure is lost.
                throw new AggregateException(
                    "Falhou a persistência da venda fiscal e também o avanço de segurança da numeração NFC-e.",
                    persistEx, guardaEx);
            }
            // The number advanced, so the original persistence exception propagates unchanged.
            throw;
        }
    }

    /// <summary>
    /// Mutates dados by clearing Supl, so the generated XML has no infNFeSupl when signed; the
    /// block is inserted afterwards with values that depend on the signature.
    /// </summary>
    public static string MontarOfflineAssinada(NfceDados dados, string chave, int tpAmb, string idCsc, string csc, string uf, X509Certificate2 certificado)
    {
        dados.Supl = null;
        var assinado = AssinadorNfce.Assinar(GeradorNfceXml.Gerar(dados, chave), certificado);
        return EncaixarSuplOffline(assinado, chave, tpAmb, idCsc, csc, uf, dados.Ide.DhEmi.DateTime, dados.Total.VNf);
    }

    /// <summary>
    /// Takes the first DigestValue in the signed XML and builds the offline QR code from the key,
    /// environment, CSC, emission time, total value and that digest. The value goes through
    /// GeradorNfceXml.Esc before being embedded as element text.
    /// </summary>
    internal static string EncaixarSuplOffline(string assinado, string chave, int tpAmb, string idCsc, string csc,
        string uf, DateTime dhEmi, decimal vNf)
    {
        // O hash do QR Code é derivado do DigestValue da assinatura, por isso é montado depois dela.
        var digest = System.Text.RegularExpressions.Regex.Match(assinado, "<DigestValue>([^<]+)</DigestValue>").Groups[1].Value;

        var qrCodeValor = GeradorNfceXml.Esc(
            QrCodeNfce.Montar(chave, tpAmb, idCsc, csc, UrlsNfce.QrCode(uf, tpAmb), dhEmi, vNf, digest));
        var urlExibicao = UrlsNfce.Consulta(uf, tpAmb);
        var blocoSupl =
            $"<infNFeSupl><qrCode>{qrCodeValor}</qrCode><urlChave>{urlExibicao}</urlChave></infNFeSupl>";

        // infNFeSupl é encaixado imediatamente antes da Signature.
        int cutIndex = assinado.IndexOf("<Signature", StringComparison.Ordinal);
        // The result is the text up to "<Signature", then the infNFeSupl block, then the rest, so
        // the signature, computed before this step, is left untouched.
        return assinado.Substring(0, cutIndex) + blocoSupl + assinado.Substring(cutIndex);
    }

    /// <summary>
    /// Validates the XML exactly as it would be batched with this cNF. Returns null when it passes;
    /// otherwise a non-authorized, non-contingency result carrying the signed XML and the
    /// validator's message as its last argument.
    /// </summary>
    internal static ResultadoEmissao? RecusaDoSchema(string assinado, string chave, ParametrosEmissao parametros)
    {
        // XML que o leiaute rejeita não pode ser transmitido nem preservado como nota.
        var lote = TransporteSefaz.MontarLote(assinado, parametros.CNf);

        string? conferencia = ValidadorSchemaNfce.ConferirAntesDeEnviar(lote);
        if (conferencia is null) return null;

        return new ResultadoEmissao(false, false, chave, parametros.NNf, parametros.Serie, "", 0, "", assinado, conferencia);   // erro de montagem interno: nada foi enviado à Sefaz
    }

    private (NfceDados? dados, string chave, ParametrosEmissao parametros, string erro) Montar(
        VendaFiscal venda, string verProc, ConfiguracaoFiscal config, int tpEmis, string? justificativa = null)
    {
        // One instant feeds dhEmi, dhCont (offline only) and the date part of the access key, so
        // all three agree.
        var agora = DateTimeOffset.Now;
        // The series is the register number and nNF comes from the reserved configuration. cNF
        // comes from Random.Shared.Next(99999999), whose exclusive bound gives 0 to 99999998.
        var parametros = new ParametrosEmissao
        {
            Serie = _numCaixa,
            NNf = config.ProximoNumero,
            CNf = Random.Shared.Next(99999999),
            DhEmi = agora,
            TpAmb = config.TpAmb,
            TpEmis = tpEmis,
            VerProc = verProc,
            DhCont = tpEmis == 9 ? agora : null,      // contingência off-line: dhCont + xJust obrigatórios
            XJust = tpEmis == 9 ? justificativa : null,
        };
        var resultado = CalculadoraNfce.Montar(venda, parametros);
        // Failure returns an empty key along with the calculator error; callers check dados for
        // null before using the key.
        if (resultado.Dados is null) return (null, "", parametros, resultado.Erro);

        var chave = ChaveAcesso.Montar(resultado.Dados.Ide.CUf, agora.DateTime, venda.Loja.Cnpj, parametros.Serie, parametros.NNf, tpEmis, parametros.CNf);
        // The error is null on success; callers read it only when dados is null.
        return (resultado.Dados, chave, parametros, null!);
    }

    /// <summary>Grava o XML num arquivo temporário com flush durável e só então o move para o destino. Se a
    /// gravação falhar, lança <see cref="PersistenciaXmlFiscalException"/>.</summary>
    internal static void SalvarXmlDuravel(string pasta, string chave, string xml)
    {
        // Tracks the temporary file until it has been moved, so that the catch deletes only an
        // orphan.
        string? temp = null;
        try
        {
            Directory.CreateDirectory(pasta);
            var destino = Path.Combine(pasta, chave + "-nfe.xml");
            // A GUID suffix plus FileMode.CreateNew give each attempt its own temporary file, so
            // concurrent saves of the same key never share one.
            temp = destino + ".tmp-" + Guid.NewGuid().ToString("N");
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(fs, new UTF8Encoding(false), 16 * 1024, leaveOpen: true))
            {
                writer.Write(xml);
                writer.Flush();
                // Flush(true) after the writer flush pushes the bytes to disk before the move,
                // together with WriteThrough; the encoding is UTF-8 without BOM.
                fs.Flush(true);
            }
            // overwrite: true replaces an existing file for the same key, so the last save wins.
            File.Move(temp, destino, overwrite: true);
            temp = null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Cleanup errors are swallowed so that the wrapped exception reports the original
            // write failure.
            if (temp is not null)
                try { File.Delete(temp); } catch (Exception cleanupEx) when (cleanupEx is not OutOfMemoryException) { }
            throw new PersistenciaXmlFiscalException(
                "Não foi possível salvar o XML fiscal de forma segura em '" + pasta + "'.", ex);
        }
    }

    internal static string PreservarXmlIndeterminado(string chave, string xml, string? pasta = null)
    {
        // Returns the expected path and writes with the same naming rule as SalvarXmlDuravel; a
        // save failure propagates as PersistenciaXmlFiscalException.
        var destino = pasta ?? PastaIndeterminadas;
        SalvarXmlDuravel(destino, chave, xml);
        return Path.Combine(destino, chave + "-nfe.xml");
    }

    private static SituacaoFiscalIndeterminadaException CriarSituacaoIndeterminada(string chave, string xml,
        string mensagem, Exception? causa = null, string? pasta = null)
    {
        // The path stays empty if preservation fails; the exception is still built, with the
        // backup error added to its cause.
        var caminho = "";
        Exception? causaCompleta = causa;
        try { caminho = PreservarXmlIndeterminado(chave, xml, pasta); }
        catch (PersistenciaXmlFiscalException backupEx)
        {
            causaCompleta = causa is null ? backupEx : new AggregateException(causa, backupEx);
            mensagem += " O XML assinado também não pôde ser preservado em disco.";
        }

        // Number and series are extracted only from a 44-digit key; anything else, such as an
        // empty key, yields 0 and 0.
        var numeroValido = chave.Length == 44 && chave.All(c => c is >= '0' and <= '9');
        var numero = numeroValido ? ChaveAcesso.ExtrairNumero(chave) : 0L;
        // The series is read from characters 22 to 24 of the key: for example, "001" there gives
        // series 1.
        var serie = numeroValido && int.TryParse(chave.AsSpan(22, 3), out var serieDaChave) ? serieDaChave : 0;

        var mensagemCompleta = mensagem + " Chave: " + chave + ".";
        // The path is appended only when preservation succeeded, so the message never points to a
        // file that does not exist.
        if (caminho.Length > 0) mensagemCompleta += " XML preservado em '" + caminho + "'.";
        return new SituacaoFiscalIndeterminadaException(mensagemCompleta, chave, numero, serie, xml, caminho, causaCompleta);
    }
}
