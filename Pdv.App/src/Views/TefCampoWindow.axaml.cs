using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.Tef;

namespace Pdv.App.Views;

/// <summary>
/// A janela que pede ao caixa um campo do pagamento TEF: digitação livre, com máscara
/// ou monetária. A resposta é conferida pelo tamanho da norma antes de ser devolvida.
/// </summary>
public partial class TefCampoWindow : Window
{
    /// <summary>O maior valor monetário, em centavos, que o diálogo aceita.</summary>
    private const long CentavosMaximos = 9_999_999_999L;

    /// <summary>A largura quando há recuo: a barra de rodapé passa a caber os três botões.</summary>
    internal const double LarguraComVoltar = 560d;

    /// <summary>
    /// The empty definition lets the handlers run before Configurar without a null field.
    /// </summary>
    private DefinicaoCampoTef _campo = new();

    /// <summary>A máscara na forma de digitação: cada '*' é uma posição a preencher.</summary>
    private string _mascara = "";

    /// <summary>Quantas posições a máscara reserva — o teto do que pode ser digitado.</summary>
    private int _posicoesDaMascara;

    // As fronteiras de tamanho que valem para a resposta, segundo a norma do campo.
    private int _minimo;
    private int _maximo;

    /// <summary>Os centavos digitados, na entrada monetária.</summary>
    private long _centavos;

    // Evita a reentrada: trocar o texto ali dispara a mudança de novo.
    private bool _ajustando;

    public TefCampoWindow()
    {
        InitializeComponent();
        Opened += AoAbrir;
        Campo.TextChanged += AoMudarTexto;
        // Tunnel routing runs this filter before the TextBox inserts the typed text, so rejected
        // characters never reach it.
        Campo.AddHandler(InputElement.TextInputEvent, AoDigitarTexto, RoutingStrategies.Tunnel);
        // Tunnel routing lets the window see Escape and Enter before the TextBox handles them, so
        // Enter confirms from any focus.
        AddHandler(KeyDownEvent, AoTeclar, RoutingStrategies.Tunnel);
    }

    /// <summary>A janela montada para um campo.</summary>
    internal static TefCampoWindow Criar(DefinicaoCampoTef campo, bool permiteVoltar)
    {
        ArgumentNullException.ThrowIfNull(campo);
        var janela = new TefCampoWindow();
        janela.Configurar(campo);
        // "Voltar" só aparece quando a operação permite — e então a janela se abre um
        // pouco mais larga, para a barra de rodapé acomodar os três botões sem apertar.
        janela.BotaoVoltar.IsVisible = permiteVoltar;
        if (permiteVoltar)
        {
            janela.Width = LarguraComVoltar;
        }

        return janela;
    }

    private void Configurar(DefinicaoCampoTef campo)
    {
        _campo = campo;
        Titulo.Text = campo.Titulo;
        Titulo.IsVisible = campo.Titulo.Length > 0;

        (_minimo, _maximo) = CampoTef.Tamanhos(campo);

        if (campo.Ocultar)
        {
            Campo.PasswordChar = '*';
        }

        if (campo.Moeda)
        {
            Campo.FontFamily = new("Consolas, Menlo, monospace");
            MostrarMoeda();
            return;
        }

        _mascara = CampoTef.MascaraDeDigitacao(campo.Mascara);
        _posicoesDaMascara = _mascara.Count(c => c == '*');

        if (campo.Tipo == TipoEntradaCampoTef.SomenteLeitura)
        {
            Campo.IsReadOnly = true;
        }

        // MaxLength applies only without a mask, because the mask's literal characters count
        // toward the text length but not toward the answer's size.
        if (_mascara.Length == 0 && _maximo > 0)
        {
            Campo.MaxLength = _maximo;
        }

        if (_mascara.Length > 0)
        {
            Campo.FontFamily = new("Consolas, Menlo, monospace");
            // The initial value is filtered by type, cut to the mask's positions, then masked, so
            // it follows the same rules as typed input.
            Definir(CampoTef.AplicarMascara(Limitar(CampoTef.Filtrar(campo.ValorInicial, campo.Tipo)), _mascara));
            return;
        }

        Definir(campo.ValorInicial);
    }

    private void AoAbrir(object? remetente, EventArgs e)
    {
        // Depois de aberta: antes disso, o foco não tem para onde ir.
        Dispatcher.UIThread.Post(FocarCampo);
    }

    private void FocarCampo()
    {
        Activate();
        Campo.Focus();
        // Putting the caret at the end lets typing continue after the initial value.
        Campo.CaretIndex = Campo.Text?.Length ?? 0;
    }

    private void AoTeclar(object? remetente, KeyEventArgs e)
    {
        // Esc cancela: a janela fecha sem resposta.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        // Com o foco no botão "Voltar", Enter e Espaço acionam o recuo — e não a confirmação.
        if ((e.Key is Key.Enter or Key.Space) && BotaoVoltar.IsVisible && BotaoVoltar.IsFocused)
        {
            e.Handled = true;
            // Recuo takes priority over Enter only while the visible Voltar button holds focus;
            // the other buttons are not focusable.
            Close(DigitacaoCampoTef.Voltou);
            return;
        }

        // Enter confirma, onde quer que esteja o foco.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Confirmar();
            return;
        }

        // A entrada monetária: dígitos empurram pela direita (tratados em AoDigitarTexto),
        // BackSpace desloca um dígito, Delete zera — a digitação que o caixa já conhece do
        // terminal.
        if (_campo.Moeda && e.Key == Key.Back)
        {
            e.Handled = true;
            // Dropping the rightmost digit: 1234 cents becomes 123.
            _centavos /= 10;
            MostrarMoeda();
            return;
        }

        if (_campo.Moeda && e.Key == Key.Delete)
        {
            e.Handled = true;
            _centavos = 0;
            MostrarMoeda();
        }
    }

    private void AoDigitarTexto(object? remetente, TextInputEventArgs e)
    {
        if (Campo.IsReadOnly)
        {
            return;
        }

        TextoErro.IsVisible = false;

        if (_campo.Moeda)
        {
            // Cada dígito entra pela direita: "1" vira 1 centavo; "12" vira 12; ...
            e.Handled = true;
            var digitos = CampoTef.Filtrar(e.Text, TipoEntradaCampoTef.Numerico);
            foreach (var d in digitos)
            {
                // Appending a digit is allowed only while cents ≤ 999_999_999; then cents*10+9 ≤
                // 9_999_999_999, so it never passes CentavosMaximos. Digits also stop once the
                // count reaches the field's maximum.
                if (_centavos > CentavosMaximos / 10
                    || (_maximo > 0 && _centavos.ToString(System.Globalization.CultureInfo.InvariantCulture).Length >= _maximo))
                {
                    break; // estoura o teto do campo — para o dígito mas não fecha a janela
                }

                // Typing "5" on 123 cents gives 1235.
                _centavos = (_centavos * 10) + (d - '0');
            }

            MostrarMoeda();
            return;
        }

        // O que não cabe na norma do campo não entra.
        var cabe = CampoTef.Filtrar(e.Text, _campo.Tipo);
        if (cabe.Length == 0)
        {
            e.Handled = true; // todo o texto ficou de fora: a tecla não produz nada
            return;
        }

        // Replacing the text keeps only the accepted characters; "1a2" on a numeric field inserts
        // "12".
        e.Text = cabe;
    }

    private void AoMudarTexto(object? remetente, TextChangedEventArgs e)
    {
        if (_ajustando)
        {
            return;
        }

        if (_campo.Moeda)
        {
            // O texto mudou por fora da digitação (uma colagem, por exemplo): os dígitos
            // viram os centavos, limitados ao que o campo comporta — joga a parte que
            // não cabe fora.
            var recente = CampoTef.Filtrar(Campo.Text, TipoEntradaCampoTef.Numerico)
                .TrimStart('0');
            // Eleven digits can still exceed CentavosMaximos; the Math.Min below clamps
            // 12345678901 to 9999999999.
            var maximoDeDigitos = 11;
            if (recente.Length > maximoDeDigitos)
            {
                recente = recente[..maximoDeDigitos];
            }

            // Empty or all-zero text becomes 0 cents, and the display is rewritten in currency
            // form.
            _centavos = recente.Length == 0 ? 0 : Math.Min(long.Parse(recente, System.Globalization.CultureInfo.InvariantCulture), CentavosMaximos);
            MostrarMoeda();
            return;
        }

        if (_mascara.Length == 0)
        {
            return;
        }

        // A máscara tem barra e ponto na exibição: o que muda no campo pode ser uma
        // colagem do clipboard que traga a máscara consigo — o que sobra são dígitos.
        var texto = CampoTef.AplicarMascara(Limitar(CampoTef.Filtrar(CampoTef.RemoverMascara(Campo.Text, _mascara), _campo.Tipo)), _mascara);
        // Rewriting only on a difference avoids resetting the caret on every keystroke that
        // already matches the mask.
        if (!string.Equals(texto, Campo.Text, StringComparison.Ordinal))
        {
            Definir(texto);
        }
    }

    private string Limitar(string brutos)
        => _posicoesDaMascara > 0 && brutos.Length > _posicoesDaMascara
            ? brutos[.._posicoesDaMascara]
            : brutos;

    private void MostrarMoeda() => Definir(CampoTef.FormatarMoeda(_centavos));

    private void Definir(string texto)
    {
        // Setting Text raises TextChanged synchronously; the flag keeps AoMudarTexto from
        // reprocessing it, and finally clears it even if the assignment throws.
        _ajustando = true;
        try
        {
            Campo.Text = texto;
            Campo.CaretIndex = texto.Length;
        }
        finally
        {
            _ajustando = false;
        }
    }

    private void AoConfirmar(object? remetente, RoutedEventArgs e) => Confirmar();

    private void AoCancelar(object? remetente, RoutedEventArgs e) => Close();

    private void AoVoltar(object? remetente, RoutedEventArgs e)
    {
        if (BotaoVoltar.IsVisible)
        {
            Close(DigitacaoCampoTef.Voltou);
        }
    }

    private void Confirmar()
    {
        // The answer drops the display formatting: currency goes as the cents answer, masked input
        // without its literal characters.
        var resposta = _campo.Moeda ? CampoTef.RespostaMoeda(_centavos)
            : _mascara.Length > 0 ? CampoTef.RemoverMascara(Campo.Text, _mascara)
            : Campo.Text ?? "";

        // An empty error means the size is within the bounds; otherwise the dialog stays open with
        // the message shown.
        var erro = CampoTef.ConferirTamanho(resposta, _minimo, _maximo);
        if (erro.Length > 0)
        {
            TextoErro.Text = erro;
            TextoErro.IsVisible = true;
            Campo.Focus();
            return;
        }

        Close(DigitacaoCampoTef.Digitou(resposta));
    }

    /// <summary>
    /// Pede ao caixa o campo do pagamento — null: cancelado.
    /// O rito estendido é <see cref="ObterComVoltarAsync"/>.
    /// </summary>
    public static async Task<string?> ObterAsync(Window? dono, DefinicaoCampoTef campo)
    {
        var digitacao = await ObterComVoltarAsync(dono, campo, permiteVoltar: false);
        // Both cancel and recuo map to null here, since recuo is not offered on this path.
        return digitacao.Desfecho == DesfechoTelaTef.Respondeu ? digitacao.Texto : null;
    }

    /// <summary>
    /// Pede o campo do pagamento com o recuo visível: <paramref name="permiteVoltar"/>
    /// mostra o botão "Voltar" na barra de rodapé ao lado de Cancelar e Confirmar.
    /// Sem o recuo a janela fica como antes.
    /// </summary>
    public static async Task<DigitacaoCampoTef> ObterComVoltarAsync(
        Window? dono, DefinicaoCampoTef campo, bool permiteVoltar)
    {
        // Closing without a result (Esc, Cancelar, the window's close) yields null, which is
        // reported as Cancelou.
        return await DialogoModal.MostrarAsync<DigitacaoCampoTef?>(Criar(campo, permiteVoltar), dono) ?? DigitacaoCampoTef.Cancelou;
    }
}
