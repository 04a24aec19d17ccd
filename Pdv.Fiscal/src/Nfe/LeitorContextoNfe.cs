/*
 * Turns the api's NF-e context JSON into a ContextoFiscalNfe, and throws a FormatException whose
 * message names the dotted path of the bad element. Ler parses the text once, checks that the root
 * is an object and wraps it in ObjetoJson. ObjetoJson's typed getters (required, defaulted or
 * nullable) look a field up by exact name, then ignoring case, and treat JSON null as absent. They
 * pass the element to the Para* converters. One builder per section maps fields onto the model,
 * and paths grow as objects and list items are wrapped, e.g. regrasFiscais.impostoItens[2].id.
 * Every read happens before the JsonDocument is disposed at the end of Ler.
 */
using System.Text.Json;

namespace Pdv.Fiscal.Nfe;

// Converte o JSON que a api devolve na leitura de contexto da NF-e no contexto fiscal.
// Faltar campo obrigatório não é tolerado com um valor padrão: o erro aponta o caminho do elemento.
// Os campos opcionais recaem no valor padrão do modelo.
public static class LeitorContextoNfe
{
    /// <summary>
    /// Begins every message built here, both in Ler and in Erro, so all format errors from this
    /// reader start the same way.
    /// </summary>
    private const string Prefixo = "Contexto da NF-e inválido: ";

    // json: a resposta da api.
    // Lança FormatException com o caminho do elemento quando o json não é o contexto esperado.
    public static ContextoFiscalNfe Ler(string json)
    {
        // A null argument gets ArgumentNullException rather than FormatException, so a programming
        // error is kept apart from a bad response; an empty string still reaches Parse and becomes
        // a FormatException.
        ArgumentNullException.ThrowIfNull(json);

        JsonDocument documento;
        // Parsing happens outside the using so that a JsonException from invalid text can be
        // wrapped with the prefix and kept as the inner exception.
        try { documento = JsonDocument.Parse(json); }
        catch (JsonException ex) { throw new FormatException($"{Prefixo}a resposta da api não é um JSON válido ({ex.Message}).", ex); }

        // JsonElement values are only valid while the document lives, so the whole model is built
        // inside this block.
        using (documento)
        {
            // Checked up front because property lookups on an array or scalar root would not give
            // a FormatException.
            if (documento.RootElement.ValueKind != JsonValueKind.Object)
                throw new FormatException($"{Prefixo}a resposta da api não é um objeto JSON.");

            // An empty path makes top-level fields report as a bare name, "certificado" rather
            // than ".certificado".
            var raiz = new ObjetoJson(documento.RootElement, "");
            // Both sections are optional: absent or null gives null here, but any other non-object
            // value still throws.
            var regras = raiz.ObjetoOuNulo("regrasFiscais");
            var ibpt = raiz.ObjetoOuNulo("ibpt");
            // Arguments run left to right, so when several fields are bad the first one reported
            // follows this order. Certificado, loja and cliente must be objects; the naturezas and
            // cfops lists may be absent and then come out empty.
            return new ContextoFiscalNfe(
                Certificado(raiz.Objeto("certificado")),
                Loja(raiz.Objeto("loja")),
                raiz.Lista("naturezas").Select(Natureza).ToList(),
                Cliente(raiz.Objeto("cliente")),
                // ausentes da resposta: regras vazias
                regras == null ? new RegrasFiscaisNfe() : Regras(regras),
                Cfops(raiz.Lista("cfops")),
                // ausente: segue sem ibpt
                ibpt == null ? new IbptNfe() : Ibpt(ibpt));
        }
    }

    /// <summary>
    /// Only codCertificado, numSerie and numPrevisto are required; the rest fall back to the
    /// defaults of a freshly built model.
    /// </summary>
    private static CertificadoErpNfe Certificado(ObjetoJson o)
    {
        // Built only to read its initial values, so the defaults stay defined in the model class
        // alone.
        var padrao = new CertificadoErpNfe();
        return new CertificadoErpNfe
        {
            CodCertificado = o.LongObrigatorio("codCertificado"),
            NumSerie = o.IntObrigatorio("numSerie"),
            NumPrevisto = o.LongObrigatorio("numPrevisto"),
            TpAmb = Ambiente(o.TextoOuNulo("tpoAmbiente")),
            TpoCertificado = o.Texto("tpoCertificado", padrao.TpoCertificado),
            TpoCodigoProd = o.Texto("tpoCodigoProd", padrao.TpoCodigoProd),
            FlgDestacaEanNfe = o.Bool("flgDestacaEanNfe", padrao.FlgDestacaEanNfe),
        };
    }

    /// <summary>
    /// The trimmed text picks the value, so " 2 " gives 2 and "3" or an absent field gives 0. A
    /// JSON number 2 arrives as the text "2" and gives 2, while 2.0 arrives as "2.0" and falls to
    /// 0.
    /// </summary>
    private static int Ambiente(string? tpoAmbiente) => tpoAmbiente?.Trim() switch
    {
        "1" => 1,
        "2" => 2,
        _ => 0,
    };

    /// <summary>
    /// Only tpoRegime is required. codIbge falls back to the default when absent, but a present
    /// value that is not a 32-bit integer still throws.
    /// </summary>
    private static LojaErpNfe Loja(ObjetoJson o)
    {
        var padrao = new LojaErpNfe();
        return new LojaErpNfe
        {
            FlgExcluiTitulo = o.Bool("flgExcluiTitulo", padrao.FlgExcluiTitulo),
            NumCnpjContador = o.Texto("numCnpjContador", padrao.NumCnpjContador),
            ValAliqSimples = o.Numero("valAliqSimples", padrao.ValAliqSimples),
            ValAliqRetencaoIr = o.Numero("valAliqRetencaoIr", padrao.ValAliqRetencaoIr),
            TpoRegime = o.IntObrigatorio("tpoRegime"),
            FlgReformaTributaria = o.Bool("flgReformaTributaria", padrao.FlgReformaTributaria),
            FlgModuloSatNfceNfe = o.Bool("flgModuloSatNfceNfe", padrao.FlgModuloSatNfceNfe),
            Uf = o.Texto("uf", padrao.Uf),
            CodIbge = o.Int("codIbge", padrao.CodIbge),
            Cnpj = o.Texto("cnpj", padrao.Cnpj),
            Ie = o.Texto("ie", padrao.Ie),
        };
    }

    /// <summary>
    /// Called once per item of naturezas; idInterno stays null when absent instead of taking a
    /// default.
    /// </summary>
    private static NaturezaOperacaoNfe Natureza(ObjetoJson o)
    {
        var padrao = new NaturezaOperacaoNfe();
        return new NaturezaOperacaoNfe
        {
            CodNatureza = o.LongObrigatorio("codNatureza"),
            IdInterno = o.LongOuNulo("idInterno"),
            DesNatureza = o.Texto("desNatureza", padrao.DesNatureza),
            TpoOperacao = o.Texto("tpoOperacao", padrao.TpoOperacao),
        };
    }

    /// <summary>
    /// Only codCliente is required; city, uf, Suframa and phone fields stay null when absent, so a
    /// consumer can tell them apart from an empty default.
    /// </summary>
    private static ClienteErpNfe Cliente(ObjetoJson o)
    {
        var padrao = new ClienteErpNfe();
        return new ClienteErpNfe
        {
            CodCliente = o.LongObrigatorio("codCliente"),
            DesNome = o.Texto("desNome", padrao.DesNome),
            TpoPessoa = o.Texto("tpoPessoa", padrao.TpoPessoa),
            NumCpf = o.Texto("numCpf", padrao.NumCpf),
            NumRg = o.Texto("numRg", padrao.NumRg),
            TpoInscricaoEstadual = o.Texto("tpoInscricaoEstadual", padrao.TpoInscricaoEstadual),
            FlgConsumidorFinal = o.Bool("flgConsumidorFinal", padrao.FlgConsumidorFinal),
            DesEndereco = o.Texto("desEndereco", padrao.DesEndereco),
            NumEndereco = o.Texto("numEndereco", padrao.NumEndereco),
            DesComplemento = o.Texto("desComplemento", padrao.DesComplemento),
            DesBairro = o.Texto("desBairro", padrao.DesBairro),
            NumCep = o.Texto("numCep", padrao.NumCep),
            CodCidade = o.LongOuNulo("codCidade"),
            CodIbge = o.IntOuNulo("codIbge"),
            DesCidade = o.TextoOuNulo("desCidade"),
            Uf = o.TextoOuNulo("uf"),
            DesEmail = o.Texto("desEmail", padrao.DesEmail),
            NumInscricaoSuframa = o.TextoOuNulo("numInscricaoSuframa"),
            CodPais = o.Texto("codPais", padrao.CodPais),
            FlgOrgaoPublico = o.Bool("flgOrgaoPublico", padrao.FlgOrgaoPublico),
            FlgEstrangeiro = o.Bool("flgEstrangeiro", padrao.FlgEstrangeiro),
            FlgAtivo = o.Bool("flgAtivo", padrao.FlgAtivo),
            FlgBloqueado = o.Bool("flgBloqueado", padrao.FlgBloqueado),
            NumFone = o.TextoOuNulo("numFone"),
            NumCelular = o.TextoOuNulo("numCelular"),
        };
    }

    /// <summary>
    /// Each of the four lists may be absent or null and then becomes an empty list; item errors
    /// carry paths such as regrasFiscais.condicoes[0].conteudo.
    /// </summary>
    private static RegrasFiscaisNfe Regras(ObjetoJson o) => new()
    {
        Impostos = o.Lista("impostos").Select(LinhaImposto).ToList(),
        ImpostoItens = o.Lista("impostoItens").Select(LinhaImpostoItem).ToList(),
        Condicoes = o.Lista("condicoes").Select(LinhaCondicao).ToList(),
        IcmsUf = o.Lista("icmsUf").Select(LinhaIcmsUf).ToList(),
    };

    /// <summary>
    /// These section keys are snake_case. The case-insensitive fallback ignores case only, not
    /// underscores, so "desInfCpl" would not match "des_infcpl".
    /// </summary>
    private static ImpostoCapaNfe LinhaImposto(ObjetoJson o)
    {
        var padrao = new ImpostoCapaNfe();
        return new ImpostoCapaNfe
        {
            Id = o.LongObrigatorio("id"),
            DesInfCpl = o.Texto("des_infcpl", padrao.DesInfCpl),
        };
    }

    /// <summary>
    /// Most tax codes and calculation types are required; the four CFOP codes and cod_class_trib
    /// stay null when absent, and flg_padrao keeps null apart from false.
    /// </summary>
    private static ImpostoItemNfe LinhaImpostoItem(ObjetoJson o)
    {
        var padrao = new ImpostoItemNfe();
        return new ImpostoItemNfe
        {
            Id = o.LongObrigatorio("id"),
            ImpostoCapa = o.LongObrigatorio("impostocapa"),
            FlgPadrao = o.BoolOuNulo("flg_padrao"),
            Descricao = o.Texto("des_descricao", padrao.Descricao),
            CodCfopDentro = o.LongOuNulo("cod_cfop_dentro"),
            CodCfopForaContribuinte = o.LongOuNulo("cod_cfop_fora_contribuinte"),
            CodCfopForaNaoContribuinte = o.LongOuNulo("cod_cfop_fora_nao_contribuinte"),
            CodCfopExportacao = o.LongOuNulo("cod_cfop_exportacao"),
            CodOrigemProduto = o.IntObrigatorio("cod_origem_produto"),
            CodIcmsSituacaoTributaria = o.LongObrigatorio("cod_icms_situacao_tributaria"),
            CodIpiSituacaoTributaria = o.LongObrigatorio("cod_ipi_situacao_tributaria"),
            CodPisSituacaoTributaria = o.LongObrigatorio("cod_pis_situacao_tributaria"),
            CodCofinsSituacaoTributaria = o.LongObrigatorio("cod_cofins_situacao_tributaria"),
            TpoCalculoIcms = o.LongObrigatorio("tpo_calculo_icms"),
            TpoCalculoIcmsSt = o.LongObrigatorio("tpo_calculo_icms_st"),
            TpoCalculoPis = o.LongObrigatorio("tpo_calculo_pis"),
            TpoCalculoCofins = o.LongObrigatorio("tpo_calculo_cofins"),
            AliqPis = o.Numero("val_aliq_pis", padrao.AliqPis),
            AliqCofins = o.Numero("val_aliq_cofins", padrao.AliqCofins),
            AliqIpi = o.Numero("val_aliq_ipi", padrao.AliqIpi),
            FlgSomaIpiBaseCalculo = o.Bool("flg_soma_ipi_base_calculo", padrao.FlgSomaIpiBaseCalculo),
            FlgSomaIpiBaseCalculoSt = o.Bool("flg_soma_ipi_base_calculo_st", padrao.FlgSomaIpiBaseCalculoSt),
            FlgFreteNaBaseIpi = o.Bool("flg_frete_na_base_ipi", padrao.FlgFreteNaBaseIpi),
            FlgCalculaFcp = o.Bool("flg_calcula_fcp", padrao.FlgCalculaFcp),
            FlgExclusaoIcmsBasePisCofins = o.Bool("flg_exclusao_icms_base_pis_cofins", padrao.FlgExclusaoIcmsBasePisCofins),
            AliqAdremIcmsRet = o.Numero("aliq_adrem_icms_ret", padrao.AliqAdremIcmsRet),
            MotDesoneracaoIcms = o.TextoOuNulo("mot_desoneracao_icms"),
            ValPicmsDiferido = o.Numero("val_picms_diferido", padrao.ValPicmsDiferido),
            CodBeneficioFiscal = o.Texto("cod_beneficio_fiscal", padrao.CodBeneficioFiscal),
            CodClassTrib = o.LongOuNulo("cod_class_trib"),
        };
    }

    /// <summary>
    /// id and impostoitem are required; description and content fall back to model defaults.
    /// </summary>
    private static CondicaoImpostoNfe LinhaCondicao(ObjetoJson o)
    {
        var padrao = new CondicaoImpostoNfe();
        return new CondicaoImpostoNfe
        {
            Id = o.LongObrigatorio("id"),
            ImpostoItem = o.LongObrigatorio("impostoitem"),
            DescricaoCondicao = o.Texto("descricao_condicao", padrao.DescricaoCondicao),
            Conteudo = o.Texto("conteudo", padrao.Conteudo),
        };
    }

    /// <summary>
    /// id and impostoitem are required; every rate falls back to the model default, and a present
    /// non-numeric rate throws.
    /// </summary>
    private static IcmsUfNfe LinhaIcmsUf(ObjetoJson o)
    {
        var padrao = new IcmsUfNfe();
        return new IcmsUfNfe
        {
            Id = o.LongObrigatorio("id"),
            ImpostoItem = o.LongObrigatorio("impostoitem"),
            Uf = o.Texto("uf", padrao.Uf),
            AliqInterna = o.Numero("icms_aliq_interna", padrao.AliqInterna),
            AliqInterestadual = o.Numero("icms_aliq_interestadual", padrao.AliqInterestadual),
            AliqSt = o.Numero("icms_st_aliq", padrao.AliqSt),
            Mva = o.Numero("icms_mva", padrao.Mva),
            PercReducao = o.Numero("icms_perc_reducao", padrao.PercReducao),
            PercReducaoSt = o.Numero("icms_st_perc_reducao", padrao.PercReducaoSt),
            StMva = o.Numero("icms_st_mva", padrao.StMva),
            VrPauta = o.Numero("icms_vr_pauta", padrao.VrPauta),
            AliqFcp = o.Numero("icms_aliq_fcp", padrao.AliqFcp),
            AliqFcpSt = o.Numero("icms_aliq_fcpst", padrao.AliqFcpSt),
        };
    }

    /// <summary>
    /// Maps each row's codCfop to its numCfop text. A numeric numCfop such as 5102 is kept as the
    /// text "5102".
    /// </summary>
    private static IReadOnlyDictionary<long, string> Cfops(IReadOnlyList<ObjetoJson> linhas)
    {
        var mapa = new Dictionary<long, string>();
        foreach (var linha in linhas)
        {
            // Read before the blank check, so a row without codCfop fails even when its numCfop is
            // blank.
            var codIdInterno = linha.LongObrigatorio("codCfop");
            var numCfop = linha.TextoOuNulo("numCfop");
            // CFOP em branco fica fora do mapa; código repetido é erro
            if (!string.IsNullOrWhiteSpace(numCfop) && !mapa.TryAdd(codIdInterno, numCfop))
                throw Erro(linha.CaminhoDe("codCfop"), $"veio repetido ({codIdInterno})");
        }
        return mapa;
    }

    /// <summary>
    /// uf falls back to the default model's value; an absent linhas list gives no rows.
    /// </summary>
    private static IbptNfe Ibpt(ObjetoJson o) => new()
    {
        Uf = o.Texto("uf", new IbptNfe().Uf),
        Linhas = o.Lista("linhas").Select(LinhaIbpt).ToList(),
    };

    /// <summary>
    /// Only id is required; num_ncm and the three values fall back to model defaults.
    /// </summary>
    private static LinhaIbptNfe LinhaIbpt(ObjetoJson o)
    {
        var padrao = new LinhaIbptNfe();
        return new LinhaIbptNfe
        {
            Id = o.LongObrigatorio("id"),
            Ncm = o.Texto("num_ncm", padrao.Ncm),
            ValorNacional = o.Numero("valor_nacional", padrao.ValorNacional),
            ValorEstadual = o.Numero("valor_estadual", padrao.ValorEstadual),
            ValorMunicipal = o.Numero("valor_municipal", padrao.ValorMunicipal),
        };
    }

    /// <summary>
    /// Accepts only JSON numbers, so the text "12" is rejected as "um texto" instead of being
    /// converted.
    /// </summary>
    private static long ParaLong(JsonElement valor, string caminho)
    {
        if (valor.ValueKind == JsonValueKind.Number)
        {
            // Covers plain integers such as 42 and -7.
            if (valor.TryGetInt64(out var inteiro)) return inteiro;
            // número inteiro que chegou como decimal (1.0, 1E2): aceito; com casa, falha
            if (valor.TryGetDecimal(out var decimalInteiro) && decimalInteiro == decimal.Truncate(decimalInteiro)
                && decimalInteiro >= long.MinValue && decimalInteiro <= long.MaxValue)
                return (long)decimalInteiro;
            throw Erro(caminho, "deveria ser um número inteiro, mas veio um número com casas ou fora da faixa");
        }
        throw Erro(caminho, $"deveria ser um número inteiro, mas veio {Tipo(valor)}");
    }

    /// <summary>
    /// Runs after ParaLong, so a fractional value fails as non-integer first; 3000000000 passes
    /// ParaLong and is rejected here.
    /// </summary>
    private static int ParaInt(long valor, string caminho)
    {
        if (valor < int.MinValue || valor > int.MaxValue)
            throw Erro(caminho, "está fora da faixa de um inteiro de 32 bits");
        return (int)valor;
    }

    /// <summary>
    /// Only a finite JSON number is accepted; a quoted "1.5" or a boolean is rejected and named by
    /// Tipo.
    /// </summary>
    private static double ParaDouble(JsonElement valor, string caminho)
    {
        if (valor.ValueKind == JsonValueKind.Number && valor.TryGetDouble(out var numero) && double.IsFinite(numero))
            return numero;
        throw Erro(caminho, $"deveria ser um número, mas veio {Tipo(valor)}");
    }

    /// <summary>
    /// Only the JSON literals count; 0, 1 or the text "true" are rejected.
    /// </summary>
    private static bool ParaBool(JsonElement valor, string caminho) => valor.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw Erro(caminho, $"deveria ser true ou false, mas veio {Tipo(valor)}"),
    };

    /// <summary>
    /// GetRawText keeps the number as written in the response, so 2.50 becomes "2.50", not "2.5".
    /// Booleans, objects and arrays are rejected.
    /// </summary>
    private static string ParaTexto(JsonElement valor, string caminho) => valor.ValueKind switch
    {
        JsonValueKind.String => valor.GetString()!,
        // número onde se espera texto: vale o texto do número como veio
        JsonValueKind.Number => valor.GetRawText(),
        _ => throw Erro(caminho, $"deveria ser um texto, mas veio {Tipo(valor)}"),
    };

    /// <summary>
    /// Gives the noun phrase used in messages; any other kind falls back to its enum name.
    /// </summary>
    private static string Tipo(JsonElement valor) => valor.ValueKind switch
    {
        JsonValueKind.String => "um texto",
        JsonValueKind.Number => "um número",
        JsonValueKind.True or JsonValueKind.False => "um booleano",
        JsonValueKind.Object => "um objeto",
        JsonValueKind.Array => "uma lista",
        JsonValueKind.Null => "null",
        _ => valor.ValueKind.ToString(),
    };

    /// <summary>
    /// Returned rather than thrown so callers write "throw Erro(...)"; this also lets it sit in
    /// switch arms and after ??.
    /// </summary>
    private static FormatException Erro(string caminho, string problema) =>
        new($"{Prefixo}o campo {caminho} {problema}.");

    // Um objeto do json com o caminho dele, usado nas mensagens de erro. Campo nulo conta como ausente.
    private sealed class ObjetoJson(JsonElement elemento, string caminho)
    {
        /// <summary>
        /// The root has an empty path and yields the bare name; nested objects join with a dot.
        /// </summary>
        public string CaminhoDe(string nome) => caminho.Length > 0 ? $"{caminho}.{nome}" : nome;

        public long LongObrigatorio(string nome) => ParaLong(Obrigatorio(nome), CaminhoDe(nome));

        /// <summary>
        /// The OuNulo getters return null when absent or null, the defaulted ones return padrao,
        /// and the Obrigatorio ones throw. In every variant, a value that is present but of the
        /// wrong type throws.
        /// </summary>
        public long? LongOuNulo(string nome) => Valor(nome) is { } valor ? ParaLong(valor, CaminhoDe(nome)) : null;

        /// <summary>
        /// Narrowing happens after the long parse, so an out-of-range value is reported at the same
        /// path as a parse failure.
        /// </summary>
        public int IntObrigatorio(string nome) => ParaInt(LongObrigatorio(nome), CaminhoDe(nome));

        public int Int(string nome, int padrao) => Valor(nome) is { } valor ? ParaInt(ParaLong(valor, CaminhoDe(nome)), CaminhoDe(nome)) : padrao;

        public int? IntOuNulo(string nome) => Valor(nome) is { } valor ? ParaInt(ParaLong(valor, CaminhoDe(nome)), CaminhoDe(nome)) : null;

        public double Numero(string nome, double padrao) => Valor(nome) is { } valor ? ParaDouble(valor, CaminhoDe(nome)) : padrao;

        public bool Bool(string nome, bool padrao) => Valor(nome) is { } valor ? ParaBool(valor, CaminhoDe(nome)) : padrao;

        public bool? BoolOuNulo(string nome) => Valor(nome) is { } valor ? ParaBool(valor, CaminhoDe(nome)) : null;

        public string Texto(string nome, string padrao) => Valor(nome) is { } valor ? ParaTexto(valor, CaminhoDe(nome)) : padrao;

        public string? TextoOuNulo(string nome) => Valor(nome) is { } valor ? ParaTexto(valor, CaminhoDe(nome)) : null;

        /// <summary>
        /// The field must be present, not null, and an object; its path becomes the prefix for
        /// everything read beneath it.
        /// </summary>
        public ObjetoJson Objeto(string nome) => ComoObjeto(Obrigatorio(nome), CaminhoDe(nome));

        public ObjetoJson? ObjetoOuNulo(string nome) => Valor(nome) is { } valor ? ComoObjeto(valor, CaminhoDe(nome)) : null;

        public IReadOnlyList<ObjetoJson> Lista(string nome)
        {
            var caminhoDaLista = CaminhoDe(nome);
            // Absent or null gives the shared empty array, so builders never have to check for
            // missing lists.
            if (Valor(nome) is not { } valor) return Array.Empty<ObjetoJson>();
            if (valor.ValueKind != JsonValueKind.Array)
                throw Erro(caminhoDaLista, $"deveria ser uma lista, mas veio {Tipo(valor)}");
            var lista = new List<ObjetoJson>(valor.GetArrayLength());
            foreach (var item in valor.EnumerateArray())
                lista.Add(ComoObjeto(item, $"{caminhoDaLista}[{lista.Count}]"));
            return lista;
        }

        /// <summary>
        /// Because Valor maps JSON null to null, a field sent as null gets the same "não veio na
        /// resposta da api" message as a missing one.
        /// </summary>
        private JsonElement Obrigatorio(string nome) => Valor(nome)
            ?? throw Erro(CaminhoDe(nome), "não veio na resposta da api");

        private JsonElement? Valor(string nome)
        {
            // The exact-name lookup runs first; the linear case-insensitive scan only runs when
            // that misses.
            if (!elemento.TryGetProperty(nome, out var valor) && !AcharSemCaixa(nome, out valor))
                return null;
            return valor.ValueKind == JsonValueKind.Null ? null : valor;
        }

        // Procura o campo sem diferenciar maiúsculas e minúsculas.
        private bool AcharSemCaixa(string nome, out JsonElement valor)
        {
            // Returns the first property in document order that matches, so if two keys differ
            // only by case, the earlier one wins.
            foreach (var propriedade in elemento.EnumerateObject())
            {
                if (string.Equals(propriedade.Name, nome, StringComparison.OrdinalIgnoreCase))
                {
                    valor = propriedade.Value;
                    return true;
                }
            }
            valor = default;
            return false;
        }

        /// <summary>
        /// Static because the caller supplies the full path; Objeto, ObjetoOuNulo and Lista each
        /// pass the path their reports use.
        /// </summary>
        private static ObjetoJson ComoObjeto(JsonElement valor, string caminhoDoValor)
        {
            if (valor.ValueKind != JsonValueKind.Object)
                throw Erro(caminhoDoValor, $"deveria ser um objeto, mas veio {Tipo(valor)}");
            return new ObjetoJson(valor, caminhoDoValor);
        }
    }
}
