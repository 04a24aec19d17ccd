// Stand-in for the company's ERP back end that Pdv.Sync talks to (sign-in, users, profiles,
// licence, billing, brand, registers, the data load, the records the register sends, quotes,
// pre-sales, consignments, service orders, receivables, customers, vehicles, receipt upload, NF-e
// registration), plus the CEP lookup (/cep) and the WhatsApp sender (/whatsapp). It keeps in memory
// what it is sent (EstadoErp) and answers from that and from SementeErp.json, in the shapes the
// client classes send and parse. Sign-in is a plain stand-in over the seed users. The licence answer
// always refuses, with no switch; the billing answer says unpaid unless a test's own call sets
// EstadoErp.De(app).Adimplente.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Pdv.Stubs;

public static class RotasErp
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] FormatosData = ["dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy", "dd/MM/yyyy"];

    public static void Mapear(WebApplication app)
    {
        var e = EstadoErp.De(app);

        // ClienteApi.SondarAsync: any answer of the base address counts.
        app.MapGet("/", () => Results.Text("ok"));

        app.MapPost("/auth/signin", async (HttpRequest req) =>
        {
            var corpo = await Ler(req);
            var usuario = e.Copia("usuarios").FirstOrDefault(u =>
                string.Equals(T(u["userName"]), T(corpo["userName"]), StringComparison.OrdinalIgnoreCase)
                && string.Equals(T(u["senha"]), T(corpo["password"]), StringComparison.OrdinalIgnoreCase));
            if (usuario is null) return Erro(401, "UNAUTHORIZED", "usuário ou senha inválidos");
            var token = Guid.NewGuid().ToString("N");
            lock (e.Trava) e.Sessoes[token] = usuario;
            return Results.Json(new JsonObject { ["token"] = token });
        });

        app.MapGet("/erp/arquivos/{nome}", (string nome) =>
            e.Arquivos.TryGetValue(nome, out var a) ? Results.Bytes(a.Bytes, a.Tipo) : Results.NotFound());

        // ViaCEP-shaped lookup (ServicoCep): {cep}/json/.
        app.MapGet("/cep/{cep}/json", (string cep) =>
        {
            // Any CEP not in the seed, well-formed or not, gets the erro object with status 200;
            // ViaCEP answers a malformed CEP with 400 instead.
            var achado = ((JsonArray)e.Semente["ceps"]!).FirstOrDefault(c => T(c!["cep"]) == cep);
            return Results.Json(achado?.DeepClone() ?? new JsonObject { ["erro"] = true });
        });

        // WhatsApp sender (ServicoWhatsAppIxbemex): text or a file link to a number with country code.
        app.MapPost("/whatsapp/mensagens", async (HttpRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Headers["X-Api-Key"])) return Erro(401, "CHAVE_AUSENTE", "informe a chave da API");
            var corpo = await Ler(req);
            var numero = T(corpo["numero"]);
            if (numero.Length is < 12 or > 13 || !numero.All(char.IsAsciiDigit) || !numero.StartsWith("55"))
                return Erro(400, "NUMERO_INVALIDO", "número de WhatsApp inválido: " + numero);
            corpo["id"] = e.NovoId();
            lock (e.Trava) e.Colecao("whatsapp").Add(corpo);
            return Results.Json(new JsonObject { ["id"] = corpo["id"]!.DeepClone(), ["status"] = "ENVIADA" });
        });

        var api = app.MapGroup("/api/v1/auth");
        api.AddEndpointFilter(async (ctx, next) =>
        {
            var h = ctx.HttpContext.Request.Headers.Authorization.ToString();
            JsonObject? usuario = null;
            lock (e.Trava)
                if (h.StartsWith("Bearer ")) e.Sessoes.TryGetValue(h[7..].Trim(), out usuario);
            if (usuario is null) return Erro(401, "TOKEN_INVALIDO", "token ausente ou expirado");
            ctx.HttpContext.Items["usuario"] = usuario;
            return await next(ctx);
        });

        MapearCadastros(api, e);
        MapearMovimentos(api, e);
        MapearFinanceiro(api, e);
        foreach (var (recurso, colecao, id) in new[] { ("orcamentos", "orcamentos", "idVenda"), ("preVendas", "preVendas", "idVenda"),
                     ("consignado", "consignado", "idVenda"), ("os", "os", "idOs") })
            MapearDocumentos(api, e, recurso, colecao, id);
        MapearNfe(api, e);

        // The data load: one list per table, paged; "desde" keeps only what changed since then.
        api.MapGet("/carga/{recurso}", (HttpContext c, string recurso) =>
        {
            var desde = Data(c.Request.Query["desde"].ToString());
            var itens = DaLoja(c, e, recurso).Where(r => desde is null || Data(r["dtaAlteracao"]) >= desde);
            if (recurso == "imagens")
                itens = itens.Select(i => new JsonObject
                {
                    ["codProduto"] = i["codProduto"]!.DeepClone(), ["codImagem"] = i["codImagem"]!.DeepClone(),
                    ["desNome"] = i["desNome"]!.DeepClone(), ["url"] = Url(c, $"imagem-{i["codImagem"]}.png"),
                });
            return Hal(c.Request, recurso + "VOes", itens);
        });
    }

    private static void MapearCadastros(RouteGroupBuilder api, EstadoErp e)
    {
        api.MapGet("/usuarios/{email}/{md5}", (string email, string md5) =>
        {
            var u = e.Copia("usuarios").FirstOrDefault(u => string.Equals(T(u["userName"]), email, StringComparison.OrdinalIgnoreCase)
                                                            && string.Equals(T(u["senha"]), md5, StringComparison.OrdinalIgnoreCase));
            if (u is null) return Erro(404, "USUARIO_NAO_ENCONTRADO", email);
            var copia = u.DeepClone().AsObject();
            copia.Remove("senha");
            return Results.Json(copia);
        });
        api.MapGet("/PerfilUsuario/{id:long}", (long id) => PorCampo(e.Copia("perfis"), "id", id));

        api.MapGet("/lojas", (HttpContext c) =>
        {
            var loja = Loja(c, e);
            return Results.Json(new JsonObject
            {
                ["idLoja"] = loja["idLoja"]!.DeepClone(), ["empresa"] = loja["empresa"]!.DeepClone(),
                ["flgCancelado"] = false, ["flgBloqueado"] = true, ["flgBloqueadoPelaRevenda"] = false,
                ["flgInadimplente"] = !e.Adimplente, ["desTipoLicenca"] = loja["desTipoLicenca"]?.DeepClone(),
                ["dtaVencimentoTrial"] = loja["dtaVencimentoTrial"]?.DeepClone(), ["idRevenda"] = loja["codRevenda"]?.DeepClone(),
            });
        });
        api.MapGet("/licenca/situacao-financeira", () => Results.Json(e.Adimplente
            ? new JsonObject { ["bloquear"] = false, ["verificado"] = true, ["motivo"] = "", ["mensagem"] = "" }
            : new JsonObject
            {
                ["bloquear"] = true, ["verificado"] = true, ["motivo"] = "INADIMPLENTE",
                ["vencimento"] = DateTime.Today.AddDays(-10).ToString("dd-MM-yyyy", Inv), ["diasEmAtraso"] = 10,
                ["mensagem"] = "ACESSO SUSPENSO: HA FATURAS EM ABERTO. ENTRE EM CONTATO COM O SUPORTE.",
            }));
        api.MapGet("/lojas/logo", (HttpContext c) => Results.Json(new JsonObject
        {
            ["idLoja"] = Loja(c, e)["idLoja"]!.DeepClone(), ["urlLogo"] = Url(c, "logo.png"),
            ["dtaAlteracao"] = "01-01-2025 00:00", ["logoLido"] = true,
        }));
        api.MapGet("/revenda/marca", () =>
        {
            var marca = e.Semente["marca"]!.DeepClone().AsObject();
            marca.Remove("logoCadastro");
            marca["logosPequenasLidas"] = true;
            return Results.Json(marca);
        });
        api.MapGet("/revenda/marca/cadastro", () => Results.Json(e.Semente["marca"]!.DeepClone()));
        api.MapGet("/pdv", (HttpContext c) => Hal(c.Request, "pdvVOes", DaLoja(c, e, "pdv")));

        api.MapGet("/clientes/{id:long}", (HttpContext c, long id) =>
        {
            var cliente = e.Copia("clientes").FirstOrDefault(x => L(x["idCliente"]) == id);
            if (cliente is null) return Erro(404, "CLIENTE_NAO_ENCONTRADO", id.ToString(Inv));
            var copia = cliente.DeepClone().AsObject();
            lock (e.Trava)
                copia["valSaldoHaver"] = e.Colecao("haver").Where(h => L(h["idCliente"]) == id).Sum(h => D(h["valHaver"]));
            return Results.Json(copia);
        });
        api.MapGet("/clientes/documento/{documento}", (HttpContext c, string documento) =>
            Hal(c.Request, "clienteVOes", DaLoja(c, e, "clientes").Where(x => T(x["numCPF"]) == documento)));
        api.MapPost("/clientes", async (HttpContext c) => await GravarCliente(c, e, false));
        api.MapPut("/clientes", async (HttpContext c) => await GravarCliente(c, e, true));

        api.MapPost("/veiculos", async (HttpContext c) =>
        {
            var v = await Ler(c.Request);
            if (T(v["placa"]).Length == 0 || L(v["idProprietario"]) <= 0) return Erro(400, "CADASTRO_INVALIDO", "placa e proprietário são obrigatórios");
            v["idVeiculo"] = e.NovoId();
            lock (e.Trava) e.Colecao("veiculos").Add(v);
            return Results.Json(v.DeepClone());
        });

        api.MapPost("/cupons/uploadFile/{numCaixa:int}", async (HttpContext c, int numCaixa) =>
        {
            var form = await c.Request.ReadFormAsync();
            var arquivo = form.Files["file"];
            if (arquivo is null || arquivo.Length == 0) return Erro(400, "ARQUIVO_AUSENTE", "envie a parte file");
            using var m = new MemoryStream();
            await arquivo.CopyToAsync(m);
            var nome = $"cupom-{numCaixa}-{e.NovoId()}.pdf";
            lock (e.Trava) e.Arquivos[nome] = (m.ToArray(), "application/pdf");
            return Results.Json(new JsonObject { ["url"] = Url(c, nome) });
        });

        api.MapGet("/transportadoras", (HttpContext c) => Hal(c.Request, "clienteVOes", DaLoja(c, e, "transportadoras")));
    }

    private static async Task<IResult> GravarCliente(HttpContext c, EstadoErp e, bool atualizar)
    {
        var cliente = await Ler(c.Request);
        if (T(cliente["desNome"]).Length == 0) return Erro(400, "CADASTRO_INVALIDO", "nome é obrigatório");
        lock (e.Trava)
        {
            var lista = e.Colecao("clientes");
            var doc = T(cliente["numCPF"]);
            var id = L(cliente["idCliente"]);
            if (doc.Length > 0 && lista.Any(x => T(x["numCPF"]) == doc && L(x["idCliente"]) != id))
                return Erro(400, "CADASTRO_INVALIDO", "CPF/CNPJ já registrado em outro cliente");
            if (atualizar)
            {
                var i = lista.FindIndex(x => L(x["idCliente"]) == id);
                if (i < 0) return Erro(404, "CLIENTE_NAO_ENCONTRADO", id.ToString(Inv));
                lista[i] = cliente;
            }
            else
            {
                cliente["idCliente"] = e.NovoId();
                lista.Add(cliente);
            }
            cliente["dtaAlteracao"] = EstadoErp.Agora();
            return Results.Json(cliente.DeepClone());
        }
    }

    private static void MapearMovimentos(RouteGroupBuilder api, EstadoErp e)
    {
        Registro(api, e, "/movimentoCaixa", "movimentoCaixa", "idMovimentoCaixa", "movimento já registrado",
            "empresa", "loja", "numCaixa", "tpoRegistro", "dtaMovimentacao", "valTotal");
        Registro(api, e, "/haver", "haver", "idHaver", "haver já registrado", "empresa", "loja", "idCliente", "dtaEmissao", "valHaver");
        Registro(api, e, "/PDVAuditoria", "PDVAuditoria", "idAuditoria", "auditoria já registrada",
            "empresa", "loja", "numCaixa", "numCupom", "tpoRegistro", "dtaCadastro");
        Registro(api, e, "/trocaMercadoria", "trocaMercadoria", "idTrocaMercadoria", "troca já registrada", "empresa", "loja", "numCaixa", "numCupom");
        api.MapPut("/trocaMercadoria", async (HttpContext c) =>
        {
            var corpo = await Ler(c.Request);
            lock (e.Trava)
            {
                var troca = e.Colecao("trocaMercadoria").FirstOrDefault(t => L(t["idTrocaMercadoria"]) == L(corpo["idTrocaMercadoria"]));
                if (troca is null) return Erro(404, "TROCA_NAO_ENCONTRADA", T(corpo["numCupom"]));
                foreach (var (k, v) in corpo) troca[k] = v?.DeepClone();
                return Results.Json(troca.DeepClone());
            }
        });
        // A voucher not found is a 200 with a message, as ServicoTroca reads it.
        api.MapGet("/trocaMercadoria/cupom/{numCupom}", (HttpContext c, string numCupom) =>
        {
            var troca = DaLoja(c, e, "trocaMercadoria").LastOrDefault(t => T(t["numCupom"]) == numCupom);
            return Results.Json(troca?.DeepClone() ?? new JsonObject { ["message"] = "TROCA_NAO_ENCONTRADA: " + numCupom });
        });

        Registro(api, e, "/vendas", "vendas", "idVenda", "venda já registrada", "empresa", "loja", "numCaixa", "numCupom", "tpoVenda", "dtaVenda");
        api.MapPut("/vendas", async (HttpContext c) =>
        {
            var corpo = await Ler(c.Request);
            lock (e.Trava)
            {
                var lista = e.Colecao("vendas");
                var i = lista.FindIndex(v => L(v["idVenda"]) == L(corpo["idVenda"]));
                if (i < 0) return Erro(404, "VENDA_NAO_ENCONTRADA", T(corpo["idVenda"]));
                lista[i] = corpo;
                return Results.Json(new JsonObject { ["idVenda"] = L(corpo["idVenda"]) });
            }
        });
        // The items of a sale by register, receipt and day (ServicoVendaOrigem).
        api.MapGet("/vendas/{numCaixa:int}/{numCupom:long}/itens", (HttpContext c, int numCaixa, long numCupom) =>
        {
            var dia = Data(c.Request.Query["data"].ToString())?.Date;
            var venda = DaLoja(c, e, "vendas").LastOrDefault(v => L(v["numCaixa"]) == numCaixa && L(v["numCupom"]) == numCupom
                                                                          && (dia is null || Data(v["dtaVenda"])?.Date == dia));
            if (venda is null) return Erro(404, "VENDA_NAO_ENCONTRADA", $"cupom {numCupom} do caixa {numCaixa}");
            var itens = (venda["itens"] as JsonArray ?? []).Select((item, n) =>
            {
                var copia = item!.DeepClone().AsObject();
                copia["id"] = n + 1;
                return copia;
            });
            return Hal(c.Request, "vendaItemVOes", itens);
        });
    }

    /// <summary>A POST that keeps the record under a new id and refuses a repeat of the same fields as "já registrado".</summary>
    private static void Registro(RouteGroupBuilder api, EstadoErp e, string rota, string colecao, string campoId, string repetido, params string[] chave)
    {
        api.MapPost(rota, async (HttpContext c) =>
        {
            var corpo = await Ler(c.Request);
            lock (e.Trava)
            {
                var lista = e.Colecao(colecao);
                var igual = lista.FirstOrDefault(x => chave.All(k => T(x[k]) == T(corpo[k])));
                if (igual is not null)
                    return Results.Json(new JsonObject { ["message"] = "DUPLICADO: " + repetido, [campoId] = igual[campoId]!.DeepClone() }, statusCode: 400);
                corpo[campoId] = e.NovoId();
                corpo["dtaAlteracao"] = EstadoErp.Agora();
                lista.Add(corpo);
                return Results.Json(new JsonObject { [campoId] = corpo[campoId]!.DeepClone() });
            }
        });
    }

    private static void MapearFinanceiro(RouteGroupBuilder api, EstadoErp e)
    {
        api.MapGet("/titulos/findByIdCliente/{id:long}", (HttpContext c, long id) =>
            Hal(c.Request, "tituloVOes", DaLoja(c, e, "titulos").Where(t => L(t["idCliente"]) == id)));
        api.MapGet("/titulos/{numCaixa:int}/{numLote:long}/lote", (HttpContext c, int numCaixa, long numLote) =>
            Hal(c.Request, "tituloVOes", DaLoja(c, e, "titulos").Where(t => L(t["numCaixa"]) == numCaixa && L(t["numLote"]) == numLote)));
        api.MapPost("/titulos", async (HttpContext c) =>
        {
            var t = await Ler(c.Request);
            if (L(t["idCliente"]) <= 0 || D(t["valTitulo"]) <= 0) return Erro(400, "TITULO_INVALIDO", "cliente e valor são obrigatórios");
            t["idTitulo"] = e.NovoId();
            lock (e.Trava) e.Colecao("titulos").Add(t);
            return Results.Json(new JsonObject { ["idTitulo"] = t["idTitulo"]!.DeepClone() });
        });
        api.MapPut("/titulos", async (HttpContext c) =>
        {
            var corpo = await Ler(c.Request);
            lock (e.Trava)
            {
                var t = e.Colecao("titulos").FirstOrDefault(x => L(x["idTitulo"]) == L(corpo["idTitulo"]));
                if (t is null) return Erro(404, "TITULO_NAO_ENCONTRADO", T(corpo["idTitulo"]));
                if (B(t["flgQuitado"]) && B(corpo["flgQuitado"])) return Erro(400, "TITULO_QUITADO", "título já registrado como quitado");
                foreach (var (k, v) in corpo) t[k] = v?.DeepClone();
                return Results.Json(t.DeepClone());
            }
        });

        api.MapGet("/contasReceber/findByIdCliente/{id:long}", (HttpContext c, long id) =>
            Hal(c.Request, "financeiroTituloItemVOes", DaLoja(c, e, "contasReceber").Where(t => L(t["idCliente"]) == id)));
        api.MapPost("/contasReceber", async (HttpContext c) =>
        {
            var q = await Ler(c.Request);
            lock (e.Trava)
            {
                var item = e.Colecao("contasReceber").FirstOrDefault(x => L(x["id"]) == L(q["idTituloItem"]));
                if (item is null) return Erro(404, "TITULO_NAO_ENCONTRADO", T(q["idTituloItem"]));
                var estorno = B(q["flgRecebimentoEstornado"]);
                var valor = (D(q["valRecebido"]) - D(q["valJuros"]) + D(q["valDesconto"])) * (estorno ? -1 : 1);
                var recebido = D(item["valRecebido"]) + valor;
                item["valRecebido"] = recebido;
                item["valRestante"] = Math.Max(0, D(item["valParcela"]) - recebido);
                item["flgQuitado"] = recebido >= D(item["valParcela"]);
                item["dtaUltimoPagamento"] = q["dtaPagamento"]?.DeepClone();
                item["dtaAlteracao"] = EstadoErp.Agora();
                q["id"] = e.NovoId();
                e.Colecao("recebimentos").Add(q);
                return Results.Json(item.DeepClone());
            }
        });
    }

    /// <summary>Quotes, pre-sales, consignments and service orders: the document as sent, under the ERP's id.</summary>
    private static void MapearDocumentos(RouteGroupBuilder api, EstadoErp e, string recurso, string colecao, string campoId)
    {
        api.MapPost("/" + recurso, async (HttpContext c) =>
        {
            var doc = await Ler(c.Request);
            lock (e.Trava)
            {
                doc[campoId] = e.NovoId();
                if (recurso == "os") doc["numOs"] = e.Colecao(colecao).Select(o => L(o["numOs"])).DefaultIfEmpty(0).Max() + 1;
                Numerar(e, doc);
                e.Colecao(colecao).Add(doc);
                return Results.Json(new JsonObject { [campoId] = doc[campoId]!.DeepClone(), ["numOs"] = doc["numOs"]?.DeepClone() });
            }
        });
        api.MapPut("/" + recurso, async (HttpContext c) =>
        {
            var doc = await Ler(c.Request);
            lock (e.Trava)
            {
                var lista = e.Colecao(colecao);
                var i = lista.FindIndex(x => L(x[campoId]) == L(doc[campoId]));
                if (i < 0) return Erro(404, "DOCUMENTO_NAO_ENCONTRADO", T(doc[campoId]));
                doc["numOs"] ??= lista[i]["numOs"]?.DeepClone();
                Numerar(e, doc);
                lista[i] = doc;
                return Results.Json(new JsonObject { [campoId] = doc[campoId]!.DeepClone(), ["numOs"] = doc["numOs"]?.DeepClone() });
            }
        });
        api.MapGet("/" + recurso, (HttpContext c) => Hal(c.Request, "vendaVOes", DaLoja(c, e, colecao)));
        api.MapGet("/" + recurso + "/{**filtro}", (HttpContext c, string filtro) =>
        {
            var partes = filtro.Split('/');
            var docs = DaLoja(c, e, colecao);
            long n = partes.Length > 0 && long.TryParse(partes[^1], out var v) ? v : 0;
            if (partes.Length == 1 && n > 0 || partes[0] == "numero-os")
            {
                var achado = docs.FirstOrDefault(d => L(d[partes.Length == 1 ? campoId : "numOs"]) == n);
                return achado is null ? Erro(404, "DOCUMENTO_NAO_ENCONTRADO", filtro) : Results.Json(achado.DeepClone());
            }
            docs = (partes.Length > 1 ? partes[^2] : partes[0]) switch
            {
                "semCliente" or "capa" when partes[^1] == "semCliente" => docs.Where(d => L(d["idCliente"]) <= 0),
                "cliente" => docs.Where(d => L(d["idCliente"]) == n),
                "vendedor" => docs.Where(d => L(d["codVendedor"]) == n),
                "cupom" or "numCupom" => docs.Where(d => L(d["numCupom"]) == n),
                _ => docs,
            };
            return Hal(c.Request, recurso == "os" ? "oSVOes" : "vendaVOes", docs);
        });
    }

    /// <summary>The ERP gives its own id to every item and payment line that comes without one.</summary>
    private static void Numerar(EstadoErp e, JsonObject doc)
    {
        foreach (var (lista, campo) in new[] { ("itens", "id"), ("formas", "idVendaFinanceiro") })
            if (doc[lista] is JsonArray linhas)
                foreach (var linha in linhas.OfType<JsonObject>())
                    if (L(linha[campo]) <= 0) linha[campo] = e.NovoId();
    }

    private static void MapearNfe(RouteGroupBuilder api, EstadoErp e)
    {
        api.MapPost("/nfe-saida/contexto", async (HttpContext c) =>
        {
            var pedido = await Ler(c.Request);
            var cliente = e.Copia("clientes").Concat(e.Copia("transportadoras")).FirstOrDefault(x => L(x["idCliente"]) == L(pedido["idCliente"]));
            if (cliente is null) return Erro(404, "CLIENTE_NAO_ENCONTRADO", T(pedido["idCliente"]));
            var cidade = e.Copia("cidades").FirstOrDefault(x => L(x["codCidade"]) == L(cliente["cidade"]));
            var uf = e.Copia("estados").FirstOrDefault(x => L(x["codEstado"]) == L(cidade?["codEstado"]));
            var contexto = e.Semente["contextoNfe"]!.DeepClone().AsObject();
            contexto["cliente"] = new JsonObject
            {
                ["codCliente"] = L(cliente["idCliente"]), ["desNome"] = T(cliente["desNome"]), ["tpoPessoa"] = T(cliente["tpoPessoa"]),
                ["numCpf"] = T(cliente["numCPF"]), ["numRg"] = T(cliente["numRG"]), ["tpoInscricaoEstadual"] = T(cliente["tpoInscricaoEstadual"]),
                ["flgConsumidorFinal"] = T(cliente["tpoPessoa"]) != "J", ["desEndereco"] = T(cliente["desEndereco"]),
                ["numEndereco"] = T(cliente["numEndereco"]), ["desComplemento"] = T(cliente["desComplemento"]), ["desBairro"] = T(cliente["desBairro"]),
                ["numCep"] = T(cliente["numCep"]), ["codCidade"] = cidade?["codCidade"]?.DeepClone(), ["codIbge"] = cidade?["codIbge"]?.DeepClone(),
                ["desCidade"] = cidade?["desCidade"]?.DeepClone(), ["uf"] = uf?["desSigla"]?.DeepClone(), ["desEmail"] = T(cliente["email"]),
                ["codPais"] = "1058", ["flgAtivo"] = true, ["flgBloqueado"] = B(cliente["flgBloqueado"]),
                ["numFone"] = T(cliente["numFone"]), ["numCelular"] = T(cliente["numCelular"]),
            };
            return Results.Json(contexto);
        });
        api.MapPost("/nfe-saida/numeracao/reserva", () =>
        {
            var certificado = e.Semente["contextoNfe"]!["certificado"]!;
            lock (e.Trava)
            {
                var reservas = e.Colecao("reservasNfe");
                var numero = reservas.Select(r => L(r["numNF"])).DefaultIfEmpty(L(certificado["numPrevisto"]) - 1).Max() + 1;
                var reserva = new JsonObject { ["numNF"] = numero, ["numSerie"] = L(certificado["numSerie"]), ["codCertificado"] = L(certificado["codCertificado"]) };
                reservas.Add(reserva);
                return Results.Json(reserva.DeepClone());
            }
        });
        api.MapPost("/nfe-saida", async (HttpContext c) =>
        {
            var r = await Ler(c.Request);
            var chave = T(r["chave"]);
            if (!ChaveValida(chave)) return Erro(400, "CHAVE_INVALIDA", "chave de acesso inválida: " + chave);
            if (T(r["xml"]).Length == 0 || T(r["protocolo"]).Length == 0) return Erro(400, "PAYLOAD_INVALIDO", "xml e protocolo são obrigatórios");
            lock (e.Trava)
            {
                if (!e.Colecao("vendas").Any(v => L(v["idVenda"]) == L(r["idVenda"]))) return Erro(404, "VENDA_NAO_ENCONTRADA", T(r["idVenda"]));
                var nfes = e.Colecao("nfe");
                var existente = nfes.FirstOrDefault(n => T(n["chave"]) == chave);
                if (existente is not null && L(existente["idVenda"]) != L(r["idVenda"]))
                    return Erro(409, "CHAVE_JA_REGISTRADA", "chave registrada para outra venda");
                if (existente is null)
                {
                    r["codNfe"] = e.NovoId();
                    e.Arquivos[$"nfe-{chave}.xml"] = (System.Text.Encoding.UTF8.GetBytes(T(r["xml"])), "application/xml");
                    nfes.Add(r);
                }
                var n = existente ?? r;
                return Results.Json(new JsonObject
                {
                    ["codNfe"] = L(n["codNfe"]), ["numNF"] = L(n["numNF"]), ["numSerie"] = L(n["numSerie"]), ["desChaveNfe"] = chave,
                    ["statusNota"] = "AUTORIZADA", ["urlXml"] = Url(c, $"nfe-{chave}.xml"), ["jaExistia"] = existente is not null,
                });
            }
        });
        api.MapPost("/nfe-saida/denegada", async (HttpContext c) =>
        {
            var d = await Ler(c.Request);
            var chave = T(d["chave"]);
            if (!ChaveValida(chave)) return Erro(400, "CHAVE_INVALIDA", "chave de acesso inválida: " + chave);
            lock (e.Trava)
            {
                d["codNfe"] = e.NovoId();
                d["statusNota"] = "DENEGADA";
                e.Colecao("nfe").Add(d);
                e.Arquivos[$"nfe-{chave}.xml"] = (System.Text.Encoding.UTF8.GetBytes(T(d["xml"])), "application/xml");
            }
            return Results.Json(new JsonObject { ["urlXml"] = Url(c, $"nfe-{chave}.xml") });
        });
        api.MapGet("/nfe-saida/chave/{chave}", (string chave) =>
        {
            var achadas = e.Copia("nfe").Where(n => T(n["chave"]) == chave).ToList();
            var n = achadas.LastOrDefault();
            return Results.Json(n is null
                ? new JsonObject { ["encontrada"] = false, ["qtdRegistros"] = 0 }
                : new JsonObject
                {
                    ["encontrada"] = true, ["codNfe"] = L(n["codNfe"]), ["statusNota"] = T(n["statusNota"]) is { Length: > 0 } s ? s : "AUTORIZADA",
                    ["flgCancelado"] = false, ["numNF"] = L(n["numNF"]), ["numSerie"] = L(n["numSerie"]), ["qtdRegistros"] = achadas.Count,
                });
        });
    }

    /// <summary>44 digits whose last one is the modulo-11 check digit of the other 43.</summary>
    private static bool ChaveValida(string chave)
    {
        if (chave.Length != 44 || !chave.All(char.IsAsciiDigit)) return false;
        int soma = 0, peso = 2;
        for (var i = 42; i >= 0; i--)
        {
            soma += (chave[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        var dv = 11 - soma % 11;
        return (dv >= 10 ? 0 : dv) == chave[43] - '0';
    }

    private static JsonObject Loja(HttpContext c, EstadoErp e)
    {
        var u = (JsonObject)c.Items["usuario"]!;
        return e.Copia("lojas").First(l => L(l["idLoja"]) == L(u["loja"]));
    }

    /// <summary>Only the signed-in user's company and store: records that name another one are left out.</summary>
    private static IEnumerable<JsonObject> DaLoja(HttpContext c, EstadoErp e, string colecao)
    {
        var u = (JsonObject)c.Items["usuario"]!;
        return e.Copia(colecao).Where(r => (r["empresa"] is null || L(r["empresa"]) == L(u["empresa"])) && (r["loja"] is null || L(r["loja"]) == L(u["loja"])));
    }

    private static IResult PorCampo(List<JsonObject> lista, string campo, long valor)
    {
        var achado = lista.FirstOrDefault(x => L(x[campo]) == valor);
        return achado is null ? Erro(404, "NAO_ENCONTRADO", valor.ToString(Inv)) : Results.Json(achado.DeepClone());
    }

    /// <summary>A page of the HAL envelope; an empty page carries no _embedded.</summary>
    private static IResult Hal(HttpRequest req, string nome, IEnumerable<JsonObject> itens)
    {
        var todos = itens.ToList();
        var limite = int.TryParse(req.Query["limit"], out var l) && l > 0 ? l : Math.Max(1, todos.Count);
        var pagina = int.TryParse(req.Query["page"], out var p) && p >= 0 ? p : 0;
        var daPagina = todos.Skip(pagina * limite).Take(limite).Select(i => (JsonNode?)i.DeepClone()).ToArray();
        var corpo = new JsonObject
        {
            ["page"] = new JsonObject
            {
                ["size"] = limite, ["totalElements"] = todos.Count, ["totalPages"] = (todos.Count + limite - 1) / limite, ["number"] = pagina,
            },
        };
        if (daPagina.Length > 0) corpo["_embedded"] = new JsonObject { [nome] = new JsonArray(daPagina) };
        return Results.Json(corpo);
    }

    private static IResult Erro(int status, string codigo, string texto) =>
        Results.Json(new JsonObject { ["message"] = $"{codigo}: {texto}" }, statusCode: status);

    private static string Url(HttpContext c, string arquivo) => $"{c.Request.Scheme}://{c.Request.Host}/erp/arquivos/{arquivo}";

    private static async Task<JsonObject> Ler(HttpRequest req) =>
        (await JsonNode.ParseAsync(req.Body))?.AsObject() ?? new JsonObject();

    private static string T(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()).Trim() : "";

    private static long L(JsonNode? n) => long.TryParse(T(n), NumberStyles.Integer, Inv, out var v) ? v : 0;

    private static decimal D(JsonNode? n) => decimal.TryParse(T(n), NumberStyles.Float, Inv, out var v) ? v : 0m;

    private static bool B(JsonNode? n) => T(n).Equals("true", StringComparison.OrdinalIgnoreCase);

    private static DateTime? Data(JsonNode? n) => Data(T(n));

    private static DateTime? Data(string? texto) =>
        DateTime.TryParseExact((texto ?? "").Trim(), FormatosData, Inv, DateTimeStyles.None, out var d) ? d : null;
}
