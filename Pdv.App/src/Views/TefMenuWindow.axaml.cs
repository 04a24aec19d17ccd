using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Pdv.Tef;

namespace Pdv.App.Views;

/// <summary>
/// Janela de escolha do SiTEF: lista de opções (o título fica em cima) com Cancelar e Confirmar
/// embaixo. "Confirmar" devolve o item marcado; "Cancelar" — ou fechar a janela — devolve <c>null</c>,
/// que vira <see cref="EscolhaMenuTef.Cancelou"/>.
/// </summary>
public partial class TefMenuWindow : Window
{
    /// <summary>Acima desta quantidade de opções, os menus do SiTef vão para duas colunas.</summary>
    internal const int OpcoesNumaColuna = 9;

    // Largura e altura máxima da lista quando as opções vão para duas colunas.
    internal const double LarguraEmDuasColunas = 840;
    internal const double AlturaMaximaEmDuasColunas = 480;
    private bool _teclasDeAtalho;
    private IReadOnlyList<string> _opcoes = Array.Empty<string>();

    /// <summary>
    /// As setas são tratadas pela própria janela (menus do SiTef), e não pelo ListBox.
    /// </summary>
    private bool _setasPelaJanela;

    /// <summary>Itens de cada coluna: o passo das setas ←/→.</summary>
    private int _linhasPorColuna;

    /// <summary>As opções estão dispostas em duas colunas.</summary>
    private bool _emDuasColunas;

    public TefMenuWindow()
    {
        InitializeComponent();
        Opened += AoAbrir;
        Lista.DoubleTapped += AoDuploClique;
        // Tunnel lets the window see keys before the focused ListBox does. Without it, Enter,
        // Escape and the arrows would be consumed by the list first.
        AddHandler(KeyDownEvent, AoTeclar, RoutingStrategies.Tunnel);
    }

    public static async Task<int> EscolherAsync(
        Window dono, string titulo, IReadOnlyList<string> opcoes, int itemInicial, bool teclasDeAtalho)
    {
        var escolha = await MostrarAsync(dono, titulo, opcoes, itemInicial, teclasDeAtalho, false, false);
        // Anything other than a normal choice, such as a cancel or a back, is reported as -1.
        return escolha.Desfecho == DesfechoTelaTef.Respondeu ? escolha.Indice : -1;
    }

    public static Task<EscolhaMenuTef> EscolherComVoltarAsync(
        Window dono, string titulo, IReadOnlyList<string> opcoes, int itemInicial, bool teclasDeAtalho, bool permiteVoltar) =>
        MostrarAsync(dono, titulo, opcoes, itemInicial, teclasDeAtalho, permiteVoltar, true);

    private static async Task<EscolhaMenuTef> MostrarAsync(
        Window dono, string titulo, IReadOnlyList<string> opcoes, int itemInicial, bool teclasDeAtalho, bool permiteVoltar, bool menuDoSiTef)
    {
        // An empty list is not shown at all and counts as a cancel.
        if (opcoes.Count == 0) return EscolhaMenuTef.Cancelou;

        var janela = Criar(titulo, opcoes, itemInicial, teclasDeAtalho, permiteVoltar, menuDoSiTef);
        var escolha = await DialogoModal.MostrarAsync<EscolhaMenuTef?>(janela, dono);
        // A null result, from Escape, Cancelar or closing the window, becomes Cancelou.
        return escolha ?? EscolhaMenuTef.Cancelou;
    }

    /// <param name="titulo">Descrição da janela ("SELECIONE A ADMINISTRADORA")</param>
    /// <param name="opcoes">Itens do ListBox, já formatados pelo chamador</param>
    /// <param name="itemInicial">Índice marcado ao abrir</param>
    /// <param name="teclasDeAtalho">Os dígitos escolhem pela numeração "n - " da opção</param>
    internal static TefMenuWindow Criar(string titulo, IReadOnlyList<string> opcoes, int itemInicial, bool teclasDeAtalho, bool permiteVoltar, bool menuDoSiTef)
    {
        var janela = new TefMenuWindow { _teclasDeAtalho = teclasDeAtalho, _opcoes = opcoes };
        janela.Titulo.Text = titulo;
        janela.Titulo.IsVisible = titulo.Length > 0;
        janela.BotaoVoltar.IsVisible = permiteVoltar;
        if (menuDoSiTef)
        {
            // Sem recorte: a frase inteira, quebrando linha.
            janela.Lista.ItemTemplate = new FuncDataTemplate<string>(
                (texto, _) => new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap });

            janela._setasPelaJanela = true;
            // With a single column the step equals the whole count, so ← and → always land outside
            // the list and the selection stays where it is.
            janela._linhasPorColuna = opcoes.Count;
            if (opcoes.Count > OpcoesNumaColuna)
            {
                // Muitas opções: duas colunas, janela mais larga e lista com altura limitada.
                janela._emDuasColunas = true;
                // Rounding up puts the odd item in the first column, so the ← and → arrows step by
                // this count. For example, 11 options give 6 rows, the left column holds 0..5 and
                // the right holds 6..10.
                janela._linhasPorColuna = (opcoes.Count + 1) / 2;
                janela.Width = LarguraEmDuasColunas;
                janela.Lista.MaxHeight = AlturaMaximaEmDuasColunas;
                janela.Lista.ItemsPanel = new FuncTemplate<Panel>(() => new ColunasMenuTef { Colunas = 2 });
            }
        }
        janela.Lista.ItemsSource = opcoes;
        // The clamp keeps an out-of-range initial index on a valid item. The count is never zero
        // here because MostrarAsync returns early on an empty list.
        janela.Lista.SelectedIndex = Math.Clamp(itemInicial, 0, opcoes.Count - 1);
        return janela;
    }

    internal bool EmDuasColunas => _emDuasColunas;

    private void AoAbrir(object? remetente, EventArgs e)
    {
        // O foco vai para a lista depois que a janela termina de abrir.
        Avalonia.Threading.Dispatcher.UIThread.Post(FocarLista);
    }

    private void FocarLista()
    {
        Activate();
        Lista.Focus();
        if (Lista.SelectedItem is not null)
            Lista.ScrollIntoView(Lista.SelectedItem);
    }

    private void AoTeclar(object? remetente, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(null);
            return;
        }

        // Enter ou espaço com o foco no botão Voltar acionam o voltar.
        if (e.Key is Key.Enter or Key.Space && VoltarComFoco)
        {
            e.Handled = true;
            Close(EscolhaMenuTef.Voltou);
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Confirmar();
            return;
        }

        if (_setasPelaJanela && Mover(e.Key))
        {
            e.Handled = true;
            // After an arrow key, focus leaves Voltar and goes back to the list, so a later Enter
            // confirms the option.
            if (VoltarComFoco)
                FocarOpcaoMarcada();
            return;
        }

        if (!_teclasDeAtalho) return;

        int digito = Digito(e.Key);
        if (digito < 0) return;

        // Shortcuts match only options that start exactly with "n - ", such as "3 - CREDITO". With
        // duplicate prefixes the first one wins, and a digit with no match falls through to normal
        // handling.
        string prefixo = digito.ToString(CultureInfo.InvariantCulture) + " - ";
        for (int i = 0; i < _opcoes.Count; i++)
            if (_opcoes[i].StartsWith(prefixo, StringComparison.Ordinal))
            {
                e.Handled = true;
                Close(EscolhaMenuTef.Escolheu(i));
                return;
            }
    }

    /// <summary>
    /// ↑/↓ percorrem a lista; ←/→ pulam uma coluna inteira (com uma coluna só, ficam no lugar).
    /// Devolve <c>false</c> quando a tecla não é seta.
    /// </summary>
    private bool Mover(Key tecla)
    {
        // With nothing selected (-1), the arrows count from the first item, so ↓ goes to 1.
        int atual = Math.Max(Lista.SelectedIndex, 0);
        int proximo = tecla switch
        {
            Key.Up => atual - 1,
            Key.Down => atual + 1,
            Key.Left => atual - _linhasPorColuna,
            Key.Right => atual + _linhasPorColuna,
            _ => int.MinValue,
        };
        if (proximo == int.MinValue) return false;

        // A move that would leave the list is swallowed and the key still counts as handled. This
        // keeps the ListBox from also moving, and there is no wrap-around.
        if (proximo >= 0 && proximo < _opcoes.Count)
            Lista.SelectedIndex = proximo;

        return true;
    }

    /// <summary>Dígito do atalho por número: a linha de cima (<c>D0</c>..<c>D9</c>) ou o teclado numérico.</summary>
    private static int Digito(Key tecla)
    {
        if (tecla >= Key.D0 && tecla <= Key.D9) return tecla - Key.D0;
        if (tecla >= Key.NumPad0 && tecla <= Key.NumPad9) return tecla - Key.NumPad0;
        return -1;
    }

    /// <summary>O botão Voltar está visível e com o foco.</summary>
    private bool VoltarComFoco =>
        BotaoVoltar.IsVisible && BotaoVoltar.IsFocused;

    private void FocarOpcaoMarcada()
    {
        var container = Lista.ContainerFromIndex(Lista.SelectedIndex);
        // First try the item container, which may not exist if it is virtualized or not yet laid
        // out. Then fall back to the list, then to the window.
        if (container is not null && container.Focus(NavigationMethod.Directional))
            return;

        if (!Lista.Focus())
            Focus();
    }

    private void AoDuploClique(object? remetente, TappedEventArgs e)
    {
        if (!_setasPelaJanela)
        {
            Confirmar();
            return;
        }

        // Só no toque dentro de um item.
        if (e.Source is not Visual origem || origem.FindAncestorOfType<ListBoxItem>(includeSelf: true) is null)
            return;

        e.Handled = true;
        Confirmar();
    }

    private void AoConfirmar(object? remetente, RoutedEventArgs e) => Confirmar();

    private void AoCancelar(object? remetente, RoutedEventArgs e) => Close(null);

    private void AoVoltar(object? remetente, RoutedEventArgs e)
    {
        // This guard ignores Voltar unless the button is shown.
        if (BotaoVoltar.IsVisible)
            Close(EscolhaMenuTef.Voltou);
    }

    private void Confirmar()
    {
        // The bounds check prevents confirming when nothing is selected.
        if (Lista.SelectedIndex >= 0 && Lista.SelectedIndex < _opcoes.Count)
            Close(EscolhaMenuTef.Escolheu(Lista.SelectedIndex));
    }
}
