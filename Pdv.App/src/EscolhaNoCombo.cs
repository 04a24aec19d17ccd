using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace Pdv.App;

/// <summary>
/// As regras comuns dos AutoCompleteBox das telas: o que conta como escolha, que busca chegou
/// tarde, como fechar a lista sem escolher. Só membros estáticos; é abstrata para que a cópia
/// aninhada em ImportarConsignadoWindow herde estes membros.
/// </summary>
public abstract class EscolhaNoCombo
{
    private sealed class Estado
    {
        public Func<object?, string?>? NomeDoItem;
        public bool Guardada;
        public object? Item;
        public string? Texto;
    }

    private static readonly ConditionalWeakTable<AutoCompleteBox, Estado> Estados = new();

    private static bool _toqueInstalado;

    /// <summary>
    /// No toque (tela touch), o item tocado na lista é a escolha e a lista fecha, como no clique.
    /// </summary>
    public static void FecharListaNoToque()
    {
        if (_toqueInstalado) return;
        _toqueInstalado = true;
        InputElement.PointerReleasedEvent.AddClassHandler<AutoCompleteBox>((campo, e) =>
        {
            if (e.Pointer.Type != PointerType.Touch || !campo.IsDropDownOpen) return;
            if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true) is not { } linha) return;
            campo.SelectedItem = linha.DataContext;
            campo.IsDropDownOpen = false;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// O texto é só o eco do item escolhido, escrito pelo combo com a lista fechada: não é
    /// uma busca nova.
    /// </summary>
    public static bool EcoDaEscolha(string? texto, string? escolhido, bool listaAberta) =>
        !listaAberta && escolhido != null && string.Equals(texto ?? "", escolhido, StringComparison.Ordinal);

    /// <summary>Durante a busca o texto mudou ou um item foi escolhido: o resultado é velho.</summary>
    public static bool BuscaChegouDepois(string? texto, string? textoAtual, object? selecionado) =>
        selecionado != null || !string.Equals(texto ?? "", textoAtual ?? "", StringComparison.Ordinal);

    /// <summary>O item ainda selecionado e o texto ainda é o dele.</summary>
    public static bool EscolhaIntacta(object? selecionado, string? texto) =>
        selecionado != null && string.Equals(selecionado.ToString(), texto ?? "", StringComparison.Ordinal);

    /// <summary>
    /// Guarda o item e o texto do campo quando a lista abre, para <see cref="FecharSemEscolher"/>
    /// devolvê-los; <paramref name="nomeDoItem"/> dá o texto de um item (sem ele, ToString).
    /// </summary>
    public static void GuardarEscolhaAoAbrir(AutoCompleteBox campo, Func<object?, string?>? nomeDoItem = null)
    {
        var estado = Estados.GetValue(campo, _ => new Estado());
        estado.NomeDoItem = nomeDoItem;
        campo.DropDownOpened += (_, _) =>
        {
            estado.Guardada = true;
            estado.Item = campo.SelectedItem;
            estado.Texto = campo.Text;
        };
    }

    /// <summary>Fecha a lista desfazendo o que a navegação nela marcou.</summary>
    public static void FecharSemEscolher(AutoCompleteBox campo)
    {
        if (!campo.IsDropDownOpen) return;
        if (Estados.TryGetValue(campo, out var estado) && estado.Guardada)
        {
            campo.SelectedItem = estado.Item;
            campo.Text = estado.Texto;
        }
        else
        {
            campo.SelectedItem = null;
            campo.Text = campo.SearchText;
        }
        campo.IsDropDownOpen = false;
    }

    /// <summary>Esquece a escolha guardada; a próxima abertura da lista guarda de novo.</summary>
    public static void LimparHistorico(AutoCompleteBox campo)
    {
        if (Estados.TryGetValue(campo, out var estado))
            estado.Guardada = false;
    }

    /// <summary>O foco está dentro da lista de sugestões (que fica fora da árvore do campo).</summary>
    public static bool FocoNaLista(AutoCompleteBox campo) =>
        campo.GetVisualDescendants().OfType<Popup>().Any(p => p.IsOpen && p.Child?.IsKeyboardFocusWithin == true);

    /// <summary>Há item selecionado e o texto é o dele.</summary>
    public static bool FoiEscolha(AutoCompleteBox campo, string? texto) =>
        campo.SelectedItem is { } item && Igual(TextoDoItem(campo, item), texto);

    public static bool NaoEstaSelecionado(AutoCompleteBox campo, string? texto) => !FoiEscolha(campo, texto);

    /// <summary>O texto é o de uma sugestão da lista que o combo ainda não selecionou.</summary>
    public static bool TextoAutomatico(AutoCompleteBox campo, string? texto) =>
        !FoiEscolha(campo, texto) && ItemPara(campo, texto) != null;

    /// <summary>O texto que fica no campo: o do item escolhido, ou o digitado.</summary>
    public static string TextoConsolidado(AutoCompleteBox campo, string? texto) =>
        campo.SelectedItem is { } item ? TextoDoItem(campo, item) : texto ?? "";

    /// <summary>A sugestão cujo texto é <paramref name="texto"/>; <c>null</c> se nenhuma.</summary>
    public static object? ItemPara(AutoCompleteBox campo, string? texto) =>
        Sugestoes(campo).FirstOrDefault(item => Igual(TextoDoItem(campo, item), texto));

    /// <summary>O texto da primeira sugestão que começa com <paramref name="texto"/>; "" se nenhuma.</summary>
    public static string MelhorSugestao(AutoCompleteBox campo, string? texto)
    {
        var inicio = (texto ?? "").Trim();
        return Sugestoes(campo).Select(item => TextoDoItem(campo, item))
            .FirstOrDefault(nome => nome.StartsWith(inicio, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>
    /// Fecha a lista depois de uma escolha aceita; <c>true</c> quando o foco ainda está no campo
    /// (ou na lista) e pode seguir para o próximo.
    /// </summary>
    public static bool Recolher(AutoCompleteBox campo, string? texto)
    {
        bool comFoco = campo.IsKeyboardFocusWithin || FocoNaLista(campo);
        campo.IsDropDownOpen = false;
        if (campo.SelectedItem != null)
            campo.Text = TextoConsolidado(campo, texto);
        return comFoco;
    }

    /// <summary>A lista como o combo a mostra (filtrada), ou tudo o que ele recebeu.</summary>
    private static IEnumerable<object> Sugestoes(AutoCompleteBox campo) =>
        campo.FilteredItemsSource ?? (campo.ItemsSource ?? Array.Empty<object>()).Cast<object>();

    private static string TextoDoItem(AutoCompleteBox campo, object item) =>
        (Estados.TryGetValue(campo, out var estado) ? estado.NomeDoItem?.Invoke(item) : null) ?? item.ToString() ?? "";

    private static bool Igual(string a, string? b) =>
        string.Equals(a.Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>As sugestões que a lista do AutoCompleteBox mostra, já filtradas pelo texto.</summary>
public static class ListaDoCombo
{
    extension(AutoCompleteBox campo)
    {
        /// <summary><c>null</c> antes de o combo montar a lista.</summary>
        public IEnumerable<object>? FilteredItemsSource =>
            (campo.GetVisualDescendants().OfType<Popup>().FirstOrDefault()?.Child as ILogical)?
                .GetSelfAndLogicalDescendants().OfType<SelectingItemsControl>().FirstOrDefault()?.ItemsSource?.Cast<object>();
    }
}
