/*
 * Manages NFC-e sales held in contingency for one company and store. It counts and lists flagged
 * rows in tb_venda, edits the items of a contingency XML, and takes a sale out of the queue when
 * it is discarded. Editing runs as LerItensAsync for editable copies, then optionally
 * AtualizarPeloCadastroAsync to fill them from tb_produto, then SalvarItensAsync, which reparses
 * the file, merges the edits, signs again and overwrites it after a .bak copy. Each database
 * method opens and disposes its own connection from the shared factory.
 */
using System.Xml.Linq;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Fiscal;

public sealed class ContingenciaNfce
{
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    /// <summary>
    /// Only passed on to the configuration repository; every query here filters by company and
    /// store alone.
    /// </summary>
    private readonly int _numCaixa;

    public ContingenciaNfce(FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
    }

    public async Task<int> ContarAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Counts flagged sales for the whole store, not just this till.
        return await conexao.ExecuteScalarAsync<int>(new CommandDefinition("""
            select count(*)
            from tb_venda
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
              and flg_contigencia = true
            """, new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Vendas em contingência, mais recentes primeiro.
    /// </summary>
    public async Task<IReadOnlyList<NfceContingente>> ListarAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Coalesces nulls to 0 or empty strings so every column maps. Subtotal is rebuilt as total
        // plus discount: a total of 90 with a discount of 10 gives 100, and a null discount counts
        // as 0. The left join keeps sales with no matching customer, with an empty Cliente.
        var itens = await conexao.QueryAsync<NfceContingente>(new CommandDefinition("""
            select v.cod_venda                                          as CodVenda,
                   cast(coalesce(v.num_nfce, 0) as bigint)              as NumNfce,
                   cast(coalesce(v.des_chave_nfce, '') as text)         as Chave,
                   v.dta_venda                                          as DtaVenda,
                   cast(coalesce(v.num_cpf, '') as text)                as Cpf,
                   cast(coalesce(p.des_nome, '') as text)               as Cliente,
                   cast(v.val_total + coalesce(v.val_desconto, 0) as numeric) as Subtotal,
                   cast(coalesce(v.val_desconto, 0) as numeric)         as Desconto,
                   cast(v.val_total as numeric)                         as Total,
                   cast(coalesce(v.obs_venda, '') as text)              as Obs
            from tb_venda v
            left join tb_pessoa p on p.cod_pessoa = v.cod_cliente
            where v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
              and v.flg_contigencia = true
            order by v.dta_venda desc
            """, new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct))
            .ConfigureAwait(false);

        return itens.AsList();
    }

    /// <summary>
    /// Static and database-free. It copies the parsed fields into new objects, so edits never touch
    /// the parsed data, and a null CEST becomes "" so the editor always gets a string.
    /// </summary>
    public static async Task<IReadOnlyList<ItemContingencia>> LerItensAsync(string arquivo, CancellationToken ct = default)
    {
        var (dados, _) = await LerXmlAsync(arquivo, ct).ConfigureAwait(false);

        var itens = new List<ItemContingencia>();
        itens.AddRange(dados.Itens.Select(i => new ItemContingencia
        {
            NItem = i.NItem,
            CProd = i.CProd,
            CEan = i.CEan,
            XProd = i.XProd,
            Ncm = i.Ncm,
            Cest = i.Cest ?? "",
            Cfop = i.Cfop,
            UCom = i.UCom
        }));

        return itens.AsReadOnly();
    }

    /// <summary>
    /// Grava de volta no XML as alterações feitas na edição — monta de novo a assinatura do QR
    /// NFC-e com o CSC, e substitui o arquivo de contingência (guardando uma cópia .bak).
    /// </summary>
    public async Task SalvarItensAsync(string arquivo, IReadOnlyList<ItemContingencia> itens, CancellationToken ct = default)
    {
        // Edits are applied to a fresh parse of the file. Fields the editor does not carry, such
        // as quantities and values, stay as they are in the file.
        var (dados, chave) = await LerXmlAsync(arquivo, ct).ConfigureAwait(false);
        foreach (var item in dados.Itens)
        {
            // Matching is by item number. Items missing from the edited list are left unchanged,
            // and if the list repeats a number, the first entry wins.
            var editado = itens.FirstOrDefault(c => c.NItem == item.NItem);
            if (editado is null)
                continue;

            // A blank EAN becomes "SEM GTIN" and a blank CEST becomes null. CProd is not written
            // back, and the edited strings must be non-null or Trim throws.
            item.CEan = Limpo(editado.CEan, "SEM GTIN");
            item.XProd = editado.XProd.Trim();
            item.Ncm = editado.Ncm.Trim();
            item.Cest = editado.Cest.Trim().Length > 0 ? editado.Cest.Trim() : null;
            item.Cfop = editado.Cfop.Trim();
            item.UCom = editado.UCom.Trim();
        }

        // Throws before the file is touched if no certificate is configured.
        var configuracao = await CarregarConfiguracaoAsync(ct).ConfigureAwait(false);
        // UserKeySet imports the private key into the current user's store. The using disposes the
        // certificate when the method ends.
        using var certificado = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(
            configuracao.CertificadoPfx, configuracao.SenhaCertificado,
            System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet);

        // The key read from the file is reused so the access key stays the same. The environment
        // comes from the file's tpAmb and the state from the issuer's UF.
        var xml = EmissorNfce.MontarOfflineAssinada(
            dados, chave, dados.Ide.TpAmb,
            configuracao.IdCsc, configuracao.Csc, dados.Emit.Uf, certificado);

        // Salva de volta o mesmo arquivo de contingência (chave inalterada — só itens, assinatura)
        Fazer.Backup(arquivo);
        // The backup overwrites any earlier .bak, so only the version before this save is kept. A
        // failed copy does not stop this write.
        await File.WriteAllTextAsync(arquivo, xml, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tenta completar a descrição fiscal (xProd / NCM / CEST / unidade) dos itens a partir do
    /// próprio cadastro QUANDO o produto ainda existe nele. Itens sem correspondência
    /// mantêm os valores originais.
    /// </summary>
    public async Task<int> AtualizarPeloCadastroAsync(IReadOnlyList<ItemContingencia> itens, CancellationToken ct = default)
    {
        // One connection serves all of the per-item lookups.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var achados = 0;

        foreach (var item in itens)
        {
            // Looks up by cod_interno equal to the trimmed CProd. If several rows match, limit 1
            // returns whichever the database yields first.
            var prod = await conexao.QueryFirstOrDefaultAsync<(string? Des, string? Ncm, string? Cest, string? Unidade)>(
                new CommandDefinition("""
                select cast(coalesce(des_produto, '') as text),
                       cast(coalesce(ncm, '') as text),
                       cast(coalesce(cest, '') as text),
                       cast(coalesce(unidade, '') as text)
                from tb_produto
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and cod_interno = @codInterno
                limit 1
                """, new { codEmpresa = _codEmpresa, codLoja = _codLoja, codInterno = item.CProd.Trim() }, cancellationToken: ct))
                .ConfigureAwait(false);

            // When no row is found, Des is left null. A row that is found always has a non-null
            // Des because of the coalesce, so null here means the product does not exist.
            if (prod.Des is null)
                continue;

            achados++;
            // The description and unit are replaced only when non-blank. NCM and CEST are replaced
            // even when the catalogue has them empty.
            if (prod.Des.Trim().Length > 0)
                item.XProd = prod.Des.Trim();
            item.Ncm = (prod.Ncm ?? "").Trim();
            item.Cest = (prod.Cest ?? "").Trim();
            if ((prod.Unidade ?? "").Trim().Length > 0)
                item.UCom = prod.Unidade!.Trim();
        }

        // The number of items found in the catalogue: five items with three matches returns 3.
        return achados;
    }

    /// <summary>Descarta a contingência: a venda sai da fila e volta a ser só venda comum.</summary>
    public async Task DescartarAsync(long codVenda, string chave, CancellationToken ct = default)
    {
        // The block scope releases the connection before the file work starts.
        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            // The affected row count is not checked, so an unknown codVenda changes nothing and
            // raises no error.
            await conexao.ExecuteAsync(new CommandDefinition("""
                update tb_venda
                set flg_contigencia = false,
                    tpo_venda = 'V',
                    des_status_nfce = 'DESCARTADA'
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and cod_venda = @codVenda
                """, new { codEmpresa = _codEmpresa, codLoja = _codLoja, codVenda }, cancellationToken: ct))
                .ConfigureAwait(false);
        }

        // XML da contingência vai pra um canto separado — fica guardado pra rastreio, mas
        // sai da pasta de contingência.
        var origem = Path.Combine(EmissorNfce.PastaContingencia, chave.Trim() + "-nfe.xml");
        // The file name is the trimmed key plus "-nfe.xml". If that file is absent, the database
        // update still stands.
        if (!File.Exists(origem))
            return;

        try
        {
            var destino = Path.Combine(PastaDescartadas, chave.Trim() + "-nfe.xml");
            Directory.CreateDirectory(PastaDescartadas);
            // overwrite replaces a file discarded earlier under the same key. Any failure except
            // OutOfMemoryException is ignored, leaving the file where it is while the row is
            // already marked discarded.
            File.Move(origem, destino, overwrite: true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// A per-user folder under local application data, outside the contingency folder.
    /// </summary>
    public static string PastaDescartadas => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv", "fiscal", "descartadas");

    private static async Task<(NfceDados Dados, string Chave)> LerXmlAsync(string arquivo, CancellationToken ct)
    {
        if (!File.Exists(arquivo))
            throw new FileNotFoundException("XML da NFC-e não encontrado: " + arquivo);

        var doc = XDocument.Parse(await File.ReadAllTextAsync(arquivo, ct).ConfigureAwait(false));
        var raiz = doc.Root ?? throw new InvalidOperationException("XML da NFC-e vazio.");
        // Accepts either an nfeProc wrapper or a bare NFe root. First throws if the wrapper has no
        // NFe child.
        var infNfe = raiz.Name.LocalName == "nfeProc"
            ? raiz.Elements().First(e => e.Name.LocalName == "NFe")
            : raiz;

        return LeitorNfceXml.Ler(infNfe);
    }

    private async Task<ConfiguracaoFiscal> CarregarConfiguracaoAsync(CancellationToken ct)
    {
        string? cnpj;
        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            // Matches tb_loja.id against the store code. A missing row yields null, which is
            // passed on as "".
            cnpj = await conexao.ExecuteScalarAsync<string?>(new CommandDefinition("""
                select coalesce(num_cnpj, '')
                from tb_loja
                where id = @codLoja and cod_empresa = @codEmpresa
                limit 1
                """, new { codLoja = _codLoja, codEmpresa = _codEmpresa }, cancellationToken: ct))
                .ConfigureAwait(false);
        }

        var repositorio = new ConfiguracaoFiscalRepositorio(_fabrica, _codEmpresa, _codLoja, _numCaixa);
        var configuracao = await repositorio.CarregarAsync(cnpj ?? "", ct).ConfigureAwait(false);
        return configuracao ?? throw new InvalidOperationException("Certificado digital não cadastrado — faça a carga de configurações.");
    }

    /// <summary>
    /// Returns the trimmed value, or padrao when the value is blank or whitespace.
    /// </summary>
    private static string Limpo(string valor, string padrao)
        => valor.Trim().Length > 0 ? valor.Trim() : padrao;

    private static class Fazer
    {
        public static void Backup(string arquivo)
        {
            try
            {
                // The backup sits next to the original with ".bak" appended. Copy errors other
                // than OutOfMemoryException are ignored.
                File.Copy(arquivo, arquivo + ".bak", overwrite: true);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }
    }
}
