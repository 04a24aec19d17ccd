/*
 * Runs the exchange and return dialog. It builds the window and view model and seeds the selection
 * with copies of the current cart lines. It wires callbacks that search customers and products,
 * resolve typed codes (scale labels included), add products by hand and import the lines of an
 * earlier sale from the origin service. On confirm it validates the screen, asks for fiscal
 * authorization when the credit is a cash withdrawal, and writes the return locally. After that it
 * runs the cart protection callback and prints the receipt, turning later failures into a warning
 * instead of undoing the record. The callbacks share the sequence counter, and the captured result
 * is returned only when the modal closes with true.
 */
using System.Data;
using Avalonia.Controls;
using Dapper;
using Npgsql;

namespace Pdv.App;

/// <summary>Resultado positivo de uma devolução local, usado para imprimir o ticket após fechar a tela.</summary>
/// <param name="Aviso">Texto não vazio quando a gravação local ocorreu, mas uma ação posterior não pôde ser concluída.</param>
public sealed record ResultadoTrocaConcluida(Pdv.Nucleo.Venda.TrocaRegistrada Registro, string Aviso);

/// <summary>Abre a tela de Troca e liga valor, motivo, cliente e gravação local sem misturar regras de tela.</summary>
public static class TrocaOrquestrador
{
    /// <summary>
    /// Abre a tela modal de troca/devolução.
    /// Retorna <c>null</c> quando o usuário cancela; preenchido quando a devolução é
    /// gravada e finalizada com sucesso (o chamador imprime o ticket).
    /// </summary>
    public static async Task<ResultadoTrocaConcluida?> AbrirAsync(
        Window dono,
        Pdv.Dados.Conexao.FabricaConexao fabrica,
        Pdv.Sync.Api.ClienteApi api,
        Pdv.Nucleo.Login.UsuarioLocal usuario,
        int numCaixa,
        Pdv.Nucleo.Venda.CarrinhoVenda carrinho,
        Pdv.Nucleo.Venda.ConfiguracaoVenda config,
        Action protegerCarrinhoCommitado)
    {
        // These guards run before any window or repository is built, so a missing dependency fails
        // at once rather than inside a later callback; numCaixa is a plain int and is not checked.
        ArgumentNullException.ThrowIfNull(dono);
        ArgumentNullException.ThrowIfNull(fabrica);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(usuario);
        ArgumentNullException.ThrowIfNull(carrinho);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(protegerCarrinhoCommitado);

        var vm = new Pdv.App.ViewModels.TrocaViewModel();
        var janela = new Pdv.App.Views.TrocaWindow { DataContext = vm };
        // Every repository is scoped to the user's company and store; the customer and return
        // repositories are also tied to this register and user id.
        var produtos = new Pdv.Nucleo.Venda.ProdutoVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        var clientes = new Pdv.Dados.Repositorios.RecebimentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
        var repositorio = new Pdv.Nucleo.Venda.TrocaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
        var origem = new Pdv.Sync.Api.ServicoVendaOrigem(api);
        // Captured once before the dialog opens. It decides whether importing a sale is blocked
        // and whether protegerCarrinhoCommitado runs after the write; cart changes made while the
        // dialog is open don't affect it.
        bool tinhaCarrinho = !carrinho.Vazio;
        // Shared by seeding, manual inclusion and import, which all use ++sequencia. With three
        // positive cart lines they get Seq 1, 2 and 3, and the next manual inclusion gets 4.
        // Clearing the view model on import does not reset it, so imported lines continue from the
        // last value.
        int sequencia = 0; // >0 sequencial único do item; cada adição incrementa para nunca colidir
        // Set only inside the confirm handler and read after the modal returns.
        ResultadoTrocaConcluida? concluida = null;

        // Lines with zero or negative quantity in the cart are not offered for return.
        foreach (var item in carrinho.Itens.Where(i => i.Qtd > 0))
        {
            // Each line gets a new ItemVenda with its own Seq and FlgMovimentaEstoque forced to
            // false, so editing the exchange selection doesn't touch the cart's item object.
            var copia = Copiar(item, ++sequencia);
            // The quantity offered for return starts at the full cart quantity of the line.
            vm.Adicionar(new Pdv.App.ViewModels.ItemTrocaTela(copia, copia.Qtd, "Venda em digitação", null, true, null));
        }

        // Payment methods are loaded once when the dialog opens and feed the withdrawal choices.
        foreach (var forma in await new Pdv.Dados.Repositorios.FormaPagamentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja).ListarAsync())
        {
            // Methods whose TpoForma is 10 or 17 are left out of the withdrawal list.
            if (forma.TpoForma is not (10 or 17))
            {
                vm.FormasSangria.Add(forma);
            }
        }

        // The default prefers a method with TpoForma 0, falls back to the first in the list, and
        // stays null when the list is empty.
        vm.FormaSangria = vm.FormasSangria.FirstOrDefault(f => f.TpoForma == 0) ?? vm.FormasSangria.FirstOrDefault();

        janela.BuscadorClientes = async texto =>
        {
            try
            {
                // Trimmed text that parses as a positive long is also sent as a code, while the
                // raw text still goes as the search text. For example, " 123 " gives code 123, and
                // "0" or "abc" give null.
                long? codigo = long.TryParse(texto.Trim(), out long parsed) && parsed > 0 ? parsed : null;
                var encontrados = await clientes.BuscarClientesAsync(codigo, texto);
                return encontrados.Select(c => (object)new Pdv.App.ViewModels.ClienteAmigavel(c));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The error goes to the view model and the search gets an empty list instead of an
                // exception; OutOfMemoryException is excluded by the filter and still propagates.
                vm.InformarErro("Falha ao pesquisar clientes: " + ex.Message);
                return Array.Empty<object>();
            }
        };
        janela.BuscadorProdutos = async texto =>
        {
            // Text with fewer than two non-blank characters returns an empty list without a query,
            // so " a " does not search.
            if (string.IsNullOrWhiteSpace(texto) || texto.Trim().Length < 2) return [];
            try
            {
                var produtosEncontrados = await produtos.BuscarPorDescricaoAsync(texto, true);
                return produtosEncontrados.Select(p => (object)new Pdv.App.ViewModels.ProdutoAmigavel(p));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                vm.InformarErro("Falha ao pesquisar produtos: " + ex.Message);
                return [];
            }
        };
        // This handler has no catch, so lookup and validation exceptions reach whoever invoked the
        // delegate; the finally block only clears the busy state.
        janela.PediuPrepararCodigo = async codigo =>
        {
            // Trimmed and upper-cased with the invariant culture, so " abc1 " becomes "ABC1". The
            // same value is shown and resolved.
            var codigoNormalizado = codigo.Trim().ToUpperInvariant();
            // The previous entry is cleared first so a failed lookup leaves no stale product
            // prepared.
            vm.LimparEntrada();
            vm.CodigoEntrada = codigoNormalizado;
            vm.Ocupado = true;
            vm.Etapa = "Localizando produto…";
            try
            {
                // A null resolution is turned into the not-registered error.
                var resolvido = await ResolverEntradaPorCodigoAsync(produtos, config, usuario.CodEmpresa, codigoNormalizado)
                    ?? throw new InvalidOperationException("PRODUTO NÃO CADASTRADO");
                ValidarProdutoParaEntrada(resolvido.Produto);

                // The `is <= 0M` pattern doesn't match null, so a missing fixed total passes; only
                // a present non-positive total, quantity or unit price is rejected.
                if (resolvido.Quantidade <= 0M || resolvido.ValorUnitario <= 0M
                    || resolvido.TotalFixo is <= 0M)
                {
                    throw new InvalidOperationException(
                        "O produto " + resolvido.Produto.Descricao.Trim() + " não possui quantidade e preço válidos para devolução.");
                }

                // The fixed total from a scale label is passed along with quantity and unit price,
                // so the label's total reaches the entry.
                vm.PrepararEntrada(new Pdv.App.ViewModels.ProdutoAmigavel(resolvido.Produto), resolvido.ValorUnitario,
                    resolvido.Quantidade, resolvido.TotalFixo);
                return true;
            }
            finally
            {
                vm.Etapa = "";
                vm.Ocupado = false;
            }
        };
        // The product is read again by PLU instead of trusting the search result, so one
        // deactivated since the search is rejected with a request to search again.
        janela.PediuPrepararProduto = async escolhido =>
        {
            vm.LimparEntrada();
            vm.Ocupado = true;
            vm.Etapa = "Preparando produto…";
            try
            {
                var produto = await produtos.BuscarAtivoPorPluAsync(escolhido.Produto.CodPlu)
                    ?? throw new InvalidOperationException($"O PLU {escolhido.Produto.CodPlu} deixou de estar disponível. Pesquise novamente.");
                ValidarProdutoParaEntrada(produto);
                // The base price is taken at the current time, and a zero or negative price stops
                // the preparation.
                decimal valorUnitario = Pdv.Nucleo.Venda.PrecificacaoItem.PrecoBase(produto, DateTime.Now);
                if (valorUnitario <= 0M) throw new InvalidOperationException("O produto " + produto.Descricao.Trim() + " não possui preço válido para devolução.");
                vm.PrepararEntrada(new Pdv.App.ViewModels.ProdutoAmigavel(produto), valorUnitario);
                return true;
            }
            finally
            {
                vm.Etapa = "";
                vm.Ocupado = false;
            }
        };
        // Product and kit rule are checked again at inclusion, since the entry may have waited on
        // screen. Fiscal data comes for the store's state.
        janela.PediuIncluirProduto = async entrada =>
        {
            vm.Ocupado = true;
            vm.Etapa = "Incluindo produto…";
            try
            {
                var produto = await produtos.BuscarAtivoPorPluAsync(entrada.Produto.Produto.CodPlu)
                    ?? throw new InvalidOperationException($"O PLU {entrada.Produto.Produto.CodPlu} deixou de estar disponível. Pesquise novamente.");
                ValidarProdutoParaEntrada(produto);
                var fiscal = await produtos.FiscalDoItemAsync(
                    produto.CodImposto,
                    config.UfLoja,
                    produto.FlgDerivadoCombustivel,
                    produto.CodTabelaAnp);
                // Registered with zero value discount, the entry's own quantity, unit value and
                // total, and the promotion in effect now; ++sequencia gives it the next unique
                // Seq.
                var item = Pdv.Nucleo.Venda.ItemVenda.Registrar(
                    ++sequencia,
                    produto,
                    entrada.Quantidade,
                    entrada.ValorUnitario,
                    0M,
                    Pdv.Nucleo.Venda.TipoDesconto.Valor,
                    entrada.Total,
                    Pdv.Nucleo.Venda.PrecificacaoItem.PromocaoVigente(produto, DateTime.Now),
                    fiscal);
                vm.Adicionar(new Pdv.App.ViewModels.ItemTrocaTela(
                    item,
                    entrada.Quantidade,
                    "Inclusão manual",
                    null,
                    false,
                    produto.CodEan));
                return true;
            }
            finally
            {
                vm.Etapa = "";
                vm.Ocupado = false;
            }
        };
        // Unlike the other callbacks, this one is attached to an event with +=.
        janela.PediuImportarVenda += async () =>
        {
            // Importing is refused when the dialog opened with a non-empty cart, because the
            // import replaces the whole selection, including the copied cart lines.
            if (tinhaCarrinho)
            {
                await Pdv.App.Views.AvisoWindow.MostrarAsync(janela,
                    "Esta troca já usa os produtos da venda em digitação. Finalize ou cancele essa seleção antes de importar outro cupom; assim o carrinho atual não corre risco de ser descartado.",
                    "VENDA EM DIGITAÇÃO", erro: true);
                return;
            }

            // A null request means the operator cancelled, and nothing changes.
            var pedido = await Pdv.App.Views.VendaOrigemWindow.PedirAsync(janela, numCaixa);
            if (pedido is null) return;
            vm.Ocupado = true;
            vm.Etapa = "Consultando a venda no ERP…";
            try
            {
                var itens = await origem.BuscarItensAsync(pedido.Cupom, pedido.Caixa, pedido.Data);
                if (itens.Count == 0)
                {
                    throw new InvalidOperationException("A venda foi localizada, mas não possui produtos disponíveis para importar.");
                }

                // Items are built into a separate list first. The view model changes only after
                // every origin line converts, so one invalid line aborts the import and leaves the
                // current selection as it was.
                var montados = new List<Pdv.App.ViewModels.ItemTrocaTela>(itens.Count);
                foreach (var origemItem in itens)
                {
                    // A line with a non-positive product code or quantity aborts the whole import
                    // instead of being skipped.
                    if (origemItem.CodProduto <= 0L || origemItem.Quantidade <= 0M)
                    {
                        throw new InvalidDataException($"A venda original contém um item inválido (produto {origemItem.CodProduto}).");
                    }

                    // The product may no longer be active locally. In that case the fiscal data is
                    // FiscalDoItem.Vazio and the catalogue fields below fall back to empty values
                    // or zero.
                    var atual = await produtos.BuscarAtivoPorPluAsync(origemItem.CodProduto);
                    Pdv.Nucleo.Venda.FiscalDoItem fiscal = atual is null
                        ? Pdv.Nucleo.Venda.FiscalDoItem.Vazio
                        : await produtos.FiscalDoItemAsync(atual.CodImposto, config.UfLoja, atual.FlgDerivadoCombustivel, atual.CodTabelaAnp);

                    // The description prefers the origin text, then the local description, then
                    // "PRODUTO " plus the code.
                    string descricao = TextoOu(origemItem.DescricaoProduto, atual?.Descricao, $"PRODUTO {origemItem.CodProduto}");

                    // CalculoTroca derives the gross unit price and the net line subtotal from the
                    // origin values; both must be positive or the import stops.
                    decimal valorUnitarioBruto = Pdv.Nucleo.Venda.CalculoTroca.ValorUnitarioBrutoDaVendaOrigem(
                        origemItem.ValUnitario, origemItem.Subtotal, origemItem.Quantidade, origemItem.ValDesconto);
                    decimal subtotalLiquido = Pdv.Nucleo.Venda.CalculoTroca.SubtotalLiquidoDaVendaOrigem(
                        origemItem.Subtotal, origemItem.Quantidade, valorUnitarioBruto,
                        origemItem.ValDesconto, origemItem.ValDescontoVenda, origemItem.ValAcrescimo);
                    if (valorUnitarioBruto <= 0M || subtotalLiquido <= 0M)
                    {
                        throw new InvalidDataException($"O produto {descricao} veio da venda original sem valor positivo.");
                    }

                    // The net unit value is the net subtotal over quantity, so a subtotal of 30
                    // for 3 units gives 10. Negative discount, surcharge and cost values are
                    // clamped to zero, and the unit defaults to "UN".
                    var item = new Pdv.Nucleo.Venda.ItemVenda
                    {
                        Seq = ++sequencia,
                        CodPlu = origemItem.CodProduto,
                        CodPai = atual?.CodPai ?? 0L,
                        CodInterno = atual?.CodInterno ?? "",
                        CodEan = atual?.CodEan ?? "",
                        Descricao = descricao,
                        Unidade = TextoOu(atual?.Unidade, "UN"),
                        DesTamanho = atual?.DesTamanho ?? "",
                        DesCor = atual?.DesCor ?? "",
                        DesMarca = atual?.DesMarca ?? "",
                        Qtd = origemItem.Quantidade,
                        ValVendaBruto = valorUnitarioBruto,
                        ValVenda = subtotalLiquido / origemItem.Quantidade,
                        ValTotalItem = subtotalLiquido,
                        ValDescontoItem = Math.Max(0M, origemItem.ValDesconto),
                        ValDescontoProprio = Math.Max(0M, origemItem.ValDesconto),
                        ValDescontoVenda = Math.Max(0M, origemItem.ValDescontoVenda),
                        ValAcrescimoVenda = Math.Max(0M, origemItem.ValAcrescimo),
                        ValCusto = Math.Max(0M, origemItem.ValCusto),
                        ValVenda1 = atual?.ValVenda ?? valorUnitarioBruto,
                        ValVenda2 = atual?.ValVendaDois ?? 0M,
                        ValVendaPromocao = atual?.ValVendaPromocao ?? 0M,
                        FlgMovimentaEstoque = false,
                        FlgDerivadoCombustivel = atual?.FlgDerivadoCombustivel ?? false,
                        CodImposto = atual?.CodImposto ?? 0L,
                        CodNcm = atual?.CodNcm ?? 0L,
                        Ncm = atual?.Ncm ?? "",
                        CodCest = atual?.CodCest ?? 0L,
                        Cest = atual?.Cest ?? "",
                        Fiscal = fiscal,
                    };

                    // Lines are labelled with the coupon number and keep the current EAN when the
                    // product exists locally.
                    montados.Add(new Pdv.App.ViewModels.ItemTrocaTela(item, origemItem.Quantidade, $"Cupom {pedido.Cupom}", null, true, atual?.CodEan));
                }

                // Confirmation is asked only when the selection already has items; answering no
                // returns before anything is replaced, while the finally block still clears the
                // busy state.
                if (vm.TemItens)
                {
                    var confirmar = await Pdv.App.Views.ConfirmacaoWindow.PerguntarAsync(
                        janela,
                        "Usar a venda original?",
                        "Os produtos atuais da seleção serão substituídos pelos itens do cupom localizado.",
                        "M4 8h14 M18 8l-4-4 M20 16H6 M6 16l4 4");
                    if (!confirmar) return;
                }

                // The pending entry is cleared, the items are replaced, and then the origin text
                // is set. The confirm handler later prints that text on the receipt.
                janela.LimparEntradaPendente();
                vm.Limpar();
                vm.AdicionarVarios(montados);
                vm.VendaOrigem = $"CUPOM {pedido.Cupom} · CAIXA {pedido.Caixa} · {pedido.Data:dd/MM/yyyy}";
            }
            finally
            {
                vm.Etapa = "";
                vm.Ocupado = false;
            }
        };

        // Every true return below comes after concluida is set, so a true modal result carries a
        // result record.
        janela.PediuConfirmar += async () =>
        {
            // Failed validation returns false before the busy flag is set.
            if (!vm.Validar()) return false;
            vm.Ocupado = true;
            Pdv.Nucleo.Venda.TrocaRegistrada? registrada = null;
            string avisoPosCommit = "";
            try
            {
                // Type, reason and customer are read once here and used for both the stored record
                // and the receipt.
                Pdv.App.ViewModels.TipoCreditoTroca tipoTela = vm.Tipo;
                string motivo = vm.Motivo.Trim();
                var cliente = vm.Cliente?.Cliente;
                string nomeCliente = cliente?.Nome.Trim() ?? "";
                string documentoCliente = cliente?.Cpf.Trim() ?? "";
                // Without a document the receipt shows only the name; with one it shows the name,
                // " · CPF/CNPJ " and the document.
                string clienteComprovante = documentoCliente.Length == 0
                    ? nomeCliente
                    : nomeCliente + " · CPF/CNPJ " + documentoCliente;
                string vendaOrigem = vm.VendaOrigem;

                var itensRegistro = vm.Itens.Select(MapearItem).ToList();
                // The receipt code is the trimmed internal code when it is not blank, otherwise
                // the PLU as text.
                var itensComprovante = vm.Itens.Select(i => new Pdv.Perifericos.ItemComprovanteTroca(
                    i.Item.CodInterno.Trim().Length > 0 ? i.Item.CodInterno.Trim() : i.CodPlu.ToString(),
                    i.Descricao, i.Quantidade, i.Unidade, i.ValorUnitarioLiquido, i.Total)).ToList();

                // Set only for a withdrawal with a method selected. The checked cast throws when
                // CodForma doesn't fit an int, and that is handled below as a failure before the
                // write.
                int? formaSangria = tipoTela == Pdv.App.ViewModels.TipoCreditoTroca.Sangria && vm.FormaSangria is { } forma
                    ? checked((int)forma.CodForma) : null;
                if (tipoTela == Pdv.App.ViewModels.TipoCreditoTroca.Sangria)
                {
                    vm.Etapa = "Conferindo autorização da sangria…";
                    // Authorization is checked before anything is written, so a refusal returns
                    // false with no record.
                    if (!await FiscalAutorizaSangriaAsync(janela, fabrica, usuario))
                    {
                        return false;
                    }
                }

                vm.Etapa = "Gravando a devolução no banco local…";
                var troca = new Pdv.Nucleo.Venda.TrocaParaRegistrar(
                    MapearTipo(tipoTela), motivo, itensRegistro, cliente?.CodPessoa, formaSangria);
                // Once this returns, registrada is non-null and the catch block treats any later
                // exception as a failure after the commit.
                registrada = await repositorio.RegistrarAsync(troca);
                // Set right after the write so a result exists even if the steps that follow
                // throw.
                concluida = new ResultadoTrocaConcluida(registrada, "");
                if (tinhaCarrinho)
                {
                    // Runs only when the dialog opened over a non-empty cart; if it throws, the
                    // error becomes a warning and does not undo the write.
                    try { protegerCarrinhoCommitado(); }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        avisoPosCommit = "A troca foi gravada, mas a proteção da limpeza temporária falhou. " +
                            "NÃO repita a operação; reinicie o PDV. Detalhe: " + ex.Message;
                    }
                }

                // Depois da gravação, uma falha de impressão não desfaz a devolução; vira aviso.
                vm.Etapa = "Preparando o comprovante…";
                string falhaImpressao = "";
                var tipoComprovante = MapearTipoComprovante(tipoTela);
                // The receipt uses the coupon number and total returned by the registration, not
                // values recomputed on screen.
                long cupomTroca = registrada.NumCupomTroca;
                var dadosComprovante = new Pdv.Perifericos.DadosComprovanteTroca(
                    tipoComprovante, cupomTroca.ToString(), numCaixa, DateTime.Now,
                    usuario.Email, clienteComprovante, itensComprovante, registrada.ValorTotal, motivo, vendaOrigem);
                string mensagem = tipoTela switch
                {
                    Pdv.App.ViewModels.TipoCreditoTroca.Haver => "COMPROVANTE DE HAVER",
                    Pdv.App.ViewModels.TipoCreditoTroca.Sangria => "COMPROVANTE DE SANGRIA",
                    _ => "COMPROVANTE DE TROCA",
                };
                string tipoCupom = tipoTela == Pdv.App.ViewModels.TipoCreditoTroca.Sangria ? "SANGRIA" : "TROCA";
                // Printing failure text arrives through the callback. The receipt lines are built
                // by the delegate from the store data and header choice that the printer code
                // supplies.
                await new ImpressaoDeCupom(fabrica, usuario, numCaixa)
                    .ImprimirAsync(janela, tipoCupom, mensagem, falha => falhaImpressao = falha,
                        (loja, comCabecalhoTexto) => Task.FromResult<IReadOnlyList<Pdv.Perifericos.LinhaCupom>>(
                            Pdv.Perifericos.ComprovanteTroca.Montar(dadosComprovante, loja, comCabecalhoTexto)));
                if (falhaImpressao.Length > 0)
                {
                    // Warnings are joined with " · Impressão: " when the cart protection warning
                    // is already present.
                    avisoPosCommit = avisoPosCommit.Length == 0 ? falhaImpressao
                        : avisoPosCommit + " · Impressão: " + falhaImpressao;
                }
                if (avisoPosCommit.Length > 0)
                {
                    await Pdv.App.Views.AvisoWindow.MostrarAsync(janela, avisoPosCommit, "TROCA JÁ CONCLUÍDA", erro: true);
                }

                // The result is rebuilt so the caller receives the combined warning text.
                concluida = new ResultadoTrocaConcluida(registrada, avisoPosCommit);
                vm.Etapa = "Troca gravada localmente.";
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Without a record nothing was written, so the error is shown and false keeps the
                // dialog open.
                if (registrada is null)
                {
                    vm.InformarErro("A troca não foi gravada: " + ex.Message);
                    vm.Etapa = "";
                    return false;
                }

                // Janela só fecha com concluída preenchida, mesmo quando o aviso cita falha de impressão ou troca já concluída.
                avisoPosCommit = string.IsNullOrWhiteSpace(avisoPosCommit)
                    ? "A troca foi gravada, mas houve uma falha depois da gravação. NÃO repita a operação. Detalhe: " + ex.Message
                    : avisoPosCommit + " · Falha posterior: " + ex.Message;
                // The result is filled with the record and the warning so the caller still prints
                // from the written data.
                concluida = new ResultadoTrocaConcluida(registrada, avisoPosCommit);
                vm.Etapa = "Troca gravada localmente, com aviso.";
                // Failing to show the warning is swallowed so it can't turn a written return into
                // a failure.
                try { await Views.AvisoWindow.MostrarAsync(janela, avisoPosCommit, "TROCA JÁ CONCLUÍDA", erro: true); }
                catch (Exception mostrarEx) when (mostrarEx is not OutOfMemoryException)
                {
                    // O fluxo já retorna `true` com a devolução registrada.
                }
                return true;
            }
            finally
            {
                // Busy is cleared on every path, including the early returns.
                vm.Ocupado = false;
            }
        };

        // A false or cancelled modal gives null even when concluida was set.
        return await DialogoModal.MostrarAsync<bool>(janela, dono) ? concluida : null;
    }

    /// <summary>Resolve digitação manual usando os mesmos prefixos do PDV, mas valida por cadastro do ERP.</summary>
    private static async Task<ProdutoEntradaResolvido?> ResolverEntradaPorCodigoAsync(
        Pdv.Nucleo.Venda.ProdutoVendaRepositorio produtos,
        Pdv.Nucleo.Venda.ConfiguracaoVenda config,
        long codEmpresa,
        string codigo)
    {
        // Label parsing applies only to 13-character codes starting with '2' when a label coding
        // is configured and no product has exactly that EAN, so an existing EAN takes precedence.
        if (codigo.Length == 13
            && codigo[0] == '2'
            && config.CodificacaoEtiquetaBalanca.Length > 0
            && !await produtos.ExisteEanExatoAsync(codigo))
        {
            string prefixo = Pdv.Nucleo.Venda.EtiquetaBalanca.Prefixo(config.CodificacaoEtiquetaBalanca);
            // Configured codes whose prefix doesn't match go on to the general lookup below.
            if (prefixo.Length > 0 && codigo.StartsWith(prefixo, StringComparison.Ordinal))
            {
                Pdv.Nucleo.Venda.EtiquetaDesmembrada etiqueta;
                // Parsing errors are wrapped with a "Etiqueta de balança: " prefix, keeping the
                // original as inner exception.
                try { etiqueta = Pdv.Nucleo.Venda.EtiquetaBalanca.Desmembrar(config.CodificacaoEtiquetaBalanca, codigo); }
                catch (InvalidOperationException inválido)
                {
                    throw new InvalidOperationException("Etiqueta de balança: " + inválido.Message, inválido);
                }

                // Leading zeros are removed before the EAN lookup, so "00123" is searched as
                // "123"; no product yields null.
                var deBalanca = await produtos.BuscarPorEanAsync(etiqueta.Codigo.TrimStart('0'));
                if (deBalanca is null) return null;
                // Only products flagged for scale use the label's quantity, price and fixed total;
                // others get quantity 1 at base price and no fixed total.
                if (deBalanca.FlgEnviaBalanca)
                {
                    var valores = Pdv.Nucleo.Venda.PrecificacaoItem.AplicarEtiqueta(
                        etiqueta, deBalanca, DateTime.Now, codEmpresa);
                    return new ProdutoEntradaResolvido(deBalanca, valores.Qtd,
                        valores.PrecoUnitario, valores.TotalFixo);
                }

                return new ProdutoEntradaResolvido(deBalanca, 1M,
                    Pdv.Nucleo.Venda.PrecificacaoItem.PrecoBase(deBalanca, DateTime.Now), null);
            }
        }

        // General lookup for anything not handled as a scale label, with quantity 1 and the
        // current base price.
        var produto = await produtos.BuscarAutoAsync(codigo);
        return produto is null ? null : new ProdutoEntradaResolvido(
            produto, 1M, Pdv.Nucleo.Venda.PrecificacaoItem.PrecoBase(produto, DateTime.Now), null);
    }

    /// <summary>
    /// TotalFixo is null when the entry has no fixed total, which the code-preparation handler
    /// accepts.
    /// </summary>
    private sealed record ProdutoEntradaResolvido(
        Pdv.Nucleo.Venda.ProdutoParaVenda Produto,
        decimal Quantidade,
        decimal ValorUnitario,
        decimal? TotalFixo);

    /// <summary>Inclusão manual não aceita KIT; seus componentes vêm da importação da venda original.</summary>
    private static void ValidarProdutoParaEntrada(Pdv.Nucleo.Venda.ProdutoParaVenda produto)
    {
        // Non-kit products pass; kits throw, so both preparation and inclusion stop.
        if (!produto.FlgKit) return;
        throw new InvalidOperationException(
            $"O produto {produto.Descricao.Trim()} é um KIT. Para devolver seus componentes e valores corretos, importe a venda original.");
    }

    /// <summary>
    /// Any value other than Haver or Sangria, the default included, maps to Troca.
    /// </summary>
    private static Pdv.Nucleo.Venda.TipoOperacaoTroca MapearTipo(Pdv.App.ViewModels.TipoCreditoTroca tipo) => tipo switch
    {
        Pdv.App.ViewModels.TipoCreditoTroca.Haver => Pdv.Nucleo.Venda.TipoOperacaoTroca.Haver,
        Pdv.App.ViewModels.TipoCreditoTroca.Sangria => Pdv.Nucleo.Venda.TipoOperacaoTroca.Sangria,
        _ => Pdv.Nucleo.Venda.TipoOperacaoTroca.Troca,
    };

    /// <summary>Cabeçalho do ticket de devolução: a sangria é impressa como comprovante próprio.</summary>
    private static Pdv.Perifericos.TipoComprovanteTroca MapearTipoComprovante(Pdv.App.ViewModels.TipoCreditoTroca tipo) =>
        tipo switch
        {
            Pdv.App.ViewModels.TipoCreditoTroca.Haver => Pdv.Perifericos.TipoComprovanteTroca.Haver,
            Pdv.App.ViewModels.TipoCreditoTroca.Sangria => Pdv.Perifericos.TipoComprovanteTroca.Sangria,
            _ => Pdv.Perifericos.TipoComprovanteTroca.Troca,
        };

    /// <summary>
    /// Turns a screen line into the stored return item, prorating the sale-level adjustments by the
    /// returned share of the quantity.
    /// </summary>
    private static Pdv.Nucleo.Venda.ItemDevolucao MapearItem(Pdv.App.ViewModels.ItemTrocaTela tela)
    {
        var item = tela.Item;
        // The returned share of the line: returning 1 of 4 gives 0.25, and a line with zero
        // quantity uses 1.
        decimal proporcao = item.Qtd > 0M ? tela.Quantidade / item.Qtd : 1M;
        // Line net plus the sale discount minus the sale surcharge, rounded to two places; for
        // example 90 + 10 − 0 gives 100.
        decimal liquidoLinha = Pdv.Nucleo.Venda.RoundAbnt.Arredondar(
            item.ValTotalItem + item.ValDescontoVenda - item.ValAcrescimoVenda, 2);
        // Devolução parcial: todos os ajustes ligados à linha são rateados pela mesma proporção da quantidade.
        var ajustes = Pdv.Nucleo.Venda.CalculoTroca.RatearAjustesDaDevolucao(
            liquidoLinha, item.ValDescontoVenda, item.ValAcrescimoVenda, proporcao, tela.Total);
        // Fiscal codes are stored as text, and NCM and CEST come from the item.
        return new Pdv.Nucleo.Venda.ItemDevolucao(
            item.CodPlu, item.Descricao, tela.Quantidade,
            // Preço unitário bruto da venda; sem bruto, usa o líquido unitário da tela.
            item.ValVendaBruto > 0M ? item.ValVendaBruto : tela.ValorUnitarioLiquido,
            ajustes.SubtotalBase, tela.Total, item.ValCusto, item.ValDescontoItem,
            ajustes.ValDescontoVenda, ajustes.ValAcrescimoVenda, item.Fiscal.NumCfop,
            item.Fiscal.CodIcmsSituacaoTributaria.ToString(),
            item.Ncm,
            item.Cest,
            item.Fiscal.AliqIcms,
            item.Fiscal.CodPisSituacaoTributaria.ToString(), item.Fiscal.ValAliqPis,
            item.Fiscal.CodCofinsSituacaoTributaria.ToString(), item.Fiscal.ValAliqCofins);
    }

    /// <summary>Cópia isolada do carrinho para não misturar as duas operações.</summary>
    private static Pdv.Nucleo.Venda.ItemVenda Copiar(Pdv.Nucleo.Venda.ItemVenda item, int seq) => new()
    {
        Seq = seq,
        CodPlu = item.CodPlu, CodPai = item.CodPai, CodInterno = item.CodInterno, CodEan = item.CodEan,
        Descricao = item.Descricao, Unidade = item.Unidade, DesTamanho = item.DesTamanho,
        DesCor = item.DesCor, DesMarca = item.DesMarca, Qtd = item.Qtd,
        ValVendaBruto = item.ValVendaBruto, ValVenda = item.ValVenda, ValTotalItem = item.ValTotalItem,
        ValDescontoItem = item.ValDescontoItem, ValDescontoVenda = item.ValDescontoVenda,
        ValAcrescimoVenda = item.ValAcrescimoVenda, ValVendaPromocao = item.ValVendaPromocao,
        ValVenda1 = item.ValVenda1, ValVenda2 = item.ValVenda2, ValCusto = item.ValCusto,
        FlgMovimentaEstoque = false,
        FlgValorDifCadastro = item.FlgValorDifCadastro,
        FlgDescricaoAdicional = item.FlgDescricaoAdicional,
        FlgDerivadoCombustivel = item.FlgDerivadoCombustivel,
        CodImposto = item.CodImposto,
        CodNcm = item.CodNcm, Ncm = item.Ncm,
        CodCest = item.CodCest, Cest = item.Cest,
        Fiscal = item.Fiscal,
    };

    /// <summary>
    /// Returns the first argument that isn't null or blank, trimmed, or "" when none qualifies:
    /// (null, " ", "X ") gives "X".
    /// </summary>
    private static string TextoOu(params string?[] opcoes)
        => opcoes.FirstOrDefault(o => !string.IsNullOrWhiteSpace(o))?.Trim() ?? "";

    /// <summary>Mesma regra de <see cref="VendaOrquestrador"/>: com gaveta fiscal exigida, sangria pede autorização válida antes de tocar a gaveta.</summary>
    private static async Task<bool> FiscalAutorizaSangriaAsync(Avalonia.Controls.Window dona, Pdv.Dados.Conexao.FabricaConexao fabrica, Pdv.Nucleo.Login.UsuarioLocal usuario)
    {
        // The connection is disposed when the method returns, before or after the password window.
        await using NpgsqlConnection conexao = await fabrica.AbrirAsync();
        // Missing columns become false through coalesce, and a store with no parameter row falls
        // back to both false, so no authorization is required.
        var parametros = await conexao.QueryFirstOrDefaultAsync<ConfigFiscalSangria>(new CommandDefinition("""
            select coalesce(flg_exige_fiscal_sangria, false) as ExigeFiscal,
                   coalesce(flg_exige_cartao_fiscal, false)   as ExigeCartao
            from tb_pdv_parametros_gerais
            where cod_empresa = @empresa and cod_loja = @loja
            limit 1
            """, new { empresa = usuario.CodEmpresa, loja = usuario.CodLoja }))
            ?? new ConfigFiscalSangria(false, false);
        // Without the requirement the withdrawal proceeds without asking for a password.
        if (!parametros.ExigeFiscal) return true;
        var login = new Pdv.Nucleo.Venda.FiscalCaixaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        // A null answer from the authorization window counts as refusal, and the confirm handler
        // returns false.
        var senha = await Pdv.App.Views.FiscalCaixaWindow.PedirAsync(dona, login, parametros.ExigeCartao, Pdv.Nucleo.Venda.FuncaoFiscal.Sangria);
        return senha is not null;
    }

    /// <summary>
    /// Row shape for the two flags read above; the column aliases match these property names.
    /// </summary>
    private sealed record ConfigFiscalSangria(bool ExigeFiscal, bool ExigeCartao);
}
