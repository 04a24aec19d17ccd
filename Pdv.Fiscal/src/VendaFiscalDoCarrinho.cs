/*
 * Builds the fiscal sale from a cart that has already been priced, reading the data it needs from
 * the database and performing no writes. MontarAsync opens one connection and reads the store row
 * first; if that row is missing, it returns null before doing anything else. Next, a single query
 * gets the tax data for the distinct PLUs of items with positive quantity. Each of those items is
 * then mapped to an ItemFiscal, using defaults when its product row is missing. Finally, the store
 * data, payment forms, totals and flags are filled in on the VendaFiscal.
 */
using Dapper;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Venda;
using System.Globalization;

namespace Pdv.Fiscal;

/// <summary>Monta a VendaFiscal a partir do carrinho já calculado (tela de venda).
/// Faz as consultas: dados da loja, imposto de cada item (com ICMS da UF), cobertura de
/// IBPT por NCM. Sem efeito colateral — o chamador depois emite.</summary>
public sealed class VendaFiscalDoCarrinho
{
    /// <summary>
    /// Used to open a new connection on each MontarAsync call; the instance keeps no connection
    /// between calls.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa, _codLoja;
    /// <summary>
    /// When null, the value is read from local preferences at the end of every MontarAsync call
    /// rather than once at construction.
    /// </summary>
    private readonly bool? _removerEan;

    /// <summary>
    /// Only the factory is checked for null. The company and store ids are stored as given and
    /// filter both queries.
    /// </summary>
    public VendaFiscalDoCarrinho(FabricaConexao fabrica, int codEmpresa, int codLoja,
        bool? removerEan = null)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _removerEan = removerEan;
    }

    /// <summary>
    /// Items with Qtd of zero or less are dropped from both the query and the result. The method
    /// can return null despite its non-nullable type, so callers must check for it.
    /// </summary>
    public async Task<VendaFiscal> MontarAsync(IReadOnlyList<ItemVenda> itens,
        IReadOnlyList<FormaIncluida> formas, string? cpfCliente, decimal troco,
        string? infoComplementar,
        int indPres = 1, bool unitarioComercialPeloVProd = false,
        CancellationToken ct = default)
    {
        // Both queries share this connection, which is disposed when the method returns or throws.
        await using var cn = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The joins to tb_cidade and tb_estado are inner joins. A store whose city or state row is
        // missing therefore yields no row, and the method returns null exactly as for an
        // unregistered store.
        var loja = await cn.QueryFirstOrDefaultAsync<LinhaLoja>(new CommandDefinition(
            """
            select coalesce(ep.num_cnpj, '')          as Cnpj,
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
            limit 1
            """,
            new { codLoja = _codLoja, codEmpresa = _codEmpresa }, cancellationToken: ct))
            .ConfigureAwait(false);
        if (loja is null) return null!;   // empresa/loja não cadastrada — sem como emitir

        // Distinct means that several cart lines of the same PLU are sent to the query only once.
        // The array binds to the any(@plus) filter.
        var plus = itens.Where(i => i.Qtd > 0).Select(i => i.CodPlu).Distinct().ToArray();
        // The left joins keep a product row even when it has no tax item, class, UF row or IBPT
        // entry. The lateral join on tb_imposto_item takes the lowest-id default row. ICMS values
        // come from the row whose trimmed UF equals the store's trimmed UF. For IBPT, rows with an
        // empty num_ex sort first because false orders before true; ties are broken by the lowest
        // id. A CFOP stored as 0 comes back as an empty string. Missing calculation types come
        // back as -1.
        var linhas = await cn.QueryAsync<LinhaFiscalPlu>(new CommandDefinition(
            """
            select p.cod_plu                              as CodPlu,
                   coalesce(p.cest, '')                   as Cest,
                   coalesce(imp.cod_beneficio_fiscal, '') as CodBeneficio,
                   coalesce(nullif(cast(imp.cod_cfop_dentro as text), '0'), '') as Cfop,
                   cast(coalesce(imp.cod_origem_produto, 0) as bigint) as CodOrigem,
                   coalesce(cast(imp.cod_icms_situacao_tributaria as text), '') as CstIcms,
                   cast(coalesce(uf.icms_aliq_interna, 0) as numeric)    as AliqIcms,
                   cast(coalesce(uf.icms_perc_reducao, 0) as numeric)    as PerReducaoBc,
                   cast(coalesce(uf.icms_st_perc_reducao, 0) as numeric) as PerReducaoBcSt,
                   cast(coalesce(imp.tpo_calculo_icms, -1) as bigint)    as TpoCalculoIcms,
                   cast(coalesce(imp.tpo_calculo_icms_st, -1) as bigint) as TpoCalculoIcmsSt,
                   cast(coalesce(imp.cod_pis_situacao_tributaria, 0) as bigint)    as CstPis,
                   cast(coalesce(imp.val_aliq_pis, 0) as numeric)        as AliqPis,
                   cast(coalesce(imp.cod_cofins_situacao_tributaria, 0) as bigint) as CstCofins,
                   cast(coalesce(imp.val_aliq_cofins, 0) as numeric)     as AliqCofins,
                   coalesce(imp.flg_exclusao_icms_base_pis_cofins, false) as ExcluiIcms,
                   ct.id_class_trib is not null           as TemClassTrib,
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
            from tb_produto p
            left join lateral (
                select * from tb_imposto_item x
                where x.impostocapa = p.cod_imposto and x.flg_padrao = true
                order by x.id limit 1) imp on true
            left join tb_class_trib ct
              on ct.id_class_trib = p.id_class_trib
             and ct.cod_empresa = @codEmpresa and ct.cod_loja = @codLoja
            left join lateral (
                select * from tb_imposto_item_icms_uf y
                where y.impostoitem = imp.id and trim(y.uf) = @uf
                order by y.id limit 1) uf on true
            left join lateral (
                select cast(t.val_nacional as numeric)  as PercNac,
                       cast(t.val_importado as numeric) as PercImp,
                       cast(t.val_estadual as numeric)  as PercEst,
                       t.des_chave as IbptChave, t.num_versao as IbptVersao,
                       t.des_fonte as IbptFonte
                from tb_tabela_ibpt t
                where t.num_ncm = coalesce(p.ncm, '')
                order by (coalesce(trim(t.num_ex), '') <> ''), t.id
                limit 1) ibpt on true
            where p.cod_plu = any(@plus)
              and p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja
            """,
            new { plus, codEmpresa = _codEmpresa, codLoja = _codLoja, uf = loja.Uf.Trim() },
            cancellationToken: ct)).ConfigureAwait(false);
        // If two product rows share a CodPlu for this company and store, ToDictionary throws and
        // the whole method fails.
        var fiscalPorPlu = linhas.ToDictionary(f => f.CodPlu);

        var itensFiscais = new List<ItemFiscal>();
        // The loop walks the original list, not the distinct PLUs, so duplicate cart lines each
        // produce their own ItemFiscal and the cart order is kept.
        foreach (var i in itens.Where(i => i.Qtd > 0))
        {
            // f stays null when no product row matched the PLU. Every fiscal field below then
            // falls back to an empty string, zero, false, or -1 for the calculation types.
            fiscalPorPlu.TryGetValue(i.CodPlu, out var f);
            // Reforma: CST/cClassTrib/alíquotas vêm da classe tributária do produto,
            // com fallback no item de imposto.
            string classe, cst;
            decimal ale, alm, alc, ali, per;
            // TemClassTrib is true only when the class join matched. In that case all five values
            // come from the class, and none are mixed in from the tax item, even when the class
            // values are zero.
            if (f is not null && f.TemClassTrib)
            {
                classe = f.CtClassTrib; cst = f.CtCst;
                ale = f.CtAliqEst; alm = f.CtAliqMun; alc = f.CtAliqCbs; ali = f.CtAliqIs;
                per = f.CtPercRed;
            }
            else
            {
                // With f null, this branch gives an empty class and CST and zero rates, for
                // example ale = 0 and per = 0.
                classe = f?.ImpClassTrib ?? ""; cst = f?.ImpCst ?? "";
                ale = f?.ImpAliqEst ?? 0; alm = f?.ImpAliqMun ?? 0;
                alc = f?.ImpAliqCbs ?? 0; ali = f?.ImpAliqIs ?? 0; per = f?.ImpPercRed ?? 0;
            }
            // Codes are trimmed here, not in SQL. An item flagged with
            // TpoCalculoIcmsComoNuloNoLegado gets 0 for both calculation types even when the query
            // returned a value or -1. Ibpt is null whenever no IBPT key came back; otherwise
            // missing percentages become 0 and a missing version or source becomes an empty
            // string. The ANP code comes from the item's own fiscal data, not from the query.
            itensFiscais.Add(new ItemFiscal
            {
                Seq = i.Seq,
                CodInterno = i.CodInterno,
                CodEan = i.CodEan.Trim(),
                Descricao = i.Descricao,
                Ncm = i.Ncm.Trim(),
                Cest = f?.Cest.Trim() ?? "",
                CodBeneficioFiscal = f?.CodBeneficio ?? "",
                Cfop = f?.Cfop ?? "",
                Unidade = i.Unidade,
                Qtd = i.Qtd,
                ValVendaBruto = i.ValVendaBruto,
                ValTotalItem = i.ValTotalItem,
                ValDescontoItem = i.ValDescontoItem,
                ValDescontoVenda = i.ValDescontoVenda,
                ValAcrescimoVenda = i.ValAcrescimoVenda,
                CodOrigem = (int)(f?.CodOrigem ?? 0),
                CstIcms = f?.CstIcms.Trim() ?? "",
                AliqIcms = f?.AliqIcms ?? 0,
                PerReducaoBc = f?.PerReducaoBc ?? 0,
                PerReducaoBcSt = f?.PerReducaoBcSt ?? 0,
                TpoCalculoIcms = i.TpoCalculoIcmsComoNuloNoLegado ? 0 : (int)(f?.TpoCalculoIcms ?? -1),
                TpoCalculoIcmsSt = i.TpoCalculoIcmsComoNuloNoLegado ? 0 : (int)(f?.TpoCalculoIcmsSt ?? -1),
                CstPis = (int)(f?.CstPis ?? 0),
                AliqPis = f?.AliqPis ?? 0,
                CstCofins = (int)(f?.CstCofins ?? 0),
                AliqCofins = f?.AliqCofins ?? 0,
                ExcluiIcmsBasePisCofins = f?.ExcluiIcms ?? false,
                ClassTrib = classe.Trim(),
                CstIbsCbs = cst.Trim(),
                AliqIbsEstadual = ale,
                AliqIbsMunicipal = alm,
                AliqCbs = alc,
                AliqIs = ali,
                PercReducaoAliquota = per,
                // combustível — do cadastro fiscal de PRODUTO (produto+anp)
                FlgCombustivel = i.FlgDerivadoCombustivel,
                CodigoAnp = ConverterCodigoAnp(i.Fiscal.CodigoAnp),
                DescricaoAnp = i.Fiscal.DescricaoAnp.Trim(),
                Ibpt = f?.IbptChave is null
                    ? null
                    : new IbptItem(f.PercNac ?? 0, f.PercImp ?? 0, f.PercEst ?? 0,
                        f.IbptChave, f.IbptVersao ?? "", f.IbptFonte ?? ""),
            });
        }

        // The store fields are copied as read. The CEP is passed through ChaveAcesso.SoNumeros and
        // then parsed; if parsing fails, Cep is 0. CodIbge and TpoRegime are narrowed from long to
        // int.
        var vf = new VendaFiscal
        {
            Loja = new LojaFiscal
            {
                Cnpj = loja.Cnpj, RazaoSocial = loja.RazaoSocial, Fantasia = loja.Fantasia,
                Endereco = loja.Endereco, NumEndereco = loja.NumEndereco,
                Complemento = loja.Complemento, Bairro = loja.Bairro,
                CodIbgeCidade = (int)loja.CodIbge, Cidade = loja.Cidade, Uf = loja.Uf,
                Cep = int.TryParse(ChaveAcesso.SoNumeros(loja.Cep), out var cep) ? cep : 0,
                Telefone = loja.Telefone, InscricaoEstadual = loja.InscricaoEstadual,
                TpoRegime = (int)loja.TpoRegime, FlgReformaTributaria = loja.FlgReforma,
            },
            CpfCliente = cpfCliente ?? "",
            Itens = itensFiscais,
        };
        // Forms are mapped one to one, in the order given.
        var formasFiscais = new List<FormaFiscal>();
        formasFiscais.AddRange(formas.Select(FormaFiscalDa));
        vf.Formas = formasFiscais;
        // The discount is recomputed from the mapped items through ItemVenda.DescontoTotal, using
        // quantity, item discount and sale discount. The surcharge, by contrast, is a plain sum of
        // ValAcrescimoVenda. With no items, both totals are 0.
        vf.TotalDesconto = TotalDescontoDosItens(itensFiscais);
        vf.TotalAcrescimo = itensFiscais.Sum(i => i.ValAcrescimoVenda);
        vf.Troco = troco;
        vf.InfoComplementar = infoComplementar;
        vf.UnitarioComercialPeloVProd = unitarioComercialPeloVProd;
        vf.IndPres = indPres;
        // Precedence runs from the constructor value, to the RemoverEan local preference, to false
        // when both are null.
        vf.RemoverEan = _removerEan ?? Pdv.Dados.Configuracao.PreferenciasLocais.Ler().RemoverEan ?? false;
        return vf;
    }

    // ---- linhas-resultado ----
    private sealed record LinhaLoja(string? Cnpj, string? RazaoSocial, string? Fantasia,
        string? Endereco, string? NumEndereco, string? Complemento, string? Bairro,
        long CodIbge, string? Cidade, string? Uf, string? Cep, string? Telefone,
        string? InscricaoEstadual, long TpoRegime, bool FlgReforma);

    /// <summary>
    /// The IBPT columns are nullable because their lateral join may find no row. The SQL coalesces
    /// the class and tax-item columns, so those arrive as empty strings or zeros instead of nulls.
    /// </summary>
    private sealed record LinhaFiscalPlu(long CodPlu, string? Cest, string? CodBeneficio, string? Cfop,
        long CodOrigem, string? CstIcms, decimal AliqIcms, decimal PerReducaoBc,
        decimal PerReducaoBcSt, long TpoCalculoIcms, long TpoCalculoIcmsSt, long CstPis,
        decimal AliqPis, long CstCofins, decimal AliqCofins, bool ExcluiIcms,
        bool TemClassTrib, string CtClassTrib, string CtCst, decimal CtAliqEst,
        decimal CtAliqMun, decimal CtAliqCbs, decimal CtAliqIs, decimal CtPercRed,
        string ImpClassTrib, string ImpCst, decimal ImpAliqEst, decimal ImpAliqMun,
        decimal ImpAliqCbs, decimal ImpAliqIs, decimal ImpPercRed,
        decimal? PercNac, decimal? PercImp, decimal? PercEst,
        string? IbptChave, string? IbptVersao, string? IbptFonte);

    /// <summary>
    /// Each item is summed through ItemVenda.DescontoTotal; an empty sequence yields 0. MontarAsync
    /// uses this method for the sale's TotalDesconto.
    /// </summary>
    internal static decimal TotalDescontoDosItens(IEnumerable<ItemFiscal> itens)
        => itens.Sum(i => ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda));

    /// <summary>
    /// A null NumTransacao becomes an empty string. A null CnpjAdministradora is passed to
    /// SoNumeros as an empty string. The card brand code is delegated to BandeiraNfce.Codigo with
    /// the TEF brand as given.
    /// </summary>
    internal static FormaFiscal FormaFiscalDa(FormaIncluida f) => new()
    {
        TpoForma = f.TpoForma,
        ValRecebido = f.ValRecebido,
        DesForma = f.DesForma,
        DtaVencimento = f.DtaVencimento,
        // Higiene na fronteira: PDV legado grava espaços em branco à direita em NumTransacao/CnpjAdministradora.
        NumTransacao = (f.NumTransacao ?? "").Trim(),
        CnpjAdministradora = ChaveAcesso.SoNumeros(f.CnpjAdministradora ?? ""),
        TBand = BandeiraNfce.Codigo(f.BandeiraTef),
    };

    /// <summary>Converte o código ANP armazenado, ignorando espaços nas pontas.
    /// Nulo ou não-numérico → 0.</summary>
    internal static int ConverterCodigoAnp(string? codigo)
        => codigo != null && int.TryParse(codigo.Trim(), NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
}
