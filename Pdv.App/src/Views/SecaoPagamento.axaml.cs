using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Secao do tablero: forma de pagamento com entrada, parcela, vencimento e lista-resumo.
/// </summary>
public partial class SecaoPagamento : UserControl
{
    bool _estreita;

    /// <summary>Modo estreito: oculta a coluna de dias da grade de formas.</summary>
    public void AplicarEstreita(bool estreita)
    {
        // The field is set before the loop because AtualizarColunasForma reads it.
        _estreita = estreita;
        Classes.Set("estreita", estreita);
        // Grids already loaded do not raise Loaded again, so they are updated here; grids loaded
        // later read _estreita in AoCarregarColunasForma.
        foreach (var grade in this.GetVisualDescendants().OfType<Grid>()
                     .Where(g => g.Classes.Contains("colunasForma")))
            AtualizarColunasForma(grade);
    }

    void AoCarregarColunasForma(object? sender, RoutedEventArgs e)
    {
        if (sender is Grid grade) AtualizarColunasForma(grade);
    }

    void AtualizarColunasForma(Grid grade)
    {
        // Rebuilding the definitions keeps the header grid and every row grid aligned; a zero
        // width hides the DIAS column alongside the "estreita" style.
        grade.ColumnDefinitions = new ColumnDefinitions(_estreita
            ? "0,*,64,74,20"
            : "32,*,64,74,20");
    }
    PagamentoSecaoViewModel? Vm => DataContext as PagamentoSecaoViewModel;

    /// <summary>Pede a inclusão da forma digitada.</summary>
    public event Func<Task>? PediuIncluir;

    public event Action<FormaGradeItem>? PediuRemoverForma;

    public event Action<FormaGradeItem>? FormaEditada;

    /// <summary>Enter no campo FORMA vazio: confirmar o tablero.</summary>
    public event Func<Task>? PediuConfirmar;

    /// <summary>Seta para cima no campo FORMA: volta para o campo anterior do tablero.</summary>
    public event Action? PediuVoltarCampo;

    /// <summary>Controles focáveis desta seção na ordem de Tab (tablero reconstrói a volta).</summary>
    public Control[] ControlesNaOrdemTab =>
        [CampoForma, CampoValRecebido, CampoParcelas, CampoVencimento, BotaoIncluirForma];

    public SecaoPagamento()
    {
        InitializeComponent(true);
        CampoForma.KeyDown += async (_, e) =>
        {
            if (Vm is not { Habilitado: true }) return;
            // Enter com o combo aberto só escolhe o item; quem confirma ou avança é o Enter
            // com o combo fechado.
            if (e.Key == Key.Enter && !CampoForma.IsDropDownOpen)
            {
                e.Handled = true;
                // With nothing chosen and no text, Enter confirms the whole tablero instead of
                // moving on; whitespace-only text counts as empty.
                if (CampoForma.SelectedItem is null
                    && string.IsNullOrWhiteSpace(CampoForma.Text))
                    await (PediuConfirmar?.Invoke() ?? Task.CompletedTask);
                else FocarValor();
            }
            else if (e.Key == Key.Up && !CampoForma.IsDropDownOpen)
            {
                e.Handled = true;
                PediuVoltarCampo?.Invoke();
            }
        };

        // Closing the dropdown also fires on Esc and on focus loss; only a close with an item
        // chosen while focus is still in the field or its list moves on to VALOR.
        CampoForma.DropDownClosed += (_, _) =>
        {
            // Esc fechando o dropdown não cai em FocarValor.
            if (_fechandoComEsc) return;
            // Deferred so SelectedItem and keyboard focus reflect the finished selection before
            // they are checked.
            Dispatcher.UIThread.Post(() =>
            {
                // Só cai no VALOR quando a forma foi escolhida na lista.
                if (Vm is { Habilitado: true } && CampoForma.SelectedItem is not null
                    && (CampoForma.IsKeyboardFocusWithin || EscolhaNoCombo.FocoNaLista(CampoForma)))
                    FocarValor();
            }, DispatcherPriority.Background);
        };

        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoForma);
        CampoForma.TextChanged += (_, _) =>
        {
            // Clearing the text does not always clear the view model's selection, so it is reset
            // here; the view model is only written when it still holds a value.
            if (string.IsNullOrWhiteSpace(CampoForma.Text) && CampoForma.SelectedItem is null
                && Vm?.FormaSelecionada is not null)
                Vm.FormaSelecionada = null;
        };
        // Esc é tratado no túnel, antes do próprio AutoCompleteBox.
        CampoForma.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && TratarEsc()) e.Handled = true;
        }, RoutingStrategies.Tunnel);

        CampoValRecebido.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                FocarForma();
            }
        };
        CampoParcelas.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                FocarValor();
            }
        };
        CampoVencimento.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                FocarParcelas();
            }
        };
    }

    /// <summary>Dropdown do campo FORMA aberto.</summary>
    public bool CombosAbertos => CampoForma.IsDropDownOpen;

    /// <summary>Esc no campo de forma de pagamento: dropdown aberto fecha só ele, texto não vazio
    /// limpa o texto, senão não age. Devolve true quando fechou ou limpou.</summary>
    public bool TratarEsc()
    {
        if (CampoForma.IsDropDownOpen)
        {
            // FecharSemEscolher raises DropDownClosed synchronously inside this flag; the finally
            // resets it even if closing throws, otherwise every later close would skip FocarValor.
            _fechandoComEsc = true;
            try { EscolhaNoCombo.FecharSemEscolher(CampoForma); }
            finally { _fechandoComEsc = false; }
            CampoForma.Focus();
            return true;
        }

        // Dropdown fechado: limpa o texto.
        if (CampoForma.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CampoForma.Text))
        {
            LimparForma();
            CampoForma.Focus();
            return true;
        }
        return false;
    }

    // Ligado enquanto o Esc fecha o dropdown, para que DropDownClosed não leve o foco ao VALOR.
    bool _fechandoComEsc;

    public void FocarForma() => CampoForma.Focus(NavigationMethod.Tab);

    public void FocarValor()
    {
        CampoValRecebido.Focus();
        CampoValRecebido.SelectAll();
    }

    public void FocarParcelas()
    {
        CampoParcelas.Focus();
        CampoParcelas.SelectAll();
    }

    public void FocarVencimento()
    {
        CampoVencimento.Focus();
        CampoVencimento.SelectAll();
    }

    public void LimparForma() { CampoForma.SelectedItem = null; CampoForma.Text = ""; }

    // Enter nos campos de valor/parcela/vencimento inclui a forma.
    async void AoTeclarNoValor(object? sender, KeyEventArgs e)
    {
        // Shared by the value, installments and due-date fields, so Enter in any of them adds the
        // payment.
        if (e.Key != Key.Enter || Vm is not { Habilitado: true }) return;
        e.Handled = true;
        await (PediuIncluir?.Invoke() ?? Task.CompletedTask);
    }

    async void AoIncluir(object? sender, RoutedEventArgs e)
    {
        if (Vm is { Habilitado: true })
            await (PediuIncluir?.Invoke() ?? Task.CompletedTask);
    }

    // Botão ✕ no fim da linha do pagamento: pede a remoção da forma.
    void AoRemoverForma(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { Habilitado: true })
            return;

        var item = (sender as Button)?.DataContext as FormaGradeItem;
        if (item is not null)
            PediuRemoverForma?.Invoke(item);
    }

    // Delete na grade (fora das células de edição) remove a forma selecionada.
    void AoTeclarNaGradeInteira(object? sender, KeyEventArgs e)
    {
        // Delete inside an editing cell must delete text, not the row, so events from a TextBox
        // are ignored.
        if (e.Key != Key.Delete
            || Vm is not { Habilitado: true }
            || e.Source is TextBox)
            return;

        if (GradeFormas.SelectedItem is not FormaGradeItem item)
            return;

        e.Handled = true;
        PediuRemoverForma?.Invoke(item);
    }

    // Edição EM LINHA de dias/valor/vencimento: ao sair do campo o tablero recebe o item editado.
    bool _aplicandoForma;

    void AplicarForma(FormaGradeItem item)
    {
        if (_aplicandoForma || Vm is not { Habilitado: true }) return;
        _aplicandoForma = true;
        try { FormaEditada?.Invoke(item); } finally { _aplicandoForma = false; }
    }

    void AoEditarForma(object? sender, RoutedEventArgs e)
    {
        var item = (sender as TextBox)?.DataContext as FormaGradeItem;
        if (item is not null) AplicarForma(item);
    }

    // Enter numa célula aplica a edição e devolve o foco à mesma célula da linha que ficar
    // no mesmo índice (a grade pode ter sido reordenada).
    void AoTeclarNaGrade(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var caixa = sender as TextBox;
        if (caixa?.DataContext is not FormaGradeItem item) return;

        // The index is read before AplicarForma because the handler may reorder Formas; focus then
        // goes to whatever row now sits at that index, not to the edited item.
        var indice = Vm?.Formas.IndexOf(item) ?? -1;
        AplicarForma(item);
        FocarCelulaDaGrade(indice, caixa!.Tag as string);
    }

    /// <summary>Devolve o foco no mesmo campo da linha que ficou no mesmo ÍNDICE da antiga
    /// (pós-reordenação, é a linha seguinte). Posts ao dispatcher: os containers da grade
    /// precisam ter sido renderizados com a reordenação.</summary>
    void FocarCelulaDaGrade(int indice, string? tag)
    {
        if (indice < 0 || tag is null) return;
        // Posted at Background priority so the ListBox has rebuilt its containers after the
        // reorder; ContainerFromIndex right away could return the old row or null.
        Dispatcher.UIThread.Post(() =>
        {
            // The list may have shrunk during the edit, so the index is checked again once the
            // post runs.
            if (indice >= GradeFormas.ItemCount) return;
            var container = GradeFormas.ContainerFromIndex(indice);
            if (container is null) return;
            var celula = container.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(t => Equals(t.Tag, tag));
            celula?.Focus();
            celula?.SelectAll();
        }, DispatcherPriority.Background);
    }

    // Botão de seta ao lado do campo de forma: lista todas as formas.
    void AoListarTodasFormas(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { Habilitado: true })
            return;

        CampoForma.Focus();
        // With text present, clearing it is what reopens the list showing every form
        // (MinimumPrefixLength is 0); with empty text the dropdown is opened directly.
        if (string.IsNullOrEmpty(CampoForma.Text))
            CampoForma.IsDropDownOpen = true;
        else CampoForma.Text = "";
    }
}
