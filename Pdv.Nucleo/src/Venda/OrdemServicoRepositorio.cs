/*
 * Keeps the local copy of service orders in PostgreSQL: one header row in tb_os and item rows in
 * tb_os_item, scoped to the company and store given at construction. GravarAsync validates an
 * order typed at the counter and writes it as unsent. MarcarEnviadaAsync later stores the ERP id
 * and sets the sent flag only if the row was not edited in the meantime. EspelharAsync writes
 * orders downloaded from the ERP as already-sent mirrors, and ExpurgarEspelhosEnviadosAsync
 * deletes mirrors whose ERP id left the latest download. Multi-statement writes run in one
 * transaction, and StatusLido normalizes the free-text status wherever it is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;

namespace Pdv.Nucleo.Venda;

// Leitura e escrita local das ordens de servico (tb_os / tb_os_item).
public sealed class OrdemServicoRepositorio
{
    // Marcadores de estado gravados em `status_os_interno`.
    public const string StatusEmAberto = "EM ABERTO";

    /// <summary>
    /// GravarAsync refuses to edit a header whose normalized status is this value, EspelharAsync
    /// keeps such a row rather than overwriting it, and the purge filter skips headers whose
    /// trimmed status is this text.
    /// </summary>
    public const string StatusFaturado = "FATURADO";

    /// <summary>
    /// GravarAsync refuses to edit a header whose normalized status is this value; the purge filter
    /// does not exclude cancelled mirrors.
    /// </summary>
    public const string StatusCancelado = "CANCELADO";

    /// <summary>
    /// Character limits passed to Cortar before text reaches tb_os or tb_os_item; longer input is
    /// cut, not rejected. LimiteEquipamento covers the header's device, make, model, serial and
    /// password fields and the item's device and model; LimiteStatus caps unrecognized status text
    /// in StatusLido.
    /// </summary>
    private const int LimiteObservacao = 5000;
    private const int LimiteTermo = 6000;
    private const int LimiteAcessorios = 200;
    private const int LimiteEquipamento = 100;
    private const int LimiteDefeito = 1000;
    private const int LimiteCodInterno = 50;
    private const int LimiteMarcaItem = 250;
    private const int LimiteDescricaoItem = 120;
    private const int LimiteEan = 15;
    private const int LimiteTextoItem = 5000;
    private const int LimiteCampoCurtoItem = 20;
    private const int LimiteStatus = 50;

    /// <summary>
    /// Each public method opens its own connection through this factory and disposes it before
    /// returning; no connection is kept between calls.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Company and store codes added to the header, list and purge filters and written on every
    /// inserted header and item.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    /// <summary>
    /// User code written into the cadastro and alteracao user columns of headers and items.
    /// </summary>
    private readonly int _codUsuario;

    // Espelho ja enviado, nao faturado, cujo id do ERP nao veio no ultimo
    // baixo e que nao divide esse id com outra OS local.
    private const string AlvoDoExpurgo =
        """
        from tb_os o
        where o.cod_empresa = @codEmpresa and o.cod_loja = @codLoja
          and coalesce(o.flg_enviado, false) = true
          and o.cod_os <> @codEmEdicao
          and coalesce(nullif(trim(o.status_os_interno), ''), 'EM ABERTO') <> 'FATURADO'
          and coalesce(o.cod_os_origem, 0) > 0
          and cast(o.cod_os_origem as bigint) <> all(@ids)
          and not exists (
              select 1
              from tb_os d
              where d.cod_empresa = o.cod_empresa and d.cod_loja = o.cod_loja
                and d.cod_os_origem = o.cod_os_origem
                and d.cod_os <> o.cod_os)
        """;

    /// <summary>
    /// Shared select for header reads. The left joins pull customer, seller, responsible person,
    /// status, warranty term and vehicle rows of the same company and store, so a missing reference
    /// yields empty text instead of dropping the order. Numbers are cast to bigint or numeric and
    /// null text is coalesced to empty so every column maps onto LinhaCapa. It ends without a where
    /// clause; DetalharAsync and ListarLocaisAsync append theirs. DescricaoVeiculo joins plate,
    /// make and model with ' | ' only when the vehicle row exists.
    /// </summary>
    private const string SqlCapa =
        """
        select cast(o.cod_os as bigint)                              as CodOs,
               cast(coalesce(o.cod_os_origem, 0) as bigint)          as CodOsErp,
               cast(coalesce(o.num_os, 0) as bigint)                 as NumOs,
               coalesce(o.status_os_interno, '')                     as Status,
               coalesce(o.flg_enviado, false)                        as Enviado,
               o.dta_inicio                                          as DataInicio,
               o.dta_termino                                         as DataTermino,
               cast(coalesce(o.cod_cliente, 0) as bigint)            as CodCliente,
               coalesce(c.des_nome, '')                              as NomeCliente,
               coalesce(c.num_cpf, '')                               as CpfCliente,
               cast(coalesce(o.cod_vendedor, 0) as bigint)           as CodVendedor,
               coalesce(vd.des_nome, '')                             as NomeVendedor,
               cast(coalesce(o.cod_funcionario, 0) as bigint)        as CodResponsavel,
               coalesce(f.des_nome, '')                              as NomeResponsavel,
               cast(coalesce(o.cod_status, 0) as bigint)             as CodStatus,
               coalesce(s.des_status, '')                            as DescricaoStatus,
               cast(coalesce(o.cod_termo_garantia, 0) as bigint)     as CodTermoGarantia,
               coalesce(t.des_descricao, '')                         as DescricaoTermoGarantia,
               coalesce(o.obs_termo_garantia, '')                    as TextoTermoGarantia,
               cast(coalesce(o.val_total, 0) as numeric)             as ValTotal,
               cast(coalesce(o.val_desconto, 0) as numeric)          as ValDesconto,
               cast(coalesce(o.val_acrescimo, 0) as numeric)         as ValAcrescimo,
               coalesce(o.acessorios, '')                            as Acessorios,
               coalesce(o.aparelho, '')                              as Aparelho,
               coalesce(o.defeito, '')                               as Defeito,
               coalesce(o.marca, '')                                 as Marca,
               coalesce(o.modelo, '')                                as Modelo,
               coalesce(o.serie, '')                                 as Serie,
               coalesce(o.senha, '')                                 as Senha,
               coalesce(o.observacao, '')                            as Observacao,
               coalesce(o.observacao_interna, '')                    as ObservacaoInterna,
               cast(coalesce(o.cod_veiculo, 0) as bigint)            as CodVeiculo,
               cast(coalesce(o.km, 0) as numeric)                    as Km,
               case when ve.id is null then ''
                    else coalesce(ve.des_placa, '') || ' | ' || coalesce(ve.des_marca, '')
                         || ' | ' || coalesce(ve.des_modelo, '')
               end                                                   as DescricaoVeiculo,
               o.dta_alteracao                                       as DtaAlteracao,
               o.dta_cadastro                                        as DtaCadastro,
               cast(coalesce(o.cod_usuario_cadastro, 0) as bigint)   as CodUsuarioCadastro,
               cast(coalesce(o.cod_usuario_alteracao, 0) as bigint)  as CodUsuarioAlteracao
        from tb_os o
        left join tb_pessoa c
          on c.cod_pessoa = o.cod_cliente
         and c.cod_empresa = o.cod_empresa and c.cod_loja = o.cod_loja
        left join tb_vendedor vd
          on vd.cod_vendedor = o.cod_vendedor
         and vd.cod_empresa = o.cod_empresa and vd.cod_loja = o.cod_loja
        left join tb_pessoa f
          on f.cod_pessoa = o.cod_funcionario
         and f.cod_empresa = o.cod_empresa and f.cod_loja = o.cod_loja
        left join tb_status s
          on s.cod_status = o.cod_status
         and s.cod_empresa = o.cod_empresa and s.cod_loja = o.cod_loja
        left join tb_termo_garantia t
          on t.cod_termo_garantia = o.cod_termo_garantia
         and t.cod_empresa = o.cod_empresa and t.cod_loja = o.cod_loja
        left join tb_veiculo ve
          on ve.id = o.cod_veiculo
         and ve.cod_empresa = o.cod_empresa and ve.cod_loja = o.cod_loja

        """;

    /// <summary>
    /// The codes are fixed for the instance's lifetime. Only the factory is checked for null, so
    /// zero or negative codes pass straight into the filters.
    /// </summary>
    public OrdemServicoRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja, int codUsuario)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _codUsuario = codUsuario;
    }

    /// <summary>
    /// Maps a branch code to the equipment layout: 2 gives Oficina, 4 gives Celular, 14 and 16 give
    /// Informatica, and any other value, zero included, gives Generico. Touches no database.
    /// </summary>
    public static EquipamentoOrdemServico EquipamentoDoRamo(int ramo)
        => ramo switch
        {
            2 => EquipamentoOrdemServico.Oficina,
            4 => EquipamentoOrdemServico.Celular,
            14 or 16
                => EquipamentoOrdemServico.Informatica,
            _ => EquipamentoOrdemServico.Generico
        };

    // Enquadra o texto bruto da coluna `status_os_interno` num destes tres:
    // vazio/ABERTO cai em EM ABERTO, FATURADA/FATURADO em FATURADO e
    // CANCELADA/CANCELADO em CANCELADO. Qualquer outro texto passa intacto,
    // truncado em 50.
    public static string StatusLido(string? bruto)
    {
        // trim + upper + sem acento.
        string valor = SemAcento((bruto ?? "").Trim()).ToUpperInvariant();
        // Input is trimmed and null becomes empty, so null, '' and '   ' all read as EM ABERTO, as
        // does 'aberto' in any letter case.
        if (valor.Length == 0 || valor == "ABERTO" || valor == StatusEmAberto)
        {
            return StatusEmAberto;
        }
        // ' faturada ' trims to 'faturada', upper-cases to 'FATURADA' and lands here, returning
        // FATURADO.
        if (valor == StatusFaturado || valor == "FATURADA")
        {
            return StatusFaturado;
        }
        if (valor == StatusCancelado || valor == "CANCELADA")
        {
            return StatusCancelado;
        }
        // Unmatched text comes back trimmed, upper-cased and without accents, then cut to 50
        // characters: 'Aguardando peça' returns as 'AGUARDANDO PECA'.
        return Cortar(valor, LimiteStatus);
    }

    /// <summary>
    /// Throws on the first broken rule and returns nothing, so a normal return means the order
    /// passed. GravarAsync calls it before opening any connection. A CodOsEmEdicao of zero means a
    /// new order, a positive one means an edit, and a negative one is refused.
    /// </summary>
    public static void Validar(OrdemServicoParaGravar o)
    {
        ArgumentNullException.ThrowIfNull(o);
        if (o.CodOsEmEdicao < 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(o), "Codigo da ordem de servico em edicao nao pode ser negativo.");
        }
        // A null or empty item list is refused here, which is what lets GravarAsync read
        // o.Itens[0] and sum the items without further checks.
        if (o.Itens == null || o.Itens.Count == 0)
        {
            throw new InvalidOperationException("Obrigatorio ter ao menos um item inserido!");
        }

        foreach (ItemOrdemServico item in o.Itens)
        {
            // A null entry and an item without a positive product code are both refused with the
            // same message.
            if (item == null || item.CodPlu <= 0L)
            {
                throw new InvalidOperationException("Produto não informado.");
            }
            if (item.Qtd <= 0M)
            {
                throw new InvalidOperationException("Quantidade do Item nao pode ser zero ou negativo");
            }
            // Quantity must have at most three decimals and must not exceed 99999999. For example,
            // 1.250 passes because rounding to three places leaves it equal, while 1.2504 rounds
            // to 1.250 and is refused.
            if (item.Qtd > 99999999M || decimal.Round(item.Qtd, 3) != item.Qtd)
            {
                throw new InvalidOperationException("Quantidade inválida. Use até três casas decimais e no máximo 99999999.");
            }
            if (item.ValUnitario < 0M)
            {
                throw new InvalidOperationException("Valor Unitario nao pode ser zero ou negativo");
            }
            // Only negative values are refused for unit price, apportioned discount, apportioned
            // addition and item discount; zero passes for each of them.
            if (item.ValDescontoRateio < 0M || item.ValAcrescimoRateio < 0M || item.ValDescontoItem < 0M)
            {
                throw new InvalidOperationException("Desconto e acréscimo não podem ser negativos.");
            }
            if (item.Total < 0M)
            {
                throw new InvalidOperationException("Valor Liquido nao pode ser negativo ou zerado");
            }
        }

        // Individual items may total zero, but the sum of item totals, rounded to 2 places by
        // RoundAbnt.Arredondar, must be positive. Two items of 0.00 give 0.00 and throw.
        decimal totalgeral = RoundAbnt.Arredondar(o.Itens.Sum((ItemOrdemServico i) => i.Total), 2);
        if (totalgeral <= 0M)
        {
            throw new InvalidOperationException("Total Liquido tem que ser Maior que zero!");
        }
    }

    /// <summary>
    /// Adjusts an item read back from tb_os_item so its apportioned amounts account for the
    /// subtotal stored at write time. When the rounded stored value already equals Total, the same
    /// instance is returned. Otherwise a copy is made with a with expression, and the input item is
    /// left unchanged.
    /// </summary>
    public static ItemOrdemServico PeloSubtotalGravado(ItemOrdemServico item, decimal subtotalGravado)
    {
        ArgumentNullException.ThrowIfNull(item);
        decimal alvo = RoundAbnt.Arredondar(subtotalGravado, 2);
        if (alvo == item.Total)
        {
            return item;
        }

        // The gap between the target and the liquid value net of the apportioned discount is
        // treated as an addition. Example: ValLiquidoItem 100.00, ValDescontoRateio 5.00 and a
        // stored subtotal of 97.00 give 97 - 95 = 2.00.
        decimal acrescimo = alvo - (item.ValLiquidoItem - item.ValDescontoRateio);
        // A zero or positive gap replaces ValAcrescimoRateio and keeps the apportioned discount as
        // it was.
        if (acrescimo >= 0M)
        {
            return item with { ValAcrescimoRateio = acrescimo };
        }

        // A negative gap becomes extra discount instead. With the same item and a subtotal of
        // 93.00, the gap is -2.00, so the addition drops to 0 and the discount grows from 5.00 to
        // 7.00.
        return item with
        {
            ValAcrescimoRateio = 0M,
            ValDescontoRateio = item.ValDescontoRateio - acrescimo,
        };
    }

    /// <summary>
    /// Reads the service-order flag of the given profile id. A missing profile row makes
    /// ExecuteScalarAsync return null, and a null column is coalesced in SQL, so both cases end as
    /// false. This query is not filtered by company or store.
    /// </summary>
    public async Task<bool> PermiteAsync(int perfil, CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<bool?>(
            new CommandDefinition(
                """
                select coalesce(bolpdvordemservico, false) from tb_perfil_usuario
                where id = @perfil
                """,
                new { perfil },
                cancellationToken: ct)).ConfigureAwait(false) ?? false;
    }

    /// <summary>
    /// Saves a counter-typed order and its items in one transaction and returns the local code, the
    /// ERP code and the ERP number. A new order takes its local code from tb_os_seq, with ERP code
    /// and number 0. An edit keeps its ERP code and number and reopens the order for sending. If
    /// anything throws before CommitAsync, the transaction is disposed without a commit, which
    /// rolls back every statement.
    /// </summary>
    public async Task<OrdemServicoGravada> GravarAsync(OrdemServicoParaGravar o, CancellationToken ct = default)
    {
        // Validation runs first, so a rejected order never opens a connection, and the Sum and
        // Itens[0] calls below always see a non-empty list.
        Validar(o);
        // One local timestamp serves as dta_alteracao and dta_cadastro for the header and every
        // item. MarcarEnviadaAsync later compares dta_alteracao with the value read before upload.
        DateTime agora = DateTime.Now;
        DateTime hoje = agora.Date;
        bool edicao = o.CodOsEmEdicao > 0L;
        // Header totals come only from the items, each sum rounded to 2 places.
        decimal totalvenda = RoundAbnt.Arredondar(o.Itens.Sum((ItemOrdemServico i) => i.Total), 2);
        decimal totaldesconto = RoundAbnt.Arredondar(
            o.Itens.Sum((ItemOrdemServico i) => i.ValDescontoRateio), 2);
        decimal totalacrescimo = RoundAbnt.Arredondar(
            o.Itens.Sum((ItemOrdemServico i) => i.ValAcrescimoRateio), 2);
        // The header's responsible person is taken from the first item alone; zero or negative
        // becomes null.
        long? codresponsavel = o.Itens[0].CodResponsavel > 0L ? o.Itens[0].CodResponsavel : null;
        // A missing start date falls back to today; both dates lose their time of day.
        DateTime dtainicio = (o.DataInicio ?? hoje).Date;
        DateTime? dtatermino = o.DataPrevisao?.Date;

        // One parameter object feeds the insert, the edit lookup and the update. References pass
        // through Codigo so absent ones become null, texts pass through Cortar, and zero or
        // negative km becomes 0. Status is always EM ABERTO.
        var capa = new
        {
            codCliente = Codigo(o.CodCliente),
            codVendedor = Codigo(o.CodVendedor),
            codStatus = Codigo(o.CodStatus),
            codTermo = Codigo(o.CodTermoGarantia),
            codResponsavel = codresponsavel,
            dtaInicio = dtainicio,
            dtaTermino = dtatermino,
            observacao = Cortar(o.Observacao, LimiteObservacao),
            observacaoInterna = Cortar(o.ObservacaoInterna, LimiteObservacao),
            acessorios = Cortar(o.Acessorios, LimiteAcessorios),
            aparelho = Cortar(o.Aparelho, LimiteEquipamento),
            defeito = Cortar(o.Defeito, LimiteDefeito),
            marca = Cortar(o.Marca, LimiteEquipamento),
            modelo = Cortar(o.Modelo, LimiteEquipamento),
            serie = Cortar(o.Serie, LimiteEquipamento),
            senha = Cortar(o.Senha, LimiteEquipamento),
            textoTermo = Cortar(o.TextoTermoGarantia, LimiteTermo),
            codVeiculo = Codigo(o.CodVeiculo),
            km = o.Km > 0M ? o.Km : 0M,
            valTotal = totalvenda,
            valDesconto = totaldesconto,
            valAcrescimo = totalacrescimo,
            agora,
            status = StatusEmAberto,
            codUsuario = _codUsuario,
            codEmpresa = _codEmpresa,
            codLoja = _codLoja,
            codOs = o.CodOsEmEdicao,
        };

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Header and items share this transaction; disposing it without a commit rolls everything
        // back.
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        long codOs;
        long codOsErp;
        long numOs;
        if (!edicao)
        {
            // The new header starts with cod_os_origem 0, num_os 0 and flg_enviado false, so
            // PendentesDeEnvioAsync counts it. obs_termo_garantia takes the registered text of the
            // chosen term of this company and store when one exists. Otherwise it keeps the typed
            // text, which also happens when no term code was given, because the subquery then
            // finds no row.
            codOs = await conexao.ExecuteScalarAsync<long>(
                new CommandDefinition(
                    """
                    insert into tb_os
                      (cod_os, cod_os_origem, observacao, observacao_interna,
                       dta_alteracao, dta_cadastro, dta_inicio, dta_termino, num_os,
                       cod_cliente, cod_usuario_alteracao, cod_usuario_cadastro, cod_empresa, cod_loja,
                       cod_status, cod_vendedor, val_total, cod_funcionario, val_acrescimo, val_desconto,
                       obs_termo_garantia, cod_termo_garantia, cod_veiculo,
                       acessorios, aparelho, defeito, marca, modelo, serie, senha, km,
                       status_os_interno, flg_enviado)
                    values
                      (nextval('tb_os_seq'), 0, @observacao, @observacaoInterna,
                       @agora, @agora, cast(@dtaInicio as timestamp), cast(@dtaTermino as timestamp), 0,
                       cast(@codCliente as bigint), @codUsuario, @codUsuario, @codEmpresa, @codLoja,
                       cast(@codStatus as bigint), cast(@codVendedor as bigint), @valTotal,
                       cast(@codResponsavel as bigint), @valAcrescimo, @valDesconto,
                       coalesce((select t.des_termo_garantia from tb_termo_garantia t
                                 where t.cod_termo_garantia = cast(@codTermo as bigint)
                                   and t.cod_empresa = @codEmpresa and t.cod_loja = @codLoja
                                 limit 1), @textoTermo),
                       cast(@codTermo as bigint), cast(@codVeiculo as bigint),
                       @acessorios, @aparelho, @defeito, @marca, @modelo, @serie, @senha, @km,
                       @status, false)
                    returning cod_os
                    """,
                    capa,
                    tx,
                    cancellationToken: ct)).ConfigureAwait(false);
            // No ERP code or number exists yet, so the returned OrdemServicoGravada carries zero
            // for both.
            codOsErp = 0L;
            numOs = 0L;
        }
        else
        {
            // for update locks the header row until commit, so no other transaction can change it
            // between this status check and the update below. A code absent from this company and
            // store throws.
            LinhaCapaEdicao? atual = await conexao.QuerySingleOrDefaultAsync<LinhaCapaEdicao>(
                new CommandDefinition(
                    """
                    select cast(cod_os as bigint)                   as CodOs,
                           cast(coalesce(cod_os_origem, 0) as bigint) as CodOsErp,
                           cast(coalesce(num_os, 0) as bigint)        as NumOs,
                           coalesce(status_os_interno, '')            as Status
                    from tb_os
                    where cod_os = @codOs
                      and cod_empresa = @codEmpresa and cod_loja = @codLoja
                    for update
                    """,
                    capa,
                    tx,
                    cancellationToken: ct)).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Ordem de serviço em edição não foi encontrada no banco local.");

            // The stored status is normalized before the comparison, so 'Faturada' or ' faturado '
            // also block the edit.
            string statusAtual = StatusLido(atual.Status);
            if (statusAtual == StatusFaturado)
            {
                throw new InvalidOperationException("Ordem de Serviço ja faturado");
            }
            if (statusAtual == StatusCancelado)
            {
                throw new InvalidOperationException("Ordem de Serviço cancelada não pode ser alterada.");
            }

            // The ERP code and number read here are returned and also stamped on the reinserted
            // items.
            codOs = atual.CodOs;
            codOsErp = atual.CodOsErp;
            numOs = atual.NumOs;
            // Rewrites every editable header column, puts the status back to EM ABERTO and sets
            // flg_enviado to false so the edited order is pending again. cod_os_origem, num_os,
            // dta_cadastro and cod_usuario_cadastro keep their stored values.
            int alterada = await conexao.ExecuteAsync(
                new CommandDefinition(
                    """
                    update tb_os
                    set observacao = @observacao,
                        observacao_interna = @observacaoInterna,
                        dta_alteracao = @agora,
                        dta_inicio = cast(@dtaInicio as timestamp),
                        dta_termino = cast(@dtaTermino as timestamp),
                        cod_cliente = cast(@codCliente as bigint),
                        cod_usuario_alteracao = @codUsuario,
                        cod_status = cast(@codStatus as bigint),
                        cod_vendedor = cast(@codVendedor as bigint),
                        val_total = @valTotal,
                        cod_funcionario = cast(@codResponsavel as bigint),
                        val_acrescimo = @valAcrescimo,
                        val_desconto = @valDesconto,
                        obs_termo_garantia = coalesce((select t.des_termo_garantia from tb_termo_garantia t
                                                       where t.cod_termo_garantia = cast(@codTermo as bigint)
                                                         and t.cod_empresa = @codEmpresa and t.cod_loja = @codLoja
                                                       limit 1), @textoTermo),
                        cod_termo_garantia = cast(@codTermo as bigint),
                        cod_veiculo = cast(@codVeiculo as bigint),
                        acessorios = @acessorios,
                        aparelho = @aparelho,
                        defeito = @defeito,
                        marca = @marca,
                        modelo = @modelo,
                        serie = @serie,
                        senha = @senha,
                        km = @km,
                        status_os_interno = @status,
                        flg_enviado = false
                    where cod_os = @codOs
                      and cod_empresa = @codEmpresa and cod_loja = @codLoja
                    """,
                    capa,
                    tx,
                    cancellationToken: ct)).ConfigureAwait(false);
            // The row is already locked, so any count other than exactly one updated row aborts
            // the whole transaction.
            if (alterada != 1)
            {
                throw new InvalidOperationException("A ordem de serviço mudou durante a edição e não foi alterada.");
            }

            // Old items are deleted and all current ones inserted again, so item ids change on
            // every edit. This delete matches on cod_os alone.
            await conexao.ExecuteAsync(
                new CommandDefinition("delete from tb_os_item where cod_os = @codOs", new { codOs }, tx, cancellationToken: ct)).ConfigureAwait(false);
        }

        // Items are inserted in list order with the header's ERP code, which is 0 for a new order.
        foreach (ItemOrdemServico item in o.Itens)
        {
            await InserirItemAsync(conexao, tx, codOs, codOsErp, agora, item, ct).ConfigureAwait(false);
        }

        // Commit happens only after the last item insert; a failing item leaves neither the header
        // nor the other items changed.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return new OrdemServicoGravada(codOs, codOsErp, numOs, edicao);
    }

    /// <summary>
    /// Counts headers of this company and store whose flg_enviado is false or null. This covers new
    /// orders, edited ones, and those whose send MarcarEnviadaAsync did not confirm.
    /// </summary>
    public async Task<int> PendentesDeEnvioAsync(CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<int>(
            new CommandDefinition(
                """
                select count(*)::int from tb_os
                where coalesce(flg_enviado, false) = false
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Same filter as PendentesDeEnvioAsync, returning local codes in ascending cod_os order. The
    /// list is materialized before the connection is disposed.
    /// </summary>
    public async Task<IReadOnlyList<long>> CodigosPendentesDeEnvioAsync(
        CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        IEnumerable<long> codigos = await conexao.QueryAsync<long>(
            new CommandDefinition(
                """
                select cast(cod_os as bigint) from tb_os
                where coalesce(flg_enviado, false) = false
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                order by cod_os
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);
        return codigos.ToList();
    }

    /// <summary>
    /// Loads one header with its items, or null when the code does not exist in this company and
    /// store. A zero or negative code throws before any connection is opened.
    /// </summary>
    public async Task<OrdemServicoDetalhe?> DetalharAsync(long codOs, CancellationToken ct = default)
    {
        if (codOs <= 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(codOs));
        }

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // SqlCapa plus a where clause on the local code and the instance's company and store.
        LinhaCapa? capa = await conexao.QueryFirstOrDefaultAsync<LinhaCapa>(
            new CommandDefinition(
                $"""
                {SqlCapa}
                where o.cod_os = @codOs
                  and o.cod_empresa = @codEmpresa and o.cod_loja = @codLoja
                """,
                new { codOs, codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);
        if (capa == null)
        {
            return null;
        }

        // Items are matched by cod_os alone and ordered by id. Product unit and type and the
        // responsible person's name come from left joins scoped to the instance's company and
        // store. Aliases match ItemOrdemServico's properties: val_desconto_capa reads as
        // ValDescontoRateio, and val_desconto, rounded to 2 places, as ValDescontoItem. This
        // mirrors how InserirItemAsync writes them.
        IEnumerable<ItemOrdemServico> itens = await conexao.QueryAsync<ItemOrdemServico>(
            new CommandDefinition(
                """
                select cast(i.cod_produto as bigint)                                   as CodPlu,
                       coalesce(i.cod_interno, '')                                      as CodInterno,
                       coalesce(i.cod_ean, '')                                          as CodEan,
                       coalesce(i.des_descricao_produto, '')                            as Descricao,
                       coalesce(i.des_marca, '')                                        as Marca,
                       cast(coalesce(i.qtd_item, 0) as numeric)                         as Qtd,
                       cast(coalesce(i.val_unitario, 0) as numeric)                     as ValUnitario,
                       cast(coalesce(i.val_custo, 0) as numeric)                        as ValCusto,
                       cast(coalesce(i.val_desconto_capa, 0) as numeric)                as ValDescontoRateio,
                       cast(coalesce(i.val_acrescimo, 0) as numeric)                    as ValAcrescimoRateio,
                       cast(coalesce(i.cod_funcionario, 0) as bigint)                   as CodResponsavel,
                       coalesce(i.des_problema, '')                                     as Problema,
                       coalesce(i.des_solucao, '')                                      as Solucao,
                       cast(i.id as bigint)                                             as CodItem,
                       coalesce(p.unidade, '')                                          as Unidade,
                       coalesce(p.tporegistro, '')                                      as TpoRegistro,
                       coalesce(f.des_nome, '')                                         as NomeResponsavel,
                       coalesce(i.des_observacao, '')                                   as DesObservacao,
                       coalesce(i.des_aparelho, '')                                     as DesAparelho,
                       coalesce(i.des_modelo, '')                                       as DesModelo,
                       coalesce(i.des_serie, '')                                        as DesSerie,
                       coalesce(i.des_senha, '')                                        as DesSenha,
                       coalesce(i.des_acessorios, '')                                   as DesAcessorios,
                       round(cast(coalesce(i.val_desconto, 0) as numeric), 2)           as ValDescontoItem
                from tb_os_item i
                left join tb_produto p
                  on p.cod_plu = i.cod_produto
                 and p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja
                left join tb_pessoa f
                  on f.cod_pessoa = i.cod_funcionario
                 and f.cod_empresa = @codEmpresa and f.cod_loja = @codLoja
                where i.cod_os = @codOs
                order by i.id
                """,
                new { codOs, codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);

        // The stored subtotal is read in a separate query, keyed by item id, and null subtotals
        // are kept as null so the loop below can skip them.
        Dictionary<long, decimal?> subtotaisGravados = (await conexao.QueryAsync<(long Id, decimal? Subtotal)>(
            new CommandDefinition(
                "select cast(id as bigint), cast(subtotal as numeric) from tb_os_item where cod_os = @codOs",
                new { codOs },
                cancellationToken: ct)).ConfigureAwait(false))
            .ToDictionary(static s => s.Id, static s => s.Subtotal);
        var itensReais = new List<ItemOrdemServico>();
        foreach (ItemOrdemServico item in itens)
        {
            // Items with a stored subtotal go through PeloSubtotalGravado, which moves any gap
            // into the apportioned addition or discount; items without one are returned as read.
            itensReais.Add(
                subtotaisGravados.TryGetValue(item.CodItem, out decimal? subtotal) && subtotal.HasValue
                    ? PeloSubtotalGravado(item, subtotal.GetValueOrDefault())
                    : item);
        }
        // The header becomes a summary with a normalized status. The audit dates and user codes,
        // which the summary lacks, are passed alongside it.
        return new OrdemServicoDetalhe(
            ConverterResumo(capa),
            itensReais,
            capa.DtaAlteracao,
            capa.DtaCadastro,
            capa.CodUsuarioCadastro,
            capa.CodUsuarioAlteracao);
    }

    /// <summary>
    /// Tells whether the local order, or any local header sharing its ERP code when that code is
    /// positive, carries FATURADO. Passing 0 for the ERP code limits the check to the local code.
    /// The match is on trimmed, upper-cased text equal to 'FATURADO', without StatusLido.
    /// </summary>
    public async Task<bool> TemMarcaFaturadoAsync(
        long codOs,
        long codOsErp,
        CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                """
                select exists (
                    select 1 from tb_os
                    where cod_empresa = @codEmpresa and cod_loja = @codLoja
                      and (cod_os = @codOs or (@codOsErp > 0 and cod_os_origem = @codOsErp))
                      and upper(trim(coalesce(status_os_interno, ''))) = 'FATURADO')
                """,
                new { codOs, codOsErp, codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);
    }

    // `numero` filtra por `num_os`; OS ainda sem num_os cai no fallback por
    // cod_os. Sem numero, lista so as OS em aberto no periodo de abertura.
    public async Task<IReadOnlyList<OrdemServicoResumo>> ListarLocaisAsync(
        FiltroOrdensServico f,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(f);
        // Parameters are added only for the conditions actually used, and the condition texts are
        // joined with and; company and store are always present.
        var parametros = new DynamicParameters();
        parametros.Add("codEmpresa", _codEmpresa);
        parametros.Add("codLoja", _codLoja);
        var condicoes = new List<string>
        {
            "o.cod_empresa = @codEmpresa",
            "o.cod_loja = @codLoja",
        };
        // A positive number matches the ERP number, or the local code for headers whose num_os is
        // 0 or null. With 57, a row with num_os 57 and a row with num_os 0 and cod_os 57 both
        // match. Status and date filters are skipped in this branch, so invoiced and cancelled
        // orders are found too.
        if (f.Numero is > 0L)
        {
            parametros.Add("numero", f.Numero.Value);
            condicoes.Add("(o.num_os = cast(@numero as bigint) or (coalesce(o.num_os, 0) = 0 and o.cod_os = cast(@numero as bigint)))");
        }
        else
        {
            // Without a number, only headers whose trimmed status is EM ABERTO, null or blank are
            // listed.
            condicoes.Add("coalesce(nullif(trim(o.status_os_interno), ''), 'EM ABERTO') = 'EM ABERTO'");
            // Dates are compared as whole days on dta_inicio, both ends inclusive, and either end
            // may be absent.
            if (f.Inicio is not null)
            {
                parametros.Add("inicio", f.Inicio.Value.Date);
                condicoes.Add("cast(o.dta_inicio as date) >= cast(@inicio as date)");
            }
            if (f.Fim is not null)
            {
                parametros.Add("fim", f.Fim.Value.Date);
                condicoes.Add("cast(o.dta_inicio as date) <= cast(@fim as date)");
            }
        }
        // Customer and vehicle filters apply in both branches; zero, negative and null values add
        // no condition.
        if (f.CodCliente is > 0L)
        {
            parametros.Add("codCliente", f.CodCliente.Value);
            condicoes.Add("o.cod_cliente = cast(@codCliente as bigint)");
        }
        if (f.CodVeiculo is > 0L)
        {
            parametros.Add("codVeiculo", f.CodVeiculo.Value);
            condicoes.Add("o.cod_veiculo = cast(@codVeiculo as bigint)");
        }

        // Values are bound as parameters, and only fixed condition texts are spliced into the SQL.
        // Results come newest start date first, with ties broken by the highest local code.
        string sql = $"""
            {SqlCapa}
            where {string.Join("\n  and ", condicoes)}
            order by o.dta_inicio desc, o.cod_os desc
            """;

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        IEnumerable<LinhaCapa> linhas = await conexao.QueryAsync<LinhaCapa>(
            new CommandDefinition(sql, parametros, cancellationToken: ct)).ConfigureAwait(false);
        // Each row becomes a summary with its status normalized by StatusLido.
        return linhas.Select(ConverterResumo).ToList();
    }

    /// <summary>
    /// Writes one order downloaded from the ERP as a sent local mirror and returns the local code
    /// that holds it. Local rows with the same ERP id are locked and inspected first. An unsent or
    /// invoiced row is left untouched and its code returned; otherwise the lowest such row is
    /// overwritten, or a new one inserted, with flg_enviado true. Header totals are copied from the
    /// download, not recomputed from items.
    /// </summary>
    public async Task<long> EspelharAsync(OrdemServicoEspelho e, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(e);
        // A missing or non-positive ERP id is refused before any database work.
        if (e.CodOsErp <= 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(e), "Id da ordem de servico no ERP e' obrigatorio.");
        }

        DateTime agora = DateTime.Now;
        // A null item list means the download carries no items, so existing local items stay. An
        // empty list means zero items and clears them. Null entries are dropped.
        List<ItemOrdemServico>? itens = e.Itens?.Where(i => i != null).ToList();
        long codOsErp = e.CodOsErp;
        // A zero or negative ERP number is stored as 0.
        long numOs = e.NumOs > 0L ? e.NumOs : 0L;
        // The downloaded status is normalized, so 'Faturada' is stored as FATURADO.
        string statusBaixado = StatusLido(e.Status);

        // Unlike GravarAsync, the warranty text is written as downloaded, without looking up the
        // registered term text.
        var capa = new
        {
            codOsErp,
            numOs,
            status = statusBaixado,
            dtaInicio = (e.DataInicio ?? agora).Date,
            dtaTermino = e.DataTermino?.Date,
            codCliente = Codigo(e.CodCliente),
            codVendedor = Codigo(e.CodVendedor),
            codStatus = Codigo(e.CodStatus),
            codTermo = Codigo(e.CodTermoGarantia),
            textoTermo = Cortar(e.TextoTermoGarantia, LimiteTermo),
            codResponsavel = Codigo(e.CodResponsavel),
            codVeiculo = Codigo(e.CodVeiculo),
            km = e.Km > 0M ? e.Km : 0M,
            valTotal = e.ValTotal,
            valDesconto = e.ValDesconto,
            valAcrescimo = e.ValAcrescimo,
            acessorios = Cortar(e.Acessorios, LimiteAcessorios),
            aparelho = Cortar(e.Aparelho, LimiteEquipamento),
            defeito = Cortar(e.Defeito, LimiteDefeito),
            marca = Cortar(e.Marca, LimiteEquipamento),
            modelo = Cortar(e.Modelo, LimiteEquipamento),
            serie = Cortar(e.Serie, LimiteEquipamento),
            senha = Cortar(e.Senha, LimiteEquipamento),
            observacao = Cortar(e.Observacao, LimiteObservacao),
            observacaoInterna = Cortar(e.ObservacaoInterna, LimiteObservacao),
            agora,
            codUsuario = _codUsuario,
            codEmpresa = _codEmpresa,
            codLoja = _codLoja,
        };

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Trava todas as OS locais ja vinculadas a este id do ERP. Uma ainda
        // nao enviada ou ja faturada prevalece sobre o baixo; senao a primeira
        // e reaproveitada, ou uma nova e inserida.
        var edicao = (await conexao.QueryAsync<LinhaEspelhoLocal>(
            new CommandDefinition(
                """
                select cast(cod_os as bigint)        as CodOs,
                       coalesce(flg_enviado, false)  as Enviado,
                       coalesce(status_os_interno, '') as Status
                from tb_os
                where cod_os_origem = @codOsErp
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                order by cod_os
                for update
                """,
                capa,
                tx,
                cancellationToken: ct)).ConfigureAwait(false)).AsList();
        // An unsent row takes precedence: the transaction commits with no change and that row's
        // code is returned, so a pending local edit survives the download.
        LinhaEspelhoLocal? original = edicao.FirstOrDefault(static l => !l.Enviado);
        // Failing that, an invoiced row wins the same way. Only when neither exists is a row
        // reused or a new one inserted.
        original ??= edicao.FirstOrDefault(static l => StatusLido(l.Status) == StatusFaturado);
        if (original is not null)
        {
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return original.CodOs;
        }

        // Every remaining row is sent and not invoiced; the one with the lowest cod_os is the
        // candidate for reuse.
        LinhaEspelhoLocal? reaproveitar = edicao.FirstOrDefault();
        // With two or more such rows and no items in the download, nothing is written and the
        // lowest code is returned. Count > 1 guarantees the first row exists for the ! access.
        if (edicao.Count > 1 && itens is null)
        {
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return reaproveitar!.CodOs;
        }
        // Existing items of the reused row are removed only when the download brings items; with a
        // null list the header is refreshed and its items kept.
        if (reaproveitar is not null && itens is not null)
        {
            await conexao.ExecuteAsync(
                new CommandDefinition(
                    "delete from tb_os_item where cod_os = @codOs",
                    new { codOs = reaproveitar.CodOs },
                    tx,
                    cancellationToken: ct)).ConfigureAwait(false);
        }

        long codOs;
        if (reaproveitar is not null)
        {
            codOs = reaproveitar.CodOs;
            // Overwrites the header with the downloaded values, num_os included, and sets
            // flg_enviado to true. The extra condition on cod_os_origem ties the update to the
            // locked row's ERP id. The parameter object repeats only the fields of capa that the
            // statement uses.
            int alterada = await conexao.ExecuteAsync(
                new CommandDefinition(
                    """
                    update tb_os
                    set num_os = @numOs,
                        observacao = @observacao,
                        observacao_interna = @observacaoInterna,
                        dta_alteracao = @agora,
                        dta_inicio = cast(@dtaInicio as timestamp),
                        dta_termino = cast(@dtaTermino as timestamp),
                        cod_cliente = cast(@codCliente as bigint),
                        cod_usuario_alteracao = @codUsuario,
                        cod_status = cast(@codStatus as bigint),
                        cod_vendedor = cast(@codVendedor as bigint),
                        val_total = @valTotal,
                        cod_funcionario = cast(@codResponsavel as bigint),
                        val_acrescimo = @valAcrescimo,
                        val_desconto = @valDesconto,
                        obs_termo_garantia = @textoTermo,
                        cod_termo_garantia = cast(@codTermo as bigint),
                        cod_veiculo = cast(@codVeiculo as bigint),
                        acessorios = @acessorios,
                        aparelho = @aparelho,
                        defeito = @defeito,
                        marca = @marca,
                        modelo = @modelo,
                        serie = @serie,
                        senha = @senha,
                        km = @km,
                        status_os_interno = @status,
                        flg_enviado = true
                    where cod_os = @codOs
                      and cod_os_origem = @codOsErp
                      and cod_empresa = @codEmpresa and cod_loja = @codLoja
                    """,
                    new
                    {
                        capa.numOs,
                        capa.observacao,
                        capa.observacaoInterna,
                        capa.agora,
                        capa.dtaInicio,
                        capa.dtaTermino,
                        capa.codCliente,
                        capa.codUsuario,
                        capa.codStatus,
                        capa.codVendedor,
                        capa.valTotal,
                        capa.codResponsavel,
                        capa.valAcrescimo,
                        capa.valDesconto,
                        capa.textoTermo,
                        capa.codTermo,
                        capa.codVeiculo,
                        capa.acessorios,
                        capa.aparelho,
                        capa.defeito,
                        capa.marca,
                        capa.modelo,
                        capa.serie,
                        capa.senha,
                        capa.km,
                        capa.status,
                        codOs,
                        capa.codOsErp,
                        capa.codEmpresa,
                        capa.codLoja,
                    },
                    tx,
                    cancellationToken: ct)).ConfigureAwait(false);
            // The row was locked above, so an update count other than one aborts the import and
            // also rolls back the item deletion.
            if (alterada != 1)
            {
                throw new InvalidOperationException("A ordem de serviço local mudou durante a importação e não foi atualizada.");
            }
        }
        else
        {
            // No local row had this ERP id, so a new header is inserted already marked as sent,
            // carrying the ERP id and number.
            codOs = await conexao.ExecuteScalarAsync<long>(
                new CommandDefinition(
                    """
                    insert into tb_os
                      (cod_os, cod_os_origem, observacao, observacao_interna,
                       dta_alteracao, dta_cadastro, dta_inicio, dta_termino, num_os,
                       cod_cliente, cod_usuario_alteracao, cod_usuario_cadastro, cod_empresa, cod_loja,
                       cod_status, cod_vendedor, val_total, cod_funcionario, val_acrescimo, val_desconto,
                       obs_termo_garantia, cod_termo_garantia, cod_veiculo,
                       acessorios, aparelho, defeito, marca, modelo, serie, senha, km,
                       status_os_interno, flg_enviado)
                    values
                      (nextval('tb_os_seq'), @codOsErp, @observacao, @observacaoInterna,
                       @agora, @agora, cast(@dtaInicio as timestamp), cast(@dtaTermino as timestamp), @numOs,
                       cast(@codCliente as bigint), @codUsuario, @codUsuario, @codEmpresa, @codLoja,
                       cast(@codStatus as bigint), cast(@codVendedor as bigint), @valTotal,
                       cast(@codResponsavel as bigint), @valAcrescimo, @valDesconto,
                       @textoTermo, cast(@codTermo as bigint), cast(@codVeiculo as bigint),
                       @acessorios, @aparelho, @defeito, @marca, @modelo, @serie, @senha, @km,
                       @status, true)
                    returning cod_os
                    """,
                    capa,
                    tx,
                    cancellationToken: ct)).ConfigureAwait(false);
        }

        // Items, when given, are inserted with the downloaded ERP id, whether the header was
        // reused or newly inserted.
        if (itens is not null)
        {
            foreach (ItemOrdemServico item in itens)
            {
                await InserirItemAsync(conexao, tx, codOs, e.CodOsErp, agora, item, ct).ConfigureAwait(false);
            }
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
        return codOs;
    }

    // Ids do ERP que `ExpurgarEspelhosEnviadosAsync` apagaria com o mesmo lote.
    public async Task<IReadOnlyList<long>> OrigensDoExpurgoAsync(
        IReadOnlyCollection<long> idsBaixados,
        long codEmEdicao = 0L,
        CancellationToken ct = default)
    {
        // Reads without a transaction or locks, so the list previews what a purge with the same
        // arguments would hit at this moment; rows can still change before
        // ExpurgarEspelhosEnviadosAsync runs.
        ArgumentNullException.ThrowIfNull(idsBaixados);
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // AlvoDoExpurgo begins at its from clause, so a select list is prefixed and an order by
        // appended, and distinct collapses repeated origins. The ids go in as an array for the <>
        // all test. An empty array makes that test true for every row, leaving the other
        // conditions to decide alone.
        IEnumerable<long> origens = await conexao.QueryAsync<long>(
            new CommandDefinition(
                "select distinct cast(o.cod_os_origem as bigint) " + AlvoDoExpurgo + " order by 1",
                new { codEmpresa = _codEmpresa, codLoja = _codLoja, codEmEdicao, ids = idsBaixados.ToArray() },
                cancellationToken: ct)).ConfigureAwait(false);
        return origens.ToList();
    }

    /// <summary>
    /// Deletes, in one transaction, the sent and not invoiced mirrors whose ERP id is absent from
    /// the latest download. It skips the order given as codEmEdicao and any origin shared by two
    /// local headers, and returns how many headers were removed.
    /// </summary>
    public async Task<int> ExpurgarEspelhosEnviadosAsync(
        IReadOnlyCollection<long> idsBaixados,
        long codEmEdicao = 0L,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(idsBaixados);
        // The ids are copied to an array for the SQL parameter. An empty collection selects every
        // sent mirror that passes the other conditions.
        long[] ids = [.. idsBaixados];

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        // for update of o locks only the chosen tb_os rows, not those probed by the not exists
        // subquery, and they stay locked until commit.
        IEnumerable<long> candidatos = await conexao.QueryAsync<long>(
            new CommandDefinition(
                "select cast(o.cod_os as bigint) " + AlvoDoExpurgo + " for update of o",
                new { codEmpresa = _codEmpresa, codLoja = _codLoja, codEmEdicao, ids },
                tx,
                cancellationToken: ct)).ConfigureAwait(false);
        long[] alvo = [.. candidatos];
        // With no candidates, nothing is deleted, the empty transaction is committed and 0 is
        // returned.
        if (alvo.Length > 0)
        {
            // Items go first, matched by cod_os alone, so no tb_os_item row is left for a removed
            // header. Headers are then deleted with the company and store check repeated.
            await conexao.ExecuteAsync(
                new CommandDefinition("delete from tb_os_item where cod_os = any(@alvo)", new { alvo }, tx, cancellationToken: ct)).ConfigureAwait(false);
            await conexao.ExecuteAsync(
                new CommandDefinition(
                    """
                    delete from tb_os
                    where cod_os = any(@alvo)
                      and cod_empresa = @codEmpresa and cod_loja = @codLoja
                    """,
                    new { alvo, codEmpresa = _codEmpresa, codLoja = _codLoja },
                    tx,
                    cancellationToken: ct)).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
        // The count is of headers selected, not of item rows deleted.
        return alvo.Length;
    }

    /// <summary>
    /// Records the upload result on one local order and returns whether it ended marked as sent. It
    /// stores the ERP id and, when positive, the ERP number. flg_enviado becomes true only if
    /// dta_alteracao still equals the timestamp the caller read before sending. Example: read at
    /// 10:00, then edited by GravarAsync at 10:05, so the flag stays false and the order remains
    /// pending.
    /// </summary>
    public async Task<bool> MarcarEnviadaAsync(
        long codOs,
        long codOsErp,
        long numOs,
        DateTime dtaAlteracaoLida,
        CancellationToken ct = default)
    {
        if (codOs <= 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(codOs));
        }
        if (codOsErp <= 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(codOsErp), "Id da ordem de servico no ERP e' obrigatorio.");
        }

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        // The ERP id and number are written even when the flag ends false. returning flg_enviado
        // gives back the flag just written, and no matching row gives null.
        bool? marcada = await conexao.ExecuteScalarAsync<bool?>(
            new CommandDefinition(
                """
                update tb_os
                set cod_os_origem = @codOsErp,
                    num_os = case when @numOs > 0 then @numOs else num_os end,
                    flg_enviado = (dta_alteracao is not distinct from cast(@dtaAlteracaoLida as timestamp))
                where cod_os = @codOs
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                returning flg_enviado
                """,
                new { codOs, codOsErp, numOs, dtaAlteracaoLida, codEmpresa = _codEmpresa, codLoja = _codLoja },
                tx,
                cancellationToken: ct)).ConfigureAwait(false);
        // Items are updated only when the header row existed in this company and store.
        if (marcada is not null)
        {
            // Item ganha a referencia do ERP, qualquer que seja o flag da capa.
            await conexao.ExecuteAsync(
                new CommandDefinition(
                    "update tb_os_item set cod_os_origem = @codOsErp where cod_os = @codOs",
                    new { codOs, codOsErp },
                    tx,
                    cancellationToken: ct)).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
        // A header that does not exist in this company and store returns false.
        return marcada ?? false;
    }

    /// <summary>
    /// Lists this store's statuses sorted by description, then by code.
    /// </summary>
    public async Task<IReadOnlyList<StatusOrdemServico>> StatusAsync(CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        IEnumerable<StatusOrdemServico> lista = await conexao.QueryAsync<StatusOrdemServico>(
            new CommandDefinition(
                """
                select cast(cod_status as bigint) as CodStatus,
                       coalesce(des_status, '')   as Descricao
                from tb_status
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                order by des_status, cod_status
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);
        return lista.ToList();
    }

    /// <summary>
    /// Lists this store's warranty terms with their full text, the same column GravarAsync copies
    /// into obs_termo_garantia when a term is chosen.
    /// </summary>
    public async Task<IReadOnlyList<TermoGarantiaOrdemServico>> TermosGarantiaAsync(CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        IEnumerable<TermoGarantiaOrdemServico> lista = await conexao.QueryAsync<TermoGarantiaOrdemServico>(
            new CommandDefinition(
                """
                select cast(cod_termo_garantia as bigint)  as CodTermoGarantia,
                       coalesce(des_descricao, '')         as Descricao,
                       coalesce(des_termo_garantia, '')    as Texto
                from tb_termo_garantia
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                order by des_descricao, cod_termo_garantia
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);
        return lista.ToList();
    }

    // Funcionarios (FN) por nome, fantasia ou CPF; o CPF casa mascarado e
    // tambem so pelos digitos (`BuscaDeCliente.Documento`).
    public async Task<IReadOnlyList<ResponsavelOrdemServico>> ResponsaveisAsync(
        string? texto = "",
        CancellationToken ct = default)
    {
        // Spaces become % wildcards, so the words must appear in order but need not be adjacent:
        // 'joao silva' becomes 'JOAO%SILVA', and wrapped as '%JOAO%SILVA%' it matches 'JOAO DA
        // SILVA'. Null or empty text gives '%%', which lists every FN person of the store.
        string chave = (texto ?? "").Trim().ToUpperInvariant().Replace(' ', '%');
        // The document key comes from BuscaDeCliente.Documento. An empty result switches off the
        // comparison against the stored CPF with its non-alphanumeric characters stripped.
        string documento = BuscaDeCliente.Documento(texto);
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Matching is case-insensitive through upper on both sides, and accents are not removed.
        // Names starting with the key sort first because desc places true before false; ties are
        // ordered by name and then code.
        IEnumerable<ResponsavelOrdemServico> lista = await conexao.QueryAsync<ResponsavelOrdemServico>(
            new CommandDefinition(
                """
                select cast(p.cod_pessoa as bigint)  as CodPessoa,
                       coalesce(p.des_nome, '')      as Nome,
                       coalesce(p.num_cpf, '')       as Cpf,
                       coalesce(p.des_fantasia, '')  as Fantasia
                from tb_pessoa p
                where p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja
                  and p.tpo_parceiro = 'FN'
                  and (upper(coalesce(p.des_nome, '')) like @like
                       or upper(coalesce(p.num_cpf, '')) like @like
                       or upper(coalesce(p.des_fantasia, '')) like @like
                       or (@documento <> ''
                           and regexp_replace(upper(coalesce(p.num_cpf, '')), '[^0-9A-Z]', '', 'g') like @filtroDocumento))
                order by upper(coalesce(p.des_nome, '')) like @prefixo desc, p.des_nome, p.cod_pessoa
                """,
                new
                {
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    like = "%" + chave + "%",
                    prefixo = chave + "%",
                    documento,
                    filtroDocumento = "%" + documento + "%",
                },
                cancellationToken: ct)).ConfigureAwait(false);
        return lista.ToList();
    }

    // Responsavel sem codigo grava null em `cod_funcionario`.
    private async Task InserirItemAsync(
        System.Data.IDbConnection conexao,
        System.Data.IDbTransaction? tx,
        long codOs,
        long codOsErp,
        DateTime agora,
        ItemOrdemServico item,
        CancellationToken ct)
    {
        // Inserts one item in the caller's transaction, with a new id from tb_os_item_seq and the
        // same timestamp as its header. subtotal stores item.Total, which DetalharAsync later
        // feeds to PeloSubtotalGravado. val_desconto receives the item discount and
        // val_desconto_capa the apportioned one. Internal code, make, description and EAN are
        // trimmed before cutting; the free texts are only cut.
        await conexao.ExecuteAsync(
            new CommandDefinition(
                """
                insert into tb_os_item
                  (id, cod_interno, des_marca, des_observacao, des_problema, des_solucao,
                   des_descricao_produto, dta_alteracao, dta_cadastro, cod_ean, qtd_item, subtotal,
                   val_acrescimo, val_custo, val_desconto, val_unitario, cod_usuario_alteracao,
                   cod_usuario_cadastro, cod_empresa, cod_loja, cod_os, cod_os_origem, cod_produto,
                   cod_funcionario, val_desconto_capa, des_acessorios, des_aparelho, des_modelo,
                   des_senha, des_serie)
                values
                  (nextval('tb_os_item_seq'), @codInterno, @marca, @desObservacao, @problema, @solucao,
                   @descricao, @agora, @agora, @codEan, @qtd, @subtotal,
                   @valAcrescimo, @valCusto, @valDescontoItem, @valUnitario, @codUsuario,
                   @codUsuario, @codEmpresa, @codLoja, @codOs, @codOsErp, @codProduto,
                   cast(@codResponsavel as bigint), @valDesconto, @desAcessorios, @desAparelho, @desModelo,
                   @desSenha, @desSerie)
                """,
                new
                {
                    codInterno = Cortar((item.CodInterno ?? "").Trim(), LimiteCodInterno),
                    marca = Cortar((item.Marca ?? "").Trim(), LimiteMarcaItem),
                    problema = Cortar(item.Problema, LimiteTextoItem),
                    solucao = Cortar(item.Solucao, LimiteTextoItem),
                    descricao = Cortar((item.Descricao ?? "").Trim(), LimiteDescricaoItem),
                    agora,
                    codEan = Cortar((item.CodEan ?? "").Trim(), LimiteEan),
                    qtd = item.Qtd,
                    subtotal = item.Total,
                    valAcrescimo = item.ValAcrescimoRateio,
                    valCusto = item.ValCusto,
                    valDescontoItem = item.ValDescontoItem,
                    valUnitario = item.ValUnitario,
                    codUsuario = _codUsuario,
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    codOs,
                    codOsErp,
                    codProduto = item.CodPlu,
                    codResponsavel = item.CodResponsavel > 0L ? item.CodResponsavel : (long?)null,
                    valDesconto = item.ValDescontoRateio,
                    desObservacao = Cortar(item.DesObservacao, LimiteTextoItem),
                    desAcessorios = Cortar(item.DesAcessorios, LimiteCampoCurtoItem),
                    desAparelho = Cortar(item.DesAparelho, LimiteEquipamento),
                    desModelo = Cortar(item.DesModelo, LimiteEquipamento),
                    desSenha = Cortar(item.DesSenha, LimiteCampoCurtoItem),
                    desSerie = Cortar(item.DesSerie, LimiteCampoCurtoItem),
                },
                tx,
                cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Zero, negative and null codes all become null, so an absent reference is stored as NULL
    /// rather than 0: 0 and -3 give null, and 12 gives 12.
    /// </summary>
    private static long? Codigo(long? codigo)
        => codigo is > 0L ? codigo : null;

    private static string Cortar(string? texto, int limite)
    {
        string valor = texto ?? "";
        // Null becomes empty, and longer text keeps its first limite characters, so 'abcdefg' with
        // limite 5 gives 'abcde'.
        return valor.Length <= limite ? valor : valor[..limite];
    }

    private static string SemAcento(string texto)
    {
        // FormD splits a letter such as 'ç' into a base letter and a combining mark. Dropping the
        // marks leaves 'c', and FormC recomposes what remains, so 'Peça' becomes 'Peca'.
        string normalizado = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalizado.Length);
        foreach (char c in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Status goes through StatusLido here, so lists and details show one of the three fixed states
    /// or the normalized free text. The audit fields are not carried into the summary.
    /// </summary>
    private static OrdemServicoResumo ConverterResumo(LinhaCapa l)
        => new OrdemServicoResumo(
            l.CodOs, l.CodOsErp, l.NumOs, StatusLido(l.Status), l.Enviado,
            l.DataInicio, l.DataTermino,
            l.CodCliente, l.NomeCliente, l.CpfCliente, l.CodVendedor, l.NomeVendedor,
            l.CodResponsavel, l.NomeResponsavel, l.CodStatus, l.DescricaoStatus,
            l.CodTermoGarantia, l.DescricaoTermoGarantia, l.TextoTermoGarantia,
            l.ValTotal, l.ValDesconto, l.ValAcrescimo,
            l.Acessorios, l.Aparelho, l.Defeito, l.Marca, l.Modelo, l.Serie, l.Senha,
            l.Observacao, l.ObservacaoInterna, l.CodVeiculo, l.Km, l.DescricaoVeiculo);

    // Linha lida por `SqlCapa`.
    private sealed class LinhaCapa
    {
        /// <summary>
        /// Property names match the column aliases in SqlCapa, which is how Dapper fills them;
        /// renaming one side alone leaves the property at its default.
        /// </summary>
        public long CodOs { get; init; }
        public long CodOsErp { get; init; }
        public long NumOs { get; init; }
        public string Status { get; init; } = "";
        public bool Enviado { get; init; }
        public DateTime DataInicio { get; init; }
        public DateTime? DataTermino { get; init; }
        public long CodCliente { get; init; }
        public string NomeCliente { get; init; } = "";
        public string CpfCliente { get; init; } = "";
        public long CodVendedor { get; init; }
        public string NomeVendedor { get; init; } = "";
        public long CodResponsavel { get; init; }
        public string NomeResponsavel { get; init; } = "";
        public long CodStatus { get; init; }
        public string DescricaoStatus { get; init; } = "";
        public long CodTermoGarantia { get; init; }
        public string DescricaoTermoGarantia { get; init; } = "";
        public string TextoTermoGarantia { get; init; } = "";
        public decimal ValTotal { get; init; }
        public decimal ValDesconto { get; init; }
        public decimal ValAcrescimo { get; init; }
        public string Acessorios { get; init; } = "";
        public string Aparelho { get; init; } = "";
        public string Defeito { get; init; } = "";
        public string Marca { get; init; } = "";
        public string Modelo { get; init; } = "";
        public string Serie { get; init; } = "";
        public string Senha { get; init; } = "";
        public string Observacao { get; init; } = "";
        public string ObservacaoInterna { get; init; } = "";
        public long CodVeiculo { get; init; }
        public decimal Km { get; init; }
        public string DescricaoVeiculo { get; init; } = "";
        public DateTime DtaAlteracao { get; init; }
        public DateTime DtaCadastro { get; init; }
        public long CodUsuarioCadastro { get; init; }
        public long CodUsuarioAlteracao { get; init; }
    }

    /// <summary>
    /// Only what the edit path needs from the locked header: the identifiers to keep and the status
    /// to check.
    /// </summary>
    private sealed class LinhaCapaEdicao
    {
        public long CodOs { get; init; }
        public long CodOsErp { get; init; }
        public long NumOs { get; init; }
        public string Status { get; init; } = "";
    }

    /// <summary>
    /// One local header linked to a downloaded ERP id, with just enough to decide in EspelharAsync
    /// which row wins.
    /// </summary>
    private sealed class LinhaEspelhoLocal
    {
        public long CodOs { get; init; }
        public bool Enviado { get; init; }
        public string Status { get; init; } = "";
    }
}
