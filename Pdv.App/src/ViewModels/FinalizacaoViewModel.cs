using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Fiscal;

namespace Pdv.App.ViewModels;

public partial class FinalizacaoViewModel : ViewModelBase
{
    // Textos dos botões da barra de ações.
    public const string TextoNfe = "TRANSMITIR NF-e (F10)";
    /// <summary>
    /// This label replaces TextoNfe while ModoNfe is on.
    /// </summary>
    public const string TextoModoNfe = "MODO NF-e (F10)";

    // Dicas que o atendente vê ao passar o mouse no botão da NF-e.
    public const string DicaNfeNormal =
        "Transmitir a NF-e (modelo 55) desta venda para o cliente cadastrado";

    public const string DicaModoNfe =
        "Modo NF-e ligado: quando o pagamento fechar no TEF, a tela da NF-e abre no lugar da NFC-e";

    // Título da tela de finalização.
    public string Titulo { get; init; } = "FINALIZAÇÃO DA VENDA";

    // Mostra os campos de desconto/acréscimo e troco.
    public bool MostraDescontoETroca { get; init; } = true;

    // Vendedor obrigatório só quando a loja exige.
    public bool VendedorObrigatorio { get; init; }

    // Placeholder da caixa de vendedor, conforme cadastro.
    public string DicaVendedor => VendedorObrigatorio ? "Obrigatório…" : "Opcional…";

    /// <summary>
    /// Vendedor escolhido na grade. `null` quando nenhum vendedor foi escolhido.
    /// </summary>
    [ObservableProperty] private VendedorAmigavel? vendedorSelecionado;

    // Coleção vive na VM (não na View) para a regra de vendedor obrigatório ser
    // testável sem Avalonia.
    public ObservableCollection<VendedorAmigavel> Vendedores { get; } = new();

    // Vazio = consumidor final. Objeto (e não só o CPF/CNPJ) porque o motor precisa
    // dos dados do cliente; o CPF/CNPJ segue separado porque é o que é escrito na caixa.
    [ObservableProperty] private ClienteAmigavel? cliente;
    /// <summary>
    /// Kept as text typed by the attendant. It can differ from Cliente's document until the
    /// customer changes again.
    /// </summary>
    [ObservableProperty] private string cpfCnpj = "";
    [ObservableProperty] private string observacao = "";

    // Permite concluir a venda como não fiscal.
    public bool PermiteVendaNaoFiscal { get; init; } = true;

    // Formas de pagamento oferecidas na tela.
    public ObservableCollection<FormaAmigavel> FormasDisponiveis { get; } = new();

    // Vencimento e parcelas aparecem para toda forma que não seja dos tipos 0, 3 ou 8.
    [NotifyPropertyChangedFor(nameof(MostraVencimento), nameof(MostraParcelas),
        nameof(MostraArredondarParcelas), nameof(MostraIndicadorPresenca), nameof(MostraLinhaDeBaixo))]
    [ObservableProperty] private FormaAmigavel? formaSelecionada;
    [ObservableProperty] private bool mostraTabelaPreco;

    // Tabela de preço 1 ativa por padrão.
    [ObservableProperty] private bool tabelaUmAtiva = true;

    /// <summary>
    /// Types 0, 3 and 8 hide due date and installments. A null selection hides them too, so the
    /// bottom line then depends only on card/PIX in the grid.
    /// </summary>
    public bool MostraVencimento => FormaSelecionada is { } f && f.Forma.TpoForma is not (0 or 3 or 8);

    public IReadOnlyList<IndicadorPresenca.Opcao> OpcoesPresenca => IndicadorPresenca.Opcoes;

    /// <summary>
    /// Presence indicator starts at code 1. It is only shown when MostraIndicadorPresenca is true,
    /// but it keeps its value while hidden.
    /// </summary>
    [ObservableProperty] private IndicadorPresenca.Opcao indicadorPresencaSelecionado =
        IndicadorPresenca.DoCodigo(1);

    // Pagamentos lançados na grade.
    public ObservableCollection<FormaGradeItem> Formas { get; } = new();

    // Há pagamento em cartão ou PIX na grade.
    [NotifyPropertyChangedFor(nameof(MostraIndicadorPresenca), nameof(MostraLinhaDeBaixo))]
    [ObservableProperty] private bool temCartaoOuPixNaGrade;

    // Indicador de presença: só com pagamento em cartão/PIX na grade ou com
    // a forma selecionada sendo cartão/PIX.
    public bool MostraIndicadorPresenca =>
        TemCartaoOuPixNaGrade || FormaSelecionada is { } f && IndicadorPresenca.EhCartaoOuPix(f.Forma.TpoForma);

    /// <summary>
    /// The whole bottom row hides only when both due date and presence indicator are hidden.
    /// </summary>
    public bool MostraLinhaDeBaixo => MostraVencimento || MostraIndicadorPresenca;

    // Valor lançado neste pagamento
    [ObservableProperty] private string valRecebidoTexto = "0,00";

    /// <summary>
    /// Raw text from the boxes. Parsing and validation happen outside this view model.
    /// </summary>
    [ObservableProperty] private string vencimentoTexto = "";
    [ObservableProperty] private string qtdParcelasTexto = "1";

    // Arredondamento das parcelas, desmarcado por padrão.
    [ObservableProperty] private bool arredondarParcelas;

    /// <summary>
    /// Installments follow the due-date rule exactly, so the notifications raised for
    /// MostraVencimento also cover this property.
    /// </summary>
    public bool MostraParcelas => MostraVencimento;

    // `TefAtivo` é a licença/máquina e o gate da ação; `FormaSelecionadaVaiAoTef`
    // esconde o arredondamento de parcelas das formas que vão ao TEF.
    [ObservableProperty] private bool tefAtivo;

    /// <summary>
    /// Changing this flag must refresh MostraArredondarParcelas, because the rounding checkbox
    /// depends on it as well as on MostraParcelas.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(MostraArredondarParcelas))]
    [ObservableProperty] private bool formaSelecionadaVaiAoTef;

    // Pra forma que vai ao TEF o arredondamento de parcelas não aparece.
    public bool MostraArredondarParcelas => MostraParcelas && !FormaSelecionadaVaiAoTef;

    // Indica que houve transação TEF nesta finalização.
    [ObservableProperty] private bool temTransacaoTef;

    // Destrava concluir nas telas de vários pagamentos.
    [ObservableProperty] private bool saidaLiberadaComTef;

    /// <summary>
    /// Monetary totals are kept as formatted text with a comma decimal separator, e.g. "0,00".
    /// </summary>
    [ObservableProperty] private string subtotalTexto = "0,00";
    [ObservableProperty] private string totalPagoTexto = "0,00";
    [ObservableProperty] private string trocoTexto = "0,00";

    // Desconto/acréscimo lançado sobre a venda (0,00 = nada).
    [NotifyPropertyChangedFor(nameof(TemDescAcrescimo))]
    [ObservableProperty] private string descAcrescimoTexto = "0,00";

    [ObservableProperty] private string rotuloDescAcrescimo = "DESCONTO";

    public bool TemDescAcrescimo
    {
        get
        {
            var t = DescAcrescimoTexto;
            // Only the exact texts "0,00" and "" count as no discount. Values such as "0" or "0,0"
            // still show the discount line, so the formatter must write the zero as "0,00".
            return t is not "0,00" and not "";
        }
    }

    // Trava os botões enquanto um pagamento cartão/TEF está em curso.
    [ObservableProperty] private bool ocupado;

    // Aviso da tela (matemática divergente, TEF recusado...).
    [NotifyPropertyChangedFor(nameof(TemAviso))]
    [ObservableProperty] private string aviso = "";

    // Avisos de erro vão em vermelho, os neutros ficam em cinza.
    [ObservableProperty] private bool avisoEhErro;

    /// <summary>
    /// Whitespace-only text counts as no warning, so clearing with "" or " " hides the banner.
    /// </summary>
    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    /// <summary>
    /// Text and colour are set together so a new message never keeps the previous message's colour.
    /// </summary>
    public void AvisarErro(string texto)
    {
        Aviso = texto;
        AvisoEhErro = true;
    }

    public void AvisarSucesso(string texto)
    {
        Aviso = texto;
        AvisoEhErro = false;
    }

    // Quando a loja comporta o botão NF-e (modelo 55). Default false.
    public bool PermiteNfe { get; init; }

    // Modo NF-e (F10): com ele ligado, o TEF confirmado abre a tela da NF-e
    // em vez de emitir a NFC-e.
    [NotifyPropertyChangedFor(nameof(TextoBotaoNfe), nameof(DicaNfe))]
    [ObservableProperty] private bool modoNfe;

    /// <summary>
    /// The button label and tooltip follow ModoNfe. Its change notification refreshes both.
    /// </summary>
    public string TextoBotaoNfe => ModoNfe ? TextoModoNfe : TextoNfe;

    public string DicaNfe => ModoNfe ? DicaModoNfe : DicaNfeNormal;

    /// <summary>
    /// Selecting a customer overwrites the typed CPF/CNPJ with the customer's trimmed Cpf. Clearing
    /// the customer (null) empties the box, so a consumer-final sale never keeps a stale document.
    /// </summary>
    partial void OnClienteChanged(ClienteAmigavel? value) => CpfCnpj = value?.Cliente.Cpf.Trim() ?? "";
}
