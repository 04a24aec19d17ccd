using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels
{
#region [ CLASSES ]
    /** Resultado de "Confirmar" na tela do item: OS da linha. */
    public sealed record DetalheItemOs(long CodResponsavel, string NomeResponsavel, string Problema, string Solucao);

    /** Edicao de um item dentro da venda: responsavel e texto de OS (problema e
     *  solucao) do item do carrinho. */
    public sealed partial class DetalheItemOsViewModel : ViewModelBase
    {
        public const string MsgResponsavelNaoExiste = "Responsável informado não existe.";
        public const string MsgDescartar = "Sair sem confirmar descarta o que foi digitado neste item. Voce tem certeza?";
        /// <summary>
        /// Maximum length for the problem and solution texts.
        /// </summary>
        public const int MaxTexto = 5000;

        private readonly long _codResponsavelInicial;
        private readonly string _problemaInicial, _solucaoInicial;

        public DetalheItemOsViewModel(ItemOrcamentoTela item)
        {
            ArgumentNullException.ThrowIfNull(item);
            Erro = "";
            Descricao = item.Descricao;
            TipoTexto = item.TipoTexto;
            EhServico = item.EhServico;
            _codResponsavelInicial = item.CodResponsavel;
            _problemaInicial = item.Problema;
            _solucaoInicial = item.Solucao;
            Problema = item.Problema;
            Solucao = item.Solucao;
            if (item.CodResponsavel > 0)
            {
                // Construido direto do que o item ja carrega: reabrir o detalhe
                // nao depende do id estar na lista de funcionarios.
                Responsavel = new ResponsavelAmigavel(new ResponsavelOrdemServico(
                    item.CodResponsavel, item.NomeResponsavel, "", ""));
                ResponsavelTexto = item.NomeResponsavel;
            }
        }

        public bool   ObrigarResponsavel { get; init; }
        public string Descricao   { get; }
        public string TipoTexto   { get; }
        public bool   EhServico   { get; }

        [ObservableProperty] private ResponsavelAmigavel? _responsavel;
        [ObservableProperty] private string? _responsavelTexto = "";
        [ObservableProperty] private string? _problema = "";
        [ObservableProperty] private string? _solucao = "";

        /** Mensagem do erro da tentativa (vazio = ok). O erro aparece na propria
         *  tela do item; o operador corrige e Confirma. */
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(TemErro))]
        public partial string Erro { get; private set; }
        public bool TemErro => Erro.Length > 0;

        /** Limpa o erro assim que algo muda. */
        public void LimparErro() => Erro = "";

        /** O operador mexeu em algo: o responsavel (escolhido ou digitado), o
         *  problema ou a solucao? */
        public bool Alterado =>
            (Responsavel?.Responsavel.CodPessoa ?? 0L) != _codResponsavelInicial
            || (ResponsavelTexto ?? "").Trim() != (Responsavel?.Nome ?? "").Trim()
            || (Problema ?? "") != _problemaInicial
            || (Solucao ?? "") != _solucaoInicial;

        /** Confirma: devolve o texto de OS. Responsavel digitado que nao bate com o
         *  escolhido mostra "Responsável informado não existe." e nao fecha. */
        public DetalheItemOs? Confirmar()
        {
            var digitado = (ResponsavelTexto ?? "").Trim();
            // Typed text that differs from the chosen person's name means the operator edited the
            // box without picking from the list, so it is rejected instead of silently keeping the
            // old person.
            if (digitado.Length > 0 && digitado != (Responsavel?.Nome ?? "").Trim())
            {
                Erro = MsgResponsavelNaoExiste;
                return null;
            }
            // An empty box clears the person even if Responsavel still holds one, so erasing the
            // name is how the operator removes it.
            var escolhido = digitado.Length == 0 ? null : Responsavel;
            // Responsavel obrigatorio quando o item ja tinha um.
            if (ObrigarResponsavel && escolhido == null && _codResponsavelInicial > 0)
            {
                Erro = "Obrigatório informar Responsavel!";
                return null;
            }
            Erro = ""; // confirmou: a proxima tentativa de fechar nao herda erro antigo
            return new DetalheItemOs(escolhido?.Responsavel.CodPessoa ?? 0,
                escolhido?.Nome ?? "", (Problema ?? "").Trim(), (Solucao ?? "").Trim());
        }
    }

    /** Linha da lista de devolucao pelo leitor: o ItemOrcamentoTela aberto + a
     *  quantidade devolvida. O saldo restante desce conforme o operador devolve. */
    public sealed partial class LinhaDevolucaoLeitor : ObservableObject
    {
        private static readonly CultureInfo PtBr = new("pt-BR"); // numero formatado

        public LinhaDevolucaoLeitor(ItemOrcamentoTela item) => Item = item ?? throw new ArgumentNullException(nameof(item));

        public ItemOrcamentoTela Item { get; }

        // Delegados ao Item.
        public string  Descricao  => Item.Descricao;
        public string? Marca      => Item.Marca;
        // Codigo = EAN de barras se tiver; senao o interno.
        public string  Codigo     => string.IsNullOrWhiteSpace(Item.CodEan) ? Item.CodInterno : Item.CodEan!;

        /** Quantidade devolvida ate agora (digitada ou bipada). */
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(QtdDevolvidaTexto))] private decimal _qtdDevolvida;

        /** Quanto ainda falta devolver deste item. */
        public decimal SaldoRestante => RoundAbnt.Arredondar(Item.Saldo - QtdDevolvida, 3);
        /// <summary>
        /// Also true below zero, so a line returned beyond its balance still shows as a total
        /// return.
        /// </summary>
        public bool    Esgotado      => SaldoRestante <= 0;
        /// <summary>
        /// Up to three decimals with Brazilian separators: 1234.5 shows as "1.234,5".
        /// </summary>
        public string  QtdDevolvidaTexto => QtdDevolvida.ToString("#,##0.###", PtBr);
        public string  SaldoRestanteTexto => SaldoRestante.ToString("#,##0.###", PtBr);

        /** Devolucao total quando o saldo zera, senao parcial. */
        public string StatusTexto => Esgotado ? "DEV. TOTAL" : "DEV. PARCIAL";

        /** Destaque da linha: mostra qual produto acabou de ser devolvido. */
        [ObservableProperty] private bool _par;

        internal void Somar(decimal qtd)
        {
            // QtdDevolvida raises its own change, but the derived balance and status do not, so
            // Recalcular must follow.
            QtdDevolvida = RoundAbnt.Arredondar(QtdDevolvida + qtd, 3);
            Recalcular();
        }
        /** Devolucao a menos: a quantidade devolvida desce (nunca abaixo de zero) e
         *  o saldo sobe. Devolve se ainda resta quantidade devolvida. */
        internal bool Subtrair(decimal qtd)
        {
            decimal resto = RoundAbnt.Arredondar(QtdDevolvida - qtd, 3);
            // Subtracting more than was returned stops at zero instead of going negative.
            QtdDevolvida = resto > 0 ? resto : 0;
            Recalcular();
            // False tells the caller this line no longer holds any returned quantity.
            return QtdDevolvida > 0;
        }

        /// <summary>
        /// Raises change for every member computed from QtdDevolvida, since those have no fields of
        /// their own; a new derived member must be added here too.
        /// </summary>
        private void Recalcular()
        {
            OnPropertyChanged(nameof(SaldoRestante));
            OnPropertyChanged(nameof(SaldoRestanteTexto));
            OnPropertyChanged(nameof(Esgotado));
            OnPropertyChanged(nameof(StatusTexto));
        }
    }

    /** Resultado de bipar um item na lista de devolucao: Erro preenchido quando
     *  nada foi achado; senao o Item achado. */
    public sealed record DevolucaoBipada(string? Erro, ItemOrcamentoTela? Item);
#endregion
}
