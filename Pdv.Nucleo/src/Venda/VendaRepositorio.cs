/*
 * Stores point-of-sale sales in PostgreSQL through Dapper, and also handles the terminal's coupon
 * counters, cashback and customer-credit entries, audit rows and the cart draft. Each public
 * method opens its own connection from the factory and disposes it in a finally block. GravarAsync
 * is the central path. It validates the input and opens one transaction. It locks on the NFC-e key
 * or the NF-e series/number and returns an already saved sale on a retry. It then writes the
 * header, items, origin-document marks and payments for the main sale and for an optional services
 * sale, marks the service order as billed, consumes exchange vouchers and commits. Most queries
 * are scoped by the company, store and terminal passed to the constructor.
 */
using System.Data;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Persistencia da venda (NFC-e, NF-e ou cupom nao fiscal).
/// Grava:
///   tb_venda             (uma linha por venda/comprovante)
///   tb_venda_item        (um por item com quantidade)
///   tb_venda_financeiro  (um por forma de pagamento)
///   tb_venda_temp        (rascunho do carrinho)
/// E a auditoria (tb_pdv_auditoria), o numerador do cupom (tb_pdv), o haver e
/// o cashback do cliente e o vinculo com o documento de origem (pre-venda).
/// </summary>
public sealed class VendaRepositorio
{
  /// <summary>
  /// Source of connections; every method asks it for a new connection and disposes that connection
  /// itself, so no connection is shared between calls.
  /// </summary>
  private readonly FabricaConexao _fabrica;
  /// <summary>
  /// Company and store filter most reads and writes; the terminal number is matched against
  /// tb_pdv.num_pdv and stamped on sale rows; the user fills the cadastro/alteracao user columns.
  /// </summary>
  private readonly int _codEmpresa;
  private readonly int _codLoja;
  private readonly int _numCaixa;
  private readonly int _codUsuario;

  public VendaRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa, int codUsuario)
  {
    // Only the factory is checked; the numeric scope values are stored as given, with no range
    // check.
    _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
    _codEmpresa = codEmpresa;
    _codLoja = codLoja;
    _numCaixa = numCaixa;
    _codUsuario = codUsuario;
  }

  /// <summary>Grava a venda inteira numa transacao; rollback total em caso de erro.
  /// Consome os vouchers de troca informados pelo chamador no mesmo banco/transacao;
  /// se qualquer baixa falhar, nem a venda fica de pe.</summary>
  public async Task<VendaGravada> GravarAsync(VendaParaGravar principal, CancellationToken ct = default)
  {
    // All validation runs before a connection is opened, so malformed input fails without touching
    // the database; the normalized vouchers (trimmed number, value rounded to 2 places) are used
    // both by the retry check and by the final consumption.
    ArgumentNullException.ThrowIfNull(principal);
    ValidarVendaDaOrdemServico(principal);
    ValidarNfe(principal);
    VoucherParaVenda[] vouchers = VendaRepositorio.NormalizarVouchers(principal);

    // The connection is disposed in finally; the transaction is disposed by await using, and
    // disposing it uncommitted rolls it back, so any exception before CommitAsync undoes every
    // write below.
    Npgsql.NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      await using Npgsql.NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

      // An empty or blank key means no NFC-e, so neither the lock nor the duplicate lookup below
      // runs.
      string chaveNfce = principal.Fiscal?.Chave?.Trim() ?? "";
      if (chaveNfce.Length > 0)
      {
        // Transaction-scoped advisory lock on the pair (company:store, key): a second save of the
        // same NFC-e in the same store waits here until the first one commits or rolls back, and
        // then finds its row.
        await conexao.ExecuteAsync(new CommandDefinition(
          "select pg_advisory_xact_lock(hashtext(@tenant), hashtext(@chaveNfce))",
          new { tenant = $"{_codEmpresa}:{_codLoja}", chaveNfce }, tx, cancellationToken: ct)).ConfigureAwait(false);

        // Retry da mesma NFC-e: sob o lock da chave, devolve a venda ja gravada.
        var existenteNfce = await conexao.QueryFirstOrDefaultAsync<VendaGravada>(new CommandDefinition(
          @"select cod_venda::bigint as CodVenda,
       coalesce(num_cupom, 0)::bigint as NumCupom
from tb_venda
where cod_empresa = @codEmpresa
  and cod_loja = @codLoja
  and des_chave_nfce = @chaveNfce
order by cod_venda
limit 1",
          new { codEmpresa = _codEmpresa, codLoja = _codLoja, chaveNfce }, tx, cancellationToken: ct)).ConfigureAwait(false);
        // Retry path: nothing is written. When the caller sent vouchers, each must already be
        // consumed by this same exchange id, otherwise an exception is thrown instead of returning
        // the earlier sale.
        if (existenteNfce is not null)
        {
          if (principal.Vouchers is not null)
            await VerificarVouchersJaConsumidosAsync(conexao, tx, vouchers, ct).ConfigureAwait(false);
          if (principal.VendaServicos is not null)
          {
            // The services sale is found as the 'V' row on the same terminal with the next coupon
            // number. A new save increments tb_pdv for the main sale and then for the services
            // sale in one transaction, for example 120 and then 121. If no such row exists,
            // Servicos stays null.
            var servicosExistente = await conexao.QueryFirstOrDefaultAsync<VendaGravada>(new CommandDefinition(
              @"select s.cod_venda::bigint as CodVenda,
       coalesce(s.num_cupom, 0)::bigint as NumCupom
from tb_venda p
join tb_venda s
  on s.cod_empresa = p.cod_empresa
 and s.cod_loja = p.cod_loja
 and s.num_caixa = p.num_caixa
 and s.num_cupom = p.num_cupom + 1
 and s.tpo_venda = 'V'
where p.cod_venda = @codVenda
limit 1",
              new { codVenda = existenteNfce.CodVenda }, tx, cancellationToken: ct)).ConfigureAwait(false);
            // A copy with Servicos set, so the instance returned by Dapper is not changed in place.
            existenteNfce = existenteNfce with { Servicos = servicosExistente };
          }
          // Returns the existing identifiers; the caller gets the same CodVenda/NumCupom as the
          // first attempt.
          return existenteNfce;
        }
      }

      // NF-e path: ValidarNfe has already ensured that there is no NFC-e data, service order or
      // services sale alongside it.
      if (principal.Nfe is not null)
      {
        DadosNfeVenda trava = principal.Nfe;
        // The lock key combines series and number, e.g. series 1 and number 4567 give
        // "NFe|1|4567", and it is taken under the same company:store tenant as the NFC-e lock.
        string chaveTrava = $"NFe|{trava.Serie}|{trava.NumNf}";
        await conexao.ExecuteAsync(new CommandDefinition(
          "select pg_advisory_xact_lock(hashtext(@tenant), hashtext(@chaveTravaNfe))",
          new { tenant = $"{_codEmpresa}:{_codLoja}", chaveTravaNfe = chaveTrava }, tx, cancellationToken: ct)).ConfigureAwait(false);

        // Only rows flagged as NF-e with the same series and number count as the earlier save; the
        // lowest cod_venda wins if there are several.
        var existenteNfe = await conexao.QueryFirstOrDefaultAsync<VendaGravada>(new CommandDefinition(
          @"select cod_venda::bigint as CodVenda,
       coalesce(num_cupom, 0)::bigint as NumCupom
from tb_venda
where cod_empresa = @codEmpresa
  and cod_loja = @codLoja
  and coalesce(flg_nfe, false)
  and num_serie = @serie
  and num_nf = @numNf
order by cod_venda
limit 1",
          new { codEmpresa = _codEmpresa, codLoja = _codLoja, serie = (long)trava.Serie, numNf = trava.NumNf },
          tx, cancellationToken: ct)).ConfigureAwait(false);
        // On an NF-e retry, only the vouchers are rechecked; there is no services sale to look up
        // because validation forbids it for NF-e.
        if (existenteNfe is not null)
        {
          if (principal.Vouchers is not null)
            await VerificarVouchersJaConsumidosAsync(conexao, tx, vouchers, ct).ConfigureAwait(false);
          return existenteNfe;
        }
      }

      // Local clock time for every timestamp of this save; hoje (date only) is used for the
      // dta_venda of items and payments, while the header gets the full time.
      DateTime agora = DateTime.Now;
      var hoje = agora.Date;
      // Zero in these three values means the sale is not linked to a service order; they stay zero
      // when no order was sent or when its row is not found.
      long codOsLocal = 0;
      long codOsServidor = 0;
      long numOsServidor = 0;
      var principalOs = principal.OrdemServico;
      // The order is read inside the transaction and filtered by company and store; a missing row
      // leaves the sale unlinked and the order is not marked billed.
      if (principalOs is not null)
      {
        (long CodOsOrigem, long NumOs)? os = await conexao.QueryFirstOrDefaultAsync<(long, long)?>(new CommandDefinition(
          @"select cast(coalesce(cod_os_origem, 0) as bigint),
       cast(coalesce(num_os, 0) as bigint)
from tb_os
where cod_os = @codOsLocal
  and cod_empresa = @codEmpresa
  and cod_loja = @codLoja",
          new { codOsLocal = principalOs.CodOsLocal, codEmpresa = _codEmpresa, codLoja = _codLoja }, tx, cancellationToken: ct)).ConfigureAwait(false);
        if (os is { } dadosOs)
        {
          codOsLocal = principalOs.CodOsLocal;
          // An order that came from the server uses its server id and number; a local-only order
          // is stored as the negated local id with number 0. Example: local 57 with cod_os_origem
          // 0 gives cod_os -57; cod_os_origem 900 with num_os 12 gives 900 and 12.
          codOsServidor = dadosOs.CodOsOrigem > 0 ? dadosOs.CodOsOrigem : -principalOs.CodOsLocal;
          numOsServidor = dadosOs.CodOsOrigem > 0 ? dadosOs.NumOs : 0L;
        }
      }
      // Holds the main sale first and, when present, the services sale second; the return value is
      // built from this order.
      var gravadas = new List<VendaGravada>();
      // One or two passes in the same transaction, so the main sale and the services sale are
      // committed together or not at all.
      foreach (VendaParaGravar venda in
        principal.VendaServicos is null ? new[] { principal } : new[] { principal, principal.VendaServicos })
      {
        // An NF-e brings the coupon number reserved before emission; every other sale increments
        // the terminal counter inside this transaction. A missing tb_pdv row returns no value,
        // which reads as 0 and is rejected just below.
        long numCupom = venda.Nfe is not null
          ? venda.Nfe.NumCupom
          : await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
            @"update tb_pdv set num_ultimo_cupom = coalesce(num_ultimo_cupom, 0) + 1
where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
returning num_ultimo_cupom",
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa }, tx, cancellationToken: ct)).ConfigureAwait(false);
        // Also rejects a non-positive reserved NF-e number, though ValidarNfe already refuses it.
        if (numCupom <= 0)
          throw new InvalidOperationException("tb_pdv do terminal nao foi encontrado para gerar o numero do cupom.");

        // O TEF de credito pode confirmar no lojista e cair antes do servidor
        // gravar o cupom. Depois da falha o operador reemite a MESMA venda:
        // a retransmissao do snapshot reaproveita a NFC-e da primeira tentativa
        // e este contador consome o proximo numero apos o maior ja usado.
        if (venda.Fiscal is not null)
        {
          // Overflow throws instead of wrapping. greatest() never moves the counter back: with 500
          // stored, an NFC-e number of 480 keeps 500, and 500 stores 501.
          long proximoNfce = checked(venda.Fiscal.NumNfce + 1);
          int nfceReservado = await conexao.ExecuteAsync(new CommandDefinition(
            @"update tb_pdv
set num_ultimo_cupom_nfce = greatest(
    coalesce(num_ultimo_cupom_nfce, 0), @proximoNfce)
where cod_empresa = @codEmpresa
  and cod_loja = @codLoja
  and num_pdv = @numCaixa",
            new
            {
              proximoNfce,
              codEmpresa = _codEmpresa,
              codLoja = _codLoja,
              numCaixa = _numCaixa
            }, tx, cancellationToken: ct)).ConfigureAwait(false);
          // Exactly one terminal row must exist; otherwise the exception rolls back everything
          // written so far.
          if (nfceReservado != 1)
            throw new InvalidOperationException(
              "Nao foi possivel atualizar o proximo numero da NFC-e do terminal.");
        }

        // Header insert: most address and tax columns are fixed literals. The sale is always
        // stored as uncancelled, with tpo_pessoa 'F' and the consumer flag true, and its id comes
        // from tb_venda_seq through returning.
        const string sqlVenda =
@"insert into tb_venda
  (cod_venda, dta_cadastro, dta_alteracao, des_bairro, des_complemento,
   des_endereco, obs_venda, dta_venda, flg_cancelado, flg_nfe, num_cpf,
   num_cep, num_endereco, num_rg, tpo_pessoa, tpo_venda, val_desconto,
   val_frete, val_total, cod_cidade, cod_cliente, cod_usuario_alteracao,
   cod_usuario_cadastro, cod_empresa, cod_loja, cod_vendedor, num_nfce,
   des_chave_nfce, des_protocolo_nfce, des_status_nfce, flg_consulmidor_final,
   val_aliq_interestadual, val_aliq_interno_dest, val_total_pagamento,
   val_troco, flg_cupom, num_cupom, des_chave_nfce_cancelada, flg_imp_venda,
   hora_entrega, num_caixa, qtd_item, id_interno, flg_importa_pre_venda,
   flg_nfse, des_status_condicional, transformado_em, val_cashback,
   flg_contigencia, flg_enviado, tpo_ambiente_nfce, cod_os,
   num_nf, num_serie, cod_natureza_operacao)
values
  (nextval('tb_venda_seq'), @agora, @agora, '', '',
   '', @obsVenda, @agora, false, @flgNfe, @numCpf,
   '', '', '', 'F', @tpoVenda, @valDesconto,
   @valFrete, @valTotal, 0, @codCliente, @codUsuario,
   @codUsuario, @codEmpresa, @codLoja, @codVendedor, @numNfce,
   @chaveNfce, @protocoloNfce, @statusNfce, true,
   0, 0, @valTotalPagamento,
   @valTroco, true, @numCupom, '', false,
   '', @numCaixa, 0, 0, @flgImportaPreVenda,
   false, '', '', @valCashback,
   @flgContigencia, false, @tpAmbNfce, @codOs,
   @numNf, @numSerie, @codNaturezaOperacao)
returning cod_venda";

        // The observation is prefixed with terminal and coupon, e.g. "Caixa:2 - Cupom:120   "
        // followed by the sale note. tpo_venda is "NFCe" only when NFC-e data exists.
        // flg_importa_pre_venda is true when any item with positive quantity came from a type P or
        // C origin document.
        long codVendaAtual = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(sqlVenda,
          new
          {
            agora,
            obsVenda = $"Caixa:{_numCaixa} - Cupom:{numCupom}   {venda.Observacao}",
            flgNfe = venda.Nfe is not null,
            tpoVenda = venda.Fiscal is null ? "V" : "NFCe", numCpf = venda.NumCpf,
            valDesconto = venda.ValDesconto, valFrete = venda.ValAcrescimo,
            valTotal = venda.ValTotal, codCliente = venda.CodCliente,
            codUsuario = _codUsuario, codEmpresa = _codEmpresa, codLoja = _codLoja,
            codVendedor = venda.CodVendedor,
            numNf = venda.Nfe?.NumNf,
            numSerie = (long?)venda.Nfe?.Serie,
            codNaturezaOperacao = venda.Nfe is { CodNaturezaOperacao: > 0 }
              ? venda.Nfe.CodNaturezaOperacao : (long?)null,
            numNfce = venda.Fiscal?.NumNfce, chaveNfce = venda.Fiscal?.Chave?.Trim() ?? "",
            protocoloNfce = venda.Fiscal?.Protocolo ?? "", statusNfce = venda.Fiscal?.Status ?? "",
            tpAmbNfce = venda.Fiscal?.TpAmb is > 0 ? venda.Fiscal.TpAmb : (int?)null,
            flgContigencia = venda.Fiscal?.Contingencia ?? false,
            valTotalPagamento = venda.ValTotalPagamento, valTroco = venda.ValTroco,
            numCupom, numCaixa = _numCaixa, valCashback = venda.ValCashback,
            codOs = codOsServidor,
            flgImportaPreVenda = venda.Itens.Any(i => i.Qtd > 0 && i.TpoPreVenda is "P" or "C")
          }, tx, cancellationToken: ct)).ConfigureAwait(false);

        // Item insert: ICMS-ST, MVA and IPI columns are fixed at zero; only the ICMS value and
        // rate come from the NF-e item data.
        const string sqlItem =
@"insert into tb_venda_item
  (cod_item, cod_consignado, dta_cadastro, dta_alteracao, des_observacao,
   cod_empresa, cod_loja, num_cfop, num_cst, num_ncm, qtd_item, subtotal,
   val_unitario, cod_produto, cod_venda, num_cest, val_base_icms_retido,
   val_fcp, val_icms, val_icms_retido, val_icms_mva, val_icms_st, val_mva,
   val_red_icms, val_red_icms_st, flg_cupom, val_desconto, val_custo,
   val_desconto_venda, des_descricao_produto, aliq_icms, aliq_ipi,
   des_pis_cst, val_aliq_pis, val_pis, des_cofins_cst, val_aliq_cofins,
   val_cofins, val_ipi, des_status_condicional, val_acrescimo_venda,
   dta_venda, num_cupom, num_caixa, flg_transformado, flg_movimenta_estoque, cod_os,
   cod_pre_venda, des_item_pdv)
values
  (nextval('tb_venda_item_seq'), 0, @agora, @agora, '',
   @codEmpresa, @codLoja, @numCfop, @numCst, @numNcm, @qtdItem, @subtotal,
   @valUnitario, @codProduto, @codVenda, @numCest, 0,
   0, @valIcms, 0, 0, 0, 0,
   0, 0, true, @valDesconto, @valCusto,
   @valDescontoVenda, @descricao, @aliqIcms, 0,
   @desPisCst, @valAliqPis, @valPis, @desCofinsCst, @valAliqCofins,
   @valCofins, 0, '', @valAcrescimoVenda,
   @hoje, @numCupom, @numCaixa, @flgTransformado, @flgMovimentaEstoque, cast(@codOsItem as bigint),
   @codPreVenda, '')";

        // Every item of this sale is visited, but only items with positive quantity produce rows.
        foreach (ItemVenda i in venda.Itens)
        {
          // Zero or negative quantities are skipped here, the same filter used by ValidarNfe, the
          // pre-sale flag and MarcarDocumentosDeOrigemAsync.
          if (i.Qtd <= 0) continue;

          // PIS/COFINS values from the NFC-e data, matched by Seq; null when the sale has no NFC-e
          // data or no entry for this item.
          PisCofinsDoItem pisCofins = PisCofinsDo(venda.Fiscal, i);
          // NF-e tax data for the item, matched by Seq; when an NF-e exists, ValidarNfe has
          // ensured that each positive item has an entry.
          ItemFiscalNfeVenda fiscalItem = ItemFiscalNfeDo(venda.Nfe, i);
          // NCM vem do cadastro (tabela propria de NCM); se nao achar, vai em branco.
          var ncmNum = await conexao.ExecuteScalarAsync<string>(new CommandDefinition(
            "select num_ncm from tb_ncm where num_ncm = @ncm limit 1",
            new { ncm = i.Ncm }, tx, cancellationToken: ct)).ConfigureAwait(false) ?? "";
          // The CEST is looked up by id only for a positive CodCest; a missing row also gives an
          // empty string.
          string cestNum = i.CodCest > 0
            ? await conexao.ExecuteScalarAsync<string>(new CommandDefinition(
                "select num_cest from tb_cest where id = @id limit 1",
                new { id = i.CodCest }, tx, cancellationToken: ct)).ConfigureAwait(false) ?? ""
            : "";

          // With NF-e data, CFOP and CST come from it, trimmed and cut to the column size;
          // otherwise they come from the item's own tax data. Subtotal example: gross 10.00, item
          // discount 1.50 and quantity 3 give 25.50. PIS/COFINS values prefer the NF-e value, then
          // the NFC-e value, then 0. The item's cod_os is null when there is no order.
          await conexao.ExecuteAsync(new CommandDefinition(sqlItem, new
          {
            agora, codEmpresa = _codEmpresa, codLoja = _codLoja,
            numCfop = fiscalItem is null ? i.Fiscal.NumCfop : Cortar((fiscalItem.NumCfop ?? "").Trim(), 20),
            numCst = fiscalItem is null ? i.Fiscal.CodIcmsSituacaoTributaria.ToString() : Cortar((fiscalItem.NumCst ?? "").Trim(), 20),
            numNcm = ncmNum,
            qtdItem = i.Qtd, subtotal = (i.ValVendaBruto - i.ValDescontoItem) * i.Qtd,
            valUnitario = i.ValVendaBruto,
            codProduto = i.CodPlu, codVenda = codVendaAtual,
            numCest = cestNum,
            valIcms = fiscalItem?.ValIcms ?? 0m,
            aliqIcms = fiscalItem?.AliqIcms ?? 0m,
            valDesconto = i.ValDescontoItem, valCusto = i.ValCusto,
            valDescontoVenda = i.ValDescontoVenda,
            descricao = i.Descricao.Length > 120 ? i.Descricao[..120] : i.Descricao,
            desPisCst = fiscalItem is null ? i.Fiscal.CodPisSituacaoTributaria.ToString() : Cortar((fiscalItem.DesPisCst ?? "").Trim(), 2),
            valAliqPis = fiscalItem?.ValAliqPis ?? i.Fiscal.ValAliqPis, desCofinsCst = fiscalItem is null ? i.Fiscal.CodCofinsSituacaoTributaria.ToString() : Cortar((fiscalItem.DesCofinsCst ?? "").Trim(), 2),
            valAliqCofins = fiscalItem?.ValAliqCofins ?? i.Fiscal.ValAliqCofins,
            valPis = fiscalItem?.ValPis ?? pisCofins?.ValPis ?? 0m, valCofins = fiscalItem?.ValCofins ?? pisCofins?.ValCofins ?? 0m,
            valAcrescimoVenda = i.ValAcrescimoVenda,
            hoje, numCupom,
            numCaixa = _numCaixa,
            codOsItem = codOsLocal > 0 ? codOsServidor : (long?)null, codPreVenda = i.CodPreVendaErp,
            flgTransformado = i.FlgTransformado,
            i.FlgMovimentaEstoque
          }, tx, cancellationToken: ct)).ConfigureAwait(false);
        }

        // Runs after this sale's items and before its payments; a missing origin document throws
        // there and aborts the whole save.
        await MarcarDocumentosDeOrigemAsync(conexao, tx, codVendaAtual, venda.Itens, agora, ct).ConfigureAwait(false);

        // Payment insert: one row per payment form, tied to the same sale id, coupon and terminal
        // as the header.
        const string sqlFinanceiro =
@"insert into tb_venda_financeiro
  (cod_pagamento, dta_cadastro, dta_alteracao, dta_vencimento, num_dias,
   val_pagamento, cod_usuario_alteracao, cod_usuario_cadastro, cod_empresa,
   cod_forma_pagamento, cod_loja, cod_venda, flg_cupom, dta_venda,
   num_cupom, num_caixa, cod_cliente, num_parcela, qtd_meses,
   cod_taxa_cartao_item, qtd_parcela_taxa_Cartao, per_taxa_cartao,
   dta_Vencimento_taxa_cartao, tpo_venda, tpo_forma, flg_cancelado,
   cod_autorizacao_cartao, num_cnpj_administradora, smarttef_payment_id,
   val_troco, num_os)
values
  (nextval('tb_venda_financeiro_seq'), @agora, @agora, @dtaVencimento, @numDias,
   @valPagamento, @codUsuario, @codUsuario, @codEmpresa,
   @codForma, @codLoja, @codVenda, true, @hoje,
   @numCupom, @numCaixa, @codCliente, @numParcela, @qtdMeses,
   @codTaxaCartaoItem, @qtdParcelaTaxaCartao, @perTaxaCartao,
   @dtaVencimentoTaxaCartao, @tpoVenda, @tpoForma, false,
   @codAutorizacaoCartao, @numCnpjAdministradora, @smarttefPaymentId,
   @valTroco, @numOs)";

        // Forms are written in the order given; no total is checked against the sale here.
        foreach (FormaIncluida f in venda.Formas)
        {
          // Card/TEF columns are derived and truncated by ColunasTefDaForma.
          ColunasTef tef = ColunasTefDaForma(f);

          // Card-fee id, installments and percentage are sent as null unless CodTaxaCartaoItem is
          // positive; the due date of the fee is passed as given. Both passes stamp the order
          // number on their payments.
          await conexao.ExecuteAsync(new CommandDefinition(sqlFinanceiro, new
          {
            agora, dtaVencimento = f.DtaVencimento.Date, numDias = f.QtdDias, valPagamento = f.ValRecebido,
            codUsuario = _codUsuario, codEmpresa = _codEmpresa, codForma = f.CodForma,
            codLoja = _codLoja,
            codVenda = codVendaAtual, hoje,
            numCupom, numCaixa = _numCaixa, codCliente = venda.CodCliente,
            numParcela = f.NumParcela, qtdMeses = f.QtdMeses,
            tpoForma = f.TpoForma, tpoVenda = venda.Fiscal is null ? "V" : "NFCe",
            valTroco = f.ValTroco,
            codTaxaCartaoItem = f.CodTaxaCartaoItem > 0 ? f.CodTaxaCartaoItem : (long?)null,
            qtdParcelaTaxaCartao = f.CodTaxaCartaoItem > 0 ? f.QtdParcelaTaxaCartao : (int?)null,
            perTaxaCartao = f.CodTaxaCartaoItem > 0 ? f.PerTaxaCartao : (decimal?)null,
            dtaVencimentoTaxaCartao = f.DtaVencimentoCartao,
            codAutorizacaoCartao = tef.CodAutorizacaoCartao,
            numCnpjAdministradora = tef.NumCnpjAdministradora,
            smarttefPaymentId = tef.SmarttefPaymentId,
            numOs = numOsServidor
          }, tx, cancellationToken: ct)).ConfigureAwait(false);
        }
        // Records the identifiers for this pass, which the return below uses.
        gravadas.Add(new VendaGravada(codVendaAtual, numCupom));
      }

      // The order is marked billed only when its row was found, and only after both sales are
      // written.
      if (codOsLocal > 0)
        await conexao.ExecuteAsync(new CommandDefinition(
          @"update tb_os
set status_os_interno = @faturado
where cod_os = @codOsLocal
  and cod_empresa = @codEmpresa
  and cod_loja = @codLoja",
          new { faturado = "FATURADO", codOsLocal, codEmpresa = _codEmpresa, codLoja = _codLoja }, tx, cancellationToken: ct)).ConfigureAwait(false);

      // UPDATE condicional: so consome voucher ainda aberto e consistente;
      // se nao for exatamente uma linha, a venda inteira e abortada.
      foreach (VoucherParaVenda voucher in
        vouchers.OrderBy(v => v.NumCupom, StringComparer.Ordinal).ThenBy(v => v.IdTroca))
      {
        // Vouchers are consumed in order of number and then id, so concurrent sales touch the rows
        // in the same order. The row must still be open, with matching terminal and value rounded
        // to 2 places, and either have no origin or already carry this exchange id.
        int consumidos = await conexao.ExecuteAsync(new CommandDefinition(
          @"update tb_comprovante_troca
set id_troca_origem = @idTroca,
    num_caixa = @numCaixaOrigem,
    bolquitado = true,
    flg_enviado = false,
    dta_alteracao = @agora,
    cod_usuario_alteracao = @codUsuario
where cod_empresa = @codEmpresa
  and cod_loja = @codLoja
  and trim(coalesce(num_cupom::text, '')) = @numCupom
  and coalesce(num_caixa, 0) = @numCaixaOrigem
  and round(cast(coalesce(val_cupom, 0) as numeric), 2) = @valCupom
  and coalesce(bolquitado, false) = false
  and coalesce(id_troca_origem, 0) in (0, @idTroca)",
          new
          {
            voucher.IdTroca, voucher.NumCupom, voucher.ValCupom,
            voucher.NumCaixaOrigem, agora, codUsuario = _codUsuario,
            codEmpresa = _codEmpresa, codLoja = _codLoja
          }, tx, cancellationToken: ct)).ConfigureAwait(false);
        // Zero rows means the voucher is missing, already used or inconsistent; more than one
        // means duplicate rows. Either way the exception rolls back the whole sale.
        if (consumidos != 1)
          throw new InvalidOperationException(
            $"O voucher {voucher.NumCupom} nao esta aberto e consistente no banco local; a venda inteira foi cancelada.");
      }

      // The only commit: items, payments, counter updates, order status and vouchers become
      // visible together.
      await tx.CommitAsync(ct).ConfigureAwait(false);

      // Main sale alone, or the main sale with the services sale attached in Servicos.
      return gravadas.Count == 1
        ? gravadas[0]
        : gravadas[0] with { Servicos = gravadas[1] };
    }
    finally
    {
      // Runs after the transaction's own disposal, so an uncommitted transaction has already been
      // rolled back.
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Lançamento financeiro de HAVER de saída: saldo do cliente
  /// utilizado na venda.</summary>
  public async Task RegistrarHaverSaidaAsync(long codVenda, long codCliente, decimal valor, CancellationToken ct = default)
  {
    // Separate connection and no transaction: this entry is not part of GravarAsync's transaction
    // and can succeed or fail on its own. The value is stored exactly as passed, with des_tipo
    // 'SAIDA'.
    Npgsql.NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      await conexao.ExecuteAsync(new CommandDefinition(
        @"insert into tb_haver_cliente
  (id, des_motivo, des_tipo, dta_alteracao, dta_cadastro, val_haver,
   cod_cliente, cod_empresa, cod_loja, cod_usuario_alteracao,
   flg_enviado, cod_usuario_cadastro)
values
  (nextval('tb_comprovante_troca_seq'), @motivo, 'SAIDA', @agora, @agora,
   @valor, @codCliente, @codEmpresa, @codLoja, @codUsuario,
   false, @codUsuario)",
        new
        {
          motivo = $"Saldo Utilizado no Cupom nº: {codVenda}, Caixa: {_numCaixa}",
          agora = DateTime.Now,
          valor,
          codCliente,
          codEmpresa = _codEmpresa,
          codLoja = _codLoja,
          codUsuario = _codUsuario
        }, cancellationToken: ct)).ConfigureAwait(false);
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Configuração de cashback da loja; sem cadastro, fica inativa
  /// com percentual zero.</summary>
  public async Task<(bool Ativo, decimal Percentual)> ConfiguracaoCashbackAsync(CancellationToken ct = default)
  {
    // Reads the store's first cashback configuration row; nulls become inactive and zero.
    Npgsql.NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      (bool ativo, decimal percentual)? cfg = await conexao.QueryFirstOrDefaultAsync<(bool, decimal)?>(new CommandDefinition(
        @"select coalesce(flg_status, false),
       cast(coalesce(valor_percentual_cashback, 0) as numeric)
from tb_configuracao_cashback
where cod_empresa = @codEmpresa and cod_loja = @codLoja
limit 1",
        new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
      // No row yields a null tuple, which becomes (false, 0).
      return cfg ?? (false, 0m);
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Reserva o proximo numero da serie de vouchers/cashback do caixa.</summary>
  public async Task<long> ProximoVoucherCashbackAsync(CancellationToken ct = default)
  {
    // Only reads tb_pdv; the counter moves only when RegistrarCashbackAsync stores the chosen
    // number, so two calls before that store return the same value.
    Npgsql.NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      // A missing terminal row gives null, treated as 0.
      long? maximo = await conexao.ExecuteScalarAsync<long?>(new CommandDefinition(
        @"select coalesce(num_ultimo_cupom_troca, 0) from tb_pdv
where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa",
        new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa }, cancellationToken: ct)).ConfigureAwait(false);
      // O numero do voucher leva como prefixo o numero do caixa, nao o codigo
      // da loja: caixa 3 -> 31, 32, ...
      string sequencia = ((maximo ?? 0) + 1).ToString();
      string prefixo = _numCaixa.ToString();
      // The terminal prefix is not repeated when the next value already starts with it. Terminal
      // 3: stored 0 gives "1", then "31"; stored 31 gives "32", which stays "32"; stored 9 gives
      // "10", then "310".
      string numero = sequencia.Length > 1 && sequencia.StartsWith(prefixo, StringComparison.Ordinal)
        ? prefixo + sequencia[prefixo.Length..]
        : prefixo + sequencia;
      // The digits always form a number, since both parts come from integers.
      return long.Parse(numero);
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Lançamento imediato de cashback na conta do cliente e registro do
  /// numero do voucher no caixa.</summary>
  public async Task RegistrarCashbackAsync(long numCupom, decimal valor, long codCliente, long numVoucher, CancellationToken ct = default)
  {
    // Two statements on one connection without a transaction: the credit row can be written even
    // if the counter update then fails.
    Npgsql.NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      // Inserts an 'ENTRADA CASHBACK' credit for the customer, with the value rounded to 2 places
      // by RoundAbnt before storing.
      await conexao.ExecuteAsync(new CommandDefinition(
        @"insert into tb_haver_cliente
  (id, des_motivo, des_tipo, dta_alteracao, dta_cadastro, val_haver,
   cod_cliente, cod_empresa, cod_loja, cod_usuario_alteracao,
   flg_enviado, cod_usuario_cadastro)
values
  (nextval('tb_comprovante_troca_seq'), @motivo, 'ENTRADA CASHBACK',
   @agora, @agora, @valor, @codCliente, @codEmpresa, @codLoja,
   @codUsuario, false, @codUsuario)",
        new
        {
          motivo = $"Cashback ref ao Cupom nº {numCupom}",
          agora = DateTime.Now, valor = RoundAbnt.Arredondar(valor, 2),
          codCliente, codEmpresa = _codEmpresa, codLoja = _codLoja,
          codUsuario = _codUsuario
        }, cancellationToken: ct)).ConfigureAwait(false);
      // Stores the voucher number as the terminal's last exchange number;
      // ProximoVoucherCashbackAsync builds the next number from it.
      await conexao.ExecuteAsync(new CommandDefinition(
        @"update tb_pdv set num_ultimo_cupom_troca = @numVoucher
where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa",
        new { numVoucher, codEmpresa = _codEmpresa, codLoja = _codLoja,
              numCaixa = _numCaixa }, cancellationToken: ct)).ConfigureAwait(false);
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Validacoes que nao podem mais falhar depois do HTTP/TEF.</summary>
  public static void ValidarAntesDeEmitir(VendaParaGravar venda)
  {
    // Runs the same checks that GravarAsync runs first, discarding the normalized vouchers, so a
    // sale that would be rejected fails here instead.
    ArgumentNullException.ThrowIfNull(venda);
    ValidarVendaDaOrdemServico(venda);
    ValidarNfe(venda);
    NormalizarVouchers(venda);
  }

  /// <summary>
  /// A sale without NF-e data passes untouched; otherwise every rule below must hold or
  /// ArgumentException is thrown.
  /// </summary>
  private static void ValidarNfe(VendaParaGravar principal)
  {
    DadosNfeVenda nfe = principal.Nfe;
    if (nfe is null) return;
    // A sale carries either NFC-e data or NF-e data, never both.
    if (principal.Fiscal is not null)
      throw new ArgumentException("A venda nao pode ter NFC-e e NF-e ao mesmo tempo.", nameof(principal));
    if (principal.OrdemServico is not null || principal.VendaServicos is not null)
      throw new ArgumentException("A NF-e nao fatura ordem de servico nesta versao.", nameof(principal));
    // The NF-e must carry a coupon number reserved before emission, because GravarAsync uses it
    // instead of incrementing tb_pdv.
    if (nfe.NumCupom <= 0)
      throw new ArgumentException("NF-e sem o numero do cupom reservado na emissao.", nameof(principal));
    // Number range 1 to 999999999 and series range 0 to 999 are checked separately below.
    if (nfe.NumNf is < 1 or > 999999999)
      throw new ArgumentException($"Numero da NF-e fora da faixa 1 a 999999999: {nfe.NumNf}.", nameof(principal));
    int serieFisica = nfe.Serie;
    if (serieFisica is < 0 or > 999)
      throw new ArgumentException($"Serie da NF-e fora da faixa 0 a 999: {nfe.Serie}.", nameof(principal));
    if (string.IsNullOrWhiteSpace(nfe.Protocolo))
      throw new ArgumentException("NF-e sem o protocolo de autorizacao.", nameof(principal));

    // Only a 44-character trimmed key is parsed; any other length, or a null result from
    // ChaveNfeDoTef.Ler, is rejected.
    string chave = (nfe.Chave ?? "").Trim();
    NumeracaoChaveNfe? numeracao = chave.Length == 44 ? ChaveNfeDoTef.Ler(chave) : null;
    if (numeracao is null)
      throw new ArgumentException("Chave de acesso da NF-e invalida: precisa ter 44 posicoes e o modelo 55.", nameof(principal));
    // Series and number read from the key must equal the declared ones, so the lock and duplicate
    // lookup in GravarAsync use the same identifiers as the key.
    if (numeracao.Serie != nfe.Serie || numeracao.NumNf != nfe.NumNf)
      throw new ArgumentException("A serie e o numero da NF-e nao batem com a chave de acesso.", nameof(principal));

    if (nfe.Itens is null)
      throw new ArgumentException("NF-e sem os dados fiscais dos itens.", nameof(principal));
    // Seq values in the NF-e item list must be unique, so ItemFiscalNfeDo finds exactly one entry
    // per item.
    var codigos = new HashSet<int>();
    foreach (ItemFiscalNfeVenda item in nfe.Itens)
    {
      if (item is null)
        throw new ArgumentException("A lista de itens fiscais da NF-e contem um item nulo.", nameof(principal));
      if (!codigos.Add(item.Seq))
        throw new ArgumentException($"O item {item.Seq} aparece duas vezes nos dados fiscais da NF-e.", nameof(principal));
    }
    // Each sale item with positive quantity needs an NF-e entry; zero-quantity items are ignored,
    // as in the insert loop.
    foreach (ItemVenda item in principal.Itens)
      if (item.Qtd > 0 && !codigos.Contains(item.Seq))
        throw new ArgumentException($"O item {item.Seq} da venda nao tem os dados fiscais da NF-e.", nameof(principal));
  }

  /// <summary>
  /// A service-order link needs a positive local id; a services sale needs a link and must itself
  /// be a plain sale.
  /// </summary>
  private static void ValidarVendaDaOrdemServico(VendaParaGravar principal)
  {
    VinculoOrdemServico principalOs = principal.OrdemServico;
    if (principalOs is not null && principalOs.CodOsLocal <= 0)
      throw new ArgumentException("Vinculo da ordem de servico sem o cod_os local.", nameof(principal));
    VendaParaGravar servicos = principal.VendaServicos;
    if (servicos is null) return;
    // A services sale without an order link on the main sale is rejected.
    if (principal.OrdemServico is null)
      throw new ArgumentException("A venda dos servicos so' existe no faturamento de uma ordem de servico.", nameof(principal));
    // The services sale must have no NFC-e, NF-e, nested services sale or order link of its own.
    if (servicos.Fiscal is not null || servicos.Nfe is not null
      || servicos.VendaServicos is not null || servicos.OrdemServico is not null)
      throw new ArgumentException("A venda dos servicos e' nao fiscal e usa o vinculo da venda principal.", nameof(principal));
    if (servicos.Vouchers is { Count: > 0 })
      throw new ArgumentException("A venda dos servicos nao recebe voucher de troca.", nameof(principal));
    // With no vouchers allowed, this call throws when the services sale has any TROCA payment.
    NormalizarVouchers(servicos);
  }

  /// <summary>
  /// Matches vouchers against TROCA payments and returns trimmed and rounded copies in the input
  /// order; the input list is not changed.
  /// </summary>
  private static VoucherParaVenda[] NormalizarVouchers(VendaParaGravar venda)
  {
    IReadOnlyList<VoucherParaVenda>? origem = venda.Vouchers;
    // Expected values are TROCA payments (form type 8) that are not customer credit, rounded to 2
    // places.
    List<decimal> esperados = venda.Formas
      .Where(f => f.TpoForma == 8 && !f.FlgHaver) // 8 = TROCA
      .Select(f => decimal.Round(f.ValRecebido, 2))
      .ToList();
    // Without vouchers, the sale passes only if it has no such payment; the message tells a null
    // list (legacy data) from an empty one.
    if (origem is null || origem.Count == 0)
    {
      if (esperados.Count > 0)
        throw new ArgumentException(
          origem is null
            ? "Venda/journal legado contem pagamento TROCA sem os dados do voucher; exige conciliacao manual."
            : "Existe pagamento TROCA sem voucher consultado.",
          nameof(venda));
      return Array.Empty<VoucherParaVenda>();
    }
    var vouchers = new VoucherParaVenda[origem.Count];
    var trocas = new HashSet<long>();
    var numeros = new HashSet<string>(StringComparer.Ordinal);
    // Each voucher needs a positive id, a non-blank number, a positive rounded value and a
    // positive origin terminal.
    for (int i = 0; i < origem.Count; i++)
    {
      VoucherParaVenda voucher = origem[i] ??
        throw new ArgumentException("A lista de vouchers contem um item nulo.", nameof(origem));
      string numero = voucher.NumCupom?.Trim() ?? "";
      decimal valor = decimal.Round(voucher.ValCupom, 2);
      if (voucher.IdTroca <= 0 || numero.Length == 0 || valor <= 0 || voucher.NumCaixaOrigem <= 0)
        throw new ArgumentException("Voucher com id, numero, valor ou caixa de origem invalido.", nameof(origem));
      // The same exchange id or the same trimmed number may not appear twice.
      if (!trocas.Add(voucher.IdTroca) || !numeros.Add(numero))
        throw new ArgumentException("A mesma troca nao pode pagar duas vezes a venda.", nameof(origem));
      // Copy with the trimmed number and rounded value, the exact forms compared by the SQL.
      vouchers[i] = voucher with { NumCupom = numero, ValCupom = valor };
    }

    // The count must match before the values are paired.
    if (esperados.Count != vouchers.Length)
      throw new ArgumentException("A quantidade de pagamentos TROCA nao corresponde aos vouchers aceitos.", nameof(venda));

    // Values are paired one to one, removing each matched payment. Payments 50.00 and 20.00 accept
    // vouchers 20.00 and 50.00; vouchers 50.00 and 50.00 fail on the second.
    for (int i = 0; i < vouchers.Length; i++)
    {
      VoucherParaVenda voucher = vouchers[i];
      int posicao = esperados.FindIndex(v => v == voucher.ValCupom);
      if (posicao < 0)
        throw new ArgumentException($"O pagamento do voucher {voucher.NumCupom} nao corresponde ao valor consultado.", nameof(venda));
      esperados.RemoveAt(posicao);
    }
    return vouchers;
  }

  /// <summary>
  /// Retry check: each voucher must already be consumed (bolquitado true) by this exact exchange
  /// id, with the same number, value and terminal.
  /// </summary>
  private async Task VerificarVouchersJaConsumidosAsync(
    System.Data.IDbConnection conexao, System.Data.IDbTransaction tx,
    IReadOnlyList<VoucherParaVenda> vouchers, CancellationToken ct)
  {
    foreach (VoucherParaVenda voucher in vouchers)
    {
      int consumidos = await conexao.ExecuteScalarAsync<int>(new CommandDefinition(
        @"select count(*)::int
from tb_comprovante_troca
where cod_empresa = @codEmpresa
  and cod_loja = @codLoja
  and trim(coalesce(num_cupom::text, '')) = @numCupom
  and round(cast(coalesce(val_cupom, 0) as numeric), 2) = @valCupom
  and coalesce(num_caixa, 0) = @numCaixaOrigem
  and coalesce(id_troca_origem, 0) = @idTroca
  and coalesce(bolquitado, false) = true",
        new
        {
          voucher.IdTroca, voucher.NumCupom, voucher.ValCupom,
          voucher.NumCaixaOrigem, codEmpresa = _codEmpresa, codLoja = _codLoja
        }, tx, cancellationToken: ct)).ConfigureAwait(false);
      // Any count other than one aborts the retry with an exception instead of returning the
      // existing sale.
      if (consumidos != 1)
        throw new InvalidOperationException(
          $"A venda fiscal ja existe, mas o voucher {voucher.NumCupom} nao esta vinculado a ela de forma consistente.");
    }
  }

  /// <summary>Proximo nº de cupom = ultimo cupom deste caixa (tb_pdv) + 1.</summary>
  public async Task<long> ProximoCupomAsync(CancellationToken ct = default)
  {
    // Preview only: returns the stored counter plus one without incrementing, so another sale can
    // take the same number.
    Npgsql.NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      // O numero do cupom vem de tb_pdv.num_ultimo_cupom DESTE terminal.
      long? ultimo = await conexao.ExecuteScalarAsync<long?>(new CommandDefinition(
        @"select coalesce(num_ultimo_cupom, 0) + 1 from tb_pdv
where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa",
        new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa }, cancellationToken: ct)).ConfigureAwait(false);
      // A missing terminal row gives 1.
      return ultimo ?? 1L;
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Reserva o numero do cupom assim que a venda comeca: incrementa
  /// tb_pdv.num_ultimo_cupom do terminal numa transacao e devolve o novo valor.</summary>
  public async Task<long> ReservarNumeroCupomAsync(CancellationToken ct = default)
  {
    // Own transaction, committed at once, so the number stays consumed even if the sale is never
    // saved. Example: counter 119 returns 120.
    NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
      long numCupom = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
        @"update tb_pdv set num_ultimo_cupom = coalesce(num_ultimo_cupom, 0) + 1
where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
returning num_ultimo_cupom",
        new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa }, tx, cancellationToken: ct)).ConfigureAwait(false);
      // No terminal row reads as 0; the exception skips the commit, so nothing changes.
      if (numCupom <= 0)
        throw new InvalidOperationException("tb_pdv do terminal nao foi encontrado para reservar o numero do cupom.");
      await tx.CommitAsync(ct).ConfigureAwait(false);
      return numCupom;
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Auditoria generica (pecas trocadas, divergencias de troco etc).</summary>
  public async Task RegistrarAuditoriaAsync(string tpoRegistro, string obs, decimal valor,
    long numCupom = 0, int codFiscal = 0, CancellationToken ct = default)
  {
    // Single insert without a transaction; operator and user columns both get the constructor's
    // user.
    NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      await conexao.ExecuteAsync(new CommandDefinition(
        @"insert into tb_pdv_auditoria
  (cod_empresa, cod_loja, cod_usuario, cod_fiscal, cod_usuario_operador,
   dta_cadastro, tpo_registro, num_caixa, num_cupom, des_obs, flg_enviado, valor)
values
  (@codEmpresa, @codLoja, @codUsuario, @codFiscal, @codUsuario,
   @agora, @tpoRegistro, @numCaixa, @numCupom, @obs, false, @valor)",
        new
        {
          codEmpresa = _codEmpresa, codLoja = _codLoja, codUsuario = _codUsuario,
          codFiscal, agora = DateTime.Now, tpoRegistro, numCaixa = _numCaixa,
          numCupom, obs, valor
        }, cancellationToken: ct)).ConfigureAwait(false);
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Grava a auditoria so' se ainda nao houver linha do mesmo tipo com a
  /// mesma marca na observacao; sem marca, grava sempre.</summary>
  public async Task<bool> RegistrarAuditoriaSeFaltarAsync(
    string tpoRegistro, string obs, string marca, decimal valor,
    long numCupom = 0, int codFiscal = 0, CancellationToken ct = default)
  {
    // With a blank marker, there is nothing to search for, so the row is always written and true
    // is returned.
    if (string.IsNullOrWhiteSpace(marca))
    {
      await RegistrarAuditoriaAsync(tpoRegistro, obs, valor, numCupom, codFiscal, ct).ConfigureAwait(false);
      return true;
    }
    NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      // The insert happens only if no row of the same type in this store already contains the
      // trimmed marker anywhere in its observation; the result is true when a row was written.
      int linhas = await conexao.ExecuteAsync(new CommandDefinition(
        @"insert into tb_pdv_auditoria
  (cod_empresa, cod_loja, cod_usuario, cod_fiscal, cod_usuario_operador,
   dta_cadastro, tpo_registro, num_caixa, num_cupom, des_obs, flg_enviado, valor)
select @codEmpresa, @codLoja, @codUsuario, @codFiscal, @codUsuario,
       @agora, @tpoRegistro, @numCaixa, @numCupom, @obs, false, @valor
where not exists (select 1 from tb_pdv_auditoria
                  where cod_empresa = @codEmpresa and cod_loja = @codLoja
                    and tpo_registro = @tpoRegistro
                    and strpos(coalesce(des_obs, ''), @marca) > 0)",
        new
        {
          codEmpresa = _codEmpresa, codLoja = _codLoja, codUsuario = _codUsuario,
          codFiscal, agora = DateTime.Now, tpoRegistro, numCaixa = _numCaixa,
          numCupom, obs, valor, marca = marca.Trim()
        }, cancellationToken: ct)).ConfigureAwait(false);
      return linhas > 0;
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Grava um item do carrinho em tb_venda_temp.</summary>
  public async Task SalvarItemTempAsync(ItemVenda i, CancellationToken ct = default)
  {
    // Single upsert outside a transaction, using the same SQL and parameters as the batch version.
    NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      await conexao.ExecuteAsync(new CommandDefinition(SqlSalvarItemTemp, ParametrosItemTemp(i), cancellationToken: ct)).ConfigureAwait(false);
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Grava os itens do carrinho em uma transação; se algum falhar,
  /// nenhum fica gravado.</summary>
  public async Task SalvarItensTempAsync(
    IReadOnlyCollection<ItemVenda> itens, CancellationToken ct = default)
  {
    // All items are written in one transaction; on failure, the rollback uses
    // CancellationToken.None so a cancelled token cannot stop it, and the original exception is
    // rethrown.
    NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
      try
      {
        foreach (ItemVenda i in itens)
          await conexao.ExecuteAsync(new CommandDefinition(SqlSalvarItemTemp, ParametrosItemTemp(i), tx, cancellationToken: ct)).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
      }
      catch
      {
        await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        throw;
      }
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>
  /// Upsert keyed only by seq: a repeated seq updates quantity, prices, discounts and origin
  /// columns, while description, codes and tax fields keep their first values. PIS/COFINS values
  /// are stored as 0.
  /// </summary>
  internal const string SqlSalvarItemTemp =
@"insert into tb_venda_temp
  (seq, cod_interno, des_produto, qtd, val_venda, val_total_item, cod_plu,
   cod_ean, excluir, val_desconto_item, val_desconto_venda, val_acrescimo_item,
   val_acrescimo_venda, cod_imposto, cod_ncm, cod_cest, val_custo, cod_venda,
   cod_item, num_ncm, num_cfop, cod_icms_situacao_tributaria, num_cest,
   cod_origem_produto, unidade, val_venda_bruto, aliq_icms, flg_transformado,
   cod_pre_venda, flg_descricao_adicional, des_status_condicional,
   flg_derivado_combustivel, codigo_anp, descricao_anp, val_venda_2,
   val_venda_1, cod_pis_situacao_tributaria, cod_cofins_situacao_tributaria,
   val_aliq_pis, val_aliq_cofins, val_venda_promocao, des_marca, des_cor,
   des_tamanho, flg_movimenta_estoque, val_pis, val_cofins)
values
  (@Seq, @CodInterno, @Descricao, @Qtd, @ValVenda, @ValTotalItem, @CodPlu,
   @CodEan, 0, @ValDescontoItem, @ValDescontoVenda, 0,
   @ValAcrescimoVenda, @CodImposto, @CodNcm, @CodCest, @ValCusto, @CodPreVendaLocal,
   @CodItemPreVenda, @Ncm, @NumCfop, @CodIcmsSt, @Cest,
   @CodOrigem, @Unidade, @ValVendaBruto, @AliqIcms, @FlgTransformado,
   @CodPreVendaErp, @FlgDescricaoAdicional, '',
   @FlgDerivadoCombustivel, @CodigoAnp, @DescricaoAnp, @ValVenda2,
   @ValVenda1, @CodPisSt, @CodCofinsSt,
   @ValAliqPis, @ValAliqCofins, @ValVendaPromocao, @DesMarca, @DesCor,
   @DesTamanho, @FlgMovimentaEstoque, 0, 0)
on conflict (seq) do update set
   qtd = excluded.qtd, val_venda = excluded.val_venda,
   val_total_item = excluded.val_total_item,
   val_desconto_item = excluded.val_desconto_item,
   val_desconto_venda = excluded.val_desconto_venda,
   val_acrescimo_venda = excluded.val_acrescimo_venda,
   val_venda_bruto = excluded.val_venda_bruto,
   cod_venda = excluded.cod_venda, cod_item = excluded.cod_item,
   flg_transformado = excluded.flg_transformado,
   cod_pre_venda = excluded.cod_pre_venda,
   flg_movimenta_estoque = excluded.flg_movimenta_estoque";

  /// <summary>
  /// Parameter names match the SQL placeholders; origin links map CodPreVendaLocal to cod_venda,
  /// CodItemPreVenda to cod_item and CodPreVendaErp to cod_pre_venda.
  /// </summary>
  internal static object ParametrosItemTemp(ItemVenda i) => new
  {
    i.Seq, i.CodInterno, i.Descricao, i.Qtd, i.ValVenda,
    i.ValTotalItem, i.CodPlu, i.CodEan, i.ValDescontoItem,
    i.ValDescontoVenda, i.ValAcrescimoVenda,
    i.CodImposto, i.CodNcm, i.CodCest, i.ValCusto, i.Ncm,
    NumCfop = i.Fiscal.NumCfop, CodIcmsSt = i.Fiscal.CodIcmsSituacaoTributaria, Cest = i.Cest,
    CodOrigem = i.Fiscal.CodOrigemProduto, i.Unidade, i.ValVendaBruto,
    AliqIcms = i.Fiscal.AliqIcms,
    i.FlgDescricaoAdicional, i.FlgDerivadoCombustivel,
    CodigoAnp = i.Fiscal.CodigoAnp,
    DescricaoAnp = i.Fiscal.DescricaoAnp,
    i.ValVenda2, i.ValVenda1,
    CodPisSt = i.Fiscal.CodPisSituacaoTributaria,
    CodCofinsSt = i.Fiscal.CodCofinsSituacaoTributaria,
    ValAliqPis = i.Fiscal.ValAliqPis,
    ValAliqCofins = i.Fiscal.ValAliqCofins,
    i.ValVendaPromocao, i.DesMarca, i.DesCor, i.DesTamanho,
    i.FlgMovimentaEstoque, CodPreVendaLocal = i.CodPreVendaLocal,
    i.CodItemPreVenda, i.FlgTransformado, CodPreVendaErp = i.CodPreVendaErp
  };

  /// <summary>Remove um item do rascunho do carrinho.</summary>
  public async Task RemoverItemTempAsync(int seq, long codPlu, CancellationToken ct = default)
  {
    // Both seq and code must match, so a seq now holding another product is left untouched.
    NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      await conexao.ExecuteAsync(new CommandDefinition("delete from tb_venda_temp where seq = @seq and cod_plu = @codPlu",
        new { seq, codPlu }, cancellationToken: ct)).ConfigureAwait(false);
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Limpa o rascunho do carrinho inteiro.</summary>
  public async Task LimparTempAsync(CancellationToken ct = default)
  {
    // Deletes every draft row; the statement has no company, store or terminal filter.
    NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      await conexao.ExecuteAsync(new CommandDefinition("delete from tb_venda_temp", cancellationToken: ct)).ConfigureAwait(false);
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Recarrega os itens do rascunho do carrinho para retomar a venda.
  /// Colunas numeric/bigint podem vir NULL de dados legados: sao convertidas no
  /// SQL para que os value types do record sempre recebam valor.</summary>
  public async Task<IReadOnlyList<ItemTemp>> CarregarTempAsync(CancellationToken ct = default)
  {
    // Returns the draft ordered by seq. TpoPreVenda is the type of the local pre-sale for that
    // cod_venda; otherwise 'O' when cod_venda is positive, or empty when the item has no origin.
    NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
    try
    {
      IEnumerable<ItemTemp> itens = await conexao.QueryAsync<ItemTemp>(new CommandDefinition(
        @"select cast(seq as int)                     as Seq,
       coalesce(cod_interno, '')            as CodInterno,
       coalesce(des_produto, '')            as DesProduto,
       cast(coalesce(qtd, 0) as numeric)    as Qtd,
       cast(coalesce(val_venda, 0) as numeric)       as ValVenda,
       cast(coalesce(val_total_item, 0) as numeric)  as ValTotalItem,
       cast(coalesce(cod_plu, 0) as bigint)  as CodPlu,
       coalesce(cod_ean, '')                as CodEan,
       cast(coalesce(val_desconto_item, 0) as numeric)  as ValDescontoItem,
       cast(coalesce(val_desconto_venda, 0) as numeric) as ValDescontoVenda,
       cast(coalesce(val_acrescimo_venda, 0) as numeric) as ValAcrescimoVenda,
       cast(coalesce(cod_imposto, 0) as bigint) as CodImposto,
       cast(coalesce(cod_ncm, 0) as bigint)  as CodNcm,
       cast(coalesce(cod_cest, 0) as bigint) as CodCest,
       cast(coalesce(val_custo, 0) as numeric) as ValCusto,
       coalesce(num_ncm, '')                as NumNcm,
       coalesce(num_cest, '')               as NumCest,
       coalesce(unidade, '')                as Unidade,
       cast(coalesce(val_venda_bruto, 0) as numeric) as ValVendaBruto,
       coalesce(flg_descricao_adicional, false)      as FlgDescricaoAdicional,
       coalesce(flg_derivado_combustivel, false)     as FlgDerivadoCombustivel,
       cast(coalesce(val_venda_2, 0) as numeric)     as ValVenda2,
       cast(coalesce(val_venda_1, 0) as numeric)     as ValVenda1,
       cast(coalesce(val_venda_promocao, 0) as numeric) as ValVendaPromocao,
       coalesce(des_marca, '')              as DesMarca,
       coalesce(des_cor, '')                as DesCor,
       coalesce(des_tamanho, '')            as DesTamanho,
       coalesce(flg_movimenta_estoque, true) as FlgMovimentaEstoque,
       cast(coalesce(t.cod_venda, 0) as bigint)      as CodPreVendaLocal,
       cast(coalesce(t.cod_item, 0) as bigint)       as CodItemPreVenda,
       cast(coalesce(t.cod_pre_venda, 0) as bigint)  as CodPreVendaErp,
       coalesce(t.flg_transformado, false)           as FlgTransformado,
       coalesce((select p.tpo_venda from tb_pre_venda p
                 where p.cod_venda = t.cod_venda
                   and p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja
                 limit 1),
                case when coalesce(t.cod_venda, 0) > 0 then 'O' else '' end)
                                             as TpoPreVenda
from tb_venda_temp t
order by seq", new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
      // Materialized so the result can be read after the connection is disposed.
      return itens.ToList();
    }
    finally
    {
      await conexao.DisposeAsync();
    }
  }

  /// <summary>Marca os documentos de origem como transformados e encerra pedidos
  /// prontos; várias linhas do mesmo documento entram em um único grupo.</summary>
  private async Task MarcarDocumentosDeOrigemAsync(System.Data.IDbConnection conexao,
    System.Data.IDbTransaction tx, long codVenda, IReadOnlyList<ItemVenda> itens,
    DateTime agora, CancellationToken ct)
  {
    // Only items with positive quantity and a local origin document count; several lines from one
    // document form one group.
    var documentos = itens
      .Where(i => i.Qtd > 0 && i.CodPreVendaLocal > 0)
      .GroupBy(i => i.CodPreVendaLocal);

    // Documents are processed in ascending id order.
    foreach (IGrouping<long, ItemVenda> documento in documentos.OrderBy(g => g.Key))
    {
      long codLocal = documento.Key;
      // Distinct positive origin-line ids; a document whose lines carry no id still gets the link
      // and header update, but no line updates.
      long[] codItens = documento.Select(i => i.CodItemPreVenda)
        .Where(c => c > 0).Distinct().ToArray();

      // Vínculo do documento de origem com a venda gravada.
      await conexao.ExecuteAsync(new CommandDefinition(
        @"insert into tb_pre_venda_cupom (id, cod_venda, cod_pre_venda, cod_empresa, cod_loja)
values (nextval('tb_pre_venda_cupom_seq'), @codVenda, @codLocal, @codEmpresa, @codLoja)",
        new { codVenda, codLocal, codEmpresa = _codEmpresa, codLoja = _codLoja },
        tx, cancellationToken: ct)).ConfigureAwait(false);

      // The line updates need at least one id, since any() over an empty array matches nothing.
      if (codItens.Length > 0)
      {
        // Marks the sold lines as transformed.
        await conexao.ExecuteAsync(new CommandDefinition(
          @"update tb_pre_venda_item
set flg_transformado = true,
    dta_alteracao = @agora
where cod_empresa = @codEmpresa and cod_loja = @codLoja
  and cod_venda = @codLocal
  and cod_item = any(@codItens)",
          new { agora, codEmpresa = _codEmpresa, codLoja = _codLoja, codLocal, codItens }, tx, cancellationToken: ct)).ConfigureAwait(false);
        // For consignment documents ('C'), the same lines also get the status 'Vendido'.
        await conexao.ExecuteAsync(new CommandDefinition(
          @"update tb_pre_venda_item i
set des_status_condicional = 'Vendido', dta_alteracao = @agora
from tb_pre_venda p
where p.cod_venda = i.cod_venda and p.cod_empresa = i.cod_empresa and p.cod_loja = i.cod_loja
  and p.tpo_venda = 'C'
  and i.cod_empresa = @codEmpresa and i.cod_loja = @codLoja
  and i.cod_venda = @codLocal and i.cod_item = any(@codItens)",
          new { agora, codEmpresa = _codEmpresa, codLoja = _codLoja, codLocal, codItens }, tx, cancellationToken: ct)).ConfigureAwait(false);
      }

      // Recomputes the header from all of its lines. The flag is true when no line is pending; for
      // consignment, a pending line is untransformed with an empty, 'Em Aberto' or 'Devolvido
      // Parcial' status. Consignment status becomes 'Em Aberto' while lines are pending, then
      // 'Finalizada com Venda' if any line was sold, otherwise 'Finalizada sem Venda'.
      int atualizados = await conexao.ExecuteAsync(new CommandDefinition(
        @"update tb_pre_venda p
set flg_importa_pre_venda = case when p.tpo_venda = 'C'
        then not exists (select 1 from tb_pre_venda_item i
                         where i.cod_venda = @codLocal and i.cod_empresa = @codEmpresa and i.cod_loja = @codLoja
                           and coalesce(i.flg_transformado, false) = false
                           and coalesce(i.des_status_condicional, '') in ('', 'Em Aberto', 'Devolvido Parcial'))
        else not exists (select 1 from tb_pre_venda_item i
                         where i.cod_venda = @codLocal and i.cod_empresa = @codEmpresa and i.cod_loja = @codLoja
                           and coalesce(i.flg_transformado, false) = false) end,
    des_status_condicional = case when p.tpo_venda <> 'C' then p.des_status_condicional
        when exists (select 1 from tb_pre_venda_item i
                     where i.cod_venda = @codLocal and i.cod_empresa = @codEmpresa and i.cod_loja = @codLoja
                       and coalesce(i.flg_transformado, false) = false
                       and coalesce(i.des_status_condicional, '') in ('', 'Em Aberto', 'Devolvido Parcial')) then 'Em Aberto'
        when exists (select 1 from tb_pre_venda_item i
                     where i.cod_venda = @codLocal and i.cod_empresa = @codEmpresa and i.cod_loja = @codLoja
                       and i.des_status_condicional = 'Vendido') then 'Finalizada com Venda'
        else 'Finalizada sem Venda' end,
    flg_enviado = false,
    dta_alteracao = @agora
where p.cod_venda = @codLocal
  and p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja",
        new { agora, codLocal, codEmpresa = _codEmpresa, codLoja = _codLoja }, tx, cancellationToken: ct)).ConfigureAwait(false);

      // The header must exist in this company and store; anything other than one updated row
      // aborts the whole sale, with a message naming the document type taken from the first item.
      if (atualizados != 1)
      {
        string tipo = documento.First().TpoPreVenda switch
        {
          "C" => "o consignado",
          "P" => "a pré-venda",
          _ => "o orçamento"
        };
        throw new InvalidOperationException(
          $"O documento de origem nº {codLocal} não foi encontrado neste caixa; " +
          $"a venda não foi gravada. Confira {tipo} e refaça o faturamento.");
      }
    }
  }

  /// <summary>
  /// Cuts to at most the given length; shorter text is returned unchanged.
  /// </summary>
  private static string Cortar(string texto, int tamanho) =>
    texto.Length <= tamanho ? texto : texto[..tamanho];

  /// <summary>
  /// Null becomes empty, and only ASCII digits are kept: "12.345/6-7" gives "1234567".
  /// </summary>
  private static string SoDigitos(string texto) =>
    new((texto ?? "").Where(c => char.IsAsciiDigit(c)).ToArray());

  /// <summary>Colunas de TEF gravadas no financeiro da venda.</summary>
  public static ColunasTef ColunasTefDaForma(FormaIncluida forma)
  {
    // The host transaction number, when not blank, replaces the authorization code; the results
    // are cut to 128, 25 and 64 characters.
    ArgumentNullException.ThrowIfNull(forma);
    string nsuHost = (forma.NumTransacao ?? "").Trim();
    string autorizacao = nsuHost.Length > 0 ? nsuHost : (forma.CodAutorizacaoCartao ?? "");
    return new ColunasTef(
      CodAutorizacaoCartao: Cortar(autorizacao, 128),
      NumCnpjAdministradora: Cortar(SoDigitos(forma.CnpjAdministradora), 25),
      SmarttefPaymentId: Cortar((forma.TefPaymentId ?? "").Trim(), 64));
  }

  public sealed record ColunasTef(
    string CodAutorizacaoCartao,
    string NumCnpjAdministradora,
    string SmarttefPaymentId);

  /// <summary>Itens de tb_venda_temp como sao lidos do banco (Dapper); trazem o
  /// necessario para restaurar o carrinho.</summary>
  public sealed record ItemTemp(int Seq, string CodInterno, string DesProduto,
    decimal Qtd, decimal ValVenda, decimal ValTotalItem, long CodPlu, string CodEan,
    decimal ValDescontoItem, decimal ValDescontoVenda, decimal ValAcrescimoVenda,
    long CodImposto, long CodNcm, long CodCest, decimal ValCusto,
    string NumNcm, string NumCest, string Unidade, decimal ValVendaBruto,
    bool FlgDescricaoAdicional, bool FlgDerivadoCombustivel,
    decimal ValVenda2, decimal ValVenda1, decimal ValVendaPromocao,
    string DesMarca, string DesCor, string DesTamanho,
    bool FlgMovimentaEstoque,
    // Vínculo de origem: o documento de origem (cod_venda) e a linha dele (cod_item).
    long CodPreVendaLocal = 0,
    long CodItemPreVenda = 0,
    long CodPreVendaErp = 0,
    bool FlgTransformado = false,
    // tipo do documento de origem (tpo_venda da pré-venda local; "O" quando há
    // origem sem pré-venda local, vazio quando não há origem).
    string TpoPreVenda = "");

  /// <summary>
  /// Null when there is no fiscal data, no PIS/COFINS list or no entry with this item's Seq; the
  /// first match wins.
  /// </summary>
  internal static PisCofinsDoItem PisCofinsDo(
    DadosFiscaisVenda fiscal, ItemVenda item)
  {
    IReadOnlyList<PisCofinsDoItem> itens = fiscal?.PisCofinsDosItens;
    return itens?.FirstOrDefault(p => p.Seq == item.Seq);
  }

  /// <summary>
  /// Skips null entries and returns the first NF-e item with the same Seq, or null.
  /// </summary>
  internal static ItemFiscalNfeVenda ItemFiscalNfeDo(
    DadosNfeVenda nfe, ItemVenda item) =>
    nfe?.Itens?.FirstOrDefault(i => i is not null && i.Seq == item.Seq);
}
