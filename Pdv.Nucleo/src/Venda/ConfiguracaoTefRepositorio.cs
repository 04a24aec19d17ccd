/*
 * Reads one PDV's TEF settings with a single PostgreSQL query that combines the PDV row, the
 * store-wide general parameters and the store row, all filtered by the company, store and till
 * codes given to the constructor. Each call opens its own connection, maps the first row onto
 * DadosConfiguracaoTef by column alias, and returns Desligado when nothing matches.
 */
using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Carrega a configuração de TEF de um PDV: o número do ponto de captura
/// e a porta vêm de <c>tb_pdv</c>, o CNPJ de <c>tb_loja</c>, enquanto
/// modelo/tipo e os demais parâmetros globais vêm de
/// <c>tb_pdv_parametros_gerais</c> (escopo da loja).
/// </summary>
public sealed class ConfiguracaoTefRepositorio {
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly int _numCaixa;

    /// <summary>
    /// Only the factory is null-checked; the three codes are stored as given and become the query
    /// parameters on every load.
    /// </summary>
    public ConfiguracaoTefRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa) {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
    }

    public async Task<DadosConfiguracaoTef> CarregarAsync(CancellationToken ct = default) {
        // The connection lives only for this call and is disposed when the method returns or
        // throws.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Each column is wrapped in coalesce, so a database null arrives as 0, false or '' instead
        // of reaching the record. The two token columns are read through to_jsonb(par) ->> key,
        // which gives null rather than an error if the column is absent, and coalesce turns that
        // into ''. A missing row in any of the three tables yields no result, and limit 1 keeps a
        // single row if the filters match several.
        const string sql = """
select cast(coalesce(par.tef_modelotef, 0) as int)              as ModeloTef,
       cast(coalesce(par.tef_tpo_tef, 0) as int)                as TpoTef,
       coalesce(par.tef_smart_token_loja, '')                   as SmartTokenLoja,
       coalesce(par.tef_supertef_cliente_chave, '')             as SuperTefClienteChave,
       coalesce(to_jsonb(par) ->> 'tef_mercadopago_token_loja', '') as MercadoPagoTokenLoja,
       coalesce(to_jsonb(par) ->> 'tef_votitef_token_loja', '')     as VotiTefTokenLoja,
       coalesce(par.flg_utiliza_pix_tef, false)                 as UtilizaPixTef,
       coalesce(par.tef_multiploscartoes, false)                as MultiplosCartoes,
       cast(coalesce(par.tef_numeromaximocartoes, 0) as int)    as NumeroMaximoCartoes,
       cast(coalesce(par.tef_trocomaximo, 0) as numeric)        as TrocoMaximo,
       cast(coalesce(par.tef_exibicaoqrcode, 0) as int)         as ExibicaoQrCode,
       coalesce(par.tef_imprimirviaclientereduzida, false)      as ImprimirViaClienteReduzida,
       coalesce(par.tef_suportaviasdiferenciadas, false)        as SuportaViasDiferenciadas,
       coalesce(par.tef_visualizaimpressaotef, false)           as VisualizaImpressaoTef,
       coalesce(par.tef_arqlog, '')                             as ArqLog,
       coalesce(par.tef_ipservidortef, '')                      as IpServidorTef,
       coalesce(par.tef_numerologicotef, '')                    as NumeroLogicoTef,
       coalesce(par.tef_numerolojatef, '')                      as NumeroLojaTef,
       coalesce(par.tef_paramentrostef, '')                     as ParametrosTef,
       coalesce(par.tef_mensagempinpadtef, '')                  as MensagemPinpadTef,
       coalesce(pdv.tef_pdc, '')                                as PontoCaptura,
       coalesce(pdv.tef_portatef, '')                           as PortaTef,
       coalesce(loja.num_cnpj, '')                              as CnpjEstabelecimento
from tb_pdv pdv
cross join tb_pdv_parametros_gerais par
cross join tb_loja loja
where pdv.num_pdv = @numCaixa
  and pdv.cod_empresa = @codEmpresa and pdv.cod_loja = @codLoja
  and par.cod_empresa = @codEmpresa and par.cod_loja = @codLoja
  and loja.cod_empresa = @codEmpresa and loja.id = @codLoja
limit 1
""";
        var resultado = await conexao.QueryFirstOrDefaultAsync<DadosConfiguracaoTef>(new CommandDefinition(
            sql,
            new {
                numCaixa = _numCaixa,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
            },
            cancellationToken: ct)).ConfigureAwait(false);
        // With no row, callers get the shared Desligado instance: numbers 0, flags false, strings
        // empty, never null.
        return resultado ?? DadosConfiguracaoTef.Desligado;
    }
}
