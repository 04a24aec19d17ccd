using System.Globalization;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>A entrada de produtos da tela de venda: código, descrição, quantidade, preço, desconto e a grade.</summary>
public sealed partial class VendaOrquestrador
{
    private static readonly string[] ModosBusca = ["Auto", "EAN", "Interno", "Marca"];

    private ProdutoParaVenda? _preparado;
    private bool _quantidadeDigitada;
    private decimal? _precoDigitado;
    private decimal? _totalFixo;

    /// <summary>Há produto carregado na entrada, esperando a quantidade.</summary>
    public bool ProdutoPreparado => _preparado is not null;

    /// <summary>A quantidade ainda é a sugerida, não a digitada.</summary>
    public bool QuantidadeIntocada => !_quantidadeDigitada;

    /// <summary>Há código digitado ou produto carregado na entrada.</summary>
    public bool ItemEmEdicao => _preparado is not null || _tela.Codigo.Trim().Length > 0;

    public void MarcarQuantidadeDigitada() => _quantidadeDigitada = true;

    /// <summary>Auto (EAN, código interno e marca) → EAN → código interno → marca.</summary>
    public void TrocarModoBusca() =>
        _tela.ModoBusca = ModosBusca[(Array.IndexOf(ModosBusca, _tela.ModoBusca) + 1) % ModosBusca.Length];

    public void TrocarTipoDesconto()
    {
        _tela.DescontoEmPercentual = !_tela.DescontoEmPercentual;
        RecalcularEntrada();
    }

    /// <summary>Os produtos cuja descrição bate com o texto, para a lista da descrição.</summary>
    public async Task<IEnumerable<object>> BuscarProdutosAsync(string texto)
    {
        if (texto.Trim().Length == 0) return [];
        try
        {
            return (await _produtos.BuscarPorDescricaoAsync(texto)).Select(p => (object)new ProdutoAmigavel(p));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _tela.MensagemEhErro = true;
            _tela.Mensagem = "Falha na busca de produtos: " + e.Message;
            return [];
        }
    }

    /// <summary>Carrega o produto do código digitado na entrada, sem registrar. Falso se não achou.</summary>
    public async Task<bool> CarregarPorCodigoAsync()
    {
        var codigo = _tela.Codigo.Trim();
        if (codigo.Length == 0) return _preparado is not null;
        if (!VendaLiberada()) return false;
        var carregou = false;
        await ExecutarAsync(async () => carregou = await CarregarAsync(codigo));
        return carregou;
    }

    /// <summary>Enter no código: carrega o produto digitado e registra o item.</summary>
    public async Task RegistrarPorCodigoAsync()
    {
        if (!VendaLiberada()) return;
        await ExecutarAsync(async () =>
        {
            var codigo = _tela.Codigo.Trim();
            if (codigo.Length > 0 && !await CarregarAsync(codigo)) return;
            if (_preparado is not null) await RegistrarPreparadoAsync();
        });
    }

    /// <summary>Enter na quantidade, no preço, no desconto ou no total: registra o produto da entrada.</summary>
    public async Task RegistrarAtualAsync()
    {
        if (!VendaLiberada()) return;
        await ExecutarAsync(async () =>
        {
            var codigo = _tela.Codigo.Trim();
            if (_preparado is null && (codigo.Length == 0 || !await CarregarAsync(codigo))) return;
            await RegistrarPreparadoAsync();
        });
    }

    /// <summary>O produto escolhido na lista da descrição entra com a quantidade da entrada.</summary>
    public async Task RegistrarEscolhidoAsync(ProdutoParaVenda produto)
    {
        if (!VendaLiberada()) return;
        await ExecutarAsync(async () =>
        {
            decimal? qtd = null;
            if (_balanca.DevePesar(produto, null) && !PesouNaBalanca(await _balanca.PesarAsync(), out qtd)) return;
            Preparar(produto, qtd, null);
            await RegistrarPreparadoAsync();
        });
    }

    /// <summary>O código digitado antes do * é a quantidade do próximo item.</summary>
    public async Task DefinirQuantidadePeloCodigoAsync()
    {
        if (!Numero(_tela.Codigo, out var qtd) || qtd <= 0)
        {
            await AvisarNaGradeAsync("Quantidade inválida: digite a quantidade antes do *.");
            return;
        }
        _tela.QuantidadeAtual = Qtd(qtd);
        _quantidadeDigitada = true;
        _tela.Codigo = "";
        RecalcularEntrada();
    }

    /// <summary>O código digitado antes do / é o preço unitário do próximo item.</summary>
    public void DefinirPrecoPeloCodigo()
    {
        if (!Numero(_tela.Codigo, out var preco) || preco <= 0)
        {
            _tela.MensagemEhErro = true;
            _tela.Mensagem = "Preço inválido: digite o preço antes da /.";
            return;
        }
        _precoDigitado = preco;
        _tela.UnitarioAtual = Valor(preco);
        _tela.PrecoSobreposto = true;
        _tela.Codigo = "";
        RecalcularEntrada();
    }

    /// <summary>Procura o produto pela etiqueta de balança ou pelo modo de busca; pesa o que é pesado.</summary>
    private async Task<bool> CarregarAsync(string codigo)
    {
        decimal? qtd = null, preco = null;
        _totalFixo = null;
        ProdutoParaVenda? produto;
        var codificacao = _config.CodificacaoEtiquetaBalanca ?? "";
        var prefixo = codificacao.Length >= 13 ? EtiquetaBalanca.Prefixo(codificacao) : "";
        if (prefixo.Length > 0 && codigo.Length == 13 && codigo.StartsWith(prefixo, StringComparison.Ordinal))
        {
            var etiqueta = EtiquetaBalanca.Desmembrar(codificacao, codigo);
            produto = await _produtos.BuscarPorEanAsync(etiqueta.Codigo) ?? await _produtos.BuscarPorInternoAsync(etiqueta.Codigo);
            if (produto is not null)
            {
                var valores = PrecificacaoItem.AplicarEtiqueta(etiqueta, produto, DateTime.Now, _usuario.CodEmpresa);
                (qtd, preco, _totalFixo) = (valores.Qtd, valores.PrecoUnitario, valores.TotalFixo);
            }
        }
        else
        {
            produto = _tela.ModoBusca switch
            {
                "EAN" => await _produtos.BuscarPorEanAsync(codigo),
                "Interno" => await _produtos.BuscarPorInternoAsync(codigo),
                "Marca" => await _produtos.BuscarPorMarcaAsync(codigo.ToUpperInvariant()),
                _ => await _produtos.BuscarAutoAsync(codigo),
            };
        }
        if (produto is null)
        {
            _tela.MensagemEhErro = true;
            _tela.Mensagem = "Produto não encontrado: " + codigo;
            return false;
        }
        if (qtd is null && _balanca.DevePesar(produto, codigo) && !PesouNaBalanca(await _balanca.PesarAsync(), out qtd))
            return false;
        Preparar(produto, qtd, preco);
        return true;
    }

    private bool PesouNaBalanca(ResultadoPesagem pesagem, out decimal? qtd)
    {
        qtd = pesagem.Quantidade;
        if (pesagem.Erro is null) return true;
        _tela.MensagemEhErro = true;
        _tela.Mensagem = pesagem.Erro;
        return false;
    }

    /// <summary>Põe o produto na entrada com o preço da tabela (ou o da etiqueta, ou o digitado).</summary>
    private void Preparar(ProdutoParaVenda produto, decimal? qtd, decimal? preco)
    {
        _preparado = produto;
        _tela.DescricaoAtual = produto.Descricao;
        _tela.UnidadeAtual = produto.Unidade;
        _tela.UnitarioAtual = Valor(preco ?? _precoDigitado ?? PrecificacaoItem.PrecoBase(produto, DateTime.Now));
        if (qtd is { } pesada)
        {
            _tela.QuantidadeAtual = Qtd(pesada);
            _quantidadeDigitada = true;
        }
        else if (!_quantidadeDigitada)
        {
            _tela.QuantidadeAtual = Qtd(1m);
        }
        _tela.PodeEditarPreco = _totalFixo is null;
        RecalcularEntrada();
    }

    /// <summary>O total do item da entrada, pela quantidade, pelo preço e pelo desconto digitados.</summary>
    private void RecalcularEntrada()
    {
        if (_preparado is null) return;
        if (_totalFixo is { } fixo)
        {
            _tela.TotalItemAtual = Valor(fixo);
            return;
        }
        Numero(_tela.QuantidadeAtual, out var qtd);
        Numero(_tela.UnitarioAtual, out var preco);
        Numero(_tela.DescontoItemAtual, out var desconto);
        _tela.TotalItemAtual = Valor(PrecificacaoItem.TotalDoItem(qtd, preco, desconto, TipoDoDesconto));
    }

    private TipoDesconto TipoDoDesconto => _tela.DescontoEmPercentual ? TipoDesconto.Percentual : TipoDesconto.Valor;

    private async Task RegistrarPreparadoAsync()
    {
        var produto = _preparado!;
        if (!Numero(_tela.QuantidadeAtual, out var qtd) || qtd <= 0)
            throw new InvalidOperationException("Quantidade inválida.");
        if (!Numero(_tela.UnitarioAtual, out var preco) || preco <= 0)
            throw new InvalidOperationException("Informe o preço do produto.");
        if (!Numero(_tela.DescontoItemAtual, out var desconto) || desconto < 0)
            throw new InvalidOperationException("Desconto inválido.");
        // Um kit nunca entra como linha própria: entram os componentes.
        if (produto.FlgKit)
        {
            var componentes = await _produtos.KitItensAsync(produto.CodPlu);
            if (componentes.Count > 0) await RegistrarKitAsync(componentes, qtd);
            LimparCampos();
            return;
        }
        if (await RegistrarItemAsync(produto, qtd, preco, desconto, TipoDoDesconto, _totalFixo)) LimparCampos();
    }

    /// <summary>Todos os componentes do kit entram, ou nenhum.</summary>
    private async Task RegistrarKitAsync(IReadOnlyList<ComponenteKit> componentes, decimal qtdDigitada)
    {
        _tela.ProcessandoKit = true;
        try
        {
            var cadastros = new List<ProdutoParaVenda?>();
            foreach (var componente in componentes)
                cadastros.Add(await _produtos.BuscarAutoAsync(ExplosaoKit.CodigoDoComponente(componente)));
            var plano = ExplosaoKit.Montar(componentes, cadastros, qtdDigitada, DateTime.Now);
            if (!plano.Completo)
                throw new InvalidOperationException($"KIT não incluído. {plano.Faltando} componente(s) não puderam ser incluído(s). "
                    + "Nenhum item desse KIT permaneceu na venda.");
            foreach (var linha in plano.Linhas)
                await RegistrarItemAsync(linha.Produto, linha.Quantidade, linha.PrecoUnitario, 0m, TipoDesconto.Valor, null);
        }
        finally
        {
            _tela.ProcessandoKit = false;
        }
    }

    /// <summary>
    /// As barreiras do caixa (preço mínimo, estoque, desconto autorizado pelo fiscal, descrição adicional),
    /// o item no carrinho com a fidelidade do cliente, as faixas de preço da família e o rascunho.
    /// </summary>
    private async Task<bool> RegistrarItemAsync(ProdutoParaVenda produto, decimal qtd, decimal preco, decimal desconto,
        TipoDesconto tipo, decimal? totalFixo)
    {
        var agora = DateTime.Now;
        if (_config.FlgBloquearVendaAbaixo) Exigir(RegistroDeItem.PrecoNaoAbaixoDoMinimo(preco, produto, agora));
        if (_config.FlgValidarEstoqueVenda && produto.TpoRegistro.Trim() == "P")
            Exigir(RegistroDeItem.EstoqueSuficiente(qtd + _carrinho.QtdJaLancada(produto.CodPlu),
                await _produtos.EstoqueLocalAsync(produto.CodPlu)));
        // Como na célula da grade: o produto com faixa de preço por quantidade tem só o desconto da faixa.
        if (desconto > 0 && (await _produtos.FaixasPrecoQuantidadeAsync(produto.CodPai > 0 ? produto.CodPai : produto.CodPlu)).Count > 0)
            throw new InvalidOperationException("Desconto da faixa de preço por quantidade.");
        var percentual = tipo == TipoDesconto.Percentual ? desconto : desconto / preco * 100m;
        if (desconto > 0 && !await AutorizarAsync(FuncaoFiscal.Desconto, _config.FlgExigeFiscalDesconto, percentual)) return false;
        string? descricaoAdicional = null;
        if (produto.FlgDialogDescricao)
        {
            descricaoAdicional = await DescricaoAdicionalWindow.PedirAsync(Dono, produto.Descricao);
            if (descricaoAdicional is null) return false;
        }
        var item = ItemVenda.Registrar(_carrinho.ProximaSeq, produto, qtd, preco, desconto, tipo,
            totalFixo ?? PrecificacaoItem.TotalDoItem(qtd, preco, desconto, tipo),
            PrecificacaoItem.PromocaoVigente(produto, agora), await FiscalDoAsync(produto), descricaoAdicional);
        if (_carrinho.PercFidelidadeDoCupom > 0 && CarrinhoVenda.AceitaFidelidade(item))
        {
            item.PercFidelidade = _carrinho.PercFidelidadeDoCupom;
            item.RecomporDesconto();
        }
        _carrinho.Adicionar(item);
        await ReprecificarFamiliaAsync(produto.CodPlu, produto.CodPai);
        AtualizarTela();
        await SalvarRascunhoAsync();
        return true;
    }

    private static void Exigir(ChecagemRegistro checagem)
    {
        if (checagem.Veredicto != VeredictoRegistro.Ok) throw new InvalidOperationException(checagem.Mensagem);
    }

    /// <summary>Com a exigência ligada, o fiscal de caixa autoriza a função; sem ela, passa direto.</summary>
    private async Task<bool> AutorizarAsync(FuncaoFiscal funcao, bool exige, decimal percentual = 0m) =>
        await FiscalAsync(Dono, funcao, exige, percentual) is not null;

    /// <summary>O código do fiscal que autorizou (0 sem exigência), ou nulo se ele não autorizou.</summary>
    private async Task<long?> FiscalAsync(Avalonia.Controls.Window dono, FuncaoFiscal funcao, bool exige, decimal percentual = 0m) =>
        !exige ? 0 : await FiscalCaixaWindow.PedirAsync(dono,
            new FiscalCaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja),
            _config.FlgExigeCartaoFiscal, funcao, percentual);

    /// <summary>As faixas de preço por quantidade valem para a família: o PLU pai quando há, senão o próprio.</summary>
    private async Task ReprecificarFamiliaAsync(long codPlu, long codPai)
    {
        var faixas = await _produtos.FaixasPrecoQuantidadeAsync(codPai > 0 ? codPai : codPlu);
        if (faixas.Count > 0) _carrinho.AplicarPrecoPorQuantidade(codPlu, codPai, faixas);
    }

    /// <summary>A quantidade digitada na célula da grade. Falso (a célula volta) quando não vale.</summary>
    public async Task<bool> EditarQuantidadeNaGradeAsync(int seq, string texto)
    {
        if (_carrinho.PorSeq(seq) is not { } item || !VendaLiberada()) return false;
        if (!Numero(texto, out var qtd) || qtd <= 0)
        {
            await AvisarNaGradeAsync("Quantidade inválida.");
            return false;
        }
        var aplicou = false;
        await ExecutarAsync(async () =>
        {
            if (_config.FlgValidarEstoqueVenda && item.TpoRegistro.Trim() == "P")
                Exigir(RegistroDeItem.EstoqueSuficiente(qtd + _carrinho.QtdJaLancada(item.CodPlu) - item.Qtd,
                    await _produtos.EstoqueLocalAsync(item.CodPlu)));
            var faixas = await _produtos.FaixasPrecoQuantidadeAsync(item.CodPai > 0 ? item.CodPai : item.CodPlu);
            _carrinho.AlterarQuantidade(seq, qtd, faixas);
            AtualizarTela();
            await SalvarRascunhoAsync();
            aplicou = true;
        });
        return aplicou;
    }

    /// <summary>O desconto por unidade, em reais, digitado na célula da grade.</summary>
    public async Task<bool> EditarDescontoNaGradeAsync(int seq, string texto)
    {
        if (_carrinho.PorSeq(seq) is not { } item || !VendaLiberada()) return false;
        if (!Numero(texto, out var desconto) || desconto < 0 || desconto >= item.ValVendaBruto)
        {
            await AvisarNaGradeAsync("Desconto inválido: informe o desconto por unidade, menor que o preço do item.");
            return false;
        }
        var aplicou = false;
        await ExecutarAsync(async () =>
        {
            if (desconto > 0 && !await AutorizarAsync(FuncaoFiscal.Desconto, _config.FlgExigeFiscalDesconto,
                    desconto / item.ValVendaBruto * 100m)) return;
            _carrinho.AlterarDescontoItem(seq, desconto);
            AtualizarTela();
            await SalvarRascunhoAsync();
            aplicou = true;
        });
        return aplicou;
    }

    /// <summary>Cancela o item da grade; com a exigência ligada, o fiscal de caixa autoriza.</summary>
    public async Task ExcluirItemAsync(int seq)
    {
        if (_carrinho.PorSeq(seq) is not { } item || !VendaLiberada()) return;
        await ExecutarAsync(async () =>
        {
            if (!await ConfirmacaoWindow.PerguntarAsync(Dono, "CANCELAR ITEM",
                    $"Cancelar o item {item.Seq} — {item.Descricao}?")) return;
            if (await FiscalAsync(Dono, FuncaoFiscal.CancelarItem, _config.FlgExigeFiscalCancelaItem) is not { } fiscal) return;
            _carrinho.Remover(seq);
            await _vendas.RemoverItemTempAsync(seq, item.CodPlu);
            await ReprecificarFamiliaAsync(item.CodPlu, item.CodPai);
            AtualizarTela();
            await SalvarRascunhoAsync();
            await AuditarAsync(Pdv.Sync.Api.NotificacaoAuditoria.CancelamentoItem, "ITEM " + item.Seq + " CANCELADO: " + item.Descricao,
                item.ValTotalItem, fiscal);
        });
        FocarPadrao();
    }

    /// <summary>Aviso da grade: o motivo aparece numa janela sobre a venda.</summary>
    public async Task AvisarNaGradeAsync(string motivo)
    {
        if (_principal is null)
        {
            _tela.MensagemEhErro = true;
            _tela.Mensagem = motivo;
            return;
        }
        await AvisoWindow.MostrarAsync(_principal, motivo, "ATENÇÃO");
    }

    /// <summary>Limpa a entrada: código, descrição, quantidade, preço e desconto voltam ao começo.</summary>
    public void LimparCampos()
    {
        _preparado = null;
        _quantidadeDigitada = false;
        _precoDigitado = null;
        _totalFixo = null;
        _tela.Codigo = "";
        _tela.DescricaoAtual = "";
        _tela.QuantidadeAtual = Qtd(1m);
        _tela.UnitarioAtual = Valor(0m);
        _tela.DescontoItemAtual = Valor(0m);
        _tela.TotalItemAtual = Valor(0m);
        _tela.UnidadeAtual = "UN";
        _tela.PrecoSobreposto = false;
        _tela.PodeEditarPreco = false;
        _principal?.LimparBusca();
        FocarPadrao();
    }

    /// <summary>Número digitado no caixa: vírgula decimal; o ponto vale como vírgula, como na quantidade.</summary>
    private static bool Numero(string? texto, out decimal valor) =>
        decimal.TryParse((texto ?? "").Trim().Replace('.', ','), NumberStyles.Number, PtBr, out valor);
}
