/*
 * Loads and saves this machine's point-of-sale settings in tb_pdv_config through Dapper, over
 * connections opened by FabricaConexao. Reads run one SELECT whose aliases Dapper matches to
 * ConfigMaquina properties, with each nullable column coalesced to a default. Writes send the same
 * ConfigMaquina as the parameter object to an UPDATE and, if that touched no row, to an INSERT.
 * All three SQL texts name the same properties, so adding or renaming a setting means editing the
 * SELECT alias, the UPDATE assignment and both INSERT lists together. No state is kept between
 * calls besides the connection factory.
 */
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// tb_pdv_config e' LOCAL POR MAQUINA — cada caixa tem sua linha, com
/// num_caixa propria. Nunca confundir com tb_cfg_basica, que e'
/// compartilhada por todas as maquinas da empresa.
/// </summary>
public sealed class ConfigMaquinaRepositorio
{
    /// <summary>
    /// Sole dependency; each method opens and disposes its own connection from it, so no connection
    /// stays open between calls.
    /// </summary>
    private readonly FabricaConexao _fabrica;

    /// <summary>
    /// Each alias must equal a ConfigMaquina property name for Dapper to fill it; a null column
    /// comes back as the literal default, so a null imp_largura_bobina reads as 280 and a null
    /// balanca_porta as COM1. The ::int and ::numeric casts fix the returned type whatever the
    /// stored type is. With limit 1 and no WHERE or ORDER BY, the query returns whichever single
    /// row the table yields first. flg_caixalivre becomes a boolean by a nonzero test, so stored 0
    /// reads false and 1 or 2 read true.
    /// </summary>
    private const string SqlLer = """
        select
            coalesce(num_caixa, 0)::int                        as NumCaixa,
            coalesce(impressora_setor_n1, '')                   as Impressora1,
            coalesce(impressora_setor_n2, '')                   as Impressora2,
            coalesce(impressora_setor_n3, '')                   as Impressora3,
            coalesce(imp_margem_esquerda, 1)::numeric           as MargemEsquerda,
            coalesce(imp_margem_direita, 0.2)::numeric          as MargemDireita,
            coalesce(imp_largura_bobina, 280)::int              as LarguraBobina,
            coalesce(tpo_impressao, 0)::int                     as TipoImpressao,
            coalesce(flg_imprime_setor_auto, false)             as ImprimeSetorAuto,
            coalesce(flg_impressao_setor, false)                as ImpressaoPorSetor,
            coalesce(flg_balanca_pdv, false)                    as TemBalanca,
            coalesce(balanca_marca, '')                         as BalancaMarca,
            coalesce(balanca_porta, 'COM1')                     as BalancaPorta,
            coalesce(balanca_baud_rate, 2400)::int              as BalancaBaudRate,
            coalesce(balanca_data_bits, 8)::int                 as BalancaDataBits,
            coalesce(balanca_stop_bits, 0)::int                 as BalancaStopBits,
            coalesce(balanca_parity, 0)::int                    as BalancaParity,
            coalesce(balanca_handshaking, 0)::int               as BalancaHandshaking,
            coalesce(balanca_timeout, 2000)::int                as BalancaTimeout,
            coalesce(balanca_intervalo, 2000)::int              as BalancaIntervalo,
            coalesce(balanca_qtd_digitos, 2)::int               as BalancaQtdDigitos,
            coalesce(num_timer_sync, 600000)::int               as TimerSync,
            coalesce(num_timer_sync_prod, 600000)::int          as TimerSyncProduto,
            coalesce(tpo_foco_principal, 0)::int                as FocoPrincipal,
            coalesce(tpo_envio_whatsapp, 1)::int                as TpoEnvioWhatsapp,
            coalesce(num_vias_abertura, 1)::int                 as ViasAbertura,
            coalesce(num_vias_suprimento, 1)::int               as ViasSuprimento,
            coalesce(num_vias_sangria, 1)::int                  as ViasSangria,
            coalesce(num_vias_fechamento, 1)::int               as ViasFechamento,
            coalesce(num_vias_recebimento, 1)::int              as ViasRecebimento,
            coalesce(num_vias_venda, 1)::int                    as ViasVenda,
            coalesce(tpo_formato_abertura, 0)::int              as FormatoAbertura,
            coalesce(tpo_formato_suprimento, 0)::int            as FormatoSuprimento,
            coalesce(tpo_formato_sangria, 0)::int               as FormatoSangria,
            coalesce(tpo_formato_fechamento, 0)::int            as FormatoFechamento,
            coalesce(tpo_formato_recebimento, 0)::int           as FormatoRecebimento,
            coalesce(tpo_formato_venda, 0)::int                 as FormatoVenda,
            coalesce(num_impressora_abertura, 0)::int           as ImpressoraAbertura,
            coalesce(num_impressora_suprimento, 0)::int         as ImpressoraSuprimento,
            coalesce(num_impressora_sangria, 0)::int            as ImpressoraSangria,
            coalesce(num_impressora_fechamento, 0)::int         as ImpressoraFechamento,
            coalesce(num_impressora_recebimento, 0)::int        as ImpressoraRecebimento,
            coalesce(num_impressora_venda, 0)::int              as ImpressoraVenda,
            coalesce(num_vias_orcamento, 1)::int                as ViasOrcamento,
            coalesce(tpo_formato_orcamento, 0)::int             as FormatoOrcamento,
            coalesce(num_impressora_orcamento, 0)::int          as ImpressoraOrcamento,
            coalesce(num_vias_pre_venda, 1)::int                as ViasPreVenda,
            coalesce(tpo_formato_pre_venda, 0)::int             as FormatoPreVenda,
            coalesce(num_impressora_pre_venda, 0)::int          as ImpressoraPreVenda,
            coalesce(num_vias_consignado, 1)::int               as ViasConsignado,
            coalesce(tpo_formato_consignado, 0)::int            as FormatoConsignado,
            coalesce(num_impressora_consignado, 0)::int         as ImpressoraConsignado,
            coalesce(num_vias_os, 1)::int                       as ViasOs,
            coalesce(tpo_formato_os, 0)::int                    as FormatoOs,
            coalesce(num_impressora_os, 0)::int                 as ImpressoraOs,
            -- ⚠️ flg_caixalivre e' BIGINT apesar do prefixo flg_, e liga o
            -- DISPLAY DE CLIENTE (ver comentario em SegundaTelaAtiva).
            (coalesce(flg_caixalivre, 0) <> 0)                  as SegundaTelaAtiva
        from tb_pdv_config
        limit 1
        """;

    private const string SqlAtualizar = """
        update tb_pdv_config set
            num_caixa                     = @NumCaixa,
            impressora_setor_n1           = @Impressora1,
            impressora_setor_n2           = @Impressora2,
            impressora_setor_n3           = @Impressora3,
            imp_margem_esquerda           = @MargemEsquerda,
            imp_margem_direita            = @MargemDireita,
            imp_largura_bobina            = @LarguraBobina,
            tpo_impressao                 = @TipoImpressao,
            flg_imprime_setor_auto        = @ImprimeSetorAuto,
            flg_impressao_setor           = @ImpressaoPorSetor,
            flg_balanca_pdv               = @TemBalanca,
            balanca_marca                 = @BalancaMarca,
            balanca_porta                 = @BalancaPorta,
            balanca_baud_rate             = @BalancaBaudRate,
            balanca_data_bits             = @BalancaDataBits,
            balanca_stop_bits             = @BalancaStopBits,
            balanca_parity                = @BalancaParity,
            balanca_handshaking           = @BalancaHandshaking,
            balanca_timeout               = @BalancaTimeout,
            balanca_intervalo             = @BalancaIntervalo,
            balanca_qtd_digitos           = @BalancaQtdDigitos,
            num_timer_sync                = @TimerSync,
            num_timer_sync_prod           = @TimerSyncProduto,
            tpo_foco_principal            = @FocoPrincipal,
            tpo_envio_whatsapp            = @TpoEnvioWhatsapp,
            num_vias_abertura             = @ViasAbertura,
            num_vias_suprimento           = @ViasSuprimento,
            num_vias_sangria              = @ViasSangria,
            num_vias_fechamento           = @ViasFechamento,
            num_vias_recebimento          = @ViasRecebimento,
            num_vias_venda                = @ViasVenda,
            tpo_formato_abertura          = @FormatoAbertura,
            tpo_formato_suprimento        = @FormatoSuprimento,
            tpo_formato_sangria           = @FormatoSangria,
            tpo_formato_fechamento        = @FormatoFechamento,
            tpo_formato_recebimento       = @FormatoRecebimento,
            tpo_formato_venda             = @FormatoVenda,
            num_impressora_abertura       = @ImpressoraAbertura,
            num_impressora_suprimento     = @ImpressoraSuprimento,
            num_impressora_sangria        = @ImpressoraSangria,
            num_impressora_fechamento     = @ImpressoraFechamento,
            num_impressora_recebimento    = @ImpressoraRecebimento,
            num_impressora_venda          = @ImpressoraVenda,
            num_vias_orcamento            = @ViasOrcamento,
            tpo_formato_orcamento         = @FormatoOrcamento,
            num_impressora_orcamento      = @ImpressoraOrcamento,
            num_vias_pre_venda            = @ViasPreVenda,
            tpo_formato_pre_venda         = @FormatoPreVenda,
            num_impressora_pre_venda      = @ImpressoraPreVenda,
            num_vias_consignado           = @ViasConsignado,
            tpo_formato_consignado        = @FormatoConsignado,
            num_impressora_consignado     = @ImpressoraConsignado,
            num_vias_os                   = @ViasOs,
            tpo_formato_os                = @FormatoOs,
            num_impressora_os             = @ImpressoraOs,
            -- bigint, nao boolean (ver comentario no select)
            flg_caixalivre                = case when @SegundaTelaAtiva then 1 else 0 end
        """;

    /// <summary>
    /// Run only when SqlAtualizar changed nothing. Columns and values are paired by position, so an
    /// entry added to one list must go at the same place in the other; values come from the same
    /// ConfigMaquina properties as the update, with the same 1 or 0 conversion for flg_caixalivre.
    /// </summary>
    private const string SqlInserir = """
        insert into tb_pdv_config (
            num_caixa, impressora_setor_n1, impressora_setor_n2, impressora_setor_n3,
            imp_margem_esquerda, imp_margem_direita, imp_largura_bobina, tpo_impressao,
            flg_imprime_setor_auto, flg_impressao_setor,
            flg_balanca_pdv, balanca_marca, balanca_porta, balanca_baud_rate,
            balanca_data_bits, balanca_stop_bits, balanca_parity, balanca_handshaking,
            balanca_timeout, balanca_intervalo, balanca_qtd_digitos,
            num_timer_sync, num_timer_sync_prod, tpo_foco_principal, tpo_envio_whatsapp,
            num_vias_abertura, num_vias_suprimento, num_vias_sangria,
            num_vias_fechamento, num_vias_recebimento, num_vias_venda,
            tpo_formato_abertura, tpo_formato_suprimento, tpo_formato_sangria,
            tpo_formato_fechamento, tpo_formato_recebimento, tpo_formato_venda,
            num_impressora_abertura, num_impressora_suprimento, num_impressora_sangria,
            num_impressora_fechamento, num_impressora_recebimento, num_impressora_venda,
            num_vias_orcamento, tpo_formato_orcamento, num_impressora_orcamento,
            num_vias_pre_venda, tpo_formato_pre_venda, num_impressora_pre_venda,
            num_vias_consignado, tpo_formato_consignado, num_impressora_consignado,
            num_vias_os, tpo_formato_os, num_impressora_os,
            flg_caixalivre
        ) values (
            @NumCaixa, @Impressora1, @Impressora2, @Impressora3,
            @MargemEsquerda, @MargemDireita, @LarguraBobina, @TipoImpressao,
            @ImprimeSetorAuto, @ImpressaoPorSetor,
            @TemBalanca, @BalancaMarca, @BalancaPorta, @BalancaBaudRate,
            @BalancaDataBits, @BalancaStopBits, @BalancaParity, @BalancaHandshaking,
            @BalancaTimeout, @BalancaIntervalo, @BalancaQtdDigitos,
            @TimerSync, @TimerSyncProduto, @FocoPrincipal, @TpoEnvioWhatsapp,
            @ViasAbertura, @ViasSuprimento, @ViasSangria,
            @ViasFechamento, @ViasRecebimento, @ViasVenda,
            @FormatoAbertura, @FormatoSuprimento, @FormatoSangria,
            @FormatoFechamento, @FormatoRecebimento, @FormatoVenda,
            @ImpressoraAbertura, @ImpressoraSuprimento, @ImpressoraSangria,
            @ImpressoraFechamento, @ImpressoraRecebimento, @ImpressoraVenda,
            @ViasOrcamento, @FormatoOrcamento, @ImpressoraOrcamento,
            @ViasPreVenda, @FormatoPreVenda, @ImpressoraPreVenda,
            @ViasConsignado, @FormatoConsignado, @ImpressoraConsignado,
            @ViasOs, @FormatoOs, @ImpressoraOs,
            case when @SegundaTelaAtiva then 1 else 0 end
        )
        """;

    /// <summary>
    /// A missing factory throws ArgumentNullException here rather than at the first query.
    /// </summary>
    public ConfigMaquinaRepositorio(FabricaConexao fabrica)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
    }

    public async Task<ConfigMaquina> LerAsync(CancellationToken ct = default)
    {
        // await using disposes the connection when the method leaves, including when the query
        // throws or is cancelled.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // QueryFirstOrDefaultAsync yields null when the table has no row; the cancellation token
        // reaches the command through CommandDefinition.
        var cfg = await conexao.QueryFirstOrDefaultAsync<ConfigMaquina>(
            new CommandDefinition(SqlLer, cancellationToken: ct)).ConfigureAwait(false);

        // An empty table gives a freshly constructed ConfigMaquina instead of null, so callers
        // need no null check; its values come from the class's own initializers, not from the
        // coalesce defaults in SqlLer, since no row was read.
        return cfg ?? new ConfigMaquina();
    }

    /// <summary>
    /// Le sincrono.
    /// </summary>
    public ConfigMaquina Ler()
    {
        // Same query and empty-table fallback as LerAsync, on a blocking connection for callers
        // that cannot await; the using disposes it on return.
        using var conexao = _fabrica.Abrir();
        return conexao.QueryFirstOrDefault<ConfigMaquina>(SqlLer) ?? new ConfigMaquina();
    }

    public async Task GravarAsync(ConfigMaquina config, CancellationToken ct = default)
    {
        // A null config fails here, before any connection is opened.
        ArgumentNullException.ThrowIfNull(config);

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Atualiza a linha desta maquina; se nao existir, insere.
        var linhas = await conexao.ExecuteAsync(
            new CommandDefinition(SqlAtualizar, config, cancellationToken: ct)).ConfigureAwait(false);

        // ExecuteAsync returns the affected-row count; zero means the table had no row, as on a
        // first save. Example: on an empty table the update returns 0 and one insert follows; a
        // later save finds that row and stops after the update.
        if (linhas == 0)
        {
            // The same config object is the parameter source, so the inserted row holds exactly
            // the values the update would have written.
            await conexao.ExecuteAsync(
                new CommandDefinition(SqlInserir, config, cancellationToken: ct)).ConfigureAwait(false);
        }
    }
}
