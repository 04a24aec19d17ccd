using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.Nucleo.Atalhos;
using Pdv.Nucleo.Marca;
using Pdv.Nucleo.Venda;
using Pdv.App.Marca;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Janela principal do caixa: a entrada de produtos, a grade da venda e a
/// edição de quantidade e desconto nas células da grade.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Quando a descrição ficaria mais estreita que o mínimo, as colunas
    /// informativas visíveis saem uma a uma, na ordem, até a descrição caber.
    /// </summary>
    private void AjustarColunasDaGrade()
    {
        if (DataContext is not VendaViewModel vm)
        {
            return;
        }

        // The header width is zero before the first measure, which the next check filters out.
        var larguraTotal = CabecalhoGrade.Bounds.Width;

        // Sem a grade de pé (janela ainda não mediu), não há como distribuir.
        if (larguraTotal <= 0)
        {
            return;
        }

        // O conteúdo útil: a largura da grade menos as margens da descrição.
        var espacoLivre = larguraTotal
            - CabecalhoDescricao.Margin.Left
            - CabecalhoDescricao.Margin.Right;

        // The order of this array is the order in which columns give up their space.
        var informativas = new[]
        {
            (CabecalhoEan,     vm.MostrarColunaEan,     (Action<bool>)(v => vm.EanSemEspaco     = v)),
            (CabecalhoMarca,   vm.MostrarColunaMarca,   (Action<bool>)(v => vm.MarcaSemEspaco   = v)),
            (CabecalhoCor,     vm.MostrarColunaCor,     (Action<bool>)(v => vm.CorSemEspaco     = v)),
            (CabecalhoTamanho, vm.MostrarColunaTamanho, (Action<bool>)(v => vm.TamanhoSemEspaco = v)),
            (CabecalhoCodigo,  vm.MostrarColunaCodigo,  (Action<bool>)(v => vm.CodigoSemEspaco  = v)),
        };

        var opcionais = new (Control, bool)[]
        {
            (CabecalhoUnidade,  vm.MostrarColunaUnidade),
            (CabecalhoDesconto, vm.MostrarColunaDesconto),
        };

        // As colunas fixas: tudo o que não é a descrição, nem informativa, nem opcional.
        var rigidas = CabecalhoGrade.Children.OfType<Control>()
            .Where(c => c != CabecalhoDescricao
                && !informativas.Any(i => i.Item1 == c)
                && !opcionais.Any(o => o.Item1 == c));

        // Only visible optional and informative columns are subtracted, because hidden ones take
        // no width. The fixed columns are always subtracted.
        var espacoParaDistribuir = espacoLivre
            - rigidas.Sum(c => MedirSeNecessario(c))
            - opcionais.Where(o => o.Item2).Sum(o => MedirSeNecessario(o.Item1))
            - informativas.Where(i => i.Item2).Sum(i => MedirSeNecessario(i.Item1));

        foreach (var (celula, mostrar, ajustar) in informativas)
        {
            // A column is dropped only while the space is still short of DescricaoMinima, and each
            // drop gives its measured width back. Columns are checked in array order, so EAN goes
            // first and Código last. Example: with 120 left, a minimum of 150 and EAN at 100, EAN
            // is dropped and 220 remains, so every later column stays.
            var descartar = mostrar && espacoParaDistribuir < DescricaoMinima;
            if (descartar)
            {
                espacoParaDistribuir += MedirSeNecessario(celula);
            }
            // Every column gets its flag set on each pass, including false, so a column dropped at
            // a narrow width comes back once the window widens again.
            ajustar(descartar);
        }
    }
    /// <summary>
    /// O que fazer quando a sessão do caixa para.
    /// </summary>
    public Action? PararSessao { get; set; }

    /// <summary>
    /// O caminho de saída do caixa, usado pelo botão SAIR. Definido pelo Shell;
    /// sem ele, o botão não faz nada.
    /// </summary>
    public Func<Task>? Sair { get; set; }

    /// <summary>Se a configuração está aberta agora.</summary>
    public bool ConfiguracaoEmUso => _configuracaoEmUso;

    /// <summary>Para de perguntar antes de fechar para deslogar.</summary>
    public void FecharParaDeslogar()
    {
        DispensarPerguntaDeFechar();
        // The flag is set before Close, so the closing logic already sees it.
        Close();
    }

    /// <summary>
    /// This only sets the flag. It is up to the closing logic to skip the confirmation question.
    /// </summary>
    public void DispensarPerguntaDeFechar() => _fecharConfirmado = true;

    private void AtualizarAltura(double altura)
    {
        // A janela só tem altura depois de aberta; antes dá zero e não é baixa.
        Classes.Set("baixa", altura > 0 && altura < AlturaBaixa);
    }

    /// <summary>
    /// O logo só aparece quando cabe abaixo dos campos de entrada.
    /// </summary>
    private void AjustarLogo()
    {
        var alturaUtil = PainelEntrada.Bounds.Height
            - PainelEntrada.Padding.Top
            - PainelEntrada.Padding.Bottom
            - PainelEntrada.BorderThickness.Top
            - PainelEntrada.BorderThickness.Bottom;

        var alturaNecessaria = CamposEntrada.Bounds.Height
            + AreaLogo.Margin.Top
            + AreaLogo.Height;

        // Before layout the height is zero or negative, so the logo stays hidden instead of
        // counting as fitting.
        AreaLogo.IsVisible = alturaUtil > 0 && alturaUtil >= alturaNecessaria;
    }

    // =====================================================================
    //  FOCO — para o cursor ir para o lugar certo depois do pouso
    // =====================================================================

    /// <summary>
    /// O campo do código de barras — que é por onde tudo recomeça.
    /// </summary>
    public void FocarCodigo() => CampoCodigo.Focus();

    /// <summary>
    /// O campo da descrição, de onde sai a escolha pelo nome.
    /// </summary>
    public void FocarBusca() => CampoDescricao.Focus();

    /// <summary>
    /// A quantidade do item que se acabou de lançar — para trocar sem encostar
    /// no mouse.
    /// </summary>
    public void FocarQuantidade()
    {
        CampoQtd.Focus();
        CampoQtd.SelectAll();
    }

    /// <summary>
    /// Volta para a quantidade quando ela foi o último campo e há produto
    /// preparado; senão, vai para a entrada padrão da venda.
    /// </summary>
    public void FocarDeVolta()
    {
        var (prontaParaDigitar, intocada) = EstadoAtualDaQtd();

        // The quantity field comes back only if it was the last field used, a product is ready and
        // the field is enabled. Otherwise focus goes to the sale's default entry.
        if (_qtdFoiOUltimoCampo && prontaParaDigitar && CampoQtd.IsEffectivelyEnabled)
        {
            var jaEstavaAqui = CampoQtd.IsFocused;
            CampoQtd.Focus();
            if (intocada)
            {
                // Ainda é um valor-instrução — pede-se um número novo. O que
                // valer é o que se digitar.
                CampoQtd.SelectAll();
            }
            else if (!jaEstavaAqui)
            {
                // Voltou e já tem um número digitado: o cursor vai para depois
                // dele, sem seleção, para a próxima tecla não apagá-lo.
                var fim = CampoQtd.Text?.Length ?? 0;
                CampoQtd.SelectionStart = fim;
                CampoQtd.SelectionEnd = fim;
                CampoQtd.CaretIndex = fim;
            }
            // Já estava aqui com um número digitado: a seleção fica como estava.
            return;
        }

        Venda?.FocarPadrao();
    }

    // Lidos na hora: é daqui que o foco de volta vira digitação ou seleção.
    private (bool ProntaParaDigitar, bool Intocada) EstadoAtualDaQtd() => EstadoDaQtd?.Invoke()
        ?? (Venda?.ProdutoPreparado == true, Venda?.QuantidadeIntocada == true);

    /// <summary>
    /// Estado da quantidade no instante em que o foco de volta é resolvido.
    /// ProntaParaDigitar = a grade tem produto preparado para a quantidade ser
    /// digitada de novo. Intocada = a entrada ainda não virou o valor do caixa.
    /// Fornecido pelo shell.
    /// </summary>
    public Func<(bool ProntaParaDigitar, bool Intocada)>? EstadoDaQtd { get; set; }

    /// <summary>
    /// Troca ponto por vírgula e deixa no máximo um separador decimal; os
    /// demais separadores caem.
    /// </summary>
    private static string UmaVirgulaSo(string texto, bool jaTemVirgula)
    {
        var sb = new StringBuilder(texto.Length);
        var temVirgula = jaTemVirgula;

        foreach (var c in texto)
        {
            if (c == ',' || c == '.')
            {
                // Only the first separator becomes a comma, and later dots and commas are dropped.
                // When jaTemVirgula is true, every separator is dropped. Example: "1.5.0" becomes
                // "1,50".
                if (!temVirgula)
                {
                    temVirgula = true;
                    sb.Append(',');
                }
                continue;
            }

            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Se o alvo está dentro da lista aberta pela descrição.
    /// </summary>
    private bool NaListaDaDescricao(Visual? alvo)
    {
        if (alvo is null)
        {
            return false;
        }

        var lista = CampoDescricao.GetVisualDescendants()
            .OfType<Popup>()
            .FirstOrDefault(p => p.Name == "PART_Popup")?.Child;

        if (lista is null)
        {
            return false;
        }

        // The dropdown list lives in the popup's child, outside the box's own visual tree, so it
        // is found through the template's popup part.
        return alvo == lista || lista.IsVisualAncestorOf(alvo);
    }

    /// <summary>
    /// O caixa digitou na descrição: devolve o que bate com isso.
    /// </summary>
    public Func<string, Task<IEnumerable<object>>>? BuscarNaDescricao { get; set; }

    /// <summary>
    /// <para>O caixa escolheu um item da lista que a própria descrição pediu.</para>
    /// </summary>
    public Func<ProdutoParaVenda, Task>? EscolherNaDescricao { get; set; }

    /// <summary>
    /// Solta a descrição e a escolha. A lista fica fechada e vazia — se ficasse
    /// aberta, a próxima tecla voltaria a ler a descrição anterior.
    /// </summary>
    public void LimparBusca()
    {
        // With nothing typed and nothing selected there is nothing to clear, and the flag stays
        // unset.
        if (string.IsNullOrEmpty(CampoDescricao.Text) && CampoDescricao.SelectedItem == null)
        {
            return;
        }

        // This flag is set before changing Text and SelectedItem, so handlers reacting to these
        // changes can tell this is a clear and not new typing.
        _limpandoBusca = true;
        CampoDescricao.SelectedItem = null;
        CampoDescricao.Text = "";
        CampoDescricao.IsDropDownOpen = false;
    }

    /// <summary>Regularização da NFC-e com contingência, sob demanda.</summary>
    private async void AoClicarRegularizarNfce(object? remetente, RoutedEventArgs e)
    {
        if (Venda == null) return;
        await Venda.AbrirContingenciaAsync();
    }

    private async void AoClicarNoCaixa(object? remetente, TappedEventArgs e)
    {
        if (AbrirConfiguracao is null) return;
        e.Handled = true;
        // This guard prevents a second configuration from opening while one is already open.
        // Handled is set first, so the tap is consumed even when ignored.
        if (_configuracaoEmUso) return;
        _configuracaoEmUso = true;
        try
        {
            await AbrirConfiguracao(this);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogCarga.Gravar("Configuração", ex);
            if (DataContext is VendaViewModel vm)
            {
                vm.MensagemEhErro = true;
                vm.Mensagem = "Não foi possível abrir a configuração.";
            }
        }
        finally
        {
            _configuracaoEmUso = false;
        }
    }

    /// <summary>Botão SAIR.</summary>
    private async void AoClicarSair(object? remetente, RoutedEventArgs e)
    {
        if (Sair is null) return;
        // This guard ignores repeated clicks while a logout is still in progress.
        if (_saindoEmUso) return;
        _saindoEmUso = true;
        try
        {
            await Sair();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogCarga.Gravar("SAIR", ex);
            if (DataContext is VendaViewModel vm)
            {
                vm.MensagemEhErro = true;
                vm.Mensagem = "Não foi possível sair agora.";
            }
        }
        finally
        {
            _saindoEmUso = false;
        }
    }

    // =====================================================================
    //  MARCA — o logo da janela acompanha o que a casca resolveu
    // =====================================================================

    private void AoMudarMarca(MarcaVisual marca)
    {
        // O logo é carregado e publicado na thread da interface.
        Dispatcher.UIThread.Post(CarregarLogo);
    }

    private void CarregarLogo()
    {
        var marca = AplicadorDeMarca.Atual;

        // A neutral brand never loads a logo of its own. The topbar logo is preferred, with the
        // registration logo as the fallback.
        var logo = marca.EhNeutra
            ? null
            : AplicadorDeMarca.CarregarLogo(marca.LogoTopbar ?? marca.LogoCadastro);

        // Sem logo próprio, o padrão só aparece quando a marca permite.
        if (logo is null && !marca.PodeMostrarIxbemex)
        {
            LogoMarca.IsVisible = false;
            return;
        }

        var anterior = LogoMarca.Source as Bitmap;

        // With no logo of its own, a default packaged asset is loaded in its place.
        LogoMarca.Source = logo ?? new Bitmap(AssetLoader.Open(
            new Uri("avares://Pdv.App/Assets/Ixbemex-Gradiente.png")));
        LogoMarca.IsVisible = true;

        // The old bitmap is disposed only after the new source is set, and only when it is a
        // different instance, so the image on screen is never disposed.
        if (anterior is not null && !ReferenceEquals(anterior, LogoMarca.Source))
        {
            anterior.Dispose();
        }
    }

    private void AoPressionarTecla(object? remetente, KeyEventArgs e)
    {
        // Com a interação da venda bloqueada, nenhuma tecla passa.
        if (Venda?.InteracaoVendaBloqueada == true)
        {
            e.Handled = true;
            return;
        }

        // Esc FECHA a foto antes de qualquer outra destinação, a não ser que a
        // lista da descrição esteja aberta.
        if (e.Key == Key.Escape
            && CartaoFotoPreview.IsVisible
            && !CampoDescricao.IsDropDownOpen)
        {
            CartaoFotoPreview.IsVisible = false;
            e.Handled = true;
            return;
        }

        // Esc enquanto a lista de documentos está aberta fecha a lista.
        if (e.Key == Key.Escape
            && ChipDocumentos.Flyout?.IsOpen == true)
        {
            ChipDocumentos.Flyout.Hide();
            e.Handled = true;
            return;
        }

        // Numa célula da grade, a tecla é da célula.
        var celula = CelulaFocada();
        // The cell handler goes first. Only keys it does not take (returns false) continue on to
        // the shortcuts.
        if (celula != null && TratarTeclaDaCelula(celula, e))
        {
            return;
        }

        // Esc com uma célula em espera desfaz o que se digitou nela e volta à
        // entrada padrão da venda.
        if (e.Key == Key.Escape)
        {
            // Taking the pending cell also clears it. The cell is found again by line and column,
            // because the original TextBox may no longer be the same one.
            var pendenteEnter = TomarCelulaEmEspera();
            if (pendenteEnter is not null)
            {
                e.Handled = true;
                var original = CelulaDaLinha(pendenteEnter.Linha.Numero, pendenteEnter.Desconto);
                if (original is not null)
                {
                    Desfazer(original);
                }
                FocarPadraoDaVenda();
                return;
            }
        }

        if (base.DataContext is not VendaViewModel vm)
        {
            return;
        }

        // Tecla única → atalho, pelo mapa da casca. Fora do mapa, nada.
        var tecla = TradutorTeclas.Traduzir(e);
        // Zero means the key has no translation, and the event is left for the focused field.
        if (tecla.Tecla == 0)
        {
            return;
        }

        var acao = vm.Processar(tecla);

        // Sem ação, a tecla segue para o campo.
        if (acao == AcaoPdv.Nenhuma)
        {
            return;
        }

        e.Handled = true;

        // Com valor pendente numa célula, ele se aplica antes de despachar.
        if (HaCelulaPendente())
        {
            AplicarPendenteEDespachar(acao);
            return;
        }

        Despachar(acao);
    }

    private void AoFecharPreview(object? remetente, RoutedEventArgs e)
    {
        CartaoFotoPreview.IsVisible = false;
    }

    /// <summary>
    /// Duplo clique na linha abre a foto do item em tamanho grande. Dentro de
    /// um campo de texto, o duplo clique é edição e não abre nada; item sem
    /// foto também não.
    /// </summary>
    private void AoDuploCliqueNaLinha(object? remetente, TappedEventArgs e)
    {
        // This also checks the source itself, so a double click inside any text box is left for
        // editing.
        if (e.Source is Visual origem && origem.FindAncestorOfType<TextBox>(true) is not null)
        {
            return;
        }

        if (ListaItens.SelectedItem is not LinhaItem linha)
        {
            return;
        }

        var foto = FotosDeProduto.Grande(linha.CodPlu);
        if (foto is null)
        {
            return;
        }

        FotoPreview.Source = foto;
        NomePreview.Text = linha.Descricao;
        CartaoFotoPreview.IsVisible = true;
    }

    /// <summary>Botão de pôr a venda em espera — o mesmo do F6.</summary>
    private void AoSalvarEmEspera(object? remetente, RoutedEventArgs e)
    {
        if (DataContext is VendaViewModel vm)
        {
            vm.RegistrarAcao("F6", AcaoPdv.SalvarVendaEmEspera);
        }
        // F6 is logged as if pressed, and the same path as the key is followed, including applying
        // a pending cell.
        AplicarPendenteEDespachar(AcaoPdv.SalvarVendaEmEspera);
    }

    private async void AoExcluirItem(object? remetente, RoutedEventArgs e)
    {
        if (Venda == null) return;
        var botao = remetente as Button;
        var itemDataContext = botao?.DataContext;
        var item = itemDataContext as LinhaItem;
        if (item == null) return;

        // O que estiver pendente numa célula se aplica antes de excluir.
        if (!await AplicarCelulaPendenteAsync()) return;

        await Venda.ExcluirItemAsync(item.Numero);
    }

    /// <summary>Aplica o texto de uma célula: número da linha, se é desconto, texto.</summary>
    public Func<int, bool, string, Task<bool>>? AplicarCelula { get; set; }

    /// <summary>Mostra um aviso na grade.</summary>
    public Func<string, Task>? AvisarNaGrade { get; set; }

    /// <summary>Avisado de cada ação despachada.</summary>
    public Action<AcaoPdv>? AoDespachar { get; set; }

    /// <summary>Registro acionado pelo chip de documentos.</summary>
    public Func<Task>? RegistrarPeloChip { get; set; }

    // ─── A CÉLULA — QUANTIDADE E DESCONTO NA GRADE ─────────────────────────

    private TextBox? CelulaFocada()
    {
        // Only a TextBox bound to a grid line and carrying the quantity or discount class counts
        // as a cell.
        if (FocusManager?.GetFocusedElement() is not TextBox campo
            || campo.DataContext is not LinhaItem
            || !EhCelula(campo))
        {
            return null;
        }

        return campo;
    }

    private static bool EhCelula(TextBox campo) =>
        campo.Classes.Contains(ClasseQuantidade) || campo.Classes.Contains(ClasseDesconto);

    private static bool EhDesconto(TextBox celula) => celula.Classes.Contains(ClasseDesconto);

    private static string TextoOriginal(LinhaItem linha, bool desconto) =>
        desconto ? linha.Desconto : linha.Quantidade;

    /// <summary>
    /// A célula editável tem um texto diferente do valor da linha.
    /// </summary>
    private static bool CelulaPendente(TextBox celula)
    {
        if (celula.IsReadOnly || celula.DataContext is not LinhaItem linha)
        {
            return false;
        }

        // A null text counts as empty, so an empty cell over an empty value is not pending.
        return (celula.Text ?? "") != TextoOriginal(linha, EhDesconto(celula));
    }

    /// <summary>
    /// Devolve à célula o valor da linha, descartando o que se digitou.
    /// </summary>
    private static void Desfazer(TextBox celula)
    {
        if (celula.DataContext is LinhaItem linha)
        {
            // SetCurrentValue replaces the text without clearing the binding on TextProperty.
            celula.SetCurrentValue(TextBox.TextProperty, TextoOriginal(linha, EhDesconto(celula)));
        }
    }

    private bool HaCelulaPendente()
    {
        if (_celulaEmEspera is not null)
        {
            return true;
        }

        var celula = CelulaFocada();
        return celula is not null && CelulaPendente(celula);
    }

    private void FocarPadraoDaVenda()
    {
        if (Venda != null)
        {
            Venda.FocarPadrao();
            return;
        }

        FocarCodigo();
    }

    /// <summary>
    /// O controle não é desta janela, ou está num popup.
    /// </summary>
    private bool ForaDaJanela(Control? controle) =>
        controle is null
        || controle == this
        || TopLevel.GetTopLevel(controle) != this
        || controle.FindAncestorOfType<OverlayPopupHost>(true) is not null;

    private static bool EhCampoDeEntrada(Control? controle) =>
        controle is TextBox || controle is AutoCompleteBox
        || controle?.FindAncestorOfType<AutoCompleteBox>() is not null;

    private bool PodeAplicarAgora() =>
        !_aplicandoCelula
        && DataContext is VendaViewModel vm
        && vm.InteracaoVendaHabilitada
        && DialogoModal.Livre(this);

    private CelulaEmEspera? TomarCelulaEmEspera()
    {
        var espera = _celulaEmEspera;
        _celulaEmEspera = null;
        return espera;
    }

    private void AoEntrarNaCelula(object? remetente, RoutedEventArgs e)
    {
        if (remetente is not TextBox celula || celula.DataContext is not LinhaItem linha)
        {
            return;
        }

        if (DataContext is VendaViewModel vm)
        {
            vm.CelulaDaGradeEmFoco = true;
        }

        // Entering a cell also selects its line, so the selection follows the keyboard.
        ListaItens.SelectedItem = linha;
    }

    /// <summary>
    /// O foco mudou com uma célula em espera. De volta à mesma célula, o texto
    /// digitado volta com ela; num botão, espera-se o clique; em outro lugar,
    /// a espera se confirma.
    /// </summary>
    private async void AoFocarNaJanela(object? remetente, FocusChangedEventArgs e)
    {
        var espera = _celulaEmEspera;
        // Focus moving to a popup or to another top-level window leaves the pending cell
        // untouched.
        if (espera is null || e.Source is not Control destino || ForaDaJanela(destino))
        {
            return;
        }

        if (destino is TextBox campo
            && destino.DataContext is LinhaItem linha
            && EhCelula(campo)
            && ReferenceEquals(linha, espera.Linha)
            && EhDesconto(campo) == espera.Desconto)
        {
            // The pending state is cleared before the text is restored, so going back to the same
            // cell ends the wait instead of confirming it.
            _celulaEmEspera = null;
            if ((campo.Text ?? "") != espera.Texto)
            {
                campo.SetCurrentValue(TextBox.TextProperty, espera.Texto);
            }
            return;
        }

        if (destino is Button)
        {
            // Focus moving to a button does not confirm the pending cell yet. The pointer release
            // confirms it, so the button's own action still runs first.
            _celulaEmEspera = espera with { AguardandoClique = true };
            return;
        }

        // If the value cannot be applied now (already applying, interaction disabled or a modal
        // open), the pending cell is kept for a later focus change.
        if (!PodeAplicarAgora())
        {
            return;
        }

        // The pending cell is taken before the await, so it cannot be confirmed twice.
        _celulaEmEspera = null;
        await ConfirmarEsperaAsync(espera, destino);
    }

    /// <summary>
    /// Soltou o ponteiro com uma célula aguardando o clique: confirma-se depois
    /// que o clique do botão tiver passado.
    /// </summary>
    private void AoSoltarNaJanela(object? remetente, PointerReleasedEventArgs e)
    {
        var espera = _celulaEmEspera;
        if (espera is null || !espera.AguardandoClique)
        {
            return;
        }

        // This is posted to the dispatcher so the confirmation runs after the button's Click has
        // been handled. The state is read again inside, because the pending cell may have been
        // taken or changed meanwhile.
        Dispatcher.UIThread.Post(async () =>
        {
            var atual = _celulaEmEspera;
            if (atual is null || !atual.AguardandoClique || !PodeAplicarAgora())
            {
                return;
            }

            // The pending cell is cleared as it is taken, so only one confirmation runs.
            var tomada = TomarCelulaEmEspera();
            if (tomada is not null)
            {
                await ConfirmarEsperaAsync(tomada, FocusManager?.GetFocusedElement() as Control);
            }
        });
    }

    /// <summary>
    /// Esc desfaz; Enter e seta para cima saem para a entrada padrão; seta para
    /// baixo vai à linha de baixo; Tab vai da quantidade ao desconto e
    /// Shift+Tab do desconto à quantidade.
    /// </summary>
    private bool TratarTeclaDaCelula(TextBox celula, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                // While a value is being applied, Esc is swallowed without undoing, so the cell's
                // text is not reset under an apply in progress.
                if (_aplicandoCelula)
                {
                    return true;
                }
                Desfazer(celula);
                FocarPadraoDaVenda();
                return true;
            case Key.Enter:
            case Key.Up:
                e.Handled = true;
                SairDaCelula(celula, DestinoDaCelula.Padrao);
                return true;
            case Key.Down:
                e.Handled = true;
                SairDaCelula(celula, DestinoDaCelula.LinhaDeBaixo);
                return true;
            case Key.Tab:
                e.Handled = true;
                var paraTras = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                // Tab goes from quantity to discount and from discount to the default entry.
                // Shift+Tab goes from discount to quantity and from quantity to the default entry.
                var destino = EhDesconto(celula)
                    ? (paraTras ? DestinoDaCelula.Quantidade : DestinoDaCelula.Padrao)
                    : (paraTras ? DestinoDaCelula.Padrao : DestinoDaCelula.Desconto);
                SairDaCelula(celula, destino);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A célula sai aplicando a própria pendência e segue para o destino. Se
    /// a aplicação falha, vai para a entrada padrão da venda.
    /// </summary>
    private async void SairDaCelula(TextBox celula, DestinoDaCelula destino)
    {
        if (_aplicandoCelula || celula.DataContext is not LinhaItem linha)
        {
            return;
        }

        var desconto = EhDesconto(celula);
        // Lido antes do AplicarTextoAsync, que pode mudar o texto da célula.
        var continua = CelulaPendente(celula);

        // Only a cell whose text differs from the line's value is applied. If applying fails,
        // focus goes to the default entry instead of the requested destination.
        if (continua && !await AplicarTextoAsync(linha.Numero, desconto, celula.Text ?? "", celula))
        {
            FocarPadraoDaVenda();
            return;
        }

        switch (destino)
        {
            case DestinoDaCelula.Quantidade:
                FocarCelula(linha.Numero, false);
                break;
            case DestinoDaCelula.Desconto:
                FocarCelula(linha.Numero, true);
                break;
            // Na linha de baixo, a mesma coluna em que se estava.
            case DestinoDaCelula.LinhaDeBaixo:
                FocarCelula(NumeroDaLinhaDeBaixo(linha.Numero), desconto);
                break;
            default:
                FocarPadraoDaVenda();
                break;
        }
    }

    /// <summary>
    /// O número da linha abaixo; na última linha, a própria.
    /// </summary>
    private int NumeroDaLinhaDeBaixo(int numero)
    {
        if (DataContext is not VendaViewModel vm)
        {
            return numero;
        }

        // The loop stops one item early so that i + 1 is always a valid index. A number not found,
        // or found on the last line, falls through to the number itself.
        for (var i = 0; i < vm.Linhas.Count - 1; i++)
        {
            if (vm.Linhas[i].Numero == numero)
            {
                return vm.Linhas[i + 1].Numero;
            }
        }

        return numero;
    }
}
