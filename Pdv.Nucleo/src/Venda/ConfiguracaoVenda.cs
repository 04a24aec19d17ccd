/*
 * Loads the sale settings of one checkout into an immutable record, and checks whether a user
 * profile may sell. The repository keeps a connection factory plus company, store and checkout
 * numbers fixed at construction. Each query method opens and disposes its own connection, so calls
 * share no state and need no order. CarregarAsync runs one query whose columns are aliased to the
 * record's constructor parameters, which Dapper uses to build the record. NaoCarregada is a
 * ready-made value with TemParametrosDoPdv false, for use before any load.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using Pdv.Dados.Conexao;
using Dapper;

namespace Pdv.Nucleo.Venda;

// Parametros de venda do caixa, lidos de tb_pdv / tb_pdv_parametros_gerais / tb_loja.
// Se o registro do PDV nao existe, as flags de PDV voltam zero/false e
// TemParametrosDoPdv sai false.
public sealed record ConfiguracaoVenda(
    bool FlgDialogPreco2,
    bool FlgBloquearVendaAbaixo,
    bool FlgObrigarVendedor,
    bool FlgExibirPreco1e2,
    bool FlgExibirCustoProduto,
    bool FlgDesativarNaoFiscal,
    long ControleGaveta,
    bool FlgExigeFiscalDesconto,
    bool FlgExigeFiscalCancelaItem,
    bool FlgExigeFiscalCancelaCupom,
    bool FlgExigeCartaoFiscal,
    bool FlgValidarLimiteCredito,
    bool FlgBloqueiaClienteInadimplente,
    bool FlgUtilizaPixTef,
    string CodificacaoEtiquetaBalanca,
    string ObsCupom,
    bool FlgImprimeEnderecoClienteVenda,
    bool FlgBaixarImagemProduto,
    bool FlgModuloVenda,
    bool FlgValidarEstoqueVenda,
    bool FlgObrigaFormaPagamentoPreVenda,
    string UfLoja,
    int RamoAtividade,
    bool FlgObrigaResponsavelOs = false,
    bool FlgModuloSatNfceNfe = false,
    bool TemParametrosDoPdv = true,
    string TipoVendaFiscal = "")
{
    // Estado "ainda nao carregado".
    public static readonly ConfiguracaoVenda NaoCarregada = new(
        FlgDialogPreco2: false, FlgBloquearVendaAbaixo: true, FlgObrigarVendedor: true,
        FlgExibirPreco1e2: false, FlgExibirCustoProduto: false, FlgDesativarNaoFiscal: true,
        ControleGaveta: 0, FlgExigeFiscalDesconto: true, FlgExigeFiscalCancelaItem: true,
        FlgExigeFiscalCancelaCupom: true, FlgExigeCartaoFiscal: false,
        FlgValidarLimiteCredito: true, FlgBloqueiaClienteInadimplente: true,
        FlgUtilizaPixTef: false, CodificacaoEtiquetaBalanca: "", ObsCupom: "",
        FlgImprimeEnderecoClienteVenda: false, FlgBaixarImagemProduto: false,
        FlgModuloVenda: false, FlgValidarEstoqueVenda: true,
        FlgObrigaFormaPagamentoPreVenda: true, UfLoja: "", RamoAtividade: 0, FlgObrigaResponsavelOs: true,
        FlgModuloSatNfceNfe: false, TemParametrosDoPdv: false, TipoVendaFiscal: "");
}

public sealed class ConfiguracaoVendaRepositorio
{
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Keys bound into every query of CarregarAsync; they are not checked, so a number with no
    /// matching row just yields the coalesced default values.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly int _numCaixa;

    public ConfiguracaoVendaRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa)
    {
        // Fails at construction on a null factory instead of on the first query.
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
    }

    public async Task<ConfiguracaoVenda> CarregarAsync(CancellationToken ct = default)
    {
        // Opened per call and disposed when the method returns, including when the query throws or
        // is cancelled.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Starting from the one-row derived table and using only left joins keeps exactly one
        // result row even when no PDV, parameter or store row matches. The parameter and store
        // joins do not depend on the PDV row, so those columns still carry stored values for an
        // unregistered checkout. FlgModuloVenda and FlgModuloSatNfceNfe also demand the PDV row: a
        // store flag of true with no PDV row gives false. UfLoja turns empty when the city or
        // state is missing, and the cast makes RamoAtividade fit the int parameter.
        const string sql = @"select coalesce(pdv.flg_dialog_preco_2, false)            as FlgDialogPreco2,
       coalesce(pdv.flg_bloquear_venda_abaixo_atual, false) as FlgBloquearVendaAbaixo,
       coalesce(pdv.flg_obrigar_vendedor, false)          as FlgObrigarVendedor,
       coalesce(pdv.flg_exibir_preco_um_e_dois, false)    as FlgExibirPreco1e2,
       coalesce(pdv.flg_exibir_custo_produto, false)      as FlgExibirCustoProduto,
       coalesce(pdv.flg_desativar_nao_fiscal, false)      as FlgDesativarNaoFiscal,
       coalesce(pdv.controle_gaveta, 0)                   as ControleGaveta,
       coalesce(par.flg_exige_fiscal_desconto, false)     as FlgExigeFiscalDesconto,
       coalesce(par.flg_exige_fiscal_cancela_item, false) as FlgExigeFiscalCancelaItem,
       coalesce(par.flg_exige_fiscal_cancela_cupom, false) as FlgExigeFiscalCancelaCupom,
       coalesce(par.flg_exige_cartao_fiscal, false)       as FlgExigeCartaoFiscal,
       coalesce(par.flg_validar_limite_credito, false)    as FlgValidarLimiteCredito,
       coalesce(par.flg_bloqueia_cliente_inadimplente, false) as FlgBloqueiaClienteInadimplente,
       coalesce(par.flg_utiliza_pix_tef, false)           as FlgUtilizaPixTef,
       coalesce(par.des_codificacao_etiqueta_balanca, '') as CodificacaoEtiquetaBalanca,
       coalesce(par.obs_cupom, '')                        as ObsCupom,
       coalesce(par.flg_imprime_endereco_cliente_venda, false) as FlgImprimeEnderecoClienteVenda,
       coalesce(par.flg_baixar_imagem_produto, false)     as FlgBaixarImagemProduto,
       (pdv.num_pdv is not null
           and coalesce(loja.flg_modulo_venda, false))    as FlgModuloVenda,
       coalesce(loja.flg_validar_estoque_venda, false)    as FlgValidarEstoqueVenda,
       coalesce(pdv.flg_obriga_forma_pagamento_pre_venda, false) as FlgObrigaFormaPagamentoPreVenda,
       coalesce(est.des_sigla, '')                        as UfLoja,
       cast(coalesce(loja.tpo_ramo_atividade, 0) as int)  as RamoAtividade,
       coalesce(pdv.flg_obriga_responsavel_os, false)     as FlgObrigaResponsavelOs,
       (pdv.num_pdv is not null
           and coalesce(loja.flg_modulo_sat_nfce_nfe, false)) as FlgModuloSatNfceNfe,
       pdv.num_pdv is not null                            as TemParametrosDoPdv,
       coalesce(pdv.tipo_venda_fiscal, '')                as TipoVendaFiscal
from (select 1) as um
left join tb_pdv pdv
       on pdv.num_pdv = @numCaixa
      and pdv.cod_empresa = @codEmpresa and pdv.cod_loja = @codLoja
left join tb_pdv_parametros_gerais par
       on par.cod_empresa = @codEmpresa and par.cod_loja = @codLoja
left join tb_loja loja
       on loja.cod_empresa = @codEmpresa and loja.id = @codLoja
left join tb_cidade cid on loja.cod_cidade = cid.cod_cidade
left join tb_estado est on cid.cod_estado = est.cod_estado
limit 1";
        // Because the query always yields a row, QueryFirstAsync does not throw for lack of rows.
        // Each alias must match a constructor parameter for Dapper to build the record, so
        // renaming a column breaks this at run time. The token goes through CommandDefinition so
        // cancellation reaches the command itself.
        return await conexao.QueryFirstAsync<ConfiguracaoVenda>(
            new CommandDefinition(sql, new { numCaixa = _numCaixa, codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    // Le tb_perfil_usuario.bolpdvvendas; sem registro ou valor nulo, vale false.
    public async Task<bool> PerfilPermiteVendaAsync(int codPerfil, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Reading as bool? lets a missing profile and a null bolpdvvendas both come back as null,
        // which ?? turns into false; for example, a profile id with no row denies selling.
        return await conexao.ExecuteScalarAsync<bool?>(
            new CommandDefinition("select bolpdvvendas from tb_perfil_usuario where id = @codPerfil",
                new { codPerfil }, cancellationToken: ct)).ConfigureAwait(false) ?? false;
    }
}
