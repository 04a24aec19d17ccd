/*
 * Records a product return at one terminal inside a single database transaction, as one of three
 * operation kinds: Troca, Haver or Sangria. RegistrarAsync first runs the static Validar checks.
 * It then locks the terminal row in tb_pdv to read its two counters and derives the next voucher
 * number through GerarNumeroVoucherF9 and the next coupon number. For Sangria it also checks the
 * drawer balance through SqlSaldoGaveta and ValidarSaldoDaGaveta. It then inserts the
 * type-specific rows, a tb_venda history row pointing at one of them and one tb_venda_item per
 * returned item, and writes both counters back before committing.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Grava a devolucao em uma unica transacao: comprovante/haver ou movimento de sangria,
/// venda de historico com seus itens e contadores do terminal.
/// </summary>
public sealed class TrocaRepositorio
{
    /// <summary>
    /// Source of the connection opened at the start of each RegistrarAsync call; the constructor
    /// rejects null for it.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Company, store, terminal and user codes are given once at construction, and every query and
    /// insert of a call is scoped to them. The user code is written as both creator and last editor
    /// of each new row.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly int _numCaixa;
    private readonly int _codUsuario;

    public TrocaRepositorio(
        FabricaConexao fabrica,
        int codEmpresa,
        int codLoja,
        int numCaixa,
        int codUsuario)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
        _codUsuario = codUsuario;
    }

    /// <summary>
    /// Returns the sale code, both numbers taken from the terminal, the rounded total and the ids
    /// of the type-specific rows that were created, left null for the others. Troca fills only
    /// idComprovanteTroca, Haver only idHaver, and Sangria both idComprovanteTroca and
    /// idMovimentoCaixa.
    /// </summary>
    public async Task<TrocaRegistrada> RegistrarAsync(
        TrocaParaRegistrar entrada,
        CancellationToken ct = default)
    {
        // Runs before any connection is opened, so invalid input never reaches the database. It
        // also guarantees the CodCliente and CodFormaPagamento values dereferenced with ! further
        // down for Haver and Sangria.
        Validar(entrada);

        var motivo = entrada.Motivo.Trim();
        // The same rounded total goes into every record of the operation: voucher or credit value,
        // cash movement, sale total and payment total.
        var valorTotal = CalcularValorTotal(entrada.Itens);
        // One local clock reading is shared by all timestamps of the operation; hoje, its date
        // part, goes only into the item rows' sale date.
        var agora = DateTime.Now;
        var hoje = agora.Date;

        // If any later step throws, CommitAsync is never reached and the transaction is disposed
        // uncommitted, so the counters, inserts and items are kept or lost together.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        // FOR UPDATE locks this terminal row until the transaction ends, so two returns on the
        // same terminal cannot read the same counters and hand out equal numbers. Nulls become 0
        // and are cast to bigint to map onto the long properties of ContadoresPdv.
        // QuerySingleOrDefault returns null when no row matches and throws if several do.
        var contadores = await conexao.QuerySingleOrDefaultAsync<ContadoresPdv>(
            new CommandDefinition(
                """
                select cast(coalesce(num_ultimo_cupom_troca, 0) as bigint) as UltimoCupomTroca,
                       cast(coalesce(num_ultimo_cupom, 0) as bigint)       as UltimoCupom
                from tb_pdv
                where cod_empresa = @codEmpresa
                  and cod_loja = @codLoja
                  and num_pdv = @numCaixa
                for update
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                transaction: tx,
                cancellationToken: ct))
            .ConfigureAwait(false);
        // A missing terminal row stops the operation before anything is inserted.
        if (contadores == null)
        {
            throw new InvalidOperationException(
                "tb_pdv do terminal nao foi encontrado para registrar a troca.");
        }

        // Built from the locked value read above; the result is written back to the same row at
        // the end. A non-positive terminal number makes this call throw.
        var numCupomTroca = GerarNumeroVoucherF9(_numCaixa, contadores.UltimoCupomTroca);
        // checked makes an increment past long.MaxValue raise OverflowException instead of
        // wrapping; the test below rejects any non-positive result, e.g. a stored counter of -1
        // gives 0 and throws.
        var numCupom = checked(contadores.UltimoCupom + 1L);
        if (numCupom <= 0)
        {
            throw new InvalidOperationException("Nao foi possivel gerar o numero do cupom da troca.");
        }

        // For Sangria the balance of the chosen payment form must cover the total before anything
        // is written. Example: a total of 120.00 against a balance of 100.00 throws here and the
        // transaction is discarded.
        if (entrada.Tipo == TipoOperacaoTroca.Sangria)
        {
            var saldo = await conexao.QuerySingleOrDefaultAsync<SaldoGaveta>(
                new CommandDefinition(
                    SqlSaldoGaveta,
                    new
                    {
                        codEmpresa = _codEmpresa,
                        codLoja = _codLoja,
                        numCaixa = _numCaixa,
                        codUsuario = _codUsuario,
                        codFormaPagamento = entrada.CodFormaPagamento!.Value,
                    },
                    transaction: tx,
                    cancellationToken: ct))
                .ConfigureAwait(false);
            // The balance query selects from the latest ABERTURA row of this terminal, so with no
            // opening it returns no row and Dapper gives null.
            if (saldo == null)
            {
                throw new InvalidOperationException(
                    "Nao foi encontrada a abertura do caixa para conferir o saldo da sangria.");
            }

            ValidarSaldoDaGaveta(valorTotal, saldo.Valor);
        }

        // Each id stays null unless its insert runs below; the switch that builds referencia
        // relies on the one for the current type having been set.
        long? idComprovanteTroca = null;
        long? idHaver = null;
        long? idMovimentoCaixa = null;
        // Troca and Sangria both get a voucher row numbered with numCupomTroca; for Sangria the
        // motive is stored with a fixed prefix.
        if (entrada.Tipo is TipoOperacaoTroca.Troca or TipoOperacaoTroca.Sangria)
        {
            var obsComprovante = entrada.Tipo == TipoOperacaoTroca.Sangria
                ? "TROCA F9 - SANGRIA: " + motivo
                : motivo;
            // bolquitado comes from BolQuitadoDoComprovante and is true only for Sangria. A
            // missing client is stored as 0, since Troca does not require one.
            idComprovanteTroca = await conexao.ExecuteScalarAsync<long>(
                new CommandDefinition(
                    """
                    insert into tb_comprovante_troca
                      (id, dta_cadastro, dta_alteracao, num_caixa, num_cupom,
                       cod_usuario_alteracao, cod_usuario_cadastro, cod_empresa, cod_loja,
                       bolquitado, cod_cliente, des_motivo, val_cupom, flg_enviado)
                    values
                      (nextval('tb_comprovante_troca_seq'), @agora, @agora, @numCaixa,
                       @numCupomTroca, @codUsuario, @codUsuario, @codEmpresa, @codLoja,
                       @bolQuitado, @codCliente, @motivoComprovante, @valorTotal, false)
                    returning id
                    """,
                    new
                    {
                        agora,
                        numCaixa = _numCaixa,
                        numCupomTroca,
                        codUsuario = _codUsuario,
                        codEmpresa = _codEmpresa,
                        codLoja = _codLoja,
                        bolQuitado = BolQuitadoDoComprovante(entrada.Tipo),
                        codCliente = entrada.CodCliente ?? 0,
                        motivoComprovante = obsComprovante,
                        valorTotal,
                    },
                    transaction: tx,
                    cancellationToken: ct))
                .ConfigureAwait(false);
        }

        // Haver writes a customer credit entry with type ENTRADA instead of a voucher, taking its
        // id from the tb_comprovante_troca_seq sequence. Validar has already ensured a positive
        // client code for this type.
        if (entrada.Tipo == TipoOperacaoTroca.Haver)
        {
            idHaver = await conexao.ExecuteScalarAsync<long>(
                new CommandDefinition(
                    """
                    insert into tb_haver_cliente
                      (id, des_motivo, des_tipo, dta_alteracao, dta_cadastro, val_haver,
                       cod_cliente, cod_empresa, cod_loja, cod_usuario_alteracao,
                       flg_enviado, cod_usuario_cadastro)
                    values
                      (nextval('tb_comprovante_troca_seq'), @motivo, 'ENTRADA', @agora,
                       @agora, @valorTotal, @codCliente, @codEmpresa, @codLoja,
                       @codUsuario, false, @codUsuario)
                    returning id
                    """,
                    new
                    {
                        motivo,
                        agora,
                        valorTotal,
                        codCliente = entrada.CodCliente!.Value,
                        codEmpresa = _codEmpresa,
                        codLoja = _codLoja,
                        codUsuario = _codUsuario,
                    },
                    transaction: tx,
                    cancellationToken: ct))
                .ConfigureAwait(false);
        }

        // The movement row is typed SANGRIA, so later runs of SqlSaldoGaveta subtract it from this
        // user's balance in this payment form.
        if (entrada.Tipo == TipoOperacaoTroca.Sangria)
        {
            idMovimentoCaixa = await conexao.ExecuteScalarAsync<long>(
                new CommandDefinition(
                    """
                    insert into tb_movimento_caixa
                      (id, flg_enviado, dta_cadastro, dta_alteracao, des_motivo,
                       dta_movimentacao, num_caixa, tpo_registro, val_total,
                       cod_usuario_alteracao, cod_usuario_cadastro,
                       cod_empresa, cod_forma_pagamento, cod_loja)
                    values
                      (nextval('tb_mov_caixa_seq'), false, @agora, @agora, @motivo,
                       @agora, @numCaixa, 'SANGRIA', @valorTotal,
                       @codUsuario, @codUsuario, @codEmpresa, @codFormaPagamento, @codLoja)
                    returning id
                    """,
                    new
                    {
                        agora,
                        motivo,
                        numCaixa = _numCaixa,
                        valorTotal,
                        codUsuario = _codUsuario,
                        codEmpresa = _codEmpresa,
                        codFormaPagamento = entrada.CodFormaPagamento,
                        codLoja = _codLoja,
                    },
                    transaction: tx,
                    cancellationToken: ct))
                .ConfigureAwait(false);
        }

        // The voucher number is stored as text in obs_interno. It is computed for every type,
        // including Haver, whose own row holds no voucher number.
        var associacaoVoucher = CriarAssociacaoVoucher(numCupomTroca);
        var nomeOperacao = NomeDaOperacao(entrada.Tipo);
        // Example: terminal 3, coupon 58 and Troca with motive "defeito" give "Caixa:3 - Cupom:58
        // TROCA: defeito".
        var obsVenda = $"Caixa:{_numCaixa} - Cupom:{numCupom}   {nomeOperacao}: {motivo}";
        // id_interno receives the id of the type-specific row: the voucher for Troca, the credit
        // for Haver and the cash movement (not the voucher) for Sangria. The 0 branch cannot be
        // reached once Validar has accepted the type.
        var referencia = entrada.Tipo switch
        {
            TipoOperacaoTroca.Troca => idComprovanteTroca!.Value,
            TipoOperacaoTroca.Haver => idHaver!.Value,
            TipoOperacaoTroca.Sangria => idMovimentoCaixa!.Value,
            _ => 0L,
        };
        // Per-item discount and surcharge totals for the sale header, summed without rounding; the
        // surcharge sum is written into val_frete.
        var valTotalDesconto = entrada.Itens.Sum(i => i.ValDescontoVenda);
        var valTotalAcrescimo = entrada.Itens.Sum(i => i.ValAcrescimoVenda);
        // Creates the history sale row with the cancel flag false and the cupom flag true. The
        // total is also stored as the payment total, with zero change, and most address and fiscal
        // text columns are left empty. Returns the generated cod_venda, which every item row
        // references.
        var codVenda = await conexao.ExecuteScalarAsync<long>(
            new CommandDefinition(
                """
                insert into tb_venda
                  (cod_venda, dta_cadastro, dta_alteracao, des_bairro, des_complemento,
                   des_endereco, obs_venda, obs_interno, dta_venda, flg_cancelado, flg_nfe,
                   num_cpf, num_cep, num_endereco, num_rg, tpo_pessoa, tpo_venda,
                   val_desconto, val_frete, val_total, cod_cidade, cod_cliente,
                   cod_usuario_alteracao, cod_usuario_cadastro, cod_empresa, cod_loja,
                   cod_vendedor, num_nfce, des_chave_nfce, des_protocolo_nfce,
                   des_status_nfce, flg_consulmidor_final, val_aliq_interestadual,
                   val_aliq_interno_dest, val_total_pagamento, val_troco, flg_cupom,
                   num_cupom, des_chave_nfce_cancelada, flg_imp_venda, hora_entrega,
                   num_caixa, qtd_item, id_interno, flg_importa_pre_venda, flg_nfse,
                   des_status_condicional, transformado_em, val_cashback,
                   flg_contigencia, flg_enviado)
                values
                  (nextval('tb_venda_seq'), @agora, @agora, '', '',
                   '', @obsVenda, @associacaoVoucher, @agora, false, false,
                   '', '', '', '', 'F', 'T',
                   @valDesconto, @valAcrescimo, @valorTotal, 0, @codCliente,
                   @codUsuario, @codUsuario, @codEmpresa, @codLoja,
                   null, 0, '', '',
                   '', true, 0,
                   0, @valorTotal, 0, true,
                   @numCupom, '', false, '',
                   @numCaixa, @qtdItem, @idEfeitoLocal, false, false,
                   '', '', 0,
                   false, false)
                returning cod_venda
                """,
                new
                {
                    agora,
                    obsVenda,
                    associacaoVoucher,
                    valDesconto = valTotalDesconto,
                    valAcrescimo = valTotalAcrescimo,
                    valorTotal,
                    codCliente = entrada.CodCliente,
                    codUsuario = _codUsuario,
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    numCupom,
                    numCaixa = _numCaixa,
                    qtdItem = entrada.Itens.Count,
                    idEfeitoLocal = referencia,
                },
                transaction: tx,
                cancellationToken: ct))
            .ConfigureAwait(false);

        // Items are inserted in input order, each linked by codVenda and repeating the coupon and
        // terminal numbers of the header.
        foreach (var item in entrada.Itens)
        {
            // The trimmed description is cut to 120 characters, e.g. a 130-character text keeps
            // its first 120.
            var ean = item.Descricao.Trim();
            if (ean.Length > 120)
            {
                ean = ean.Substring(0, 120);
            }

            // Only the product code, quantity, prices, discounts, cost, CFOP, CST, NCM, CEST, ICMS
            // rate and the PIS/COFINS CST and rates come from the item. The other tax values are
            // stored as 0 and the stock movement flag as false.
            await conexao.ExecuteAsync(
                new CommandDefinition(
                    """
                    insert into tb_venda_item
                      (cod_item, cod_consignado, dta_cadastro, dta_alteracao, des_observacao,
                       cod_empresa, cod_loja, num_cfop, num_cst, num_ncm, qtd_item, subtotal,
                       val_unitario, cod_produto, cod_venda, num_cest, val_base_icms_retido,
                       val_fcp, val_icms, val_icms_retido, val_icms_mva, val_icms_st, val_mva,
                       val_red_icms, val_red_icms_st, flg_cupom, val_desconto, val_custo,
                       val_desconto_venda, des_descricao_produto, aliq_icms, aliq_ipi,
                       des_pis_cst, val_aliq_pis, val_pis, des_cofins_cst, val_aliq_cofins,
                       val_cofins, val_ipi, des_status_condicional, val_acrescimo_venda,
                       dta_venda, num_cupom, num_caixa, flg_transformado,
                       flg_movimenta_estoque, cod_pre_venda, des_item_pdv)
                    values
                      (nextval('tb_venda_item_seq'), 0, @agora, @agora, '',
                       @codEmpresa, @codLoja, @numCfop, @numCst, @numNcm, @qtdItem, @subtotal,
                       @valUnitario, @codProduto, @codVenda, @numCest, 0,
                       0, 0, 0, 0, 0, 0,
                       0, 0, true, @valDesconto, @valCusto,
                       @valDescontoVenda, @descricao, @aliqIcms, 0,
                       @desPisCst, @valAliqPis, 0, @desCofinsCst, @valAliqCofins,
                       0, 0, '', @valAcrescimoVenda,
                       @hoje, @numCupom, @numCaixa, false,
                       false, 0, '')
                    """,
                    new
                    {
                        agora,
                        codEmpresa = _codEmpresa,
                        codLoja = _codLoja,
                        item.NumCfop,
                        item.NumCst,
                        item.NumNcm,
                        qtdItem = item.Qtd,
                        subtotal = item.SubtotalBase,
                        valUnitario = item.ValUnitario,
                        codProduto = item.CodPlu,
                        codVenda,
                        numCest = item.NumCest,
                        valDesconto = item.ValDesconto,
                        valCusto = item.ValCusto,
                        valDescontoVenda = item.ValDescontoVenda,
                        descricao = ean,
                        aliqIcms = item.AliqIcms,
                        desPisCst = item.DesPisCst,
                        valAliqPis = item.ValAliqPis,
                        desCofinsCst = item.DesCofinsCst,
                        valAliqCofins = item.ValAliqCofins,
                        valAcrescimoVenda = item.ValAcrescimoVenda,
                        hoje,
                        numCupom,
                        numCaixa = _numCaixa,
                    },
                    transaction: tx,
                    cancellationToken: ct))
                .ConfigureAwait(false);
        }

        // Writes both numbers used above back to the row locked at the start. An affected count
        // other than 1 throws before the commit, so all inserts are discarded.
        if (await conexao.ExecuteAsync(
                new CommandDefinition(
                    """
                    update tb_pdv
                    set num_ultimo_cupom_troca = @numCupomTroca,
                        num_ultimo_cupom = @numCupom
                    where cod_empresa = @codEmpresa
                      and cod_loja = @codLoja
                      and num_pdv = @numCaixa
                    """,
                    new { numCupomTroca, numCupom, codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                    transaction: tx,
                    cancellationToken: ct))
                .ConfigureAwait(false) != 1)
        {
            throw new InvalidOperationException(
                "Nao foi possivel atualizar os contadores do terminal.");
        }

        // Committing ends the transaction and with it the tb_pdv row lock; the result is built
        // only after the commit succeeds.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return new TrocaRegistrada(
            codVenda,
            numCupom,
            numCupomTroca,
            valorTotal,
            idComprovanteTroca,
            idHaver,
            idMovimentoCaixa);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so a caller sees one message at a
    /// time. Item messages count from 1, e.g. a null third element reports "Item 3". Reads no
    /// database state, so the drawer balance is checked separately inside RegistrarAsync.
    /// </summary>
    public static void Validar(TrocaParaRegistrar entrada)
    {
        ArgumentNullException.ThrowIfNull(entrada);
        // Rejects values cast into the enum that match no named member, so the switches that map
        // the type never reach their throwing default.
        if (!Enum.IsDefined(entrada.Tipo))
        {
            throw new ArgumentOutOfRangeException(nameof(entrada), "Tipo de operacao invalido.");
        }

        if (string.IsNullOrWhiteSpace(entrada.Motivo))
        {
            throw new ArgumentException("Motivo da troca e' obrigatorio.", nameof(entrada));
        }

        // A null or empty list is refused, so every registered return has at least one item row.
        if (entrada.Itens == null || entrada.Itens.Count == 0)
        {
            throw new ArgumentException(
                "Obrigatorio inserir ao menos um item para devolucao.",
                nameof(entrada));
        }

        for (var i = 0; i < entrada.Itens.Count; i++)
        {
            var item = entrada.Itens[i];
            if (item == null)
            {
                throw new ArgumentException(
                    $"Item {i + 1} nao foi informado.",
                    nameof(entrada));
            }
            // The product code must be positive; it is stored as cod_produto of the item row.
            if (item.CodPlu <= 0)
            {
                throw new ArgumentException(
                    $"Produto do item {i + 1} e' invalido.",
                    nameof(entrada));
            }
            if (string.IsNullOrWhiteSpace(item.Descricao))
            {
                throw new ArgumentException(
                    $"Descricao do item {i + 1} e' obrigatoria.",
                    nameof(entrada));
            }
            // Quantity, unit price, base subtotal and net value must be strictly positive, while
            // cost, discounts and surcharge may be zero but not negative.
            if (item.Qtd <= 0)
            {
                throw new ArgumentException(
                    $"Quantidade do item {i + 1} deve ser positiva.",
                    nameof(entrada));
            }
            if (item.ValUnitario <= 0)
            {
                throw new ArgumentException(
                    $"Valor unitario do item {i + 1} deve ser positivo.",
                    nameof(entrada));
            }
            if (item.SubtotalBase <= 0)
            {
                throw new ArgumentException(
                    $"Subtotal base do item {i + 1} deve ser positivo.",
                    nameof(entrada));
            }
            if (item.ValorLiquido <= 0)
            {
                throw new ArgumentException(
                    $"Valor liquido do item {i + 1} deve ser positivo.",
                    nameof(entrada));
            }
            if (item.ValCusto < 0 ||
                item.ValDesconto < 0 ||
                item.ValDescontoVenda < 0 ||
                item.ValAcrescimoVenda < 0)
            {
                throw new ArgumentException(
                    $"Valores do item {i + 1} nao podem ser negativos.",
                    nameof(entrada));
            }
        }

        // Client and payment form are checked only after all items pass; Troca requires neither.
        if (entrada.Tipo == TipoOperacaoTroca.Haver &&
            (entrada.CodCliente == null || entrada.CodCliente.Value <= 0))
        {
            throw new ArgumentException(
                "Cliente e' obrigatorio para operacao do tipo HAVER.",
                nameof(entrada));
        }

        if (entrada.Tipo == TipoOperacaoTroca.Sangria &&
            (entrada.CodFormaPagamento == null || entrada.CodFormaPagamento.Value <= 0))
        {
            throw new ArgumentException(
                "Forma de pagamento e' obrigatoria para operacao do tipo SANGRIA.",
                nameof(entrada));
        }
    }

    /// <summary>
    /// Converts with the invariant culture so the text holds only digits, e.g. 31 becomes "31";
    /// zero or a negative number throws.
    /// </summary>
    public static string CriarAssociacaoVoucher(long numCupomTroca)
    {
        if (numCupomTroca <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(numCupomTroca),
                "Numero do voucher deve ser positivo.");
        }

        return numCupomTroca.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the next voucher number so that its digits start with the terminal number. With
    /// terminal 3, a last value of 0 gives 1, a single digit, so the prefix is added and the result
    /// is 31. A last value of 31 gives 32, which already starts with "3" and is kept. With terminal
    /// 12, a last value of 0 gives 121; with terminal 3, a last value of 99 gives 100, which lacks
    /// the prefix, so 3100.
    /// </summary>
    public static long GerarNumeroVoucherF9(int numCaixa, long ultimoCupomTroca)
    {
        if (numCaixa <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(numCaixa), "Numero do caixa deve ser positivo.");
        }

        if (ultimoCupomTroca < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ultimoCupomTroca), "Ultimo voucher nao pode ser negativo.");
        }

        // checked raises OverflowException when the last value is long.MaxValue.
        var proximoNumero = checked(ultimoCupomTroca + 1);
        var texto = proximoNumero.ToString(CultureInfo.InvariantCulture);
        var prefixoDoCaixa = numCaixa.ToString(CultureInfo.InvariantCulture);
        // A one-digit number always gets the prefix, even when it equals the terminal number:
        // terminal 5 after 4 gives 55, not 5.
        var completo = texto.Length > 1 && texto.StartsWith(prefixoDoCaixa, StringComparison.Ordinal)
            ? texto
            : prefixoDoCaixa + texto;
        // NumberStyles.None accepts only digits; a joined text too large for long fails the parse
        // and throws here instead of overflowing.
        if (!long.TryParse(
                completo,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var numeroVoucher) ||
            numeroVoucher <= 0)
        {
            throw new InvalidOperationException("Nao foi possivel gerar o numero do voucher da troca.");
        }

        return numeroVoucher;
    }

    /// <summary>
    /// Both values are rounded to two places before comparing, and equality passes: 100.00 against
    /// 100.00 is accepted, 100.01 against 100.00 throws. The message formats both amounts as
    /// currency in the current culture.
    /// </summary>
    public static void ValidarSaldoDaGaveta(decimal valorSangria, decimal saldoDisponivel)
    {
        var sangria = RoundAbnt.Arredondar(valorSangria, 2);
        var saldo = RoundAbnt.Arredondar(saldoDisponivel, 2);
        if (sangria > saldo)
        {
            throw new InvalidOperationException(
                $"Nao e' permitido devolver {sangria:C2}: o saldo da gaveta nesta forma de pagamento e' {saldo:C2}.");
        }
    }

    /// <summary>
    /// Only Sangria yields a voucher marked as settled, and an undefined value throws. Haver has a
    /// mapping even though RegistrarAsync writes no voucher for it.
    /// </summary>
    public static bool BolQuitadoDoComprovante(TipoOperacaoTroca tipo) => tipo switch
    {
        TipoOperacaoTroca.Troca => false,
        TipoOperacaoTroca.Sangria => true,
        TipoOperacaoTroca.Haver => false,
        _ => throw new ArgumentOutOfRangeException(nameof(tipo)),
    };

    /// <summary>
    /// Sums the net value of all items and rounds once, to two places with RoundAbnt, rather than
    /// rounding each item.
    /// </summary>
    private static decimal CalcularValorTotal(IReadOnlyList<ItemDevolucao> itens)
        => RoundAbnt.Arredondar(itens.Sum(i => i.ValorLiquido), 2);

    /// <summary>
    /// Label written into obs_venda after the coupon number; an undefined value throws.
    /// </summary>
    private static string NomeDaOperacao(TipoOperacaoTroca tipo) => tipo switch
    {
        TipoOperacaoTroca.Troca => "TROCA",
        TipoOperacaoTroca.Haver => "HAVER",
        TipoOperacaoTroca.Sangria => "SANGRIA",
        _ => throw new ArgumentOutOfRangeException(nameof(tipo)),
    };

    /// <summary>
    /// Filled from the column aliases of the locking query, so its property names must match those
    /// aliases.
    /// </summary>
    private sealed class ContadoresPdv
    {
        public long UltimoCupomTroca { get; init; }

        public long UltimoCupom { get; init; }
    }

    /// <summary>
    /// Receives the single Valor column of SqlSaldoGaveta.
    /// </summary>
    private sealed class SaldoGaveta
    {
        public decimal Valor { get; init; }
    }

    /// <summary>
    /// Drawer balance of one payment form for the current user since the latest opening of this
    /// terminal. It adds payments minus change on non-cancelled sales recorded since then, plus
    /// every non-SANGRIA cash movement since then, which can include the opening row itself, and
    /// subtracts every SANGRIA movement. Each part defaults to 0 when it has no rows, and with no
    /// ABERTURA row the select returns nothing. Example: 500.00 paid with 20.00 change, an opening
    /// of 100.00 and an earlier sangria of 50.00 give 530.00.
    /// </summary>
    private const string SqlSaldoGaveta =
        """
        with ultima_abertura as
        (
            select dta_movimentacao
            from tb_movimento_caixa
            where cod_empresa = @codEmpresa
              and cod_loja = @codLoja
              and num_caixa = @numCaixa
              and tpo_registro = 'ABERTURA'
            order by dta_movimentacao desc
            limit 1
        )
        select
            coalesce((
                select sum(coalesce(vf.val_pagamento, 0) - coalesce(vf.val_troco, 0))
                from tb_financeiro_forma_pagamento fp
                inner join tb_venda_financeiro vf
                    on vf.cod_forma_pagamento = fp.cod_forma
                   and vf.cod_empresa = fp.cod_empresa
                   and vf.cod_loja = fp.cod_loja
                inner join tb_venda v
                    on vf.cod_venda = v.cod_venda
                   and vf.cod_empresa = v.cod_empresa
                   and vf.cod_loja = v.cod_loja
                   and vf.num_caixa = v.num_caixa
                   and vf.num_cupom = v.num_cupom
                   and cast(vf.dta_venda as date) = cast(v.dta_venda as date)
                where v.flg_cancelado = false
                  and vf.cod_empresa = @codEmpresa
                  and vf.cod_loja = @codLoja
                  and vf.num_caixa = @numCaixa
                  and vf.dta_cadastro >= a.dta_movimentacao
                  and vf.cod_usuario_cadastro = @codUsuario
                  and vf.cod_forma_pagamento = @codFormaPagamento
            ), 0)
            + coalesce((
                select sum(coalesce(m.val_total, 0))
                from tb_movimento_caixa m
                where m.cod_empresa = @codEmpresa
                  and m.cod_loja = @codLoja
                  and m.num_caixa = @numCaixa
                  and m.tpo_registro <> 'SANGRIA'
                  and m.dta_movimentacao >= a.dta_movimentacao
                  and m.cod_usuario_cadastro = @codUsuario
                  and m.cod_forma_pagamento = @codFormaPagamento
            ), 0)
            - coalesce((
                select sum(coalesce(m.val_total, 0))
                from tb_movimento_caixa m
                where m.cod_empresa = @codEmpresa
                  and m.cod_loja = @codLoja
                  and m.num_caixa = @numCaixa
                  and m.tpo_registro = 'SANGRIA'
                  and m.dta_movimentacao >= a.dta_movimentacao
                  and m.cod_usuario_cadastro = @codUsuario
                  and m.cod_forma_pagamento = @codFormaPagamento
            ), 0) as Valor
        from ultima_abertura a
        """;
}
