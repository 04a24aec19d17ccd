using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Pdv.Dados.Conexao;

using Dapper;

namespace Pdv.Fiscal;

/// <summary>Resultado do cancelamento de uma NFC-e (evento no SEFAZ).</summary>
/// <param name="Cancelada">True se o evento foi registrado.</param>
/// <param name="CStat">cStat retornado pela SEFAZ.</param>
/// <param name="Motivo">Motivo (xMotivo) da SEFAZ, ou a mensagem de erro local.</param>
/// <param name="ChaveCancelada">Chave do cupom cancelado.</param>
/// <param name="ProtocoloEvento">nProt do cancelamento na SEFAZ.</param>
/// <param name="XmlProcEvento">XML do procEventoNFe COMPLETO (envio assinado + retorno).</param>
/// <param name="CaminhoXml">Caminho em que o .xml do evento foi salvo no disco do PDV.</param>
public sealed record ResultadoCancelamentoNfce(
    bool Cancelada,
    int CStat,
    string Motivo,
    string ChaveCancelada,
    string ProtocoloEvento,
    string XmlProcEvento,
    string CaminhoXml)
{
    /// <summary>True se o XML do evento foi gravado no disco.</summary>
    public bool XmlGravado => CaminhoXml.Length > 0;

    /// <summary>
    /// Failure built locally: cStat 0 and empty key, protocol, XML and path, so XmlGravado is
    /// false.
    /// </summary>
    public static ResultadoCancelamentoNfce Falha(string erro) =>
        new(false, 0, erro, "", "", "", "");
}

/// <summary>
/// Cancelamento de NFC-e autorizada (evento de cancelamento no SEFAZ).
///
/// <para>Fluxo:
/// <list type="number">
/// <item>Valida a chave (44 dígitos) e o protocolo de autorização (o 110111 exige nProt).</item>
/// <item>Busca certificado (PFX + senha) e ambiente; resolve a SEFAZ de destino pela UF da loja.</item>
/// <item>Monta <c>envEvento</c>/<c>evento</c> 110111 (descEvento “Cancelamento”, justificativa fixa
/// "Erro na digitação da venda" — 15–255 caracteres) e assina sobre <c>infEvento</c>.</item>
/// <item>Envia à SEFAZ; se o evento não for registrado, devolve cStat/xMotivo e NÃO grava nada.</item>
/// <item>Monta <c>procEventoNFe</c> (evento assinado + <c>retEvento</c>) e grava o XML em disco.</item>
/// </list></para>
/// </summary>
public sealed class CanceladorNfce
{
    /// <summary>Justificativa enviada ao SEFAZ — 15–255 caracteres (requisito 110111).</summary>
    public const string Justificativa = "Erro na digitação da venda";

    /// <summary>Evento de cancelamento da NFC-e (Cancelamento).</summary>
    public const string TpEvento = "110111";

    private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";

    /// <summary>
    /// numCaixa is accepted by the constructor but not stored; only company and store take part in
    /// the queries.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;

    public CanceladorNfce(FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// <summary>Pasta onde os XMLs de todos os eventos de cancelamento são gravados
    /// (<c>%LOCALAPPDATA%\VotiPdv\fiscal\eventos</c>).</summary>
    public static string PastaEventos =>
        System.IO.Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv", "fiscal", "eventos");

    /// <summary>Caminho do procEventoNFe da chave na pasta principal de eventos.</summary>
    public static string CaminhoProcEvento(string chave) =>
        System.IO.Path.Combine(PastaEventos, NomeProcEvento(chave));

    /// <summary>O caminho onde o evento cairia se o arquivo principal estivesse indisponível.
    /// O <see cref="LocalizarProcEvento(string)"/> consulta os dois.</summary>
    public static string CaminhoProcEventoReserva(string chave) =>
        System.IO.Path.Combine(EmissorNfce.PastaIndeterminadas, NomeProcEvento(chave));

    /// <summary>Procura o procEventoNFe da chave nos dois lugares em que ele pode estar: na pasta
    /// principal e na reserva (quando a gravação de lá falhou). Null se não houver nenhum. O nome do
    /// arquivo é um só nos dois lugares.</summary>
    public static string? LocalizarProcEvento(string chave) =>
        LocalizarProcEvento(CaminhoProcEvento(chave), CaminhoProcEventoReserva(chave));

    /// <summary>Variante testável: recebe os dois caminhos já resolvidos.</summary>
    internal static string? LocalizarProcEvento(string caminho, string reserva)
    {
        // The main folder wins when both copies exist; the backup is only looked at when the main
        // file is absent.
        if (System.IO.File.Exists(caminho)) return caminho;
        return System.IO.File.Exists(reserva) ? reserva : null;
    }

    /// <summary>Nome do arquivo do procEventoNFe de uma chave: o Id do evento 110111 sem o prefixo "ID".</summary>
    internal static string NomeProcEvento(string chave) =>
        IdEvento(chave.Trim())[2..] + "-procEventoNFe.xml";

    /// <summary>
    /// Cancela a NFC-e de chave <paramref name="chave"/> usando o protocolo de autorização <paramref name="protocolo"/>.
    /// </summary>
    public async Task<ResultadoCancelamentoNfce> CancelarAsync(
        string chave,
        string protocolo,
        DateTimeOffset agora,
        CancellationToken ct = default)
    {
        // Trimmed before validating, because ChaveValida requires exactly 44 digits and
        // fixed-width fields can pad the key with spaces.
        chave = chave.Trim();
        protocolo = protocolo.Trim();

        // Validações locais (não derrubam o cupom; só o cancelamento).
        var (falha, dados) = await LerPreCondicoesAsync(chave, protocolo, ct).ConfigureAwait(false);
        // Any local precondition failure returns before the certificate is opened or anything is
        // sent, so nothing reaches the SEFAZ.
        if (falha != null || dados is null) return ResultadoCancelamentoNfce.Falha(falha ?? "Falha ao ler os dados do cancelamento.");
        var uf = dados.Uf;
        var tpAmb = dados.TpAmb;

        // A wrong password or corrupt PFX throws CryptographicException here; unlike
        // ConferirAntesDeTransmitirAsync, this path does not catch it.
        using var certificado = X509CertificateLoader.LoadPkcs12(
            dados.Pfx, dados.Senha, X509KeyStorageFlags.UserKeySet);

        // 5. Monta o evento (idLote = AAMMDDHHMM de agora) e assina.
        var xml = MontarEvento(chave, protocolo, tpAmb, agora);
        var envEvento = AssinadorNfce.AssinarEvento(xml, certificado);

        // 6. Envia.
        var transporte = new TransporteSefaz(certificado);
        var retorno = await transporte.EnviarEventoAsync(envEvento, uf, tpAmb, ct).ConfigureAwait(false);

        if (!retorno.Registrado)
        {
            // cStat 0 means no per-event return came back, so the batch-level cStat/xMotivo is
            // reported instead.
            var cs = retorno.CStat == 0 ? retorno.CStatLote : retorno.CStat;
            var mot = retorno.CStat == 0 ? retorno.XMotivoLote : retorno.XMotivo;
            return new ResultadoCancelamentoNfce(false, cs, mot, "", "", "", "");
        }

        // 7. procEventoNFe = envEvento assinado + retorno do evento, e grava em disco.
        var procEvento = MontarProcEvento(ExtrairEvento(envEvento), retorno.XmlRetEvento);
        // Writing is only attempted after Registrado, so a rejected event never leaves a file in
        // either folder.
        var (caminho, aviso) = GravarComReserva(CaminhoProcEvento(chave), CaminhoProcEventoReserva(chave), procEvento);

        // A NFC-e JÁ está cancelada na SEFAZ aqui — ela não volta para autorizada porque o
        // arquivo do evento não pôde ser salvo. O aviso segue no Motivo para o caixa ficar sabendo.
        var motivo = aviso.Length == 0 ? retorno.XMotivo : $"{retorno.XMotivo} {aviso}";
        // Cancelada is true even when CaminhoXml is empty; the caller should check XmlGravado and
        // read the warning in Motivo.
        return new ResultadoCancelamentoNfce(true, retorno.CStat, motivo, retorno.ChNFe, retorno.NProt, procEvento, caminho);
    }

    /// <summary>
    /// Pré-condições que dão para checar LOCALMENTE antes de transmitir: chave válida, protocolo
    /// preenchido, certificado cadastrado e abrindo com a senha, UF da loja conhecida.
    /// <para>Não cobre o que exige rede — isso segue no cancelamento.</para>
    /// <para>Retorno: null se tudo estiver certo; senão, a mensagem de erro.</para>
    /// </summary>
    public async Task<string?> ConferirAntesDeTransmitirAsync(string chave, string protocolo, CancellationToken ct = default)
    {
        // Trim PRIMEIRO: o ChaveValida exige as 44 posições exatas, e a chave pode chegar com espaços
        // a mais vindos de campos de largura fixa.
        var (falha, dados) = await LerPreCondicoesAsync((chave ?? "").Trim(), (protocolo ?? "").Trim(), ct).ConfigureAwait(false);
        if (falha != null || dados is null) return falha ?? "Falha ao ler os dados do cancelamento.";

        try
        {
            // Opened only to prove that the PFX and password load; the certificate is disposed
            // right away.
            using var certificado = X509CertificateLoader.LoadPkcs12(
                dados.Pfx, dados.Senha, X509KeyStorageFlags.UserKeySet);
        }
        catch (CryptographicException e)
        {
            return "Não foi possível abrir o certificado digital (arquivo ou senha inválidos): " + e.Message;
        }

        return null;
    }

    private async Task<(string? Falha, DadosLocaisCancelamento? Dados)> LerPreCondicoesAsync(string chave, string protocolo, CancellationToken ct)
    {
        // The key is checked before the database is opened, so a bad key never costs a connection.
        if (!ChaveValida(chave))
            return ("Chave de acesso da NFC-e inválida: '" + chave + "'.", null);
        if (protocolo.Length == 0)
            return ("A venda está sem o protocolo de autorização da NFC-e; não dá para cancelar.", null);

        // Certificado + UF da loja.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Ambiente do certificado também no SELECT; cast::text defensivo.
        var cert = await conexao.QueryFirstOrDefaultAsync<(byte[]? Pfx, string? Senha, string? Ambiente)>(
            new CommandDefinition(
                @"select certificadodigital,
       cast(coalesce(des_senha, '') as text),
       cast(coalesce(tpo_ambiente, '2') as text)
from tb_certificado_digital
order by cod_certificado
limit 1",
                cancellationToken: ct)).ConfigureAwait(false);

        var uf = await conexao.ExecuteScalarAsync<string?>(
            new CommandDefinition(@"select cast(coalesce(e.des_sigla, '') as text)
from tb_loja l
join tb_cidade c on c.cod_cidade = l.cod_cidade
join tb_estado e on e.cod_estado = c.cod_estado
where l.id = @codLoja and l.cod_empresa = @codEmpresa
limit 1", new { codLoja = _codLoja, codEmpresa = _codEmpresa }, cancellationToken: ct)).ConfigureAwait(false) ?? "";

        // A missing row yields a default tuple with Pfx null, so "no certificate row" and "empty
        // blob" give the same message.
        if (cert.Pfx is null || cert.Pfx.Length == 0)
            return ("Certificado digital não cadastrado — faça a carga de configurações.", null);
        uf = uf.Trim();
        if (uf.Length == 0)
            return ("A loja está sem cidade/UF na carga — não dá para saber a SEFAZ de destino.", null);

        // Anything other than "1" (blank, "2" or an unknown value) falls back to homologation, so
        // a bad setting never reaches production.
        var tpAmb = cert.Ambiente?.Trim() == "1" ? 1 : 2;   // 1=Produção, 2=Homologação
        return (null, new DadosLocaisCancelamento(cert.Pfx, cert.Senha, tpAmb, uf));
    }

    /// <summary>Certificado + ambiente + UF para cancelar.</summary>
    private sealed record DadosLocaisCancelamento(byte[] Pfx, string? Senha, int TpAmb, string Uf);

    /// <summary>Grava <paramref name="xml"/> e registra <i>onde</i>.
    /// A NFC-e já está cancelada na SEFAZ quando chegamos aqui: se o arquivo não puder ser salvo, ela
    /// NÃO pode voltar a ficar autorizada — vira cancelada com aviso.</summary>
    internal static (string Caminho, string Aviso) GravarComReserva(string destino, string reserva, string xml)
    {
        // The first failure is kept so the final message can report both the main and the backup
        // errors.
        string motivoFalha;
        try
        {
            GravarProcEvento(destino, xml);
            return (destino, "");
        }
        catch (PersistenciaXmlFiscalException e)
        {
            // Only PersistenciaXmlFiscalException, which GravarProcEvento wraps around every other
            // failure, drops into the backup path.
            motivoFalha = e.GetBaseException().Message;
        }

        // Pasta indisponível: tenta a reserva.
        try
        {
            GravarProcEvento(reserva, xml);
            return (reserva, $"Aviso: o procEventoNFe não pôde ser salvo em '{destino}' ({motivoFalha}); " +
                             $"foi guardado na reserva '{reserva}'.");
        }
        catch (PersistenciaXmlFiscalException e)
        {
            // An empty path marks "not saved anywhere"; the XML stays only in the returned record.
            return ("", $"ATENÇÃO: o procEventoNFe não pôde ser salvo em '{destino}' ({motivoFalha}) " +
                        $"nem na reserva '{reserva}' ({e.GetBaseException().Message}). " +
                        "A NFC-e ESTÁ cancelada na SEFAZ, mas o XML do evento ficou só na memória — o ERP não " +
                        "receberá o cancelamento até esse arquivo existir.");
        }
    }

    /// <summary>Monta o <c>envEvento</c> 110111 sem assinatura. @internal (testes).</summary>
    internal static string MontarEvento(string chave, string protocolo, int tpAmb, DateTimeOffset agora)
    {
        if (!ChaveValida(chave))
            throw new ArgumentException("Chave de acesso inválida: '" + chave + "'.", nameof(chave));

        // cOrgao and CNPJ come from the key itself: the first 2 digits are cUF and positions 6..19
        // are the issuer's CNPJ.
        var cUF = chave[..2];
        var cnpj = chave.Substring(6, 14);
        // idLote from yyMMddHHmm, e.g. 2025-03-07 14:05 → 2503071405; two cancellations in the
        // same minute share the same batch number.
        var idLote = long.Parse(agora.ToString("yyMMddHHmm", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

        var sb = new StringBuilder(1024);
        sb.Append("<envEvento xmlns=\"").Append(NsNfe).Append("\" versao=\"1.00\">");
        sb.Append("<idLote>").Append(idLote.ToString(CultureInfo.InvariantCulture)).Append("</idLote>");
        sb.Append("<evento xmlns=\"").Append(NsNfe).Append("\" versao=\"1.00\">");
        // The Id is the reference the signature covers, so it must match IdEvento exactly.
        sb.Append("<infEvento Id=\"").Append(IdEvento(chave)).Append("\">");
        sb.Append("<cOrgao>").Append(cUF).Append("</cOrgao>");
        sb.Append("<tpAmb>").Append(tpAmb).Append("</tpAmb>");
        sb.Append("<CNPJ>").Append(cnpj).Append("</CNPJ>");
        sb.Append("<chNFe>").Append(chave).Append("</chNFe>");
        sb.Append("<dhEvento>").Append(GeradorNfceXml.DataHora(agora)).Append("</dhEvento>");
        sb.Append("<tpEvento>").Append(TpEvento).Append("</tpEvento>");
        // Always sequence 1: cancellation is a single event per key, and IdEvento also hard-codes
        // "01".
        sb.Append("<nSeqEvento>1</nSeqEvento>");
        sb.Append("<verEvento>1.00</verEvento>");
        sb.Append("<detEvento versao=\"1.00\">");
        sb.Append("<descEvento>Cancelamento</descEvento>");
        sb.Append("<nProt>").Append(GeradorNfceXml.Esc(protocolo)).Append("</nProt>");
        sb.Append("<xJust>").Append(GeradorNfceXml.Esc(Justificativa)).Append("</xJust>");
        sb.Append("</detEvento>");
        sb.Append("</infEvento></evento></envEvento>");
        return sb.ToString();
    }

    /// <summary>Monta o <c>procEventoNFe</c> a partir do envEvento assinado e do retEvento. @internal (testes).</summary>
    internal static string MontarProcEvento(string eventoAssinado, string retEventoXml) =>
        "<procEventoNFe versao=\"1.00\" xmlns=\"" + NsNfe + "\">"
        + eventoAssinado + retEventoXml +
        "</procEventoNFe>";

    /// <summary>Extrai o trecho <c>&lt;evento&gt;…&lt;/evento&gt;</c> do envEvento. @internal (testes).</summary>
    internal static string ExtrairEvento(string envEventoAssinado)
    {
        // The first "<evento" and first "</evento>" are used; this relies on the envEvento holding
        // a single evento, as MontarEvento builds.
        var i = envEventoAssinado.IndexOf("<evento", StringComparison.Ordinal);
        var f = envEventoAssinado.IndexOf("</evento>", StringComparison.Ordinal);
        if (i < 0 || f < 0) throw new InvalidOperationException("envEvento sem <evento>.");
        // The range includes the closing tag, so the Signature inside evento is kept intact.
        return envEventoAssinado[i..(f + "</evento>".Length)];
    }

    /// <summary>Id do infEvento: <c>ID110111</c> + chave + <c>01</c>. @internal (testes).</summary>
    internal static string IdEvento(string chave) =>
        "ID" + TpEvento + chave + "01";

    /// <summary>Grava o procEventoNFe em disco — em falha, apaga o provisório e lança. @internal (testes).</summary>
    internal static void GravarProcEvento(string destino, string xml)
    {
        string? caminhoTemporario = null;
        try
        {
            // Directory creation is inside the try, so a folder that cannot be created also
            // becomes PersistenciaXmlFiscalException and triggers the backup.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destino)!);
            // A unique temporary name plus CreateNew keeps concurrent writers from sharing a
            // partial file.
            caminhoTemporario = destino + ".tmp-" + Guid.NewGuid().ToString("N");
            using (var fs = new System.IO.FileStream(
                caminhoTemporario,
                System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None,
                bufferSize: 16 * 1024,
                options: System.IO.FileOptions.WriteThrough))
            using (var sw = new System.IO.StreamWriter(fs, new UTF8Encoding(false), 16 * 1024, leaveOpen: true))
            {
                sw.Write(xml);
                sw.Flush();
                // Flushes the OS buffers to disk before the rename, so the final name never points
                // to truncated content after a power loss.
                fs.Flush(flushToDisk: true);
            }
            // The final name only appears after the content is complete; overwrite replaces an
            // earlier copy for the same key.
            System.IO.File.Move(caminhoTemporario, destino, overwrite: true);
            // Clearing it tells the catch there is no temporary file left to delete.
            caminhoTemporario = null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (caminhoTemporario is not null)
            {
                // A failure while deleting is swallowed so it does not hide the original exception
                // passed as inner.
                try { System.IO.File.Delete(caminhoTemporario); }
                catch (Exception ex2) when (ex2 is not OutOfMemoryException) { /* melhor esforço */ }
            }
            throw new PersistenciaXmlFiscalException(
                "Não foi possível salvar o procEventoNFe de forma segura em '" + destino + "'.", ex);
        }
    }

    /// <summary>
    /// Checks only length and digits; the check digit is not verified here.
    /// </summary>
    private static bool ChaveValida(string chave) =>
        chave.Length == 44 && chave.All(c => c is >= '0' and <= '9');
}
