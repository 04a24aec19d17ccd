using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Venda;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Traduz o carrinho do caixa (os itens e as formas de pagamento do registro) na <see cref="VendaNfe"/> que o
/// <see cref="MotorFiscalNfe"/> monta. Os impostos vêm pelo cadastro do produto e, na falta dele, pelo próprio
/// <see cref="ItemVenda"/>.
///
/// O serviço não é nota de produto: vira item do lote de NFS-e da prefeitura (montado a partir de
/// <see cref="Servicos"/>).
///
/// A leitura — uma conexão, em leituras diretas do Dapper — fica num ponto só.
/// </summary>
public sealed class VendaNfeDoCarrinho
{
    /// <summary>Tamanho máximo de <c>xProd</c>.</summary>
    private const int TamanhoDescricao = 120;

    /// <summary>
    /// Monta a venda em memória, sem banco.
    /// </summary>
    public static VendaNfeMontada Mapear(
        IReadOnlyList<ItemVenda> itens,
        IReadOnlyList<FormaIncluida> formas,
        string? observacao,
        int numCaixa,
        long numCupom,
        CadastroLocalNfe cadastro,
        int indPres = 1)
    {
        ArgumentNullException.ThrowIfNull(itens);
        ArgumentNullException.ThrowIfNull(formas);
        ArgumentNullException.ThrowIfNull(cadastro);

        // Item de quantidade zero não vai na nota.
        var produtos = itens.Where(i => i.Qtd > 0).ToList();

        var itensNota = new List<ItemVendaNfe>(produtos.Count);
        var servicos = new List<ServicoVendaNfe>();
        foreach (var item in produtos)
        {
            // A PLU missing from the catalog leaves produto null, and every field then comes from
            // the cart item.
            cadastro.Produtos.TryGetValue(item.CodPlu, out var produto);
            var itemNota = Item(item, produto);
            // A service item is left out of the invoice items and listed in servicos, in cart
            // order, for the service invoice batch.
            if (EhServico(itemNota.TpoRegistro))
                servicos.Add(new ServicoVendaNfe(item.Seq, item.CodPlu, itemNota.Descricao));
            else
                itensNota.Add(itemNota);
        }

        var emitente = cadastro.Emitente;
        var itensComPromocao = itensNota;
        var pagamentos = new List<PagamentoVendaNfe>();
        // The card operator's tax ID is looked up for every payment method, but Pagamento uses it
        // only when the method carries no administrator tax ID and UsaCnpjDaOperadora accepts it.
        // The order of precedence is the administrator's ID, then the operator behind the product
        // fee, then the method's default operator.
        pagamentos.AddRange(formas.Select(f => Pagamento(f, CnpjDaOperadora(f, cadastro))));
        // The discount rounds each item to two places before summing, while the surcharge and the
        // total are summed first and rounded once in Envio. Example: two discounts of 0.005 give
        // 0.01 + 0.01 = 0.02, but two surcharges of 0.005 give Envio(0.01) = 0.01.
        var venda = new VendaNfe(
            emitente,
            itensComPromocao,
            [.. pagamentos],
            ArredondamentoErp.ParaDouble(produtos.Sum(i => DuasCasas(i.ValDescontoVenda))),
            Envio(produtos.Sum(i => i.ValAcrescimoVenda)),
            Envio(produtos.Sum(i => i.ValTotalItem)),
            observacao ?? "",
            cadastro.ClassesTributarias,
            numCaixa,
            numCupom) { IndPres = indPres };

        // Both lists keep the cart order of the items above zero quantity.
        return new VendaNfeMontada(venda, servicos);
    }

    /// <summary>
    /// Os serviços do carrinho, para o lote de NFS-e — mesmo filtro e mesma ordem com que o <see cref="Mapear"/>
    /// os tira dos itens da nota.
    /// </summary>
    public static IReadOnlyList<ServicoVendaNfe> Servicos(
        IReadOnlyList<ItemVenda> itens, IReadOnlyDictionary<long, string> tiposDoCadastro)
    {
        ArgumentNullException.ThrowIfNull(itens);
        ArgumentNullException.ThrowIfNull(tiposDoCadastro);

        var servicos = new List<ServicoVendaNfe>();
        // The zero-quantity filter and the type rule must stay the same as in Mapear, or the
        // service batch and the invoice will disagree on which items are services.
        servicos.AddRange(itens
            .Where(i => i.Qtd > 0)
            .Where(i => EhServico(TipoDoItem(i, tiposDoCadastro.TryGetValue(i.CodPlu, out var tipo) ? tipo : null)))
            .Select(i => new ServicoVendaNfe(i.Seq, i.CodPlu, Descricao(i))));
        return servicos;
    }

    /// <summary>
    /// O item de venda do carrinho como o item do motor. Os campos do cadastro do produto têm precedência sobre
    /// os do item.
    /// </summary>
    internal static ItemVendaNfe Item(ItemVenda item, ProdutoLocalNfe? produto)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The gross value takes the item discount off the unit price before multiplying by the
        // quantity, then rounds. Example: (10.00 − 1.50) × 3 = 25.50.
        return new ItemVendaNfe(
            item.Seq,
            item.CodPlu,
            CodImposto: produto?.CodImposto ?? item.CodImposto,
            IdClassTrib: produto?.IdClassTrib,
            FlgProducaoPropria: produto?.FlgProducaoPropria ?? false,
            FlgDerivadoCombustivel: produto?.FlgDerivadoCombustivel ?? item.FlgDerivadoCombustivel,
            CodInterno: produto?.CodInterno ?? item.CodInterno,
            CodEan: produto?.CodEan ?? item.CodEan,
            Descricao: Descricao(item),
            Unidade: produto?.Unidade ?? item.Unidade,
            Ncm: produto?.Ncm ?? item.Ncm,
            Cest: produto?.Cest ?? item.Cest,
            Quantidade: Envio(item.Qtd, 3),
            ValUnitario: Envio(item.ValVendaBruto),
            Subtotal: Envio((item.ValVendaBruto - item.ValDescontoItem) * item.Qtd),
            ValDesconto: Envio(item.ValDescontoItem),
            ValDescontoVenda: Envio(item.ValDescontoVenda),
            ValAcrescimoVenda: Envio(item.ValAcrescimoVenda))
        {
            // O tipo vem do cadastro do produto, e na falta dele do próprio item.
            TpoRegistro = TipoDoItem(item, produto?.TpoRegistro),
        };
    }

    /// <summary>
    /// A forma de pagamento do carrinho como o pagamento do motor. <paramref name="cnpjOperadora"/> é o CNPJ da
    /// operadora do cartão, vindo do cadastro da loja — e só é usado quando a forma não traz o CNPJ da
    /// administradora e cabe em <see cref="UsaCnpjDaOperadora"/>.
    /// </summary>
    internal static PagamentoVendaNfe Pagamento(FormaIncluida forma, string? cnpjOperadora)
    {
        ArgumentNullException.ThrowIfNull(forma);
        // Only the digits of the tax ID are kept, and the result is cut to 25 characters below.
        var cnpj = SoDigitos(forma.CnpjAdministradora);
        if (cnpj.Length == 0 && UsaCnpjDaOperadora(forma))
            cnpj = SoDigitos(cnpjOperadora);
        return new PagamentoVendaNfe(
            forma.CodForma,
            forma.TpoForma,
            forma.DesForma ?? "",
            Envio(forma.ValRecebido),
            Envio(forma.ValTroco),
            DateOnly.FromDateTime(forma.DtaVencimento),
            forma.QtdDias,
            forma.NumParcela,
            forma.QtdMeses,
            Cortar((forma.NumTransacao ?? "").Trim(), 128),
            Cortar(cnpj, 25),
            (forma.BandeiraTef ?? "").Trim(),
            Cortar((forma.CodAutorizacaoCartao ?? "").Trim(), 128),
            null,
            Cortar((forma.TefPaymentId ?? "").Trim(), 64));
    }

    /// <summary>
    /// Se a forma leva o CNPJ da operadora do cartão: é o código 03/04/17 sem CNPJ da administradora, com a
    /// transação ou a autorização do cartão preenchida.
    /// </summary>
    internal static bool UsaCnpjDaOperadora(FormaIncluida forma)
    {
        ArgumentNullException.ThrowIfNull(forma);
        // All three conditions must hold: the payment code is one of the three listed, there are
        // no administrator digits, and there is a transaction or authorization text that is not
        // blank.
        return MotorFiscalNfe.TPag(forma.TpoForma) is "03" or "04" or "17"
            && SoDigitos(forma.CnpjAdministradora).Length == 0
            && ((forma.NumTransacao ?? "").Trim().Length > 0 || (forma.CodAutorizacaoCartao ?? "").Trim().Length > 0);
    }

    /// <summary>
    /// O tipo do item: o do cadastro do produto, e só na falta dele o do próprio item.
    /// </summary>
    internal static string TipoDoItem(ItemVenda item, string? tipoDoCadastro)
    {
        // A type that is blank or only whitespace in the catalog counts as missing, so the item's
        // own type is used.
        var doCadastro = (tipoDoCadastro ?? "").Trim();
        return doCadastro.Length > 0 ? doCadastro : (item.TpoRegistro ?? "").Trim();
    }

    /// <summary>
    /// Matching is case-insensitive and ignores surrounding spaces, so " s " counts as a service.
    /// </summary>
    internal static bool EhServico(string? tipo) =>
        string.Equals((tipo ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// O valor como vai na nota: arredondado no ponto médio para longe do zero (MidpointRounding.AwayFromZero) e
    /// convertido por <see cref="ArredondamentoErp.ParaDouble"/>.
    /// </summary>
    internal static double Envio(decimal valor, int casas = 2) =>
        ArredondamentoErp.ParaDouble(Math.Round(valor, casas, MidpointRounding.AwayFromZero));

    /// <summary>
    /// A descrição do item, cortada no limite de <see cref="TamanhoDescricao"/>.
    /// </summary>
    private static string Descricao(ItemVenda item) =>
        Cortar(item.Descricao ?? "", TamanhoDescricao).Trim();

    /// <summary>
    /// O CNPJ da operadora do cartão: o da taxa de produto, e na falta dela o da forma (cadastro financeiro da loja).
    /// </summary>
    private static string? CnpjDaOperadora(FormaIncluida forma, CadastroLocalNfe cadastro)
    {
        // A fee code of zero or less is never looked up. A fee entry whose tax ID has no digits
        // counts as absent, so the method's operator is tried next.
        if (forma.CodTaxaCartaoItem > 0
            && cadastro.CnpjOperadoraPorTaxa.TryGetValue(forma.CodTaxaCartaoItem, out var porTaxa)
            && SoDigitos(porTaxa).Length > 0)
        {
            return porTaxa;
        }
        return cadastro.CnpjOperadoraPorForma.TryGetValue(forma.CodForma, out var porForma) ? porForma : null;
    }

    private static decimal DuasCasas(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero);

    private static string SoDigitos(string? texto) => ChaveAcesso.SoNumeros(texto ?? "");

    /// <summary>
    /// Keeps the leading characters only. A text at or under the limit comes back unchanged.
    /// </summary>
    private static string Cortar(string texto, int tamanho) => texto.Length <= tamanho ? texto : texto[..tamanho];

    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;

    public VendaNfeDoCarrinho(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        // The factory is checked here, so every later call can open connections without checking
        // it again.
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// <summary>
    /// Monta a <see cref="VendaNfe"/> do carrinho, lendo os cadastros que o motor precisa na conexão aberta nesta
    /// chamada e fechada aqui com <c>await using</c>.
    ///
    /// Devolve <c>null</c> quando a loja do PDV não está na tabela de lojas.
    /// </summary>
    public async Task<VendaNfeMontada?> MontarAsync(
        IReadOnlyList<ItemVenda> itens,
        IReadOnlyList<FormaIncluida> formas,
        string? observacao,
        int numCaixa,
        long numCupom = 0,
        int indPres = 1,
        CancellationToken ct = default)

    {
        ArgumentNullException.ThrowIfNull(itens);
        ArgumentNullException.ThrowIfNull(formas);

        // The cast throws if the factory returns a connection of another type. Any(@plus) and the
        // other array parameters depend on Npgsql binding arrays.
        await using var conexao = (NpgsqlConnection)await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        var loja = await conexao.QueryFirstOrDefaultAsync<LinhaLoja>(new CommandDefinition(
            "select coalesce(ep.num_cnpj, '')                   as Cnpj,\r\n       coalesce(ep.des_razao_social, '')           as RazaoSocial,\r\n       coalesce(ep.des_fantasia, '')               as Fantasia,\r\n       coalesce(ep.des_endereco, '')               as Endereco,\r\n       coalesce(ep.num_endereco, '')               as NumEndereco,\r\n       coalesce(ep.des_complemento, '')            as Complemento,\r\n       coalesce(ep.des_bairro, '')                 as Bairro,\r\n       cast(coalesce(ep.cod_cidade, 0) as bigint)  as CodCidade,\r\n       cast(coalesce(cd.cod_ibge, 0) as integer)   as CodIbge,\r\n       coalesce(cd.des_cidade, '')                 as Cidade,\r\n       coalesce(es.des_sigla, '')                  as Uf,\r\n       coalesce(ep.num_cep, '')                    as Cep,\r\n       coalesce(ep.num_telefone, '')               as Telefone\r\nfrom tb_loja ep\r\nleft join tb_cidade cd on cd.cod_cidade = ep.cod_cidade\r\nleft join tb_estado es on es.cod_estado = cd.cod_estado\r\nwhere ep.id = @codLoja and ep.cod_empresa = @codEmpresa\r\nlimit 1",
            new { codLoja = _codLoja, codEmpresa = _codEmpresa }, cancellationToken: ct)).ConfigureAwait(false);
        // When the store is missing, no other query runs.
        if (loja is null) return null;

        var produtos = await ProdutosAsync(conexao, itens, ct).ConfigureAwait(false);
        // Every tax class of the store is loaded, not just the ones the cart uses.
        var classes = await ClassesTributariasAsync(conexao, ct).ConfigureAwait(false);
        var (operadoras, taxas) = await OperadorasAsync(conexao, formas, ct).ConfigureAwait(false);

        var cadastro = new CadastroLocalNfe(Emitente(loja), produtos, classes)
        {
            CnpjOperadoraPorForma = operadoras,
            CnpjOperadoraPorTaxa = taxas,
        };
        return Mapear(itens, formas, observacao, numCaixa, numCupom, cadastro, indPres);
    }

    /// <summary>
    /// Os serviços do carrinho, para o lote de NFS-e da prefeitura, com o tipo lido do cadastro de produtos da
    /// loja — o mesmo critério de <see cref="MontarAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<ServicoVendaNfe>> ServicosAsync(
        IReadOnlyList<ItemVenda> itens, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(itens);
        // A cart with no item above zero quantity returns empty without opening a connection.
        if (!itens.Any(i => i.Qtd > 0)) return [];

        await using var conexao = (NpgsqlConnection)await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var produtos = await ProdutosAsync(conexao, itens, ct).ConfigureAwait(false);
        // Only the catalog type is passed on, and Servicos falls back to the item's own type when
        // it is blank.
        return Servicos(itens, produtos.ToDictionary(p => p.Key, p => p.Value.TpoRegistro));
    }

    private async Task<IReadOnlyDictionary<long, ProdutoLocalNfe>> ProdutosAsync(IDbConnection conexao,
        IReadOnlyList<ItemVenda> itens, CancellationToken ct)
    {
        // Only items above zero quantity are looked up, and each PLU only once, in line with
        // Mapear.
        var plus = itens.Where(i => i.Qtd > 0).Select(i => i.CodPlu).Distinct().ToArray();
        var produtos = new Dictionary<long, ProdutoLocalNfe>();
        // An empty PLU list returns an empty map and skips the query.
        if (plus.Length == 0) return produtos;
        var linhas = await conexao.QueryAsync<LinhaProduto>(new CommandDefinition(
            "select p.cod_plu                                       as CodPlu,\r\n       coalesce(p.tporegistro, '')                     as TpoRegistro,\r\n       cast(coalesce(p.cod_imposto, 0) as bigint)      as CodImposto,\r\n       cast(p.id_class_trib as bigint)                 as IdClassTrib,\r\n       coalesce(p.flg_producao_propria, false)         as FlgProducaoPropria,\r\n       coalesce(p.flg_derivado_combustivel, false)     as FlgDerivadoCombustivel,\r\n       coalesce(p.cod_interno, '')                     as CodInterno,\r\n       coalesce(p.cod_ean, '')                         as CodEan,\r\n       coalesce(p.unidade, '')                         as Unidade,\r\n       coalesce(p.ncm, '')                             as Ncm,\r\n       coalesce(p.cest, '')                            as Cest\r\nfrom tb_produto p\r\nwhere p.cod_plu = any(@plus)\r\n  and p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja\r\norder by p.cod_plu",
            new { plus, codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
        // A PLU repeated in the result keeps its first row.
        foreach (var l in linhas) produtos.TryAdd(l.CodPlu, new ProdutoLocalNfe
        {
            CodPlu = l.CodPlu,
            TpoRegistro = l.TpoRegistro ?? "",
            CodImposto = l.CodImposto,
            IdClassTrib = l.IdClassTrib,
            FlgProducaoPropria = l.FlgProducaoPropria,
            FlgDerivadoCombustivel = l.FlgDerivadoCombustivel,
            CodInterno = l.CodInterno ?? "",
            CodEan = l.CodEan ?? "",
            Unidade = l.Unidade ?? "",
            Ncm = l.Ncm ?? "",
            Cest = l.Cest ?? "",
        });
        return produtos;
    }

    private async Task<IReadOnlyDictionary<long, ClassTribNfe>> ClassesTributariasAsync(IDbConnection conexao,
        CancellationToken ct)
    {
        var linhas = await conexao.QueryAsync<LinhaClassTrib>(new CommandDefinition(
            "select cast(ct.id_class_trib as bigint)                                as Id,\r\n       coalesce(ct.num_class_trib, '')                                 as NumClassTrib,\r\n       coalesce(ct.num_cst, '')                                        as NumCst,\r\n       cast(coalesce(ct.val_aliq_ibs_estadual, 0) as double precision)  as AliqIbsEstadual,\r\n       cast(coalesce(ct.val_aliq_ibs_municipal, 0) as double precision) as AliqIbsMunicipal,\r\n       cast(coalesce(ct.val_aliq_cbs, 0) as double precision)           as AliqCbs,\r\n       cast(coalesce(ct.val_aliq_is, 0) as double precision)            as AliqIs,\r\n       cast(coalesce(ct.perc_reducao_aliquota, 0) as double precision)  as PercReducaoAliquota\r\nfrom tb_class_trib ct\r\nwhere ct.cod_empresa = @codEmpresa and ct.cod_loja = @codLoja\r\norder by ct.id_class_trib",
            new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
        var classes = new Dictionary<long, ClassTribNfe>();
        // Class and status codes are trimmed. A repeated id keeps its first row.
        foreach (var l in linhas) classes.TryAdd(l.Id, new ClassTribNfe(
            l.Id, (l.NumClassTrib ?? "").Trim(), (l.NumCst ?? "").Trim(),
            l.AliqIbsEstadual, l.AliqIbsMunicipal, l.AliqCbs, l.AliqIs, l.PercReducaoAliquota));
        return classes;
    }

    private async Task<(IReadOnlyDictionary<long, string> operadoraPorForma, IReadOnlyDictionary<long, string> operadoraPorTaxa)>
        OperadorasAsync(IDbConnection conexao, IReadOnlyList<FormaIncluida> formas, CancellationToken ct)
    {
        var porForma = new Dictionary<long, string>();
        var porTaxa = new Dictionary<long, string>();

        // Só o cartão sem o CNPJ da administradora precisa do cadastro: a forma e a taxa de produto por trás
        // dela — a decisão é a de UsaCnpjDaOperadora.
        var precisam = formas.Where(UsaCnpjDaOperadora).ToList();
        // With no qualifying card payment, no query runs and both maps stay empty.
        if (precisam.Count == 0) return (porForma, porTaxa);

        // A forma de pagamento aponta a operadora padrão (cod_operadora_cartao_padrao) e a taxa de produto aponta
        // a operadora da sua capa; a operadora traz o CNPJ. Um erro de banco aqui não derruba a montagem da nota:
        // os mapas voltam vazios.
        try
        {
            var codigos = precisam.Select(f => f.CodForma).Distinct().ToArray();
            var linhasForma = await conexao.QueryAsync<LinhaCnpj>(new CommandDefinition(
                "select cast(fp.cod_forma as bigint)   as Codigo,\r\n       coalesce(op.num_cnpj, '')      as Cnpj\r\nfrom tb_financeiro_forma_pagamento fp\r\njoin tb_operadora_cartao op on op.id = fp.cod_operadora_cartao_padrao\r\nwhere fp.cod_forma = any(@codigos)\r\n  and fp.cod_empresa = @codEmpresa and fp.cod_loja = @codLoja\r\norder by fp.cod_forma",
                new { codigos, codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
            // TryAdd keeps the first row returned for each method code, so a duplicate row never
            // throws.
            foreach (var l in linhasForma) porForma.TryAdd(l.Codigo, l.Cnpj ?? "");

            // Only fee codes above zero are queried, and each only once.
            var taxas = precisam.Where(f => f.CodTaxaCartaoItem > 0)
                .Select(f => f.CodTaxaCartaoItem).Distinct().ToArray();
            if (taxas.Length > 0)
            {
                var linhasTaxa = await conexao.QueryAsync<LinhaCnpj>(new CommandDefinition(
                    "select cast(item.id as bigint)        as Codigo,\r\n       coalesce(op.num_cnpj, '')      as Cnpj\r\nfrom tb_financeiro_cartao_taxa_item item\r\njoin tb_financeiro_cartao_taxa_capa capa on capa.id = item.cod_financeiro_cartao_taxa_capa\r\njoin tb_operadora_cartao op on op.id = capa.operadora\r\nwhere item.id = any(@codigos)\r\n  and item.cod_empresa = @codEmpresa and item.cod_loja = @codLoja\r\norder by item.id",
                    new { codigos = taxas, codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
                // Same rule as for the methods: the first row per fee entry wins.
                foreach (var l in linhasTaxa) porTaxa.TryAdd(l.Codigo, l.Cnpj ?? "");
            }
        }
        catch (DbException)
        {
            porForma.Clear();
            porTaxa.Clear();
        }

        return (porForma, porTaxa);
    }

    private static EmitenteLocalNfe Emitente(LinhaLoja l) => new()
    {
        Cnpj = l.Cnpj ?? "",
        RazaoSocial = l.RazaoSocial ?? "",
        Fantasia = l.Fantasia ?? "",
        Endereco = l.Endereco ?? "",
        Numero = l.NumEndereco ?? "",
        Complemento = l.Complemento ?? "",
        Bairro = l.Bairro ?? "",
        CodCidade = l.CodCidade,
        CodIbge = l.CodIbge,
        Cidade = l.Cidade ?? "",
        Uf = (l.Uf ?? "").Trim(),
        Cep = l.Cep ?? "",
        Fone = l.Telefone ?? "",
    };

    private sealed class LinhaLoja
    {
        public string? Cnpj { get; set; }
        public string? RazaoSocial { get; set; }
        public string? Fantasia { get; set; }
        public string? Endereco { get; set; }
        public string? NumEndereco { get; set; }
        public string? Complemento { get; set; }
        public string? Bairro { get; set; }
        public long CodCidade { get; set; }
        public int CodIbge { get; set; }
        public string? Cidade { get; set; }
        public string? Uf { get; set; }
        public string? Cep { get; set; }
        public string? Telefone { get; set; }
    }

    private sealed class LinhaProduto
    {
        public long CodPlu { get; set; }
        public string? TpoRegistro { get; set; }
        public long CodImposto { get; set; }
        public long? IdClassTrib { get; set; }
        public bool FlgProducaoPropria { get; set; }
        public bool FlgDerivadoCombustivel { get; set; }
        public string? CodInterno { get; set; }
        public string? CodEan { get; set; }
        public string? Unidade { get; set; }
        public string? Ncm { get; set; }
        public string? Cest { get; set; }
    }

    private sealed class LinhaClassTrib
    {
        public long Id { get; set; }
        public string? NumClassTrib { get; set; }
        public string? NumCst { get; set; }
        public double AliqIbsEstadual { get; set; }
        public double AliqIbsMunicipal { get; set; }
        public double AliqCbs { get; set; }
        public double AliqIs { get; set; }
        public double PercReducaoAliquota { get; set; }
    }

    private sealed class LinhaCnpj
    {
        public long Codigo { get; set; }
        public string? Cnpj { get; set; }
    }
}
