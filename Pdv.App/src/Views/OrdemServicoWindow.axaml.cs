/*
 * Keyboard, focus, resize and close handling for a window whose state lives in the view model
 * `Vm`. Autocomplete fields get their lists from the `Buscar*` delegates through the
 * `Filtrar*Async` methods, and the `Escolher*` methods write each pick back into `Vm`. The
 * `IrPara*` methods name which control takes focus next. Tab, Enter and the shortcut keys are
 * intercepted here to keep a fixed field order. Instance flags shared across handlers
 * (`_cancelandoCombos`, `_listarTodosNaCelula`, `_produtoPreparado`, `_modalAberto`,
 * `_permitirFechar`) hold state between separate events.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace Pdv.App.Views;

public partial class OrdemServicoWindow : Window
{
    /// <summary>
    /// Created once and shared by every instance of the window.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// The order is significant: `AoTeclarTab` passes an index into this array, with 0 for the
    /// first cell and `Length - 1` (4, `detalhe`) for the last.
    /// </summary>
    private static readonly string[] CelulasDaLinha =
        ["quantidadeItem", "unitarioItem", "descontoItem", "responsavelItem", "detalhe"];
    private static readonly string[] CelulasDeTexto = ["quantidadeItem", "unitarioItem", "descontoItem"];

    /// <summary>
    /// Acts only while the box has keyboard focus and its inner TextBox holds the whole text
    /// selected. It then re-creates that selection with the caret at position 0.
    /// </summary>
    private static void ComecoDoNomeAVista(AutoCompleteBox campo)
    {
        if (!campo.IsKeyboardFocusWithin
            || campo.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is not { } texto)
            return;
        var tamanho = texto.Text?.Length ?? 0;
        // The selection may run in either direction, so Min and Max are compared with 0 and the
        // length. For "Ana" with selection 3..0 or 0..3 the method goes on. Empty text or a
        // partial selection leaves things as they are.
        if (tamanho == 0 || Math.Min(texto.SelectionStart, texto.SelectionEnd) != 0
            || Math.Max(texto.SelectionStart, texto.SelectionEnd) != tamanho)
            return;
        // Caret atrás da seleção: no clique o anchor nasce do lado de onde o
        // mouse veio — sobre o nome inteiro isso ancorava o final, e a seta
        // para baixo então pulava do topo para o fim da lista em vez de
        // mexer na entrada. (Caret e seleção de propósito: zerar o
        // SelectionStart deixa um Selection.Start já válido e o requery pula.)
        texto.CaretIndex = 0;
        // With "Ana" this ends as caret 0, SelectionStart 3, SelectionEnd 0: the same span,
        // anchored at the end.
        texto.SelectionStart = tamanho;
        texto.SelectionEnd = 0;
    }

    /// <summary>
    /// This is the unfocused counterpart of `ComecoDoNomeAVista`. It runs only when the box does
    /// not hold focus, and collapses the selection and caret to 0 so the start of the name shows.
    /// </summary>
    private static void MostrarInicioDoNome(AutoCompleteBox campo)
    {
        if (campo.IsKeyboardFocusWithin
            || campo.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is not { } texto)
            return;
        texto.SelectionStart = 0;
        texto.SelectionEnd = 0;
        texto.CaretIndex = 0;
    }

    // Esc e os atalhos da tela fecham as listas de responsável abertas nas
    // células sem escolher nada.
    private bool DesfazerCelulasDeResponsavel(Key tecla)
    {
        // Any other key, or a screen that cannot be edited, returns false so the caller handles
        // the key as usual.
        if (tecla is not (Key.Escape or Key.F2 or Key.F3 or Key.F4 or Key.F6 or Key.F9 or Key.F10)
            || Vm?.PodeEditar != true) return false;
        var salvou = false;
        // `ToList` takes a snapshot, so the loop works on a fixed set while cells are closed and
        // resynced.
        foreach (var celula in CelulasDeResponsavel().ToList())
        {
            // Each responsible cell is expected to have an `ItemOrcamentoTela` as DataContext; the
            // cast throws otherwise.
            var item = (ItemOrcamentoTela)celula.DataContext!;
            // Esc na célula focada com texto diferente do nome da linha também desfaz.
            var digitou = celula.IsKeyboardFocusWithin && (celula.Text ?? "").Trim() != NomeDaLinha(item);
            // A cell with its list closed is skipped, unless this is Esc on the focused cell and
            // the typed text differs from the line's name.
            if (!celula.IsDropDownOpen && !(tecla == Key.Escape && digitou)) continue;
            // The flag is raised only for the length of the close call. The finally block clears
            // it even if the call throws.
            _cancelandoCombos = true;
            try
            {
                EscolhaNoCombo.FecharSemEscolher(celula);
            }
            finally
            {
                _cancelandoCombos = false;
            }
            // The cell is resynced only when the view model decides it should show the line's name
            // again.
            if (OrdemServicoViewModel.CelulaVoltaAoNomeDaLinha(tecla == Key.Escape, item, celula.Text))
                SincronizarResponsavel(celula, item);
            // Every cell handled counts, whether or not it was resynced, so the caller sees the
            // key as consumed.
            salvou = true;
        }
        return salvou;
    }

    // Abre a lista de responsáveis da célula que fica no mesmo painel do botão.
    private void AoListarResponsaveisDaLinha(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // All three must hold: editing is allowed, the button's parent is a Panel, and that panel
        // contains an AutoCompleteBox. The first such box is used.
        if (Vm?.PodeEditar != true
            || (s as Control)?.Parent is not Panel parent
            || parent.Children.OfType<AutoCompleteBox>().FirstOrDefault() is not { } celula)
            return;
        celula.Focus();
        // If the list is already open, the click only moves focus to the cell.
        if (celula.IsDropDownOpen) return;
        // The cell is recorded before the drop-down is opened, so the field is already set when
        // the list opens.
        _listarTodosNaCelula = celula;
        celula.IsDropDownOpen = true;
    }

    /// <summary>
    /// Both helpers delegate to the view model's static rules, so the window and view model compare
    /// names the same way.
    /// </summary>
    private static string NomeDaLinha(ItemOrcamentoTela item) =>
        OrdemServicoViewModel.NomeDoResponsavel(item);

    private static bool MesmoResponsavel(ItemOrcamentoTela item, ResponsavelAmigavel escolhido) =>
        OrdemServicoViewModel.MesmoResponsavel(item, escolhido);

    // Abaixo de 1200 de largura a tela fica estreita e as colunas encolhem.
    private void AoMudarTamanho(object? a, Avalonia.Controls.SizeChangedEventArgs e)
    {
        // The width is stored before any class toggling so other code can read the latest size.
        _largura = e.NewSize.Width;
        Classes.Set("estreita", e.NewSize.Width < 1200);
        // The class is read back and drives the explicit column sizes. For example, width 1100
        // gives body columns "*,240"; width 1300 gives "*,300".
        var estreita = Classes.Contains("estreita");
        GradeCorpo.ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions(estreita ? "*,240" : "*,300");
        GradeEntrada.ColumnDefinitions =
            new Avalonia.Controls.ColumnDefinitions(estreita ? "90,*,56,72,72,88" : "105,*,64,86,86,100");
        // Every Grid under the window that carries the "colunas" class has its columns recomputed
        // for the new width.
        foreach (var grade in this.GetVisualDescendants().OfType<Avalonia.Controls.Grid>()
                     .Where(g => g.Classes.Contains("colunas")))
            AtualizarColunas(grade);
    }

    /// <summary>
    /// With no search delegate attached, the list is empty. Throwing TaskCanceledException ends the
    /// lookup without producing a list.
    /// </summary>
    private async Task<IEnumerable<object>> FiltrarClientesAsync(string texto, CancellationToken _)
    {
        if (BuscarClientes is null) return [];
        var nome = (CampoCliente.SelectedItem as Pdv.App.ViewModels.ClienteAmigavel)?.Nome;
        // Skips the search when the text is just the echo of the name already chosen.
        if (EscolhaNoCombo.EcoDaEscolha(texto, nome, CampoCliente.IsDropDownOpen))
            throw new TaskCanceledException();
        var busca = await BuscarClientes(texto ?? "");
        // The checks run again after the await, because the user may have typed or chosen
        // something while the search ran.
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
            throw new TaskCanceledException();
        return busca;
    }
    /// <summary>
    /// Same flow as the client filter, applied to the responsible field.
    /// </summary>
    private async Task<IEnumerable<object>> FiltrarResponsaveisAsync(string texto, CancellationToken _)
    {
        if (BuscarResponsaveis is null) return [];
        var nome = (CampoResponsavel.SelectedItem as Pdv.App.ViewModels.ResponsavelAmigavel)?.Nome;
        if (EscolhaNoCombo.EcoDaEscolha(texto, nome, CampoResponsavel.IsDropDownOpen))
            throw new TaskCanceledException();
        var busca = await BuscarResponsaveis(texto ?? "");
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoResponsavel.Text, CampoResponsavel.SelectedItem))
            throw new TaskCanceledException();
        return busca;
    }
    /// <summary>
    /// Same flow again, applied to the product field.
    /// </summary>
    private async Task<IEnumerable<object>> FiltrarProdutosAsync(string texto, CancellationToken _)
    {
        if (BuscarProdutos is null) return [];
        var nome = (CampoProduto.SelectedItem as Pdv.App.ViewModels.ProdutoAmigavel)?.Nome;
        if (EscolhaNoCombo.EcoDaEscolha(texto, nome, CampoProduto.IsDropDownOpen))
            throw new TaskCanceledException();
        var busca = await BuscarProdutos(texto ?? "");
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoProduto.Text, CampoProduto.SelectedItem))
            throw new TaskCanceledException(); // resposta velha não passa por cima do que já foi digitado
        return busca;
    }

    // Enter no código processa e avança; Tab com código digitado processa sem avançar.
    private async void AoTeclarNoCodigo(object? a, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            e.Handled = true;
            // The argument tells `ProcessarCodigoAsync` whether to move focus on afterwards: true
            // here, false for Tab and focus loss.
            await ProcessarCodigoAsync(true);
        }
        else if (e.Key == Avalonia.Input.Key.Tab && !string.IsNullOrWhiteSpace(CampoCodigo.Text))
        {
            e.Handled = true;
            await ProcessarCodigoAsync(false);
        }
    }

    /// <summary>
    /// Leaving the field always processes the code without moving focus.
    /// </summary>
    private async void AoSairDoCodigo(object? a, Avalonia.Input.FocusChangedEventArgs b) => await ProcessarCodigoAsync(false);

    // Ao sair dos campos da entrada recalcula o total, salvo com um diálogo aberto.
    private void AoSairDaQuantidade(object? a, Avalonia.Input.FocusChangedEventArgs b)
    {
        // While a dialog is open, focus loss is ignored so no recalculation runs behind it.
        if (_modalAberto) return;
        // A null `Vm` counts as not editable.
        if ((Vm?.PodeEditar ?? false) && Vm.TemProdutoEntrada)
            Vm.RecalcularTotalEntrada();
    }

    private void AoSairDoUnitario(object? a, Avalonia.Input.FocusChangedEventArgs b)
    {
        if (_modalAberto) return;
        if ((Vm?.PodeEditar ?? false) && Vm.TemProdutoEntrada)
            Vm.RecalcularTotalEntrada();
    }

    private void AoMudarContexto(object? a, System.EventArgs b) => LigarErroDaVm();

    private void AoAbrir(object? a, System.EventArgs b) => FocarInicio();

    // Fechar a janela passa pelo Voltar, que decide; travada, a tela não fecha.
    private async void AoFechar(object? a, Avalonia.Controls.WindowClosingEventArgs e)
    {
        // Once `_permitirFechar` is set, the close proceeds untouched.
        if (_permitirFechar) return;
        // Cancel is set before any await, because the closing event reads it as soon as the
        // handler yields.
        e.Cancel = true;
        if (!Travada)
            await Executar(Voltar);
    }

    /// <summary>
    /// The seller field is skipped when it is disabled, and focus goes to the start field instead.
    /// </summary>
    private Avalonia.Controls.Control? VendedorOuInicio() =>
        CampoVendedor.IsEffectivelyEnabled ? CampoVendedor : CampoInicio;

    /// <summary>
    /// Each `Escolher*` method stores the pick and mirrors its text into `Vm`. A null or
    /// other-typed value clears both the pick and the text, and the result is always a completed
    /// true.
    /// </summary>
    private Task<bool> EscolherCliente(object? escolhido)
    {
        Vm!.Cliente = escolhido as Pdv.App.ViewModels.ClienteAmigavel;
        Vm.ClienteTexto = Vm.Cliente?.Nome ?? "";
        return Task.FromResult(true);
    }
    private Avalonia.Controls.Control? IrParaInicio() => CampoInicio;
    private Task<bool> EscolherVendedor(object? escolhido)
    {
        Vm!.VendedorSelecionado = escolhido as Pdv.App.ViewModels.VendedorAmigavel;
        Vm.VendedorTexto = Vm.VendedorSelecionado?.Vendedor.Nome ?? "";
        return Task.FromResult(true);
    }
    private Avalonia.Controls.Control? IrParaResponsavel() => CampoResponsavel;
    private Task<bool> EscolherStatus(object? escolhido)
    {
        Vm!.StatusSelecionado = escolhido as Pdv.App.ViewModels.StatusAmigavel;
        Vm.StatusTexto = Vm.StatusSelecionado?.Descricao ?? "";
        return Task.FromResult(true);
    }
    private Task<bool> EscolherResponsavel(object? escolhido)
    {
        Vm!.Responsavel = escolhido as Pdv.App.ViewModels.ResponsavelAmigavel;
        Vm.ResponsavelTexto = Vm.Responsavel?.Nome ?? "";
        return Task.FromResult(true);
    }

    private Avalonia.Controls.Control? IrParaKm() => CampoKm;
    /// <summary>
    /// A null `Vm` makes the comparison false, so no vehicle counts as chosen.
    /// </summary>
    private bool TemVeiculoEscolhido() => Vm?.CodVeiculoEscolhido > 0;
    private Avalonia.Controls.Control? IrParaObs() => CampoObs;
    private Task<bool> EscolherGarantia(object? escolhido)
    {
        Vm!.TermoGarantia = escolhido as Pdv.App.ViewModels.TermoGarantiaAmigavel;
        Vm.GarantiaTexto = Vm.TermoGarantia?.Descricao ?? "";
        return Task.FromResult(true);
    }

    private Avalonia.Controls.Control? IrParaQtd() => CampoQtd;

    /// <summary>
    /// Returns false when the pick is not a product or no selection delegate is attached.
    /// </summary>
    private async Task<bool> EscolherProduto(object? escolhido)
    {
        if (escolhido is not Pdv.App.ViewModels.ProdutoAmigavel produto || SelecionarProduto is null) return false;
        // `SelectionarProduto` runs again only when the product object differs from the last one
        // prepared, or the entry text no longer matches its description. A repeat pick of the same
        // product is accepted without a second call.
        if (!ReferenceEquals(_produtoPreparado, produto.Produto) || Vm!.ProdutoTexto != produto.Produto.Descricao)
        {
            if (!await SelecionarProduto(produto)) return false;
            // The cache is updated only after a successful selection, so a refused product is
            // tried again next time.
            _produtoPreparado = produto.Produto;
        }
        return true;
    }

    private bool PodeEscolherProduto() => Vm?.PodeEditar ?? false;
    private bool PodeEditarCampo() => Vm?.PodeEditar ?? false;

    /// <summary>
    /// The date is parsed from the field on every text change; `LerData` decides what a partial
    /// date yields.
    /// </summary>
    private void AoMudarInicio(object? a, Avalonia.Controls.TextChangedEventArgs b)
    {
        if (Vm is not null)
            Vm.Inicio = LerData(CampoInicio);
    }

    private void AoMudarPrevisao(object? a, Avalonia.Controls.TextChangedEventArgs b)
    {
        if (Vm is not null)
            Vm.Previsao = LerData(CampoPrevisao);
    }

    private Avalonia.Controls.Control? IrParaPrevisao() => CampoPrevisao;
    private Avalonia.Controls.Control? IrParaStatus() => CampoStatus;

    private Avalonia.Controls.Control? IrParaAcessorios() => CampoAcessorios;
    private Avalonia.Controls.Control? IrParaMarca() => CampoMarca;
    private Avalonia.Controls.Control? IrParaModelo() => CampoModelo;
    private Avalonia.Controls.Control? IrParaSerie() => CampoSerie;

    private Avalonia.Controls.Control? IrParaSenha() => CampoSenha;

    private Avalonia.Controls.Control? IrParaAcessoriosPelaSenha() => CampoAcessorios;
    private Avalonia.Controls.Control? IrParaDefeito() => CampoDefeito;

    private Avalonia.Controls.Control? IrParaCodigo() => CampoCodigo;
    private Avalonia.Controls.Control? IrParaObsInterna() => CampoObsInterna;
    private Avalonia.Controls.Control? VoltarAoCodigo() => CampoCodigo;

    // Enter na entrada empurra o foco pelos campos em ordem; no total, inclui o produto.
    private void AoTeclarNaQuantidade(object? a, Avalonia.Input.KeyEventArgs e)
    {
        // Enter walks quantity, then unit price, then total. Each step recalculates before moving
        // on, so the next field shows current numbers.
        if (e.Key != Avalonia.Input.Key.Enter || Vm?.PodeEditar != true) return;
        e.Handled = true;
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoUnitario);
    }
    private void AoTeclarNoUnitario(object? a, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Enter || Vm?.PodeEditar != true) return;
        e.Handled = true;
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoTotal);
    }
    private async void AoTeclarNoTotal(object? a, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Enter || Vm?.PodeEditar != true) return;
        e.Handled = true;
        // Enter on the total adds the entry line.
        await IncluirEntradaAsync(false);
    }

    // Tab e Shift+Tab seguem a ordem da tela; combos e células da grade cuidam
    // do próprio Tab.
    private void AoTeclarTab(object? a, Avalonia.Input.KeyEventArgs e)
    {
        // Tab is left alone while the view model is busy.
        if (e.Key != Avalonia.Input.Key.Tab
            || (Vm?.Ocupado ?? false)) return;
        // `_ordemTab` is searched in order for the first control that contains the focus.
        var dono = _ordemTab.FirstOrDefault(c => c.IsKeyboardFocusWithin);
        if (dono is null || dono is AutoCompleteBox
            || (dono == ListaItens && CelulaDaGradeFocada()))
            return;
        // This defers to `AoTeclarNoCodigo`, which processes the code on Tab.
        if (dono == CampoCodigo && !string.IsNullOrWhiteSpace(CampoCodigo.Text))
            return; // com código digitado o Tab fica com o próprio campo
        e.Handled = true;
        if (dono == ListaItens)
        {
            // Na lista: Shift+Tab vai à última célula do último item; Tab, à
            // primeira célula do item selecionado (ou do primeiro).
            if (Vm?.Itens.Count > 0)
            {
                var desdeoFim = e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift);
                // Shift+Tab targets `Itens[^1]`, the last item. Tab targets the selected item, or
                // the first when none is selected.
                var alvo = desdeoFim ? Vm.Itens[^1] : Vm.ItemSelecionado ?? Vm.Itens[0];
                FocarCelula(alvo, desdeoFim ? CelulasDaLinha.Length - 1 : 0);
                return;
            }
        }
        // With an empty list, or any other owner, focus moves to the next or previous control in
        // the screen order. Shift picks the direction.
        FocarSelecionando(ProximoTab(dono, e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift)));
    }
}
