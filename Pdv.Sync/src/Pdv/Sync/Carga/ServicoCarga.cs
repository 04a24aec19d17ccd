using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Login;
using Pdv.Sync.Api;

namespace Pdv.Sync.Carga;

/// <summary>
/// A carga: baixa do ERP a configuração da loja, os produtos e os clientes e grava no banco local,
/// uma etapa por tabela, cada etapa na sua transação. A parcial traz só o que mudou desde a última
/// carga do caixa; sem carga anterior, vira completa.
/// </summary>
public sealed class ServicoCarga
{
    /// <summary>Uma etapa: a lista <c>/carga/{Recurso}</c> do ERP gravada em <c>Tabela</c> pela <c>Chave</c>.</summary>
    private sealed record Etapa(
        string Rotulo,
        string Recurso,
        string Tabela,
        string[] Chave,
        bool DadosSistema = false,
        IReadOnlyDictionary<string, string>? Nomes = null,
        string[]? Ignorar = null);

    /// <summary>
    /// Images are not a table stage. Their label is added only to the product labels.
    /// </summary>
    private const string RotuloImagens = "Imagens";
    /// <summary>
    /// Page size. A page with fewer items ends the paging. If the last page holds exactly 500, one
    /// more request is made and it comes back empty.
    /// </summary>
    private const int Limite = 500;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// This applies to each ERP request, not to the whole stage.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The shared client allows 20 seconds per image. A timeout counts as a failure for that host.
    /// </summary>
    private static readonly HttpClient HttpImagens = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Stages run in array order, and each commits in its own transaction. A failure stops the
    /// block, and the stages before it stay written.
    /// </summary>
    private static readonly Etapa[] EtapasConfiguracao =
    [
        // O contrato da licença (tipo, teste, bloqueios) só vem do login: a carga não o toca.
        new("Loja", "lojas", "tb_loja", ["id"], Nomes: new Dictionary<string, string> { ["idLoja"] = "id" },
            Ignorar: ["des_tipo_licenca", "dta_vencimento_trial", "flg_bloqueado", "flg_cancelado", "flg_inadimplente",
                      "lic_hwm", "lic_last_online", "cod_revenda"]),
        new("Parâmetros gerais", "parametros", "tb_pdv_parametros_gerais", ["cod_empresa", "cod_loja"]),
        // Os contadores de cupom são do caixa: o ERP não os sobrescreve.
        new("Caixas", "pdv", "tb_pdv", ["cod_empresa", "cod_loja", "num_pdv"],
            Ignorar: ["num_ultimo_cupom", "num_ultimo_cupom_nfce", "num_ultimo_cupom_troca"]),
        new("Formas de pagamento", "formasPagamento", "tb_financeiro_forma_pagamento", ["cod_empresa", "cod_loja", "cod_forma"]),
        new("Operadoras de cartão", "operadorasCartao", "tb_operadora_cartao", ["id"]),
        new("Bandeiras de cartão", "bandeirasCartao", "tb_bandeira_cartao", ["id"]),
        new("Taxas de cartão", "taxasCartao", "tb_financeiro_cartao_taxa_capa", ["id"]),
        new("Parcelas das taxas de cartão", "taxasCartaoItens", "tb_financeiro_cartao_taxa_item", ["id"]),
        new("Fiscais de caixa", "fiscaisCaixa", "tb_fiscal_caixa", ["cod_empresa", "cod_loja", "cod_fiscal"]),
        new("Vendedores", "vendedores", "tb_vendedor", ["cod_empresa", "cod_loja", "cod_vendedor"]),
        new("Situações de OS", "status", "tb_status", ["cod_empresa", "cod_loja", "cod_status"]),
        new("Termos de garantia", "termosGarantia", "tb_termo_garantia", ["cod_empresa", "cod_loja", "cod_termo_garantia"]),
        new("Notificações", "notificacoes", "tb_configuracao_notificacao", ["id"]),
        new("Cashback", "cashback", "tb_configuracao_cashback", ["cod_empresa", "cod_loja"]),
        new("Certificado digital", "certificados", "tb_certificado_digital", ["cod_certificado"]),
        new("Estados", "estados", "tb_estado", ["cod_estado"], DadosSistema: true),
        new("Cidades", "cidades", "tb_cidade", ["cod_cidade"], DadosSistema: true),
    ];

    /// <summary>
    /// These tables load only in a full product load. A partial load skips them.
    /// </summary>
    private static readonly Etapa[] EtapasFiscaisDoProduto =
    [
        new("Impostos", "impostos", "tb_imposto_item", ["id"]),
        new("ICMS por UF", "icmsUf", "tb_imposto_item_icms_uf", ["id"]),
        new("Classificação tributária", "classTrib", "tb_class_trib", ["id_class_trib"]),
        new("NCM", "ncm", "tb_ncm", ["cod_ncm"], DadosSistema: true),
        new("CEST", "cest", "tb_cest", ["id"], DadosSistema: true),
        new("ANP", "anp", "tb_anp", ["id"], DadosSistema: true),
        new("IBPT", "ibpt", "tb_tabela_ibpt", ["id"], DadosSistema: true),
        new("Seções", "secoes", "tb_secao_imagem", ["cod_empresa", "cod_loja", "cod_secao"]),
    ];

    private static readonly Etapa[] EtapasProduto =
    [
        new("Produtos", "produtos", "tb_produto", ["cod_empresa", "cod_loja", "cod_plu"]),
        new("Preços por quantidade", "precosQuantidade", "tb_preco_quantidade", ["cod_empresa", "cod_loja", "produto", "qtd_preco_quantidade"]),
        new("Kits", "kits", "tb_producao_kit_item", ["cod_empresa", "cod_loja", "cod_produto_capa", "cod_plu"]),
    ];

    private static readonly Etapa[] EtapasCliente =
    [
        new("Clientes", "clientes", "tb_pessoa", ["cod_empresa", "cod_loja", "cod_pessoa"], Nomes: new Dictionary<string, string>
        {
            ["idCliente"] = "cod_pessoa", ["email"] = "des_email", ["numFone"] = "num_telefone",
            ["cidade"] = "cod_cidade", ["vendedor"] = "cod_vendedor",
        }),
    ];

    private readonly ClienteApi _api;
    private readonly FabricaConexao _fabrica;
    private readonly int _numCaixa;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    /// <summary>
    /// Set only by CargaConfiguracaoAsync. Before that runs, a 401 is not retried.
    /// </summary>
    private CredenciaisCarga? _credenciais;

    public ServicoCarga(ClienteApi api, FabricaConexao fabrica, int numCaixa, int codEmpresa, int codLoja)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _numCaixa = numCaixa;
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// <summary>Onde ficam as fotos do catálogo, uma por produto (código + extensão).</summary>
    public static string PastaImagensProdutos { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixbemex", "PDV", "imagens", "produtos");

    public static IReadOnlyList<string> RotulosConfiguracao() => EtapasConfiguracao.Select(e => e.Rotulo).ToList();

    /// <summary>A completa traz também as tabelas fiscais dos produtos.</summary>
    public static IReadOnlyList<string> RotulosProduto(bool parcial) =>
        (parcial ? EtapasProduto : EtapasFiscaisDoProduto.Concat(EtapasProduto)).Select(e => e.Rotulo).Append(RotuloImagens).ToList();

    /// <summary>
    /// The flag is not used, because the client stages are the same in both modes.
    /// </summary>
    public static IReadOnlyList<string> RotulosCliente(bool parcial) => EtapasCliente.Select(e => e.Rotulo).ToList();

    /// <summary>Configuração da loja; a sessão vencida no meio é renovada com as credenciais.</summary>
    public async Task<ResultadoCarga> CargaConfiguracaoAsync(CredenciaisCarga credenciais, IProgress<ProgressoCarga>? progresso = null,
        CancellationToken ct = default)
    {
        _credenciais = credenciais;
        var bloco = await ExecutarAsync(EtapasConfiguracao, null, progresso, ct).ConfigureAwait(false);
        // Configuration is stamped with the finish time. Products and clients use their start
        // time.
        if (bloco.Resultado.Ok) await CarimbarAsync("dta_alteracao", DateTime.Now, ct).ConfigureAwait(false);
        return bloco.Resultado;
    }

    public async Task<ResultadoCarga> CargaProdutoAsync(bool parcial, IProgress<ProgressoCarga>? progresso = null, CancellationToken ct = default)
    {
        // The start is taken before downloading, so changes made during the load fall inside the
        // next partial window.
        var inicio = DateTime.Now;
        // With no earlier stamp, desde is null and the load runs as a full one with the fiscal
        // tables.
        var desde = parcial ? await UltimaCargaAsync("dta_ultima_carga_produto", ct).ConfigureAwait(false) : null;
        var bloco = await ExecutarAsync(desde is null ? EtapasFiscaisDoProduto.Concat(EtapasProduto).ToArray() : EtapasProduto,
            desde, progresso, ct).ConfigureAwait(false);
        // On failure the stamp is left unchanged, so the next partial load repeats the same
        // window.
        if (!bloco.Resultado.Ok) return bloco.Resultado;

        var avisos = new List<string>(bloco.Resultado.Avisos);
        // Image problems only add warnings, and the stamp is still written.
        var novas = await ImagensAsync(avisos, progresso, ct).ConfigureAwait(false);
        await CarimbarAsync("dta_ultima_carga_produto", inicio, ct).ConfigureAwait(false);
        return bloco.Resultado with { Avisos = avisos, ImagensNovas = novas };
    }

    /// <param name="forcar">Verdadeiro: parcial, só o que mudou desde a última carga de clientes.</param>
    public async Task<ResultadoCarga> CargaClienteAsync(bool forcar, IProgress<ProgressoCarga>? progresso = null, CancellationToken ct = default)
    {
        var inicio = DateTime.Now;
        // True reads the last stamp for a partial load. False loads everything.
        var desde = forcar ? await UltimaCargaAsync("dta_ultima_carga_cliente", ct).ConfigureAwait(false) : null;
        var bloco = await ExecutarAsync(EtapasCliente, desde, progresso, ct).ConfigureAwait(false);
        if (bloco.Resultado.Ok) await CarimbarAsync("dta_ultima_carga_cliente", inicio, ct).ConfigureAwait(false);
        return bloco.Resultado;
    }

    private async Task<ResultadoBlocoCarga> ExecutarAsync(IReadOnlyList<Etapa> etapas, DateTime? desde,
        IProgress<ProgressoCarga>? progresso, CancellationToken ct)
    {
        var avisos = new List<string>();
        var total = 0;
        foreach (var etapa in etapas)
        {
            ct.ThrowIfCancellationRequested();
            progresso?.Report(new ProgressoCarga(etapa.Rotulo, 0, FaseEtapa.Iniciada));
            var (registros, erro) = await BaixarAsync(etapa.Recurso, desde, etapa, progresso, ct).ConfigureAwait(false);
            if (erro is not null)
                return new ResultadoBlocoCarga(new ResultadoCarga(false, total, $"Falha ao baixar {etapa.Rotulo}: {erro}", avisos), false);
            // Na parcial, etapa sem novidade já está na versão atual.
            if (desde is not null && registros.Count == 0)
            {
                progresso?.Report(new ProgressoCarga(etapa.Rotulo, 0, FaseEtapa.Pulada));
                continue;
            }
            progresso?.Report(new ProgressoCarga(etapa.Rotulo, registros.Count, etapa.DadosSistema ? FaseEtapa.DadosSistema : FaseEtapa.Gravando));
            try
            {
                // Only PostgresException is turned into a result. Other exceptions, including
                // cancellation, propagate.
                total += await GravarAsync(etapa, registros, avisos, ct).ConfigureAwait(false);
            }
            catch (PostgresException ex)
            {
                return new ResultadoBlocoCarga(new ResultadoCarga(false, total, $"Falha ao gravar {etapa.Rotulo}: {ex.MessageText}", avisos), false);
            }
            progresso?.Report(new ProgressoCarga(etapa.Rotulo, registros.Count, FaseEtapa.Concluida));
        }
        var tipo = desde is null ? "completa" : "parcial";
        // ParcialEfetiva is true only when a since-date was used.
        return new ResultadoBlocoCarga(new ResultadoCarga(true, total, $"Carga {tipo} concluída: {total} registro(s).", avisos), desde is not null);
    }

    /// <summary>Todas as páginas da lista; o erro vem em texto, e a lista fica vazia.</summary>
    private async Task<(List<JsonElement> Registros, string? Erro)> BaixarAsync(string recurso, DateTime? desde, Etapa? etapa,
        IProgress<ProgressoCarga>? progresso, CancellationToken ct)
    {
        var registros = new List<JsonElement>();
        // The filter has minute precision. Dropping the seconds moves the window earlier, so
        // records can be fetched twice, and the update-then-insert write absorbs that.
        var filtro = desde is { } d ? "&desde=" + Uri.EscapeDataString(d.ToString("dd-MM-yyyy HH:mm", Inv)) : "";
        for (var pagina = 0; ; pagina++)
        {
            var caminho = $"/api/v1/auth/carga/{recurso}?page={pagina}&limit={Limite}{filtro}";
            var r = await _api.ObterAsync(caminho, Timeout, ct).ConfigureAwait(false);
            // The session is renewed at most once per page, and the page is requested again once.
            if (r.NaoAutorizado && await RenovarSessaoAsync(ct).ConfigureAwait(false))
                r = await _api.ObterAsync(caminho, Timeout, ct).ConfigureAwait(false);
            // On error, the pages already fetched are discarded and an empty list is returned with
            // the message.
            if (!r.Ok) return ([], ServicoAutenticacao.Descrever(r, TimeSpan.Zero));
            if (!EnvelopeHal.TentarExtrairLista(r.Corpo, null, out var lista, out var erro)) return ([], erro);
            // A missing list counts as an empty page and ends the paging.
            var itens = lista?.EnumerateArray().ToList() ?? [];
            registros.AddRange(itens);
            if (etapa is not null)
                progresso?.Report(new ProgressoCarga(etapa.Rotulo, registros.Count,
                    etapa.DadosSistema ? FaseEtapa.DadosSistema : FaseEtapa.Baixando, TotalDeElementos(r.Corpo)));
            if (itens.Count < Limite) return (registros, null);
        }
    }

    private async Task<bool> RenovarSessaoAsync(CancellationToken ct)
    {
        if (_credenciais is not { } c) return false;
        var retorno = await new ServicoAutenticacao(_api).AutenticarAsync(c.Usuario, c.SenhaMd5, ct).ConfigureAwait(false);
        if (retorno.Resultado != ResultadoAutenticacao.Ok) return false;
        _api.Token = retorno.Token;
        return true;
    }

    private static int TotalDeElementos(string corpo)
    {
        // A body without page.totalElements, or with a non-integer value, reports a total of 0.
        using var doc = JsonDocument.Parse(corpo);
        return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("page", out var p)
            && p.TryGetProperty("totalElements", out var t) && t.TryGetInt32(out var n) ? n : 0;
    }

    /// <summary>
    /// Grava a lista numa transação: atualiza a linha da chave com as colunas que vieram e, sem
    /// ela, insere. Campos que a tabela não tem ficam nos avisos.
    /// </summary>
    private async Task<int> GravarAsync(Etapa etapa, List<JsonElement> registros, List<string> avisos, CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Column names and udt types come from the current schema and are matched
        // case-insensitively. A missing table gives no columns.
        var tipos = (await conexao.QueryAsync<(string Coluna, string Tipo)>(new CommandDefinition(
            "select column_name, udt_name from information_schema.columns where table_schema = current_schema() and table_name = @tabela",
            new { tabela = etapa.Tabela }, cancellationToken: ct)).ConfigureAwait(false))
            .ToDictionary(c => c.Coluna, c => c.Tipo, StringComparer.OrdinalIgnoreCase);
        // The empresa and loja mappings always apply and override the same keys in Nomes.
        var nomes = new Dictionary<string, string>(etapa.Nomes ?? new Dictionary<string, string>())
        {
            ["empresa"] = "cod_empresa",
            ["loja"] = "cod_loja",
        };
        // Ignored columns stay known to the mapper but are never written.
        var mapeador = new MapeadorDeCarga(tipos.Keys, nomes, tipos.Keys.Except(etapa.Ignorar ?? [], StringComparer.OrdinalIgnoreCase));

        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        var gravados = 0;
        foreach (var registro in registros)
        {
            ct.ThrowIfCancellationRequested();
            var linha = mapeador.Mapear(registro);
            // TryAdd keeps a company or store that came in the record. The PDV's own value only
            // fills a gap.
            if (tipos.ContainsKey("cod_empresa")) linha.TryAdd("cod_empresa", (long)_codEmpresa);
            if (tipos.ContainsKey("cod_loja")) linha.TryAdd("cod_loja", (long)_codLoja);
            // A record missing any key column adds one warning each and is not counted.
            if (etapa.Chave.Any(k => linha.GetValueOrDefault(k) is null))
            {
                avisos.Add($"{etapa.Rotulo}: registro sem a chave ({string.Join(", ", etapa.Chave)}) não foi gravado.");
                continue;
            }

            var parametros = new DynamicParameters();
            var colunas = linha.Keys.ToList();
            for (var i = 0; i < colunas.Count; i++) parametros.Add("p" + i, linha[colunas[i]]);
            // Every value is cast to its column's udt type, so JSON text and numbers fit the
            // column. IndexOf works because each column appears once in colunas.
            string Valor(string coluna) => $"cast(@p{colunas.IndexOf(coluna)} as {tipos[coluna]})";
            var onde = string.Join(" and ", etapa.Chave.Select(k => $"\"{k}\" = {Valor(k)}"));
            var conjunto = string.Join(", ", colunas.Select(c => $"\"{c}\" = {Valor(c)}"));
            // Update first, insert only if no row matched. A key that matches several rows updates
            // them all.
            var atualizadas = await conexao.ExecuteAsync(new CommandDefinition(
                $"update \"{etapa.Tabela}\" set {conjunto} where {onde}", parametros, tx, cancellationToken: ct)).ConfigureAwait(false);
            if (atualizadas == 0)
                await conexao.ExecuteAsync(new CommandDefinition(
                    $"insert into \"{etapa.Tabela}\" ({string.Join(", ", colunas.Select(c => $"\"{c}\""))}) values ({string.Join(", ", colunas.Select(Valor))})",
                    parametros, tx, cancellationToken: ct)).ConfigureAwait(false);
            // Updates and inserts are counted alike.
            gravados++;
        }
        // Nothing commits until every record is written. An exception disposes the transaction and
        // the whole stage is rolled back.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        if (mapeador.Descartadas.Count > 0)
            avisos.Add($"{etapa.Rotulo}: campos sem coluna em {etapa.Tabela}: {string.Join(", ", mapeador.Descartadas.Order())}.");
        return gravados;
    }

    /// <summary>
    /// As fotos do catálogo: baixa as novas ou trocadas, apaga as que saíram e guarda no manifesto
    /// de onde cada uma veio. Devolve quantas foram baixadas.
    /// </summary>
    private async Task<int> ImagensAsync(List<string> avisos, IProgress<ProgressoCarga>? progresso, CancellationToken ct)
    {
        progresso?.Report(new ProgressoCarga(RotuloImagens, 0, FaseEtapa.Iniciada));
        // A missing row or a null flag means images are downloaded.
        if (!await BaixaImagensAsync(ct).ConfigureAwait(false))
        {
            progresso?.Report(new ProgressoCarga(RotuloImagens, 0, FaseEtapa.Pulada));
            return 0;
        }
        // Images ignore the since-date, so the whole catalogue is compared on every product load.
        var (registros, erro) = await BaixarAsync("imagens", null, null, null, ct).ConfigureAwait(false);
        if (erro is not null)
        {
            avisos.Add("Imagens: " + erro);
            return 0;
        }
        var catalogo = registros.Select(r => new ImagemDoCatalogo(Inteiro(r, "codProduto"), Inteiro(r, "codImagem"),
            Texto(r, "desNome"), Texto(r, "url"))).ToList();

        var pasta = PastaImagensProdutos;
        Directory.CreateDirectory(pasta);
        var plano = SincronizacaoDeImagens.Planejar(catalogo, SincronizacaoDeImagens.NomesEmDisco(pasta),
            SincronizacaoDeImagens.LerManifesto(pasta));
        // Files that left the catalogue are deleted before any download.
        foreach (var nome in plano.Remover) File.Delete(Path.Combine(pasta, nome));

        // Signatures start from the files already up to date. A failed download is not recorded,
        // so the next load tries it again.
        var assinaturas = new Dictionary<string, string>(plano.JaEmDia, StringComparer.OrdinalIgnoreCase);
        var freio = new FreioPorHost();
        var novas = 0;
        foreach (var imagem in plano.Baixar)
        {
            ct.ThrowIfCancellationRequested();
            var host = SincronizacaoDeImagens.HostDaUrl(imagem.Url);
            // Once a host is abandoned, its remaining images are skipped without a request.
            if (freio.Abandonado(host)) continue;
            try
            {
                var bytes = await HttpImagens.GetByteArrayAsync(imagem.Url, ct).ConfigureAwait(false);
                await File.WriteAllBytesAsync(Path.Combine(pasta, imagem.NomeDeArquivo), bytes, ct).ConfigureAwait(false);
                assinaturas[imagem.NomeDeArquivo] = imagem.Assinatura;
                freio.Funcionou(host);
                novas++;
                progresso?.Report(new ProgressoCarga(RotuloImagens, novas, FaseEtapa.Baixando, plano.Baixar.Count));
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                freio.Falhou(host);
                avisos.Add($"Imagem do produto {imagem.CodProduto}: {ex.Message}");
            }
        }
        foreach (var (host, ignoradas) in freio.Abandonos())
            avisos.Add($"Imagens: {host} deixou de responder; {ignoradas} imagem(ns) ficaram para a próxima carga.");
        // The manifest is written even when some downloads failed.
        SincronizacaoDeImagens.GravarManifesto(pasta, assinaturas);
        progresso?.Report(new ProgressoCarga(RotuloImagens, novas, FaseEtapa.Concluida));
        return novas;
    }

    private async Task<bool> BaixaImagensAsync(CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<bool?>(new CommandDefinition(
            "select flg_baixar_imagem_produto from tb_pdv_parametros_gerais where cod_empresa = @e and cod_loja = @l limit 1",
            new { e = _codEmpresa, l = _codLoja }, cancellationToken: ct)).ConfigureAwait(false) ?? true;
    }

    private async Task<DateTime?> UltimaCargaAsync(string coluna, CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // No caixa row, or a null column, gives null, which the callers treat as no earlier load.
        return await conexao.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
            $"select {coluna} from tb_pdv where cod_empresa = @e and cod_loja = @l and num_pdv = @n",
            new { e = _codEmpresa, l = _codLoja, n = _numCaixa }, cancellationToken: ct)).ConfigureAwait(false);
    }

    private async Task CarimbarAsync(string coluna, DateTime quando, CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The column name is interpolated into the SQL, and the callers pass only fixed column
        // names.
        await conexao.ExecuteAsync(new CommandDefinition(
            $"update tb_pdv set {coluna} = @quando where cod_empresa = @e and cod_loja = @l and num_pdv = @n",
            new { quando, e = _codEmpresa, l = _codLoja, n = _numCaixa }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing or non-integer value gives 0. Numbers sent as strings also parse.
    /// </summary>
    private static long Inteiro(JsonElement r, string nome) =>
        r.TryGetProperty(nome, out var v) && long.TryParse(v.ToString(), NumberStyles.Integer, Inv, out var n) ? n : 0;

    /// <summary>
    /// Anything that is not a JSON string gives an empty string.
    /// </summary>
    private static string Texto(JsonElement r, string nome) =>
        r.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
