/*
 * Reads a finished sale from Postgres and turns it into a VendaFiscal with store, items, payment
 * forms and totals. MontarAsync opens one connection and runs four queries in a fixed order:
 * store, sale header, items, payment forms. The store query must run first because its UF drives
 * the ICMS rate join in the items query. If the store or sale row is missing, the method returns
 * null. The rows are read into private records and then copied into the fiscal model, with an
 * IBS/CBS fallback chosen per item and totals added up from the item rows.
 */
using System.Data;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Fiscal;

/// <summary>
/// Monta o VendaFiscal lendo a venda finalizada no Postgres: cabeçalho,
/// itens com o imposto padrão e as formas de pagamento.
/// </summary>
public sealed class VendaFiscalDoBanco
{
    /// <summary>
    /// The factory supplies a new connection on each MontarAsync call, and the two codes limit the
    /// store, product and tax classification lookups to one company and store.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;

    /// <summary>
    /// A null factory throws at once. The two codes are stored without any range check.
    /// </summary>
    public VendaFiscalDoBanco(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// <summary>
    /// Returns null (through null!) when the store or the sale is not found. The token goes to the
    /// connection open and to every query, and infoComplementar is copied onto the result
    /// unchanged.
    /// </summary>
    public async Task<VendaFiscal> MontarAsync(
        long codVenda, string? infoComplementar, CancellationToken ct = default)
    {
        // await using disposes the connection on every exit, including the two early null returns.
        await using NpgsqlConnection n = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);

        // Each column is coalesced to '' or 0 so it fits the non-nullable LinhaLoja fields. The
        // joins to city and state are inner joins, so a store with no matching city or state
        // returns no row and the method returns null.
        LinhaLoja? loja = await n.QueryFirstOrDefaultAsync<LinhaLoja>(new CommandDefinition(
            @"select coalesce(ep.num_cnpj, '')          as Cnpj,
       coalesce(ep.des_razao_social, '')  as RazaoSocial,
       coalesce(ep.des_fantasia, '')      as Fantasia,
       coalesce(ep.des_endereco, '')      as Endereco,
       coalesce(ep.num_endereco, '')      as NumEndereco,
       coalesce(ep.des_complemento, '')   as Complemento,
       coalesce(ep.des_bairro, '')        as Bairro,
       cast(coalesce(cd.cod_ibge, 0) as bigint) as CodIbge,
       coalesce(cd.des_cidade, '')        as Cidade,
       coalesce(es.des_sigla, '')         as Uf,
       coalesce(ep.num_cep, '')           as Cep,
       coalesce(ep.num_telefone, '')      as Telefone,
       coalesce(ep.num_insc_estadual, '') as InscricaoEstadual,
       cast(coalesce(ep.tpo_regime, 0) as bigint) as TpoRegime,
       coalesce(ep.flg_reforma_tributaria, false) as FlgReforma
from tb_loja ep
join tb_cidade cd on cd.cod_cidade = ep.cod_cidade
join tb_estado es on es.cod_estado = cd.cod_estado
where ep.id = @codLoja and ep.cod_empresa = @codEmpresa
limit 1",
            new { codLoja = _codLoja, codEmpresa = _codEmpresa },
            cancellationToken: ct)).ConfigureAwait(false);
        // null! only silences the nullable warning. Callers still receive null even though the
        // declared type is non-nullable.
        if (loja is null) return null!;

        // Filters by cod_venda alone, not by company or store. Only Troco and Cpf from this row
        // are copied below.
        LinhaCapa? cabecalho = await n.QueryFirstOrDefaultAsync<LinhaCapa>(new CommandDefinition(
            "select cast(coalesce(val_desconto, 0) as numeric) as TotalDesconto,\r\n       cast(coalesce(val_frete, 0) as numeric)    as TotalAcrescimo,\r\n       cast(coalesce(val_troco, 0) as numeric)    as Troco,\r\n       coalesce(num_cpf, '')                      as Cpf\r\nfrom tb_venda where cod_venda = @codVenda",
            new { codVenda }, cancellationToken: ct)).ConfigureAwait(false);
        if (cabecalho is null) return null!;

        // Left joins keep a sale item that has no product or tax record. Its imp columns then come
        // back as defaults, for example TpoCalculoIcms becomes -1. NCM and CEST use the sale
        // item's value when it is not blank and fall back to the product's. CFOP uses the tax
        // record's in-state CFOP unless it is null or 0. ValTotalItem is subtotal minus the
        // sale-level discount plus the sale-level surcharge, so 10.00 - 1.00 + 0.50 gives 9.50.
        // The IBPT lookup puts rows without an ex-tarifario first, because false sorts before
        // true, and then the lowest id. Its columns are not coalesced, so they are null when no
        // row matches.
        List<LinhaItemBanco> itens = (await n.QueryAsync<LinhaItemBanco>(
            new CommandDefinition(
            // A tributação do item vem da ficha do produto: imposto padrão
            // (p.cod_imposto) e classificação tributária (p.id_class_trib);
            // as alíquotas de ICMS são as da UF da loja (@uf).
            @"select coalesce(p.cod_interno, '')            as CodInterno,
       coalesce(p.cod_ean, '')                as CodEan,
       coalesce(i.des_descricao_produto, '')  as Descricao,
       coalesce(nullif(trim(i.num_ncm), ''), p.ncm, '')   as Ncm,
       coalesce(nullif(trim(i.num_cest), ''), p.cest, '') as Cest,
       coalesce(imp.cod_beneficio_fiscal, '') as CodBeneficio,
       coalesce(nullif(cast(imp.cod_cfop_dentro as text), '0'),
                i.num_cfop, '')             as Cfop,
       coalesce(p.unidade, '')                as Unidade,
       cast(coalesce(i.qtd_item, 0) as numeric)          as Qtd,
       cast(coalesce(i.val_unitario, 0) as numeric)      as ValVendaBruto,
       cast(coalesce(i.subtotal, 0)
            - coalesce(i.val_desconto_venda, 0)
            + coalesce(i.val_acrescimo_venda, 0) as numeric) as ValTotalItem,
       cast(coalesce(i.val_desconto, 0) as numeric)      as ValDescontoItem,
       cast(coalesce(i.val_desconto_venda, 0) as numeric) as ValDescontoVenda,
       cast(coalesce(i.val_acrescimo_venda, 0) as numeric) as ValAcrescimoVenda,
       cast(coalesce(imp.cod_origem_produto, 0) as bigint) as CodOrigem,
       coalesce(nullif(trim(cast(imp.cod_icms_situacao_tributaria as text)), ''),
                i.num_cst, '')              as CstIcms,
       cast(coalesce(uf.icms_aliq_interna, 0) as numeric)   as AliqIcms,
       cast(coalesce(uf.icms_perc_reducao, 0) as numeric)   as PerReducaoBc,
       cast(coalesce(uf.icms_st_perc_reducao, 0) as numeric) as PerReducaoBcSt,
       cast(coalesce(imp.tpo_calculo_icms, -1) as bigint)    as TpoCalculoIcms,
       cast(coalesce(imp.tpo_calculo_icms_st, -1) as bigint) as TpoCalculoIcmsSt,
       coalesce(i.des_pis_cst, '')            as CstPis,
       cast(coalesce(i.val_aliq_pis, 0) as numeric)    as AliqPis,
       coalesce(i.des_cofins_cst, '')         as CstCofins,
       cast(coalesce(i.val_aliq_cofins, 0) as numeric) as AliqCofins,
       coalesce(imp.flg_exclusao_icms_base_pis_cofins, false) as ExcluiIcms,
       coalesce(i.num_class_trib, '')         as ClassTrib,
       coalesce(i.num_cst_ibscbs, '')         as CstIbsCbs,
       cast(coalesce(i.val_aliq_ibs_estadual, 0) as numeric)  as AliqIbsEst,
       cast(coalesce(i.val_aliq_ibs_municipal, 0) as numeric) as AliqIbsMun,
       cast(coalesce(i.val_aliq_cbs, 0) as numeric)           as AliqCbs,
       cast(coalesce(i.val_aliq_is, 0) as numeric)            as AliqIs,
       cast(coalesce(i.perc_reducao_aliquota, 0) as numeric)  as PercReducao,
       coalesce(ct.num_class_trib, '')        as CtClassTrib,
       coalesce(ct.num_cst, '')               as CtCst,
       cast(coalesce(ct.val_aliq_ibs_estadual, 0) as numeric)  as CtAliqEst,
       cast(coalesce(ct.val_aliq_ibs_municipal, 0) as numeric) as CtAliqMun,
       cast(coalesce(ct.val_aliq_cbs, 0) as numeric)           as CtAliqCbs,
       cast(coalesce(ct.val_aliq_is, 0) as numeric)            as CtAliqIs,
       cast(coalesce(ct.perc_reducao_aliquota, 0) as numeric)  as CtPercRed,
       coalesce(imp.num_class_trib, '')       as ImpClassTrib,
       coalesce(imp.num_cst, '')              as ImpCst,
       cast(coalesce(imp.val_aliq_ibs_estadual, 0) as numeric)  as ImpAliqEst,
       cast(coalesce(imp.val_aliq_ibs_municipal, 0) as numeric) as ImpAliqMun,
       cast(coalesce(imp.val_aliq_cbs, 0) as numeric)           as ImpAliqCbs,
       cast(coalesce(imp.val_aliq_is, 0) as numeric)            as ImpAliqIs,
       cast(coalesce(imp.perc_reducao_aliquota, 0) as numeric)  as ImpPercRed,
       ibpt.PercNac, ibpt.PercImp, ibpt.PercEst,
       ibpt.IbptChave, ibpt.IbptVersao, ibpt.IbptFonte
from tb_venda_item i
left join tb_produto p
  on p.cod_plu = i.cod_produto
 and p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja
left join lateral (
    select * from tb_imposto_item x
    where x.impostocapa = p.cod_imposto and x.flg_padrao = true
    order by x.id limit 1) imp on true
left join tb_class_trib ct
  on ct.id_class_trib = p.id_class_trib
 and ct.cod_empresa = @codEmpresa and ct.cod_loja = @codLoja
left join tb_imposto_item_icms_uf uf
  on uf.impostoitem = imp.id and trim(uf.uf) = @uf
left join lateral (
    select cast(t.val_nacional as numeric)  as PercNac,
           cast(t.val_importado as numeric) as PercImp,
           cast(t.val_estadual as numeric)  as PercEst,
           t.des_chave as IbptChave, t.num_versao as IbptVersao,
           t.des_fonte as IbptFonte
    from tb_tabela_ibpt t
    where t.num_ncm = coalesce(nullif(trim(i.num_ncm), ''), p.ncm, '')
    -- D06: a linha sem ex-tarifario, depois o menor id (VendaFiscalDoCarrinho).
    order by (coalesce(trim(t.num_ex), '') <> ''), t.id
    limit 1) ibpt on true
where i.cod_venda = @codVenda
order by i.cod_item",
            new
            {
                codVenda,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                uf = loja.Uf.Trim()
            }, cancellationToken: ct)).ConfigureAwait(false)).AsList();

        // The due date falls back to the sale date and then to today. The left join leaves
        // DesForma as '' when the payment form code is unknown. Rows come back ordered by form
        // type and then by payment code.
        List<LinhaForma> formas = (await n.QueryAsync<LinhaForma>(new CommandDefinition(
            "select cast(coalesce(f.tpo_forma, 0) as bigint)      as TpoForma,\r\n       cast(coalesce(f.val_pagamento, 0) as numeric) as ValRecebido,\r\n       coalesce(fp.des_forma, '')                    as DesForma,\r\n       cast(coalesce(f.dta_vencimento, f.dta_venda, current_date)\r\n            as timestamp)                            as DtaVencimento,\r\n       coalesce(f.cod_autorizacao_cartao, '')        as NumTransacao,\r\n       coalesce(f.num_cnpj_administradora, '')       as CnpjAdministradora\r\nfrom tb_venda_financeiro f\r\nleft join tb_financeiro_forma_pagamento fp\r\n  on fp.cod_forma = f.cod_forma_pagamento\r\nwhere f.cod_venda = @codVenda\r\norder by f.tpo_forma, f.cod_pagamento",
            new { codVenda }, cancellationToken: ct)).ConfigureAwait(false)).AsList();

        // Cep is 0 when the value returned by ChaveAcesso.SoNumeros does not parse as an int. In
        // the item mapping below, CstPis and CstCofins become 0 when they are not numeric. The
        // IBS/CBS fields are taken from the first source with a non-blank classification code,
        // checked in this order: sale item, product classification row, default tax record. All of
        // them come from that one source because every field repeats the same test. For example,
        // if the item's ClassTrib is "  " and CtClassTrib is "", every field uses the Imp values.
        // Ibpt is null when no IBPT row matched (IbptChave is null), and missing percentages
        // become 0.
        var venda = new VendaFiscal
        {
            Loja = new LojaFiscal
            {
                Cnpj = loja.Cnpj,
                RazaoSocial = loja.RazaoSocial,
                Fantasia = loja.Fantasia,
                Endereco = loja.Endereco,
                NumEndereco = loja.NumEndereco,
                Complemento = loja.Complemento,
                Bairro = loja.Bairro,
                CodIbgeCidade = (int)loja.CodIbge,
                Cidade = loja.Cidade,
                Uf = loja.Uf,
                Cep = int.TryParse(ChaveAcesso.SoNumeros(loja.Cep), out int cep) ? cep : 0,
                Telefone = loja.Telefone,
                InscricaoEstadual = loja.InscricaoEstadual,
                TpoRegime = (int)loja.TpoRegime,
                FlgReformaTributaria = loja.FlgReforma
            },
            CpfCliente = cabecalho.Cpf
        };
        // O IBPT por item vem da tabela_ibpt, localizada pelo NCM do item.
        venda.Itens = [.. itens.Select(i => new ItemFiscal
        {
            CodInterno = i.CodInterno,
            CodEan = i.CodEan.Trim(),
            Descricao = i.Descricao,
            Ncm = i.Ncm,
            Cest = i.Cest,
            CodBeneficioFiscal = i.CodBeneficio,
            Cfop = i.Cfop,
            Unidade = i.Unidade,
            Qtd = i.Qtd,
            ValVendaBruto = i.ValVendaBruto,
            ValTotalItem = i.ValTotalItem,
            ValDescontoItem = i.ValDescontoItem,
            ValDescontoVenda = i.ValDescontoVenda,
            ValAcrescimoVenda = i.ValAcrescimoVenda,
            CodOrigem = (int)i.CodOrigem,
            CstIcms = i.CstIcms,
            AliqIcms = i.AliqIcms,
            PerReducaoBc = i.PerReducaoBc,
            PerReducaoBcSt = i.PerReducaoBcSt,
            TpoCalculoIcms = (int)i.TpoCalculoIcms,
            TpoCalculoIcmsSt = (int)i.TpoCalculoIcmsSt,
            CstPis = int.TryParse(i.CstPis.Trim(), out int cstPis) ? cstPis : 0,
            AliqPis = i.AliqPis,
            CstCofins = int.TryParse(i.CstCofins.Trim(), out int cstCofins) ? cstCofins : 0,
            AliqCofins = i.AliqCofins,
            ExcluiIcmsBasePisCofins = i.ExcluiIcms,
            ClassTrib = (
                i.ClassTrib.Trim().Length > 0 ? i.ClassTrib
                : i.CtClassTrib.Trim().Length > 0 ? i.CtClassTrib : i.ImpClassTrib).Trim(),
            CstIbsCbs = (
                i.ClassTrib.Trim().Length > 0 ? i.CstIbsCbs
                : i.CtClassTrib.Trim().Length > 0 ? i.CtCst : i.ImpCst).Trim(),
            AliqIbsEstadual = i.ClassTrib.Trim().Length > 0 ? i.AliqIbsEst
                : i.CtClassTrib.Trim().Length > 0 ? i.CtAliqEst : i.ImpAliqEst,
            AliqIbsMunicipal = i.ClassTrib.Trim().Length > 0 ? i.AliqIbsMun
                : i.CtClassTrib.Trim().Length > 0 ? i.CtAliqMun : i.ImpAliqMun,
            AliqCbs = i.ClassTrib.Trim().Length > 0 ? i.AliqCbs
                : i.CtClassTrib.Trim().Length > 0 ? i.CtAliqCbs : i.ImpAliqCbs,
            AliqIs = i.ClassTrib.Trim().Length > 0 ? i.AliqIs
                : i.CtClassTrib.Trim().Length > 0 ? i.CtAliqIs : i.ImpAliqIs,
            PercReducaoAliquota = i.ClassTrib.Trim().Length > 0 ? i.PercReducao
                : i.CtClassTrib.Trim().Length > 0 ? i.CtPercRed : i.ImpPercRed,
            Ibpt = i.IbptChave is null ? null : new IbptItem(
                i.PercNac ?? 0, i.PercImp ?? 0, i.PercEst ?? 0,
                i.IbptChave, i.IbptVersao ?? "", i.IbptFonte ?? "")
        })];
        // Payment forms keep the order from the query.
        venda.Formas = [.. formas.Select(f => new FormaFiscal
        {
            TpoForma = (int)f.TpoForma,
            ValRecebido = f.ValRecebido,
            DesForma = f.DesForma,
            DtaVencimento = f.DtaVencimento,
            NumTransacao = f.NumTransacao,
            CnpjAdministradora = f.CnpjAdministradora
        })];
        // The discount total is added up item by item through ItemVenda.DescontoTotal, using
        // quantity, item discount and the sale-level discount share. An empty item list gives 0.
        venda.TotalDesconto = itens.Sum(i =>
            Pdv.Nucleo.Venda.ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem,
            i.ValDescontoVenda));
        // Adds up the per-item surcharge shares, so 0.50 and 0.25 give 0.75.
        venda.TotalAcrescimo = itens.Sum(i => i.ValAcrescimoVenda);
        // Change comes from the sale header and not from the payment rows.
        venda.Troco = cabecalho.Troco;
        venda.InfoComplementar = infoComplementar;
        return venda;
    }

    /// <summary>
    /// Dapper fills these records through their constructors, matching each column alias to a
    /// parameter name and type. Renaming an alias or a parameter without changing the other breaks
    /// the mapping. The SQL casts to bigint and numeric so the columns match the long and decimal
    /// parameters.
    /// </summary>
    private sealed record LinhaLoja(
        string Cnpj, string RazaoSocial, string Fantasia,
        string Endereco, string NumEndereco, string Complemento, string Bairro,
        long CodIbge, string Cidade, string Uf, string Cep,
        string Telefone, string InscricaoEstadual, long TpoRegime, bool FlgReforma);

    /// <summary>
    /// Follows the header query's aliases. The casts to numeric match these decimal fields.
    /// </summary>
    private sealed record LinhaCapa(
        decimal TotalDesconto, decimal TotalAcrescimo,
        decimal Troco, string Cpf);

    /// <summary>
    /// The Ct* fields hold the product's classification row and the Imp* fields hold the default
    /// tax record, both used as IBS/CBS fallbacks. The IBPT fields are nullable because the lateral
    /// join can find no row.
    /// </summary>
    private sealed record LinhaItemBanco(
        string CodInterno, string CodEan, string Descricao,
        string Ncm, string Cest, string CodBeneficio, string Cfop,
        string Unidade, decimal Qtd, decimal ValVendaBruto,
        decimal ValTotalItem, decimal ValDescontoItem,
        decimal ValDescontoVenda, decimal ValAcrescimoVenda,
        long CodOrigem, string CstIcms, decimal AliqIcms,
        decimal PerReducaoBc, decimal PerReducaoBcSt,
        long TpoCalculoIcms, long TpoCalculoIcmsSt,
        string CstPis, decimal AliqPis, string CstCofins,
        decimal AliqCofins, bool ExcluiIcms, string ClassTrib,
        string CstIbsCbs, decimal AliqIbsEst, decimal AliqIbsMun,
        decimal AliqCbs, decimal AliqIs, decimal PercReducao,
        string CtClassTrib, string CtCst, decimal CtAliqEst, decimal CtAliqMun,
        decimal CtAliqCbs, decimal CtAliqIs, decimal CtPercRed,
        string ImpClassTrib, string ImpCst, decimal ImpAliqEst, decimal ImpAliqMun,
        decimal ImpAliqCbs, decimal ImpAliqIs, decimal ImpPercRed,
        decimal? PercNac, decimal? PercImp, decimal? PercEst,
        string? IbptChave, string? IbptVersao, string? IbptFonte);

    /// <summary>
    /// DtaVencimento is never null because the query coalesces it down to current_date. The other
    /// fields are coalesced to 0 or ''.
    /// </summary>
    private sealed record LinhaForma(
        long TpoForma, decimal ValRecebido, string DesForma,
        DateTime DtaVencimento,
        string NumTransacao, string CnpjAdministradora);
}
