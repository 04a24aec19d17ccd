/*
 * Backs the consignment screen: it holds the lines left with a customer, the header fields
 * (customer, seller, dates, note), a product entry area filled before a line is added, and the
 * return quantities the customer gives back. Every change to the lines goes through methods that
 * refresh texts, re-spread the general discount and surcharge, and then call AtualizarTotais so
 * the many derived totals notify the view. Lines are subscribed to AoMudarItem when added and
 * unsubscribed when removed or cleared. Erro is the shared error slot that each check writes or
 * clears, and MontarDocumento turns the validated state into an OrcamentoParaGravar.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

public sealed partial class ConsignadoViewModel : ViewModelBase
{
    /// <summary>
    /// Message texts written to Erro by the checks below; as public constants, callers can compare
    /// Erro with them.
    /// </summary>
    public const string MsgProdutoNaoInformado = "Produto não informado.";
    public const string MsgTotalInvalido = "Valor Total nao pode ser zero ou negativo";
    public const string MsgQuantidadeInvalida = "Quantidade do Item nao pode ser zero ou negativo";
    public const string MsgUnitarioInvalido = "Valor Unitario nao pode ser zero ou negativo";
    public const string MsgQuantidadeMaxima = "Não permite quantidade do produto maior que 999999999!";
    public const string MsgLiquidoInvalido = "Valor Liquido nao pode ser negativo ou zerado";
    public const string MsgNenhumProduto = "Nenhum produto inserido.";
    public const string MsgVendedorObrigatorio = "Obrigatório informar Vendedor!";
    public const string MsgPendentes = "Existem consignados não sincronizados";
    public const string MsgClienteObrigatorio = "Obrigatorio informar Cliente!";
    public const string MsgDataObrigatoria = "Obrigatorio informar Data Inicial!";
    public const string MsgPrevisaoObrigatoria = "Obrigatorio informar Data Final!";
    public const string MsgTotalLiquido = "Total Liquido tem que ser Maior que zero!";
    public const string MsgDevolverMais = "Não é possivel devolver mais do que a quantidade de Item!";
    public const string MsgItemNaoEncontrado = "Item nao encontrado dentro dos itens inseridos nesse consignado";
    public const string MsgExclusaoImportado = "Consignado salvo. A exclusão deste item não é permitida!";
    public const string MsgItemSemSaldo = "Item já devolvido por completo neste consignado!";
    public const string MsgReduzirDevolucao = "Consignado salvo. A devolução já registrada deste item não pode ser reduzida!";
    public const string MsgEstoqueInsuficiente = "Estoque Insuficiente para vender esse produto! Estoque Atual: ";
    public const string MsgQuantidadeParcial = "Quantidade do Item nao pode ser parcial quando esta definido para UN ou PC";

    /// <summary>
    /// pt-BR culture for all parsing and formatting here: comma as decimal separator and dot for
    /// thousands.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// Upper bound for a quantity typed in the grid; DefinirQuantidade rejects anything above it.
    /// </summary>
    private static readonly decimal QuantidadeMaxima = 99999999m;

    /// <summary>
    /// When true, Validar demands a seller before checking anything else.
    /// </summary>
    public bool ObrigarVendedor { get; init; }

    public ObservableCollection<ItemOrcamentoTela> Itens { get; } = [];
    public ObservableCollection<VendedorAmigavel> Vendedores { get; } = [];

    [ObservableProperty] private VendedorAmigavel? vendedorSelecionado;
    [ObservableProperty] private ClienteAmigavel? cliente;
    [ObservableProperty] private string observacao = "";
    [ObservableProperty] private DateTime? data;
    [ObservableProperty] private DateTime? previsao;
    [ObservableProperty] private ItemOrcamentoTela? itemSelecionado;
    [ObservableProperty] private string teclaAbertura = "F7";
    // Consignado reaberto para editar: 0 ou negativo = não é edição.
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ModoTexto), nameof(EmEdicao))]
    private long codConsignadoEmEdicao;
    /// <summary>
    /// Only feeds the ModoTexto caption; whether the screen is in edit mode depends on
    /// CodConsignadoEmEdicao alone.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ModoTexto))] private long numConsignadoEmEdicao;
    public bool EmEdicao => CodConsignadoEmEdicao > 0;
    public string ModoTexto => EmEdicao ? $"EDITANDO CONSIGNADO Nº {NumConsignadoEmEdicao}" : "NOVO CONSIGNADO";
    [ObservableProperty] private bool mostraTabelaPreco;
    /// <summary>
    /// TabelaAtiva maps true to 1 and false to 2; LimparParaNovo returns to table 1.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TabelaAtiva))] private bool tabelaUmAtiva = true;
    public int TabelaAtiva => TabelaUmAtiva ? 1 : 2;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))] private string codigoEntrada = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TemProdutoEntrada), nameof(TemEntradaPreparada))] private ProdutoAmigavel? produtoEntrada;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))] private string quantidadeEntrada = "1";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))] private string unitarioEntrada = "0,00";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))] private string totalEntrada = "0,00";
    public bool TemProdutoEntrada => ProdutoEntrada is not null;
    /// <summary>
    /// True once any entry field differs from the exact texts LimparEntrada writes; the comparison
    /// is textual, so a quantity typed as "1,0" already counts as prepared.
    /// </summary>
    public bool TemEntradaPreparada => ProdutoEntrada is not null
        || !string.IsNullOrWhiteSpace(CodigoEntrada)
        || QuantidadeEntrada != "1"
        || UnitarioEntrada != "0,00"
        || TotalEntrada != "0,00";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TemPendentes), nameof(PendentesTexto))] private int qtdPendentes;
    /// <summary>
    /// Changing this notifies PodeInteragir, PodeEditar and PodeFaturar, which all depend on it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PodeInteragir), nameof(PodeEditar), nameof(PodeFaturar))] private bool ocupado;
    [ObservableProperty] private string etapa = "";

    /// <summary>
    /// Backing field of Erro; it is only written through the private setter so TemErro is always
    /// notified with it.
    /// </summary>
    private string erro = "";
    public string Erro
    {
        get => erro;
        private set
        {
            // Skips notifications when the message does not change; TemErro is derived from Erro,
            // so both get Changing and Changed events together.
            if (erro == value) return;
            OnPropertyChanging(nameof(Erro));
            OnPropertyChanging(nameof(TemErro));
            erro = value;
            OnPropertyChanged(nameof(Erro));
            OnPropertyChanged(nameof(TemErro));
        }
    }

    [ObservableProperty] private string clienteTexto = "";
    [ObservableProperty] private string vendedorTexto = "";
    [ObservableProperty] private string produtoTexto = "";
    [ObservableProperty] private string situacao = "Novo consignado";
    // Trava dura: depois de incluir sem erro, o mesmo consignado nao aceita acao.
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PodeEditar))] private bool salvo;
    public bool PodeEditar => !Ocupado && !Salvo;
    /// <summary>
    /// Also notified by AtualizarTotais, since it depends on the item count as well as on Ocupado.
    /// </summary>
    public bool PodeFaturar => !Ocupado && TemItens;
    public bool TemErro => !string.IsNullOrWhiteSpace(Erro);
    public bool PodeInteragir => !Ocupado;
    public bool TemItens => Itens.Count > 0;
    public bool SemItens => !TemItens;

    public bool TemPendentes => QtdPendentes > 0;
    public string PendentesTexto => TemPendentes ? MsgPendentes : "";

    /// <summary>
    /// Trims the message; a null or blank message leaves Erro empty, which clears the error.
    /// </summary>
    public void InformarErro(string mensagem) => Erro = (mensagem ?? "").Trim();

    public void LimparErro() => Erro = "";

    // Total bruto dos itens.
    public decimal TotalBruto => RoundAbnt.Arredondar(Itens.Sum(i => i.Quantidade * i.ValUnitarioBruto), 2);
    // Soma dos descontos por item.
    public decimal TotalDescontoItens => RoundAbnt.Arredondar(Itens.Sum(i => ItemVenda.DescontoDaLinha(i.Quantidade, i.DescontoItem)), 2);
    // Desconto geral rateado.
    public decimal TotalDescontoVenda => RoundAbnt.Arredondar(Itens.Sum(i => i.DescontoVenda), 2);
    // Soma dos dois: o que a tela mostra como "Desconto".
    public decimal TotalDesconto => RoundAbnt.Arredondar(TotalDescontoItens + TotalDescontoVenda, 2);
    // Acréscimo total.
    public decimal TotalAcrescimo => RoundAbnt.Arredondar(Itens.Sum(i => i.AcrescimoVenda), 2);
    // Total final dos itens.
    public decimal Total => RoundAbnt.Arredondar(Itens.Sum(i => i.Total), 2);

    /// <summary>
    /// Money texts use "R$ " plus pt-BR grouping, so 1234.5 shows as "R$ 1.234,50".
    /// </summary>
    public string TotalBrutoTexto => Moeda(TotalBruto);
    public string TotalDescontoItensTexto => Moeda(TotalDescontoItens);
    public string TotalDescontoVendaTexto => Moeda(TotalDescontoVenda);
    public string TotalDescontoTexto => Moeda(TotalDesconto);
    public string TotalAcrescimoTexto => Moeda(TotalAcrescimo);
    public string TotalTexto => Moeda(Total);

    public int QuantidadeProdutos => Itens.Count;
    public decimal QuantidadeUnidades => Itens.Sum(i => i.Quantidade);
    // Unidades já devolvidas pelo cliente.
    public decimal QuantidadeDevolvida => Itens.Sum(i => i.QtdDevolvida);
    public decimal QuantidadeLiquida => Itens.Sum(i => i.Saldo);
    /// <summary>
    /// Up to three decimals with no trailing zeros, so 1234.5 shows as "1.234,5" and 2 shows as
    /// "2".
    /// </summary>
    public string QuantidadeUnidadesTexto => QuantidadeUnidades.ToString("#,##0.###", PtBr);
    public string QuantidadeDevolvidaTexto => QuantidadeDevolvida.ToString("#,##0.###", PtBr);
    public string QuantidadeLiquidaTexto => QuantidadeLiquida.ToString("#,##0.###", PtBr);
    /// <summary>
    /// Counts products and the net quantity still with the customer, not the quantity sent: 3 lines
    /// with net 7.5 give "3 produtos · 7,5 unidade(s) com o cliente".
    /// </summary>
    public string ResumoItensTexto
    {
        get
        {
            if (SemItens) return "Nenhum item no consignado";
            var produtos = QuantidadeProdutos == 1 ? "1 produto" : $"{QuantidadeProdutos} produtos";
            return $"{produtos} · {QuantidadeLiquida.ToString("#,##0.###", PtBr)} unidade(s) com o cliente";
        }
    }

    // Desconto/acréscimo gerais lidos das linhas; usados para reratear quando
    // a devolução muda o saldo dos itens.
    public decimal DescontoGeral { get; private set; }
    public decimal AcrescimoGeral { get; private set; }
    /// <summary>
    /// Captures the general discount and surcharge the lines carry right now as the base amounts
    /// for RerratearGeral; called after adds, removals and clears, so an empty list resets both to
    /// zero.
    /// </summary>
    private void LerGeralDasLinhas()
    {
        DescontoGeral = TotalDescontoVenda;
        AcrescimoGeral = TotalAcrescimo;
    }

    /// <summary>
    /// Null throws. The line is added before LerGeralDasLinhas so its own general discount and
    /// surcharge enter the captured base, and the subscription lets grid edits on the line refresh
    /// the totals.
    /// </summary>
    public void Adicionar(ItemOrcamentoTela item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Itens.Add(item);
        item.PropertyChanged += AoMudarItem;
        ItemSelecionado = item;
        Erro = "";
        LerGeralDasLinhas();
        AtualizarTotais();
    }

    /// <summary>
    /// Adds the whole sequence, then refreshes selection, base amounts and totals once; with an
    /// empty sequence the selection moves to the last existing line or to null.
    /// </summary>
    public void AdicionarVarios(IEnumerable<ItemOrcamentoTela> itens)
    {
        ArgumentNullException.ThrowIfNull(itens);
        foreach (var item in itens)
        {
            Itens.Add(item);
            item.PropertyChanged += AoMudarItem;
        }
        ItemSelecionado = Itens.LastOrDefault();
        Erro = "";
        LerGeralDasLinhas();
        AtualizarTotais();
    }

    // Mesma regra do caixa: um item por produto e por preço.
    // Só linha montada na tela soma; item lido do banco não encosta.
    public bool SomarNaLinhaDoProduto(ProdutoParaVenda produto, decimal quantidade, decimal valorUnitario)
    {
        ArgumentNullException.ThrowIfNull(produto);

        // Non-positive quantities and products with FlgDialogDescricao set never merge, so the
        // caller adds a new line for them.
        if (quantidade <= 0 || produto.FlgDialogDescricao) return false;
        var unitario = RoundAbnt.Arredondar(valorUnitario, 2);

        // A match needs the same PLU and the same unit price rounded to two places; lines read
        // from the document or with an additional description are never targets.
        var linha = Itens.FirstOrDefault(i =>
            i.Produto.CodPlu == produto.CodPlu
            && !i.VeioDoDocumento
            && !i.DescricaoAdicional
            && RoundAbnt.Arredondar(i.ValUnitarioBruto, 2) == unitario);
        if (linha is null) return false;

        // Adds to the matched line at three decimals, for example 1.5 + 0.25 gives 1.75; the base
        // general amounts are not re-read here.
        linha.Quantidade = RoundAbnt.Arredondar(linha.Quantidade + quantidade, 3);
        linha.RestaurarTextos();
        ItemSelecionado = linha;
        Erro = "";
        AtualizarTotais();
        return true;
    }

    // A quantidade pedida somada ao saldo das linhas novas do mesmo PLU não
    // pode passar do estoque atual.
    public bool EstoquePermite(long codPlu, decimal quantidade, decimal estoqueAtual)
    {
        // Counts only lines with CodItemErp 0 and sums their Saldo: asking for 2 with one such
        // line at saldo 3 checks 5 against the current stock.
        var emLinha = quantidade + Itens
            .Where(i => i.Produto.CodPlu == codPlu && i.CodItemErp == 0)
            .Sum(i => i.Saldo);

        // Any verdict other than Ok puts that check's message in Erro and refuses the quantity.
        var checagem = RegistroDeItem.EstoqueSuficiente(emLinha, estoqueAtual);
        if (checagem.Veredicto == VeredictoRegistro.Ok) return true;

        Erro = checagem.Mensagem;
        return false;
    }

    /// <summary>
    /// A line not in the list returns without touching Erro or totals; unsubscribing keeps a
    /// removed line from refreshing totals later.
    /// </summary>
    public void Remover(ItemOrcamentoTela item)
    {
        if (!Itens.Remove(item)) return;
        item.PropertyChanged -= AoMudarItem;
        ItemSelecionado = Itens.LastOrDefault();
        Erro = "";
        LerGeralDasLinhas();
        AtualizarTotais();
    }

    /// <summary>
    /// Resets the screen for a new consignment: lines, entry area, customer, seller, note, edit
    /// mode, price table and the Salvo lock, which nothing else here clears.
    /// </summary>
    public void LimparParaNovo()
    {
        Limpar();
        LimparEntrada();
        ProdutoTexto = "";
        Cliente = null;
        ClienteTexto = "";
        VendedorSelecionado = null;
        VendedorTexto = "";
        Observacao = "";
        CodConsignadoEmEdicao = 0;
        NumConsignadoEmEdicao = 0;
        TabelaUmAtiva = true;
        Salvo = false;
    }

    /// <summary>
    /// Removes the lines but keeps header fields. Each line is unsubscribed before Clear so cleared
    /// lines stop calling AoMudarItem.
    /// </summary>
    public void Limpar()
    {
        foreach (var item in Itens)
            item.PropertyChanged -= AoMudarItem;
        Itens.Clear();
        ItemSelecionado = null;
        Erro = "";
        LerGeralDasLinhas();
        AtualizarTotais();
    }

    // Edição da quantidade na grade: até 99999999, 3 casas, e nunca abaixo do
    // que já foi devolvido.
    public bool DefinirQuantidade(ItemOrcamentoTela item, string texto)
    {
        // A line not in the list returns false with nothing changed.
        if (!Itens.Contains(item)) return false;

        var anterior = item.Quantidade;

        // Unreadable, zero or negative text is undone through RestaurarQuantidade and leaves no
        // message.
        if (!TryLerQuantidade(texto, out var quantidade) || quantidade <= 0)
        {
            RestaurarQuantidade(item, anterior);
            return false;
        }
        if (quantidade > QuantidadeMaxima)
        {
            RestaurarQuantidade(item, anterior);
            Erro = MsgQuantidadeMaxima;
            return false;
        }

        // Rounded to three places before comparing with the returned quantity: with 2 already
        // returned, typing 1,5 restores the old quantity and reports MsgDevolverMais.
        quantidade = RoundAbnt.Arredondar(quantidade, 3);
        if (quantidade < item.QtdDevolvida)
        {
            item.Quantidade = anterior;
            item.RestaurarTextos();
            Erro = MsgDevolverMais;
            AtualizarTotais();
            return false;
        }

        item.Quantidade = quantidade;
        item.RestaurarTextos();
        Erro = "";
        AtualizarTotais();
        return true;
    }

    /// <summary>
    /// Rewrites the line after a rejected edit: with more than one unit returned the previous
    /// quantity comes back, otherwise the quantity becomes 1; texts and totals are refreshed.
    /// </summary>
    private void RestaurarQuantidade(ItemOrcamentoTela item, decimal anterior)
    {
        item.Quantidade = item.QtdDevolvida > 1m ? anterior : 1m;
        item.RestaurarTextos();
        AtualizarTotais();
    }

    // Desconto por unidade do item: o líquido não pode ficar zero ou negativo.
    public bool DefinirDescontoItem(ItemOrcamentoTela item, string texto)
    {
        if (!Itens.Contains(item)) return false;

        // Unreadable or negative text sets the line discount to zero with no message, discarding
        // the one it had.
        if (!TryLerValor(texto, out var desconto) || desconto < 0)
        {
            item.DescontoItem = 0;
            item.RestaurarTextos();
            AtualizarTotais();
            return false;
        }

        desconto = RoundAbnt.Arredondar(desconto, 2);
        // The net unit price must stay positive: a gross price of 10,00 with a discount of 10,00
        // nets 0, so the discount is zeroed and MsgLiquidoInvalido reported.
        if (RoundAbnt.Arredondar(item.ValUnitarioBruto - desconto, 2) <= 0)
        {
            item.DescontoItem = 0;
            item.RestaurarTextos();
            Erro = MsgLiquidoInvalido;
            AtualizarTotais();
            return false;
        }

        item.DescontoItem = desconto;
        item.RestaurarTextos();
        Erro = "";
        AtualizarTotais();
        return true;
    }

    // Edição manual da QtdDevolvida na grade: entre o já registrado no
    // documento e a quantidade do item.
    public bool DefinirQuantidadeDevolvida(ItemOrcamentoTela item, string texto)
    {
        if (!Itens.Contains(item)) return false;

        // The floor is the return already recorded in the document, not the current value; every
        // rejection writes that recorded value back, replacing unsaved returns on this line.
        var valorAntes = item.QtdDevolvidaDoDocumento;

        if (!TryLerQuantidade(texto, out var devolvida) || devolvida < 0)
        {
            AplicarDevolucao(item, valorAntes);
            // A line with nothing recorded is reset to zero silently; otherwise the user is told a
            // recorded return cannot be lowered.
            if (valorAntes > 0) Erro = MsgReduzirDevolucao;
            return false;
        }

        devolvida = RoundAbnt.Arredondar(devolvida, 3);
        // With quantity 5, typing 6 puts the recorded value back and reports MsgDevolverMais.
        if (devolvida > item.Quantidade)
        {
            AplicarDevolucao(item, valorAntes);
            Erro = MsgDevolverMais;
            return false;
        }
        if (devolvida < valorAntes)
        {
            AplicarDevolucao(item, valorAntes);
            Erro = MsgReduzirDevolucao;
            return false;
        }

        AplicarDevolucao(item, devolvida);
        Erro = "";
        return true;
    }

    // Igual ao caixa, a passagem do leitor soma na tela sem esperar o banco.
    public bool DevolverPeloLeitor(long codPlu, decimal qtd) => DevolverPeloLeitor(codPlu, qtd, out _);

    public bool DevolverPeloLeitor(long codPlu, decimal qtd, out ItemOrcamentoTela? devolvido)
    {
        devolvido = null;

        // Takes the first line in grid order with that PLU and a positive Saldo; the quantity is
        // not split, so asking for more than that line can take fails even if a later line has
        // room.
        var item = Itens.FirstOrDefault(i => i.Produto.CodPlu == codPlu && i.Saldo > 0);
        if (item is null)
        {
            Erro = MsgItemNaoEncontrado;
            return false;
        }

        if (!DevolverPeloLeitor(item, qtd)) return false;

        devolvido = item;
        return true;
    }

    /// <summary>
    /// Checks first and writes Erro on failure; on success the quantity accumulates, so 2 returned
    /// plus 1 scanned gives 3, and the general amounts are re-spread.
    /// </summary>
    public bool DevolverPeloLeitor(ItemOrcamentoTela item, decimal qtd)
    {
        var erro = ChecarDevolucaoPeloLeitor(item, qtd);
        if (erro.Length > 0)
        {
            Erro = erro;
            return false;
        }

        AplicarDevolucao(item, RoundAbnt.Arredondar(item.QtdDevolvida + qtd, 3));
        Erro = "";
        return true;
    }

    /// <summary>
    /// Returns an empty string when the return fits and a message otherwise, without writing Erro,
    /// so callers can check before applying. The sum is rounded to three places before comparing
    /// with the quantity.
    /// </summary>
    public string ChecarDevolucaoPeloLeitor(ItemOrcamentoTela item, decimal qtd)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (!Itens.Contains(item)) return MsgItemNaoEncontrado;
        if (RoundAbnt.Arredondar(item.QtdDevolvida + qtd, 3) > item.Quantidade) return MsgDevolverMais;
        return "";
    }

    // Igual ao caixa: item daquela PLU na tela mesmo depois de 100% devolvido.
    public bool TemItemDoPlu(long codPlu) => Itens.Any(i => i.Produto.CodPlu == codPlu);

    // Igual ao caixa: todas as entradas de uma conferência somam em cima
    // do que o cliente já devolveu e do que esta conferência já pediu.
    public string ReservarDevolucao(long codPlu, decimal qtd, IReadOnlyDictionary<Guid, decimal> rascunho, out ItemOrcamentoTela? alvo)
    {
        // A null draft throws.
        ArgumentNullException.ThrowIfNull(rascunho);

        alvo = null;
        foreach (var item in Itens)
        {
            if (item.Produto.CodPlu != codPlu) continue;

            // The draft is keyed by line Chave and holds what this check already asked for; a line
            // absent from it counts as zero.
            var pedido = rascunho.TryGetValue(item.Chave, out var jaPedido) ? jaPedido : 0m;
            // Room on a line is its saldo minus the draft: saldo 5 with 3 in the draft leaves 2,
            // so asking for 3 gives MsgDevolverMais and asking for 2 picks the line. Neither the
            // draft nor the lines are changed here.
            var podeDevolver = RoundAbnt.Arredondar(item.Saldo - pedido, 3);
            if (podeDevolver <= 0) continue;

            if (qtd > podeDevolver) return MsgDevolverMais;

            alvo = item;
            return "";
        }

        // No line had room: the message tells apart a PLU present but fully returned from one
        // absent from the consignment.
        return TemItemDoPlu(codPlu) ? MsgItemSemSaldo : MsgItemNaoEncontrado;
    }

    /// <summary>
    /// Marks every line that still has saldo as fully returned, refreshes texts in a second pass,
    /// then re-spreads the general amounts and refreshes totals once for all lines.
    /// </summary>
    public void DevolverTudo()
    {
        foreach (var item in Itens)
            if (item.Saldo > 0) item.QtdDevolvida = item.Quantidade;
        foreach (var item in Itens)
            item.RestaurarTextos();
        RerratearGeral();
        Erro = "";
        AtualizarTotais();
    }

    /// <summary>
    /// Shared path for every applied return: set the quantity, refresh the texts, re-spread the
    /// general amounts, then refresh totals.
    /// </summary>
    private void AplicarDevolucao(ItemOrcamentoTela item, decimal devolvida)
    {
        item.QtdDevolvida = devolvida;
        item.RestaurarTextos();
        RerratearGeral();
        AtualizarTotais();
    }

    private void RerratearGeral()
    {
        // Nothing to redistribute when no general discount or surcharge was captured.
        if (DescontoGeral <= 0 && AcrescimoGeral <= 0) return;

        // With a subtotal sum of zero or less, for example after everything was returned, the
        // general amounts are taken off the lines; DescontoGeral and AcrescimoGeral stay stored.
        if (Itens.Sum(i => i.Subtotal) <= 0)
        {
            ItensDocumentoTela.DesfazerDescontoAcrescimoGeral(Itens);
            AtualizarTotais();
            return;
        }

        // Otherwise the stored amounts are spread again over the current line subtotals.
        RatearDescontoAcrescimoGeral(DescontoGeral, AcrescimoGeral);
    }

    // Aplica as faixas de preço por quantidade aos itens do PLU.
    public void AplicarPrecoPorQuantidade(long codPlu, long codPai, IReadOnlyList<FaixaPrecoQtd> faixas)
    {
        ItensDocumentoTela.AplicarPrecoPorQuantidade(Itens, codPlu, codPai, faixas);
        AtualizarTotais();
    }

    // Zera desconto/acréscimo geral e o valor de cada item volta ao bruto.
    public void DesfazerDescontoAcrescimoGeral()
    {
        // Unlike the zero-subtotal path in RerratearGeral, the stored base amounts are cleared
        // too, so later returns no longer redistribute anything.
        DescontoGeral = 0;
        AcrescimoGeral = 0;
        ItensDocumentoTela.DesfazerDescontoAcrescimoGeral(Itens);
        AtualizarTotais();
    }

    // Rateia desconto/acréscimo geral entre os itens.
    public void RatearDescontoAcrescimoGeral(decimal valDesconto, decimal valAcrescimo)
    {
        // The stored amounts are written after the lines are distributed and become the base that
        // RerratearGeral reuses on each return.
        ItensDocumentoTela.RatearDescontoAcrescimoGeral(Itens, valDesconto, valAcrescimo);
        DescontoGeral = valDesconto;
        AcrescimoGeral = valAcrescimo;
        AtualizarTotais();
    }

    public void PrepararEntrada(ProdutoAmigavel produto, decimal precoResolvido, decimal quantidade = 1m, decimal? totalFixo = null)
    {
        ArgumentNullException.ThrowIfNull(produto);
        // Negative price, non-positive quantity or negative fixed total throw
        // ArgumentOutOfRangeException.
        if (precoResolvido < 0) throw new ArgumentOutOfRangeException(nameof(precoResolvido));
        if (quantidade <= 0) throw new ArgumentOutOfRangeException(nameof(quantidade));
        if (totalFixo is < 0) throw new ArgumentOutOfRangeException(nameof(totalFixo));

        // Price rounded to two places and total taken from the fixed value or quantity times unit:
        // price 3,456 and quantity 2 give unit "3,46" and total "6,92". The code shown is the EAN
        // when present, else the internal code.
        var unitario = RoundAbnt.Arredondar(precoResolvido, 2);
        var total = totalFixo ?? (quantidade * unitario);

        ProdutoEntrada = produto;
        CodigoEntrada = !string.IsNullOrWhiteSpace(produto.Produto.CodEan)
            ? produto.Produto.CodEan.Trim()
            : produto.Produto.CodInterno.Trim();
        QuantidadeEntrada = quantidade.ToString("0.###", PtBr);
        UnitarioEntrada = FormatarValorEntrada(unitario);
        TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(total, 2));
        Erro = "";
    }

    /// <summary>
    /// Total becomes quantity times unit at two places, for example 2 × 3,45 gives "6,90"; a bad
    /// quantity or unit stops with its message and leaves the total text as it was.
    /// </summary>
    public bool RecalcularTotalEntrada()
    {
        if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0)
        {
            Erro = MsgQuantidadeInvalida;
            return false;
        }
        if (!TryLerValor(UnitarioEntrada, out var unitario) || unitario <= 0)
        {
            Erro = MsgUnitarioInvalido;
            return false;
        }

        TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(quantidade * unitario, 2));
        Erro = "";
        return true;
    }

    /// <summary>
    /// Unit becomes total divided by quantity at two places: total 10,00 and quantity 3 give 3,33.
    /// A tiny total such as 0,01 for quantity 3 rounds to 0,00 and is refused. With formatarTotal
    /// false the total text is left as typed.
    /// </summary>
    public bool RecalcularUnitarioEntrada(bool formatarTotal = true)
    {
        if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0)
        {
            Erro = MsgQuantidadeInvalida;
            return false;
        }
        if (!TryLerValor(TotalEntrada, out var total) || total <= 0)
        {
            Erro = MsgTotalInvalido;
            return false;
        }

        var unitario = RoundAbnt.Arredondar(total / quantidade, 2);
        if (unitario <= 0)
        {
            Erro = MsgUnitarioInvalido;
            return false;
        }

        UnitarioEntrada = FormatarValorEntrada(unitario);
        if (formatarTotal) TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(total, 2));
        Erro = "";
        return true;
    }

    // Nada chega ao carrinho enquanto total, quantidade ou unitário estiverem
    // incoerentes.
    public bool ValidarEntrada(out EntradaProdutoOrcamento? entrada)
    {
        // Checks run in order product, total, quantity, unit, and the first failure decides the
        // message.
        entrada = null;

        if (ProdutoEntrada is null)
        {
            Erro = MsgProdutoNaoInformado;
            return false;
        }
        if (!TryLerValor(TotalEntrada, out var total) || total <= 0)
        {
            Erro = MsgTotalInvalido;
            return false;
        }
        if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0)
        {
            Erro = MsgQuantidadeInvalida;
            return false;
        }
        if (!TryLerValor(UnitarioEntrada, out var unitario) || unitario <= 0)
        {
            Erro = MsgUnitarioInvalido;
            return false;
        }

        // Checked again after rounding because a value such as 0,004 parses as positive but rounds
        // to zero; the total is passed as entered, not recomputed from quantity and unit.
        unitario = RoundAbnt.Arredondar(unitario, 2);
        total = RoundAbnt.Arredondar(total, 2);
        if (total <= 0)
        {
            Erro = MsgTotalInvalido;
            return false;
        }
        if (unitario <= 0)
        {
            Erro = MsgUnitarioInvalido;
            return false;
        }

        entrada = new EntradaProdutoOrcamento(ProdutoEntrada, quantidade, unitario, total);
        Erro = "";
        return true;
    }

    public bool QuantidadeInteiraQuandoPrecisa(ProdutoParaVenda produto, decimal quantidade)
    {
        ArgumentNullException.ThrowIfNull(produto);
        // Only UN and PC, after trimming and upper-casing, require whole quantities: 2,5 UN is
        // refused with MsgQuantidadeParcial, 2,5 KG passes.
        var unidade = produto.Unidade.Trim().ToUpperInvariant();
        if (unidade is not ("UN" or "PC")) return true;
        if (quantidade == decimal.Truncate(quantidade)) return true;

        Erro = MsgQuantidadeParcial;
        return false;
    }

    /// <summary>
    /// Checks only the product and quantity, not the prices; on failure the out value is not
    /// usable.
    /// </summary>
    public bool ValidarQuantidadeEntrada(out decimal quantidade)
    {
        quantidade = default;
        if (ProdutoEntrada is null)
        {
            Erro = MsgProdutoNaoInformado;
            return false;
        }
        if (!TryLerQuantidade(QuantidadeEntrada, out quantidade) || quantidade <= 0)
        {
            Erro = MsgQuantidadeInvalida;
            return false;
        }

        Erro = "";
        return true;
    }

    /// <summary>
    /// Writes back the exact texts TemEntradaPreparada compares with, so it turns false.
    /// </summary>
    public void LimparEntrada()
    {
        ProdutoEntrada = null;
        CodigoEntrada = "";
        QuantidadeEntrada = "1";
        UnitarioEntrada = "0,00";
        TotalEntrada = "0,00";
        Erro = "";
    }

    // Checagem dos campos obrigatórios do consignado.
    public bool Validar(bool faturar = false)
    {
        // Starts clear and the first rule that fails wins, in the order shown. Invoicing skips the
        // expected-date check and needs a positive total; otherwise a zero total passes, as when
        // everything was returned.
        Erro = "";
        if (ObrigarVendedor && VendedorSelecionado is null) Erro = MsgVendedorObrigatorio;
        else if (Itens.Count == 0) Erro = MsgNenhumProduto;
        else if (!Data.HasValue) Erro = MsgDataObrigatoria;
        else if (Cliente is null) Erro = MsgClienteObrigatorio;
        else if (!faturar && !Previsao.HasValue) Erro = MsgPrevisaoObrigatoria;
        else if (faturar ? Total <= 0 : Total < 0) Erro = MsgTotalLiquido;
        return Erro.Length == 0;
    }

    /// <summary>
    /// Refreshes the legend beside the grid (counts, returned and net quantities, totals) from the
    /// lines as they stand, so a cell applied just before saving shows there too.
    /// </summary>
    public void AtualizarLegenda() => AtualizarTotais();

    /// <summary>
    /// The filter of the import screen as the local search takes it: the period, the customer chosen,
    /// the consignment number and "without customer" only.
    /// </summary>
    public static FiltroOrcamentosLocais FiltroDaEscolha(ImportarConsignadoViewModel escolha) =>
        new(escolha.Inicio, escolha.Fim, escolha.Cliente?.CodPessoa, null, escolha.NumeroCupom, escolha.SemCliente);

    /// <summary>
    /// Only these line properties change totals; any other, including Par, which AtualizarZebra
    /// writes, is ignored, so the refresh does not retrigger itself.
    /// </summary>
    private void AoMudarItem(object? remetente, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ItemOrcamentoTela.Quantidade)
            or nameof(ItemOrcamentoTela.QtdDevolvida)
            or nameof(ItemOrcamentoTela.ValUnitarioBruto)
            or nameof(ItemOrcamentoTela.DescontoItem)
            or nameof(ItemOrcamentoTela.DescontoVenda)
            or nameof(ItemOrcamentoTela.AcrescimoVenda))
            AtualizarTotais();
    }

    /// <summary>
    /// A text with dots and no comma has its dots read as decimal commas, so "1.5" is 1,5 and
    /// "1.234" is 1,234, not 1234. More than three digits after the last comma fails, so "1,2345"
    /// is refused.
    /// </summary>
    private static bool TryLerQuantidade(string? texto, out decimal quantidade)
    {
        var limpo = (texto ?? "").Trim();
        if (!limpo.Contains(',') && limpo.Contains('.')) limpo = limpo.Replace('.', ',');
        var casas = limpo.LastIndexOf(',');
        var separadas = casas < 0 ? 0 : limpo.Length - casas - 1;
        return decimal.TryParse(limpo, NumberStyles.Number, PtBr, out quantidade) && separadas <= 3;
    }

    private static bool TryLerValor(string? texto, out decimal valor)
    {
        // Drops "R$" in any case before parsing, so "R$ 1.234,56" reads 1234,56 and "12.5" reads
        // 12,5; no decimal limit, callers round.
        var limpo = (texto ?? "").Replace("R$", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (!limpo.Contains(',') && limpo.Contains('.')) limpo = limpo.Replace('.', ',');
        return decimal.TryParse(limpo, NumberStyles.Number, PtBr, out valor);
    }

    private static string FormatarValorEntrada(decimal valor) => valor.ToString("#,##0.00", PtBr);

    private static string Moeda(decimal valor) => "R$ " + valor.ToString("#,##0.00", PtBr);

    // Faixa clara a cada 2º item: a posição muda conforme remove/adiciona,
    // por isso é recalculado aqui.
    private void AtualizarZebra()
    {
        for (int i = 0; i < Itens.Count; i++)
            Itens[i].Par = i % 2 == 1;
    }

    /// <summary>
    /// Every total, count and text here is computed on read, so without these notifications the
    /// view would keep stale values; a new derived property must be added to this list. The zebra
    /// runs first because positions may have changed.
    /// </summary>
    private void AtualizarTotais()
    {
        AtualizarZebra();
        OnPropertyChanged(nameof(TemItens));
        OnPropertyChanged(nameof(SemItens));
        OnPropertyChanged(nameof(PodeFaturar));
        OnPropertyChanged(nameof(QuantidadeProdutos));
        OnPropertyChanged(nameof(QuantidadeUnidades));
        OnPropertyChanged(nameof(QuantidadeDevolvida));
        OnPropertyChanged(nameof(QuantidadeLiquida));
        OnPropertyChanged(nameof(QuantidadeUnidadesTexto));
        OnPropertyChanged(nameof(QuantidadeDevolvidaTexto));
        OnPropertyChanged(nameof(QuantidadeLiquidaTexto));
        OnPropertyChanged(nameof(TotalBruto));
        OnPropertyChanged(nameof(TotalDescontoItens));
        OnPropertyChanged(nameof(TotalDescontoVenda));
        OnPropertyChanged(nameof(TotalDesconto));
        OnPropertyChanged(nameof(TotalAcrescimo));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalBrutoTexto));
        OnPropertyChanged(nameof(TotalDescontoItensTexto));
        OnPropertyChanged(nameof(TotalDescontoVendaTexto));
        OnPropertyChanged(nameof(TotalDescontoTexto));
        OnPropertyChanged(nameof(TotalAcrescimoTexto));
        OnPropertyChanged(nameof(TotalTexto));
        OnPropertyChanged(nameof(ResumoItensTexto));
    }

    public OrcamentoParaGravar MontarDocumento(bool faturar = false)
    {
        // An invalid state throws InvalidOperationException carrying the Validar message.
        if (!Validar(faturar)) throw new InvalidOperationException(Erro);
        // Typed customer and seller text must match the chosen record's name after trimming, which
        // catches text edited after a choice; empty text skips the check.
        if (!string.IsNullOrWhiteSpace(ClienteTexto))
        {
            if (ClienteTexto.Trim() != Cliente?.Nome.Trim())
                throw new InvalidOperationException("Cliente informado não existe.");
        }
        if (!string.IsNullOrWhiteSpace(VendedorTexto))
        {
            if (VendedorTexto.Trim() != VendedorSelecionado?.Vendedor.Nome.Trim())
                throw new InvalidOperationException("Vendedor informado não existe.");
        }
        // Each line is mapped with its returned quantity and current discounts;
        // CodConsignadoEmEdicao is 0 for a new consignment. The repository check runs on the built
        // document before it is returned.
        var documento = new OrcamentoParaGravar(
            Cliente?.Cliente.CodPessoa,
            VendedorSelecionado?.Vendedor.CodVendedor, Observacao, "", null,
            Itens.Select(i => new ItemOrcamento(i.Produto.CodPlu, i.CodInterno, i.CodEan, i.Descricao, i.Unidade, i.Marca, i.Quantidade, i.ValUnitarioBruto, i.DescontoItem, i.DescontoVenda, i.AcrescimoVenda, i.Produto.ValCusto, i.Produto.CodImposto, i.Produto.CodNcm, i.Produto.Ncm, i.Produto.CodCest, i.Produto.Cest, i.DescricaoAdicional, i.CodItemErp, i.CodItem, false, i.StatusCondicional, i.QtdDevolvida, null)).ToArray(),
            CodConsignadoEmEdicao, null, Data, Previsao);
        OrcamentoRepositorio.Validar(documento);
        return documento;
    }

    /// <summary>
    /// Replaces the lines with copies of the cart lines; the description goes to the line only when
    /// the cart line has FlgDescricaoAdicional. Through AdicionarVarios, the cart's general
    /// discount and surcharge become the base for later redistribution.
    /// </summary>
    public void CopiarCarrinho(CarrinhoVenda carrinho)
    {
        Limpar();
        AdicionarVarios(carrinho.Itens.Select(i => new ItemOrcamentoTela(
            new ProdutoParaVenda(i.CodPlu, i.CodPai, i.CodInterno, i.CodEan, i.Descricao, i.Unidade, i.ValVenda1, i.ValVenda2, i.ValVendaPromocao, null, null, i.ValCusto, false, false, i.FlgDescricaoAdicional, "", i.CodImposto, i.CodNcm, i.Ncm, i.CodCest, i.Cest, i.FlgDerivadoCombustivel, 0, i.DesTamanho, i.DesCor, i.DesMarca, 0m, 0, ""),
            i.Qtd, i.ValVendaBruto, i.ValDescontoItem, i.ValDescontoVenda, i.ValAcrescimoVenda, i.FlgDescricaoAdicional ? i.Descricao : null, 0, 0m, false, 0)));
    }
}
