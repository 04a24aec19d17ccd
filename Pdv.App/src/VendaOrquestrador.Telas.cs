/*
 * Handles the sale screen's function keys. Most public methods first check VendaLiberada, then run
 * their work inside ExecutarAsync, which marks the screen busy and turns any exception into the
 * sale message. Each one hands the work to a separate orchestrator or modal window and then merges
 * the result into the shared state: the cart, the imported documents, the duplicated-sale data and
 * the customer. Items that re-enter from documents, duplicated sales or held sales are rebuilt one
 * by one from the active product record, and items whose product is not found are skipped. After
 * the cart changes, AtualizarTela rebuilds the grid and SalvarRascunhoAsync rewrites the draft.
 */
using Avalonia.Controls;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>As telas que as teclas da venda abrem, cada uma pelo orquestrador que faz o trabalho.</summary>
public sealed partial class VendaOrquestrador
{
    /// <summary>A espera de onde a venda atual foi retomada (0 = nenhuma): regravar a apaga.</summary>
    private long _esperaDeOrigem;

    /// <summary>F2: pagamentos, cliente, vendedor e o documento fiscal; finalizada, a venda começa de novo.</summary>
    public async Task AbrirFinalizacaoAsync()
    {
        // Finalizing needs both an unblocked sale with an open cashier and at least one item;
        // TemItens writes the "no product" message itself when the cart is empty.
        if (!VendaLiberada() || !TemItens()) return;
        await ExecutarAsync(async () =>
        {
            // Só a venda gravada (a finalização avisa) esvazia o cupom.
            var gravada = false;
            // The completion callback sets gravada and writes the on-disk marker as soon as the
            // sale is recorded, so a draft left behind by a crash is discarded on the next start
            // instead of restored. The last lambda only reports an authorized NF-e in the message.
            await FinalizacaoOrquestrador.AbrirAsync(Dono, _fabrica, _api, _usuario, _numCaixa, _carrinho, _config,
                new ImpressaoDeCupom(_fabrica, _usuario, _numCaixa), _vendas, BloquearPorPendenciaFiscal,
                () => { gravada = true; RegistrarVendaConcluida(); },
                _duplicada, _cliente, AplicarCliente, _config.FlgModuloSatNfceNfe, () => PedirRodadaNfe?.Invoke(),
                (numero, ajustado) =>
                {
                    _tela.MensagemEhErro = false;
                    _tela.Mensagem = $"NF-e {numero} autorizada" + (ajustado ? " (número ajustado)." : ".");
                });
            // ConcluirVendaAsync writes the marker again, then empties the cart, documents,
            // duplicated data, customer and draft, and then removes the marker. After that the
            // contingency count on the screen is reread.
            if (gravada)
            {
                await ConcluirVendaAsync();
                await AtualizarAvisoContingenciaAsync();
                return;
            }
            // A finalização desistida pode ter trocado a tabela de preço ou rateado desconto nos itens.
            AtualizarTela();
            // Saving the whole cart keeps any price-table or discount changes left by the
            // abandoned finalization across a restart.
            await SalvarRascunhoAsync();
        });
    }

    /// <summary>
    /// The type code is passed to AbrirDocumentoAsync for messages and marks the item lines.
    /// DocumentoDoCarrinho("O") hands the screen the local code of the quote the cart came from, or
    /// 0 when no item came from one.
    /// </summary>
    public Task AbrirOrcamentoAsync() => AbrirDocumentoAsync("O", v => _tela.ProcessandoOrcamento = v,
        () => OrcamentoOrquestrador.AbrirAsync(Dono, _fabrica, _api, _usuario, _numCaixa, _carrinho, _config, DocumentoDoCarrinho("O")));

    public Task AbrirPreVendaAsync() => AbrirDocumentoAsync("P", v => _tela.ProcessandoPreVenda = v,
        () => PreVendaOrquestrador.AbrirAsync(Dono, _fabrica, _api, _usuario, _numCaixa, _carrinho, _config, DocumentoDoCarrinho("P")));

    /// <summary>
    /// Unlike quote and pre-sale, the consignment screen gets no source-document code.
    /// </summary>
    public Task AbrirConsignadoAsync() => AbrirDocumentoAsync("C", v => _tela.ProcessandoConsignado = v,
        () => ConsignadoOrquestrador.AbrirAsync(Dono, _fabrica, _api, _usuario, _numCaixa, _carrinho, _config));

    /// <summary>O documento salvo com o carrinho o leva (Limpar); os faturados entram na venda.</summary>
    private async Task AbrirDocumentoAsync(string tipo, Action<bool> ocupar, Func<Task<ResultadoOrcamento>> abrir)
    {
        // Documents can be handled with the cashier closed; only a fiscal block or an ended
        // session stops them.
        if (!VendaLiberada(exigeCaixaAberto: false)) return;
        await ExecutarAsync(async () =>
        {
            var resultado = await abrir();
            // When the result asks for both, the cart is emptied before the invoiced items enter.
            // This ensures a saved document's items are not mixed with the new sale.
            if (resultado.Limpar) await EsvaziarVendaAsync();
            if (resultado.Faturar is { Count: > 0 } docs) await FaturarAsync(docs, tipo);
        }, ocupar);
    }

    /// <summary>O documento de origem dos itens do carrinho, para a tela reabri-lo em edição.</summary>
    private long DocumentoDoCarrinho(string tipo) =>
        _carrinho.Itens.FirstOrDefault(i => i.VeioDeDocumento && i.TpoPreVenda == tipo)?.CodPreVendaLocal ?? 0;

    /// <summary>
    /// Os documentos selecionados viram uma venda: os itens com saldo e cadastro ativo entram ligados ao
    /// documento; vendedor, cliente, anotações e formas seguem para a finalização.
    /// </summary>
    private async Task FaturarAsync(IReadOnlyList<DocumentoParaFaturar> docs, string tipo)
    {
        // entraram counts documents that added at least one item, itens counts items added, and
        // semCadastro counts items skipped because no active product matched the PLU.
        int entraram = 0, itens = 0, semCadastro = 0;
        var agora = DateTime.Now;
        foreach (var doc in docs)
        {
            var entrou = false;
            // Only lines with a positive remaining balance are billed; fully delivered lines are
            // ignored.
            foreach (var i in doc.Itens.Where(i => i.Saldo > 0))
            {
                if (await _produtos.BuscarAtivoPorPluAsync(i.CodPlu) is not { } produto)
                {
                    semCadastro++;
                    continue;
                }
                var descricao = i.Descricao.Trim();
                // The trimmed description is kept as an extra description only when the line
                // allows one and the text is not blank; otherwise null is passed.
                var item = ItemVenda.Registrar(_carrinho.ProximaSeq, produto, i.Saldo, i.ValUnitarioBruto, i.ValDescontoItem,
                    TipoDesconto.Valor, i.Total, PrecificacaoItem.PromocaoVigente(produto, agora), await FiscalDoAsync(produto),
                    i.FlgDescricaoAdicional && descricao.Length > 0 ? descricao : null, null, OrigemDoEan.Documento);
                // The sale-level discount and surcharge and the document's total are copied from
                // the document line onto the item.
                item.ValDescontoVenda = i.ValDescontoVenda;
                item.ValAcrescimoVenda = i.ValAcrescimoVenda;
                item.ValTotalItem = i.Total;
                // These links let DocumentoDoCarrinho find the source document and let
                // AtualizarTela label the row and lock its quantity and discount.
                item.CodPreVendaLocal = doc.CodLocal;
                item.CodPreVendaErp = doc.CodErp;
                item.CodItemPreVenda = i.CodItem;
                item.TpoPreVenda = doc.Tipo;
                item.FlgTransformado = i.Transformado;
                _carrinho.Adicionar(item);
                itens++;
                entrou = true;
            }
            // A document that added no item gets no summary card and is not counted.
            if (!entrou) continue;
            entraram++;
            // The card counts and sums every line with a balance, including ones skipped for
            // lacking a product. For example, balances 2, 0 and 1 with totals 10, 0 and 5 show "2
            // item(ns)" and 15,00. The customer text is empty when the customer code is 0.
            _documentos.Add(new DocumentoImportadoNoCupom(doc.CodLocal, doc.NumDocumento, DocumentosDoCupom.Tipo(doc.Tipo),
                "Nº " + doc.NumDocumento.ToString(PtBr), doc.Itens.Count(i => i.Saldo > 0) + " item(ns)",
                Valor(doc.Itens.Where(i => i.Saldo > 0).Sum(i => i.Total)), doc.CodCliente > 0 ? "Cliente " + doc.CodCliente.ToString(PtBr) : ""));
        }
        // The duplicated-sale data is built from the whole batch so finalization starts with the
        // batch's seller, customer, payment forms and note. Each payment is created with code 0
        // and empty text fields.
        _duplicada = new VendaDuplicada(0, LoteDeFaturamento.Vendedor(docs), LoteDeFaturamento.Cliente(docs), [],
            [.. LoteDeFaturamento.Formas(docs).Select(f => new VendaCaixaPagamento(0, f.CodForma, f.DesForma, f.TpoForma,
                f.ValPagamento, f.DtaVencimento, f.NumParcela, f.ValTroco, "", "", f.ImprimeRecibo, f.QtdMeses))],
            LoteDeFaturamento.Observacao(docs));
        AtualizarTela();
        await SalvarRascunhoAsync();
        // The message always starts with the load summary; warnings about differing customers and
        // payment forms are appended only when they apply.
        var avisos = new List<string> { LoteDeFaturamento.ResumoCarregado(docs.Count, entraram, itens, semCadastro, tipo) };
        if (LoteDeFaturamento.ClientesDivergem(docs)) avisos.Add(LoteDeFaturamento.AvisoClientesDiferentes("", tipo));
        if (LoteDeFaturamento.AvisoFormasDoLote(docs, tipo) is { Length: > 0 } formas) avisos.Add(formas);
        // The message is shown as an error only when some item was left out for lacking an active
        // product.
        _tela.MensagemEhErro = semCadastro > 0;
        _tela.Mensagem = string.Join(" ", avisos);
    }

    /// <summary>F5/F7: a ordem de serviço leva o cupom como carrinho e o esvazia ao gravar.</summary>
    public async Task AbrirOrdemServicoAsync()
    {
        if (!VendaLiberada(exigeCaixaAberto: false)) return;
        await ExecutarAsync(async () =>
        {
            // The service order receives a copy of the item list, not the cart itself, and
            // EsvaziarVendaAsync to clear the sale when it saves. It also receives the block
            // function, the current block text and the contingency refresh.
            await OrdemServicoOrquestrador.AbrirAsync(Dono, _fabrica, _api, _usuario, _numCaixa, [.. _carrinho.Itens], _config,
                _duplicada, EsvaziarVendaAsync, new CaixaDoFaturamentoOs(BloquearPorPendenciaFiscal, () => _bloqueioFiscal!,
                    _ => AtualizarAvisoContingenciaAsync()));
            // If the cart ends up empty after the screen closes, the duplicated-sale data is
            // dropped as well, so a later finalization does not reuse it.
            if (_carrinho.Vazio) _duplicada = null;
        }, v => _tela.ProcessandoOrdemServico = v);
    }

    /// <summary>F9: a troca usa os produtos do cupom em digitação; gravada, o cupom sai como concluído.</summary>
    public async Task AbrirTrocaAsync(Window dono)
    {
        if (!VendaLiberada()) return;
        await ExecutarAsync(async () =>
        {
            // Read before the exchange screen opens, because the exchange uses the cart and may
            // change it.
            var tinhaItens = CarrinhoComItens;
            var troca = await TrocaOrquestrador.AbrirAsync(dono, _fabrica, _api, _usuario, _numCaixa, _carrinho, _config,
                RegistrarVendaConcluida);
            // Null means the exchange was not recorded, so the cart and the message stay as they
            // were.
            if (troca is null) return;
            // The cart is closed as a finished sale only if it had items when the exchange
            // started.
            if (tinhaItens) await ConcluirVendaAsync();
            _tela.MensagemEhErro = troca.Aviso.Length > 0;
            _tela.Mensagem = troca.Aviso.Length > 0 ? troca.Aviso : "Troca registrada.";
        }, v => _tela.ProcessandoTroca = v);
    }

    /// <summary>F10: as vendas do caixa; a duplicada entra como o novo cupom.</summary>
    public async Task AbrirVendasAsync(Window dono)
    {
        // No VendaLiberada check: the sales list opens even when the sale is blocked or the
        // cashier is closed. The callback lets that screen ask whether the cart is empty.
        await ExecutarAsync(async () =>
        {
            var duplicada = await VendasCaixaOrquestrador.AbrirAsync(dono, _fabrica, _api, _usuario, _numCaixa, _config,
                () => _carrinho.Vazio);
            // As NF-e conferidas ou canceladas na tela mudam a faixa.
            await AtualizarAvisoNfeAsync();
            if (duplicada is null) return;
            var semCadastro = 0;
            var agora = DateTime.Now;
            // The duplicated items are added to the current cart. Each total is recomputed from
            // quantity, unit price and per-unit discount, and the promotion and fiscal data are
            // reread as of now.
            foreach (var i in duplicada.Itens)
            {
                if (await _produtos.BuscarAtivoPorPluAsync(i.CodProduto) is not { } produto)
                {
                    semCadastro++;
                    continue;
                }
                _carrinho.Adicionar(ItemVenda.Registrar(_carrinho.ProximaSeq, produto, i.Quantidade, i.ValorUnitario,
                    i.DescontoUnitario, TipoDesconto.Valor,
                    PrecificacaoItem.TotalDoItem(i.Quantidade, i.ValorUnitario, i.DescontoUnitario, TipoDesconto.Valor),
                    PrecificacaoItem.PromocaoVigente(produto, agora), await FiscalDoAsync(produto)));
            }
            // The duplicated sale is kept so that finalization can take its seller, customer and
            // payments.
            _duplicada = duplicada;
            AtualizarTela();
            await SalvarRascunhoAsync();
            _tela.MensagemEhErro = semCadastro > 0;
            _tela.Mensagem = semCadastro > 0
                ? $"Venda duplicada: {semCadastro} item(ns) sem cadastro ativo ficaram de fora."
                : "Venda duplicada: confira os itens e finalize (F2).";
        }, v => _tela.ProcessandoVendas = v);
    }

    /// <summary>F11: os produtos favoritos escolhidos entram com a quantidade escolhida.</summary>
    public async Task AbrirFavoritosAsync(Window dono)
    {
        if (!VendaLiberada()) return;
        await ExecutarAsync(async () =>
        {
            // The view model is disposed when the block ends, after the window has closed.
            using var vm = new ProdutosFavoritosViewModel();
            vm.Carregar(await _produtos.BuscarFavoritosAsync());
            var selecao = await DialogoModal.MostrarAsync<IReadOnlyList<FavoritoSelecionado>?>(
                new ProdutosFavoritosWindow { DataContext = vm }, dono);
            // A closed window returns null and adds nothing. A favorite whose product is no longer
            // found is skipped without a message.
            foreach (var s in selecao ?? [])
                if (await _produtos.BuscarFavoritoPorPluAsync(s.CodPlu) is { } produto)
                    await RegistrarSelecionadoAsync(produto, s.Quantidade, null);
        }, v => _tela.ProcessandoFavoritos = v);
    }

    /// <summary>F12: a tabela de produtos; com o caixa fechado ela só consulta.</summary>
    public async Task AbrirTabelaProdutosAsync(Window dono)
    {
        if (!VendaLiberada(exigeCaixaAberto: false)) return;
        await ExecutarAsync(async () =>
        {
            // With the cashier closed, the table opens in query-only mode. Searches go through the
            // repository delegate.
            var vm = new TabelaProdutosViewModel(_produtos.PesquisarTabelaAsync, _config.FlgBloquearVendaAbaixo,
                exibirCusto: _config.FlgExibirCustoProduto, somenteConsulta: !_tela.CaixaAberto);
            var selecao = await DialogoModal.MostrarAsync<IReadOnlyList<ProdutoTabelaSelecionado>?>(
                new TabelaProdutosWindow { DataContext = vm }, dono);
            // The price typed in the table, if any, replaces the base price for that item.
            foreach (var s in selecao ?? [])
                if (await _produtos.BuscarAtivoPorPluAsync(s.CodPlu) is { } produto)
                    await RegistrarSelecionadoAsync(produto, s.Qtd, s.PrecoInformado);
        }, v => _tela.ProcessandoTabelaProdutos = v);
    }

    /// <summary>Um produto escolhido numa lista entra como se tivesse sido digitado (o kit entra pelos componentes).</summary>
    private async Task RegistrarSelecionadoAsync(ProdutoParaVenda produto, decimal qtd, decimal? preco)
    {
        // A kit enters through its components. A kit with no components adds nothing, and only a
        // non-kit product enters as a single item, at the typed price or else at the base price
        // for now, with a zero discount.
        var componentes = produto.FlgKit ? await _produtos.KitItensAsync(produto.CodPlu) : [];
        if (componentes.Count > 0) await RegistrarKitAsync(componentes, qtd);
        else if (!produto.FlgKit)
            await RegistrarItemAsync(produto, qtd, preco ?? PrecificacaoItem.PrecoBase(produto, DateTime.Now), 0m, TipoDesconto.Valor, null);
    }

    /// <summary>Ctrl+F: o cliente do cupom de fidelidade e o desconto dele nos itens.</summary>
    public async Task AbrirClienteFidelidadeAsync(Window dono)
    {
        await ExecutarAsync(async () =>
        {
            // Null means the window was closed without a choice; the current customer is passed in
            // so the window can show it.
            if (await new ClienteFidelidadeOrquestrador(_fabrica, _usuario, _numCaixa).EscolherAsync(dono, _cliente)
                is not { } escolha) return;
            var percentual = escolha.Cliente?.PercDescontoFidelidade ?? 0m;
            // Confirmation is asked only when the new fidelity percentage would change the cart's
            // discount; declining leaves the customer unchanged.
            if (_carrinho.FidelidadeMudariaDesconto(percentual) && !await ConfirmacaoWindow.PerguntarAsync(dono,
                    "CLIENTE", "O desconto de fidelidade muda o total do cupom. Confirmar?")) return;
            AplicarCliente(escolha.Cliente);
            await SalvarRascunhoAsync();
        });
    }

    /// <summary>
    /// This runs outside ExecutarAsync, so an exception from the draft save reaches the caller
    /// instead of the sale message.
    /// </summary>
    public async Task RemoverClienteFidelidadeAsync()
    {
        AplicarCliente(null);
        await SalvarRascunhoAsync();
    }

    /// <summary>O cliente do cupom, no chip e no desconto de fidelidade dos itens que o aceitam.</summary>
    private void AplicarCliente(ClienteFinanceiro? cliente)
    {
        // A null customer shows an empty chip (code 0) and applies a 0 percent fidelity discount.
        // The grid is rebuilt last, after the cart's discounts change.
        _cliente = cliente;
        _tela.AplicarClienteFidelidade(cliente?.Nome ?? "", cliente?.CodInterno ?? 0, cliente?.Cpf ?? "",
            cliente?.PercDescontoFidelidade ?? 0m);
        _carrinho.AplicarDescontoFidelidade(cliente?.PercDescontoFidelidade ?? 0m);
        AtualizarTela();
    }

    /// <summary>F6: com itens, guarda a venda em espera; sem itens, lista as esperas para retomar ou apagar.</summary>
    public async Task SalvarEmEsperaAsync()
    {
        if (!VendaLiberada()) return;
        await ExecutarAsync(async () =>
        {
            var esperas = new VendaEsperaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa, _usuario.Id);
            // The exception is caught by ExecutarAsync and shown as the sale message.
            if (!await esperas.PermiteAsync(_usuario.CodPerfilUsuario))
                throw new InvalidOperationException("O seu perfil não tem permissão para venda em espera.");
            if (CarrinhoComItens)
            {
                // A cart with items is always saved as a new hold, not merged into an existing
                // one. EsvaziarVendaAsync then also clears the draft.
                await esperas.GravarAsync(new VendaEsperaParaGravar(_esperaDeOrigem, [.. _carrinho.Itens]));
                _esperaDeOrigem = 0;
                await EsvaziarVendaAsync();
                _tela.MensagemEhErro = false;
                _tela.Mensagem = "Venda guardada em espera.";
                return;
            }
            // The window calls back into the repository to list held sales, load their items and
            // delete them.
            var janela = new VendasEmEsperaWindow
            {
                DataContext = new VendasEmEsperaViewModel(),
                Listar = () => esperas.ListarAsync(),
                Itens = cod => esperas.ItensAsync(cod),
                Apagar = (dono, espera) => ApagarEsperaAsync(esperas, dono, espera),
            };
            // Null means the window closed without picking a held sale to resume.
            if (await DialogoModal.MostrarAsync<long?>(janela, Dono) is not { } codVenda) return;
            var agora = DateTime.Now;
            var retomados = new List<ItemVenda>();
            foreach (var i in await esperas.ItensAsync(codVenda))
            {
                // Items without a record, or whose product is no longer active, are left out
                // without being counted.
                if (!i.TemCadastro || await _produtos.BuscarAtivoPorPluAsync(i.CodPlu) is not { } produto) continue;
                // The cart is not changed inside the loop, so each sequence number is offset by
                // the items already collected. For example, ProximaSeq 4 gives 4, 5 and 6 for
                // three items. A description is kept only when it differs from the product's.
                var item = ItemVenda.Registrar(_carrinho.ProximaSeq + retomados.Count, produto, i.Qtd, i.ValUnitario,
                    i.ValDescontoItem, TipoDesconto.Valor, i.Subtotal, PrecificacaoItem.PromocaoVigente(produto, agora),
                    await FiscalDoAsync(produto), i.Descricao.Trim() != produto.Descricao.Trim() ? i.Descricao.Trim() : null);
                item.ValDescontoVenda = i.ValDescontoVenda;
                item.ValAcrescimoVenda = i.ValAcrescimoVenda;
                retomados.Add(item);
            }
            // The held sale is marked as resumed before the items enter the cart, so if this call
            // fails the cart stays empty.
            await esperas.RetomarAsync(codVenda, retomados);
            foreach (var item in retomados) _carrinho.Adicionar(item);
            _esperaDeOrigem = 0;
            AtualizarTela();
        });
    }

    /// <summary>Apagar uma espera é cancelar a venda dela: pede confirmação e, se exigido, o fiscal.</summary>
    private async Task<bool> ApagarEsperaAsync(VendaEsperaRepositorio esperas, Window dono, VendaEsperaResumo espera)
    {
        // Returns false on any refusal, leaving the held sale in place; true only after it is
        // deleted and audited.
        if (!await ConfirmacaoWindow.PerguntarAsync(dono, "APAGAR VENDA EM ESPERA",
                $"Apagar a venda em espera de {Valor(espera.ValTotal)}?")) return false;
        // The flag decides whether a fiscal's authorization is required; null means it was
        // refused, and the returned code goes into the audit.
        if (await FiscalAsync(dono, FuncaoFiscal.CancelarCupom, _config.FlgExigeFiscalCancelaCupom) is not { } fiscal) return false;
        await esperas.ApagarAsync(espera.CodVenda);
        await AuditarAsync(NotificacaoAuditoria.CancelamentoVendaEmEspera, "VENDA EM ESPERA APAGADA", espera.ValTotal, fiscal);
        return true;
    }

    /// <summary>F8: cancela o cupom em digitação; com a exigência ligada, o fiscal de caixa autoriza.</summary>
    public async Task CancelarCupomAsync()
    {
        if (!VendaLiberada() || !TemItens()) return;
        await ExecutarAsync(async () =>
        {
            if (!await ConfirmacaoWindow.PerguntarAsync(Dono, "CANCELAR CUPOM", "Cancelar o cupom em digitação?")) return;
            if (await FiscalAsync(Dono, FuncaoFiscal.CancelarCupom, _config.FlgExigeFiscalCancelaCupom) is not { } fiscal) return;
            // The total is read before emptying, because emptying the cart resets it.
            var total = _carrinho.TotalCupom;
            await EsvaziarVendaAsync();
            await AuditarAsync(NotificacaoAuditoria.CancelamentoCupom, "CUPOM CANCELADO", total, fiscal);
            _tela.MensagemEhErro = false;
            _tela.Mensagem = "Cupom cancelado.";
        });
    }

    /// <summary>Abre a fila das NFC-e em contingência e atualiza a faixa ao fechar.</summary>
    public async Task AbrirContingenciaAsync()
    {
        await ExecutarAsync(async () =>
        {
            // The count is reread after the queue window closes, since the queue screen may have
            // changed it.
            await new ContingenciaOrquestrador(_fabrica, _api, _usuario, _numCaixa).AbrirAsync(Dono);
            await AtualizarAvisoContingenciaAsync();
        });
    }

    /// <summary>A auditoria local do ato e o aviso ao gerente.</summary>
    private async Task AuditarAsync(string tipo, string obs, decimal valor, long codFiscal)
    {
        // The fiscal code is narrowed to int for both the local record and the manager notice.
        await _vendas.RegistrarAuditoriaAsync(tipo, obs, valor, 0, (int)codFiscal);
        // The manager notice is called without being awaited, after the local audit record is
        // written.
        AvisoAoChefe.Disparar(_fabrica, _usuario, _numCaixa, tipo, obs, valor, 0, (int)codFiscal);
    }

    /// <summary>
    /// Besides returning the result, this writes the error message when the cart is empty.
    /// </summary>
    private bool TemItens()
    {
        if (CarrinhoComItens) return true;
        _tela.MensagemEhErro = true;
        _tela.Mensagem = "Nenhum produto na venda.";
        return false;
    }
}
