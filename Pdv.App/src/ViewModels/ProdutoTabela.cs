/*
 * Wraps one sale product as a bindable table row. The constructor fixes the promotion flag, base
 * price and minimum price from the pricing rules at the given moment, and starts the editable
 * price at that base price. Display properties trim the product's text fields, fall back to
 * defaults for a blank unit or section, and format numbers in pt-BR. Quantity and price change
 * only through the internal Definir methods, and each real change notifies every dependent text,
 * the selection flag and the subtotal. The photo is looked up lazily on first read and then kept.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

public sealed record ProdutoTabelaSelecionado(long CodPlu, decimal Qtd, decimal? PrecoInformado);

public sealed class ProdutoTabelaItem : ObservableObject
{
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");
    private readonly Lazy<Bitmap?> _foto;
    private bool _par;
    private decimal _quantidade;
    private decimal _preco;

    public ProdutoTabelaItem(ProdutoParaVenda produto, DateTime agora,
                             Func<long, Bitmap?>? buscarFoto = null)
    {
        Produto = produto ?? throw new ArgumentNullException(nameof(produto));
        // The photo is looked up on the first read of Foto; ExecutionAndPublication makes
        // concurrent readers share that single lookup. It uses the supplied lookup, or
        // FotosDeProduto.Miniatura when none is given, keyed by PLU.
        _foto = new Lazy<Bitmap?>(() => (buscarFoto ?? FotosDeProduto.Miniatura)(produto.CodPlu),
                                  LazyThreadSafetyMode.ExecutionAndPublication);
        EmPromocao = PrecificacaoItem.PromocaoVigente(produto, agora);
        // The base price is rounded to two places, so PrecoFoiAlterado compares the edited price
        // against this rounded value.
        PrecoBase = RoundAbnt.Arredondar(PrecificacaoItem.PrecoBase(produto, agora), 2);
        MenorPrecoPermitido = PrecificacaoItem.MenorPrecoPermitido(produto, agora);
        // A new row starts at the base price with zero quantity, so it is neither changed nor
        // selected.
        _preco = PrecoBase;
    }

    public ProdutoParaVenda Produto { get; }
    public long CodPlu => Produto.CodPlu;
    public string PluTexto => Produto.CodPlu.ToString(PtBr);
    public string Nome => Produto.Descricao.Trim();
    public string CodInterno => Produto.CodInterno.Trim();
    public string CodEan => Produto.CodEan.Trim();
    public string Unidade => TextoOu(Produto.Unidade, "UN");
    public string Marca => Produto.DesMarca.Trim();
    public string Secao => TextoOu(Produto.DesSecao, "SEM DEPARTAMENTO");
    public string Tamanho => Produto.DesTamanho.Trim();
    public string Cor => Produto.DesCor.Trim();
    /// <summary>
    /// TemFoto and SemFoto read Foto, so binding either one triggers the lookup.
    /// </summary>
    public Bitmap? Foto => _foto.Value;
    public bool TemFoto => Foto is not null;
    public bool SemFoto => Foto is null;
    public string Iniciais => IniciaisDe(Nome);
    public bool Par => _par;
    public bool TemCodInterno => CodInterno.Length > 0;
    public bool TemCodEan => CodEan.Length > 0;
    public bool TemMarca => Marca.Length > 0;
    public bool TemTamanho => Tamanho.Length > 0;
    public bool TemCor => Cor.Length > 0;
    public bool EhKit => Produto.FlgKit;
    public bool PodeEditarPreco => !EhKit;

    public decimal Estoque => Produto.QtdEstoqueAtual;
    /// <summary>
    /// Example: 1234.5 with unit UN shows as "1.234,5 UN".
    /// </summary>
    public string EstoqueTexto => Estoque.ToString("#,##0.###", PtBr) + " " + Unidade;
    public decimal Custo => RoundAbnt.Arredondar(Produto.ValCusto, 2);
    public string CustoTexto => Moeda(Custo);
    public decimal Preco1 => RoundAbnt.Arredondar(Produto.ValVenda, 2);
    public decimal Preco2 => RoundAbnt.Arredondar(Produto.ValVendaDois, 2);
    public decimal PrecoPromocional => RoundAbnt.Arredondar(Produto.ValVendaPromocao, 2);
    public bool TemPreco2 => Preco2 > 0m;
    public bool EmPromocao { get; }
    public bool TemPromocao => EmPromocao;
    public decimal PrecoBase { get; }
    public decimal MenorPrecoPermitido { get; }
    public string Preco1Texto => Moeda(Preco1);
    public string Preco2Texto => Moeda(Preco2);
    public string PrecoPromocionalTexto => Moeda(PrecoPromocional);
    public string PrecoBaseTexto => Moeda(PrecoBase);

    public decimal Quantidade
    {
        get => _quantidade;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications fire only on a real change.
            if (!SetProperty(ref _quantidade, value)) return;
            OnPropertyChanged(nameof(Selecionado));
            OnPropertyChanged(nameof(QuantidadeTexto));
            OnPropertyChanged(nameof(QuantidadeComUnidadeTexto));
            OnPropertyChanged(nameof(Subtotal));
            OnPropertyChanged(nameof(SubtotalTexto));
        }
    }

    public decimal Preco
    {
        get => _preco;
        private set
        {
            if (!SetProperty(ref _preco, value)) return;
            OnPropertyChanged(nameof(PrecoTexto));
            OnPropertyChanged(nameof(PrecoEditavelTexto));
            OnPropertyChanged(nameof(PrecoFoiAlterado));
            OnPropertyChanged(nameof(Subtotal));
            OnPropertyChanged(nameof(SubtotalTexto));
        }
    }

    /// <summary>
    /// Only a positive quantity counts as selected; zero or a negative value does not.
    /// </summary>
    public bool Selecionado => Quantidade > 0m;
    public string QuantidadeTexto => Quantidade.ToString("0.###", PtBr);
    public string QuantidadeComUnidadeTexto => QuantidadeTexto + " " + Unidade;
    public string PrecoTexto => Moeda(Preco);
    public string PrecoEditavelTexto => Preco.ToString("#,##0.00", PtBr);
    public bool PrecoFoiAlterado => Preco != PrecoBase;
    /// <summary>
    /// Example: 3 × 1.99 gives 5.97; 0.333 × 10.00 gives 3.33 after rounding to two places.
    /// </summary>
    public decimal Subtotal => RoundAbnt.Arredondar(Quantidade * Preco, 2);
    /// <summary>
    /// Kits show a placeholder text instead of a computed subtotal.
    /// </summary>
    public string SubtotalTexto => EhKit ? "A CALCULAR" : Moeda(Subtotal);

    internal void DefinirQuantidade(decimal quantidade) => Quantidade = quantidade;
    internal void DefinirPreco(decimal preco) => Preco = preco;
    internal void DefinirPar(bool par) => SetProperty(ref _par, par);
    /// <summary>
    /// Raises the notification without changing the value, so a bound text box holding rejected
    /// input shows the current formatted value again.
    /// </summary>
    internal void RestaurarQuantidadeTexto() => OnPropertyChanged(nameof(QuantidadeTexto));
    internal void RestaurarPrecoTexto() => OnPropertyChanged(nameof(PrecoEditavelTexto));

    private static string TextoOu(string texto, string alternativa) =>
        string.IsNullOrWhiteSpace(texto) ? alternativa : texto.Trim();

    private static string IniciaisDe(string texto)
    {
        var partes = texto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank name yields a star. Example: "arroz tipo 1" gives "AT", and "feijão" gives "F".
        if (partes.Length == 0) return "★";
        return partes.Length == 1
            ? partes[0][0].ToString().ToUpperInvariant()
            : $"{partes[0][0]}{partes[1][0]}".ToUpperInvariant();
    }

    /// <summary>
    /// Example: 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    private static string Moeda(decimal valor) =>
        "R$ " + valor.ToString("#,##0.00", PtBr);
}
