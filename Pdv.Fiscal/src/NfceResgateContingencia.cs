using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Fiscal;

/// <summary>
/// Venda registrada como NFC-e em contingência, com o caminho do XML que o v27 guarda para ela.
/// </summary>
public sealed record NfceContingente(
    long CodVenda, long NumNfce, string Chave, DateTime DtaVenda,
    string Cpf, string Cliente, decimal Subtotal, decimal Desconto, decimal Total, string Obs)
{
    /// <summary>Caminho do XML pelo nome <c>{chave}-nfe.xml</c> na pasta de contingência.</summary>
    public string Arquivo => Path.Combine(EmissorNfce.PastaContingencia, Chave.Trim() + "-nfe.xml");

    /// <summary>Verdadeiro quando a chave tem 44 dígitos e o XML existe na pasta de contingência.</summary>
    public bool TemXml => Chave.Trim().Length == 44 && File.Exists(Arquivo);
}

/// <summary>
/// Resgate das NFC-e que o PDV antigo deixou em contingência sem chave na venda: localiza o XML
/// guardado na pasta do legado, prepara-o para o reenvio e grava a chave na venda.
/// </summary>
public sealed class ContingenciaDoLegado
{
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly PastasFiscaisDoLegado _legado;
    private readonly string _pastaDestino;

    private const string NamespaceNfe = "http://www.portalfiscal.inf.br/nfe";

    public ContingenciaDoLegado(
        FabricaConexao fabrica, int codEmpresa, int codLoja,
        PastasFiscaisDoLegado? legado = null, string? pastaDestino = null)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _legado = legado ?? PastasFiscaisDoLegado.Padrao;
        _pastaDestino = pastaDestino ?? EmissorNfce.PastaContingencia;
    }

    /// <summary>
    /// Importa, para as NFC-e em contingência do PDV antigo, o XML guardado na pasta dele:
    /// deixa o arquivo com o nome do v27 (<c>{chave}-nfe.xml</c>) pronto para o reenvio e põe a
    /// chave na venda.
    /// Nunca emite nada.
    /// </summary>
    public async Task<ResultadoContingenciaDoLegado> ImportarAsync(CancellationToken ct = default)
    {
        // Pending sales are read on one connection that is closed before the loop; each update
        // below opens its own, so no connection stays open during file and signing work.
        List<Pendente> pendentes;
        string cnpjDaLoja;

        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            pendentes = (await conexao.QueryAsync<Pendente>(new CommandDefinition(@"
select v.cod_venda                                  as CodVenda,
       cast(coalesce(v.num_nfce, 0) as bigint)      as NumNfce,
       cast(coalesce(v.num_caixa, 0) as bigint)     as NumCaixa,
       cast(coalesce(v.val_total, 0) as numeric)    as ValTotal,
       cast((select count(*) from tb_venda_item i
             where i.cod_empresa = v.cod_empresa and i.cod_loja = v.cod_loja
               and i.cod_venda = v.cod_venda) as bigint) as QtdItens
from tb_venda v
where v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
  and v.flg_contigencia = true
  and coalesce(trim(v.des_chave_nfce), '') = ''
  and v.tpo_venda = 'NFCe'
order by v.dta_venda, v.cod_venda",
                    new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                    cancellationToken: ct)).ConfigureAwait(false)).AsList();

            // With nothing pending the store CNPJ is never queried and no certificate is loaded.
            if (pendentes.Count == 0)
                return ResultadoContingenciaDoLegado.Nada;

            // CNPJ da loja, para distinguir o XML.
            cnpjDaLoja = await conexao.ExecuteScalarAsync<string?>(new CommandDefinition(@"
select coalesce(num_cnpj, '')
from tb_loja
where id = @codLoja and cod_empresa = @codEmpresa
limit 1",
                new { codLoja = _codLoja, codEmpresa = _codEmpresa }, cancellationToken: ct)).ConfigureAwait(false) ?? "";
        }

        var recados = new List<string>();
        var importadas = 0;
        var semXml = 0;

        foreach (var p in pendentes)
        {
            // Cancellation is only checked between sales, so a sale already saved and updated is
            // never half-done.
            ct.ThrowIfCancellationRequested();

            var rotulo = $"NFC-e {p.NumNfce} (caixa {p.NumCaixa}), emitida em contingência pelo PDV antigo";
            // The CNPJ is passed so the lookup can tell this store's XML apart; an empty CNPJ is
            // used when the store row has none.
            var achado = _legado.LocalizarContingencia(p.NumNfce, p.NumCaixa, cnpjDaLoja);
            if (achado is null)
            {
                // A missing file counts as "no XML" and the loop moves on; the sale keeps an empty
                // key and stays selected on the next run.
                semXml++;
                recados.Add($"{rotulo}: o XML não foi encontrado em " +
                            $"{Path.Combine(_legado.PastaDocs, p.NumNfce.ToString(CultureInfo.InvariantCulture) + ".xml")} " +
                            $"nem em {_legado.PastaContingencia}. A nota continua presa e a venda não sobe ao ERP.");
                continue;
            }

            string xml;
            try
            {
                // Configuration is loaded per sale because it is keyed by the register number; the
                // checked cast throws OverflowException for a register above int range, which the
                // catch below turns into a message.
                var emissor = await new ConfiguracaoFiscalRepositorio(_fabrica, _codEmpresa, _codLoja, checked((int)p.NumCaixa))
                    .CarregarAsync(cnpjDaLoja, ct).ConfigureAwait(false);
                if (emissor is null)
                {
                    // A missing certificate stops the whole run, not just this sale, since no
                    // later sale could be signed either; counts so far are still returned.
                    recados.Add(
                        "Certificado digital não cadastrado — as NFC-e em contingência do PDV antigo não puderam " +
                        "ser preparadas para o reenvio.");
                    return new ResultadoContingenciaDoLegado(importadas, semXml, recados);
                }

                using var certificado = X509CertificateLoader.LoadPkcs12(emissor.CertificadoPfx, emissor.SenhaCertificado,
                    X509KeyStorageFlags.UserKeySet);
                xml = MontarParaRetransmitir(achado.Conteudo, achado.Chave, p.ValTotal,
                    (int)Math.Min(p.QtdItens, int.MaxValue), emissor.IdCsc, emissor.Csc, certificado);
            }
            catch (Exception e) when (e is System.Xml.XmlException or InvalidOperationException or
                                          FormatException or OverflowException or CryptographicException)
            {
                // Files that fail parsing, the key or total check, or signing are counted together
                // with missing ones.
                semXml++;
                recados.Add($"{rotulo}: o XML {achado.Caminho} não pôde ser preparado para o reenvio " +
                            $"({e.Message}). A nota continua presa.");
                continue;
            }

            // The file is written before the key goes on the sale, so a sale never points to a key
            // without its XML; a failure between the two leaves a file that the next run rewrites.
            EmissorNfce.SalvarXmlDuravel(_pastaDestino, achado.Chave, xml);

            await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
            {
                // The empty-key condition makes the update a no-op if another process already set
                // a key.
                await conexao.ExecuteAsync(new CommandDefinition(@"
update tb_venda
set des_chave_nfce = @chave
where cod_empresa = @codEmpresa and cod_loja = @codLoja
  and cod_venda = @codVenda
  and flg_contigencia = true
  and coalesce(trim(des_chave_nfce), '') = ''",
                    new { chave = achado.Chave, codEmpresa = _codEmpresa, codLoja = _codLoja, codVenda = p.CodVenda },
                    cancellationToken: ct)).ConfigureAwait(false);
            }

            importadas++;
        }

        return new ResultadoContingenciaDoLegado(importadas, semXml, recados);
    }

    /// <summary>
    /// Monta, a partir do XML que o PDV antigo deixou na pasta dele, o
    /// <c>{chave}-nfe.xml</c> para o reenvio.
    /// Confere a chave e o total da venda, remove a assinatura e o bloco infNFeSupl,
    /// reassina a nota e encaixa de novo o infNFeSupl com o CSC.
    /// </summary>
    /// <exception cref="InvalidOperationException">O arquivo não é a nota esperada para essa venda, ou
    /// o vNF não bate com o total da venda.</exception>
    internal static string MontarParaRetransmitir(
        string xmlDoLegado, string chave, decimal totalDaVenda, int qtdItens,
        string idCsc, string csc, X509Certificate2 certificado)
    {
        // A null resolver keeps external entities and DTDs from being fetched; preserved
        // whitespace keeps the text as signed content expects.
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        doc.LoadXml(xmlDoLegado);

        // Accepts either a bare NFe root or an NFe nested in a wrapper such as a processed
        // envelope.
        var nfe = doc.DocumentElement?.LocalName == "NFe"
            ? doc.DocumentElement
            : doc.GetElementsByTagName("NFe", NamespaceNfe).OfType<XmlElement>().FirstOrDefault();
        if (nfe is null)
            throw new InvalidOperationException("o arquivo não tem o grupo NFe");

        var infNfe = nfe.GetElementsByTagName("infNFe", NamespaceNfe).OfType<XmlElement>().FirstOrDefault()
                     ?? throw new InvalidOperationException("o arquivo não tem o infNFe");
        // Id must be exactly "NFe" followed by the 44-digit key.
        if (infNfe.GetAttribute("Id") != "NFe" + chave)
            throw new InvalidOperationException("a chave do infNFe não confere");

        // Only a decimal point is allowed, so a sign, thousands separator or surrounding spaces in
        // vNF throw FormatException.
        var vNf = decimal.Parse(Texto(infNfe, "vNF"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        // A margem acompanha a quantidade de itens; vide ToleranciaDoTotal.
        if (Math.Abs(vNf - decimal.Round(totalDaVenda, 2)) > ToleranciaDoTotal(qtdItens))
            throw new InvalidOperationException(
                $"o vNF do XML ({vNf.ToString("0.00", CultureInfo.InvariantCulture)}) não é o total da venda " +
                $"({totalDaVenda.ToString("0.00", CultureInfo.InvariantCulture)})");

        // NumberStyles.None rejects anything but plain digits.
        var tpAmb = int.Parse(Texto(infNfe, "tpAmb"), NumberStyles.None, CultureInfo.InvariantCulture);
        var dhEmi = DateTimeOffset.Parse(Texto(infNfe, "dhEmi"), CultureInfo.InvariantCulture);
        var ufEmit = Texto(infNfe, "UF");

        // Remove qualquer assinatura e qualquer infNFeSupl: ambos são refeitos logo abaixo.
        foreach (var ignorado in nfe.ChildNodes.OfType<XmlElement>()
                     .Where(e => e.LocalName is "Signature" or "infNFeSupl").ToList())
        {
            // Children are collected into a list first because removing while enumerating
            // ChildNodes would skip nodes.
            nfe.RemoveChild(ignorado);
        }

        // Signing happens after the old blocks are removed so the new signature covers the note
        // without them.
        var assinada = AssinadorNfce.Assinar(nfe.OuterXml, certificado);

        return EmissorNfce.EncaixarSuplOffline(
            assinada, chave, tpAmb, idCsc, csc, ufEmit, dhEmi.DateTime, vNf);
    }

    /// <summary>
    /// Diferença aceita entre o vNF e o total da venda: um centavo por item, no mínimo cinco centavos.
    /// </summary>
    internal static decimal ToleranciaDoTotal(int qtdItens) =>
        Math.Max(0.05m, 0.01m * qtdItens);

    private static string Texto(XmlElement infNfe, string nome) =>
        infNfe.GetElementsByTagName(nome, NamespaceNfe).OfType<XmlElement>().FirstOrDefault()?.InnerText.Trim()
        ?? throw new InvalidOperationException("o arquivo não tem " + nome);

    /// <param name="NumNfce"><c>num_nfce</c> em <c>bigint</c>; não passar por (int).</param>
    private sealed record Pendente(
        long CodVenda, long NumNfce, long NumCaixa, decimal ValTotal, long QtdItens);
}
