/*
 * Keyboard navigation and inline editing for the consignment screen. It wires the client, seller
 * and product autocomplete boxes, the date fields, the entry fields (quantity, unit price, total),
 * a fixed Tab order and the editable cells of the item grid. Edits, lookups, inclusions and saves
 * go through the Editar, BuscarCodigo, SelecionarProduto, Incluir and Salvar delegates and the
 * view model, and focus then moves according to the result or the exact error text. The flags
 * _editandoCelulas, _incluindoEntrada, _processandoCodigo and, in each combo, agendada stop
 * handlers from re-entering while an await is pending. Many focus moves are posted at Background
 * priority so they run after the grid or box has settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ConsignadoWindow : Window
{
    /// <summary>
    /// Dates are parsed and formatted with this culture so that day/month order is the same in
    /// LerData and DefinirDatas.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// CSS classes of the editable cells of a grid row, left to right; an index into this array is
    /// the cell position used by Tab navigation, FocarCelula and error refocusing.
    /// </summary>
    private static readonly string[] CelulasDaLinha = ["quantidadeItem", "quantidadeDevolvida", "descontoItem"];

    /// <summary>
    /// Commits a grid cell's text. It does nothing while a modal is open, when the sender is not a
    /// TextBox bound to an ItemOrcamentoTela, or when this box is already being committed, since
    /// the await below lets key and focus events fire again.
    /// </summary>
    private async Task EditarCampo(object? s, string campoDaCelula)
    {
        if (_modalAberto || s is not TextBox campo || campo.DataContext is not ItemOrcamentoTela item ||
            _editandoCelulas.Contains(campo))
            return;

        // When editing is not allowed, the typed text is discarded by rewriting the cell from the
        // item.
        if (Vm?.PodeEditar != true)
        {
            campo.Text = TextoDaCelula(item, campoDaCelula);
            return;
        }

        // The box is marked before the await and unmarked in finally, so a throwing edit does not
        // leave it blocked.
        _editandoCelulas.Add(campo);

        try
        {
            // Unchanged text skips the edit, so moving through a cell without typing triggers
            // nothing.
            if (campo.Text == TextoDaCelula(item, campoDaCelula))
                return;

            await Executar(() => Editar?.Invoke(item, campo.Text ?? "", campoDaCelula) ?? Task.CompletedTask);
            // The cell is rewritten from the item, so a rejected or reformatted value shows what
            // the item actually holds.
            campo.Text = TextoDaCelula(item, campoDaCelula);
        }
        finally
        {
            _editandoCelulas.Remove(campo);
        }
    }

    /// <summary>
    /// Any class other than the two named ones maps to quantity, the same fallback as
    /// CelulasDaLinha[0].
    /// </summary>
    private static string TextoDaCelula(ItemOrcamentoTela item, string campoDaCelula) => campoDaCelula switch
    {
        "descontoItem" => item.DescontoItemTexto,
        "quantidadeDevolvida" => item.QtdDevolvidaTexto,
        _ => item.QuantidadeTexto
    };

    /// <summary>
    /// Leaving the total field recomputes the unit price from it, unless a modal is open or editing
    /// is off.
    /// </summary>
    private void AoSairTotal(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!_modalAberto)
            if (Vm?.PodeEditar == true) Vm.RecalcularUnitarioEntrada(true);
    }

private void ConfigurarNavegacao()
{
    // The client callback always accepts; a selection that is not a ClienteAmigavel clears the
    // client and its text. With opcional, an empty box can be left.
    ConfigurarCombo(CampoCliente, CampoVendedor, async escolhido =>
    {
        Vm!.Cliente = escolhido as ClienteAmigavel;
        Vm.ClienteTexto = Vm.Cliente?.Nome ?? "";

        return true;
    }, opcional: true);

    // With limparComEsc, Esc marks the next Enter or Tab to be consumed without a lookup (see the
    // cancelando flag in ConfigurarCombo).
    ConfigurarCombo(CampoVendedor, CampoData, async escolhido =>
    {
        Vm!.VendedorSelecionado = escolhido as VendedorAmigavel;
        Vm.VendedorTexto = Vm.VendedorSelecionado?.Vendedor.Nome ?? "";

        return true;
    }, opcional: true, limparComEsc: true);

    // A product is rejected when the choice is not a ProdutoAmigavel or no SelecionarProduto
    // handler is set. SelecionarProduto runs only when the product differs from the last one
    // prepared or the description text changed, so confirming the same product again keeps the
    // entry as typed.
    ConfigurarCombo(CampoProduto, CampoQtd, async escolhido =>
    {
        if (escolhido is not ProdutoAmigavel p || SelecionarProduto == null)
            return false;

        if (_produtoPreparado != p.Produto || Vm!.ProdutoTexto != p.Produto.Descricao)
        {
            if (!await SelecionarProduto(p)) return false;

            _produtoPreparado = p.Produto;
        }

        return true;
    }, limparComEsc: true);

    CalendarioOrcamento.Configurar(BotaoCalendarioData, CalendarioData, CampoData);
    CalendarioOrcamento.Configurar(BotaoCalendarioPrevisao, CalendarioPrevisao, CampoPrevisao);
    // The date masks only accept typing while the consignment is editable.
    CalendarioOrcamento.LigarMascara(CampoData, () => Vm?.PodeEditar == true);
    CalendarioOrcamento.LigarMascara(CampoPrevisao, () => Vm?.PodeEditar == true);
    // Every text change reparses the date; partial or invalid text sets the view model date to
    // null.
    CampoData.TextChanged   += (_, _) => { if (Vm != null) Vm.Data = LerData(CampoData); };
    CampoPrevisao.TextChanged += (_, _) => { if (Vm != null) Vm.Previsao = LerData(CampoPrevisao); };
    // Enter walks Data, Previsão, Obs and then the code field.
    CampoData.KeyDown += (_, e) =>
    {
        if (e.Key != Key.Enter) return;

        e.Handled = true;
        FocarSelecionando(CampoPrevisao);
    };
    CampoPrevisao.KeyDown += (_, e) =>
    {
        if (e.Key != Key.Enter) return;

        e.Handled = true;
        FocarSelecionando(CampoObs);
    };

    // Enter on quantity or unit price recomputes the total before moving on; Enter on the total
    // includes the entry.
    CampoQtd.KeyDown += (_, e) =>
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true) return;

        e.Handled = true;
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoUnitario);
    };

    CampoUnitario.KeyDown += (_, e) =>
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true) return;

        e.Handled = true;
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoTotal);
    };

    CampoTotal.KeyDown += async (_, e) =>
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true) return;

        e.Handled = true;
        await IncluirEntradaAsync();
    };

    // Live recalculation runs only while the field has keyboard focus, so text written back by a
    // recalculation does not trigger another one. Quantity or unit changes recompute the total; a
    // total change recomputes the unit price.
    foreach (var campo in new[] { CampoQtd, CampoUnitario, CampoTotal })
        campo.TextChanged += (_, _) =>
        {
            if (!campo.IsKeyboardFocusWithin || Vm is not { PodeEditar: true, TemProdutoEntrada: true }) return;
            if (campo == CampoQtd) { Vm.QuantidadeEntrada = campo.Text ?? ""; Vm.RecalcularTotalEntrada(); }
            else if (campo == CampoUnitario) { Vm.UnitarioEntrada = campo.Text ?? ""; Vm.RecalcularTotalEntrada(); }
            else { Vm.TotalEntrada = campo.Text ?? ""; Vm.RecalcularUnitarioEntrada(false); }
        };

    CampoObs.KeyDown += (_, e) =>
    {
        if (e.Key != Key.Enter) return;

        e.Handled = true;
        FocarSelecionando(CampoCodigo);
    };

    // Fixed Tab order cycled by ProximoTab; disabled or hidden controls are skipped there.
    _ordemTab =
    [
        BotaoSincronizar,
        BotaoImportar,
        CampoCliente,
        CampoVendedor,
        CampoData,
        CampoPrevisao,
        CampoObs,
        CampoCodigo,
        CampoProduto,
        CampoQtd,
        CampoUnitario,
        CampoTotal,
        BotaoIncluir,
        ListaItens,
        BotaoDevolverPorLeitor,
        BotaoDevolverTudo,
        BotaoVoltar,
        BotaoDesconto,
        BotaoWhatsApp,
        BotaoSalvar,
        BotaoFaturar
    ];
    // Tunnel routing sees Tab before the focused control does. It is ignored while busy, outside
    // the listed controls, inside an AutoCompleteBox (ConfigurarCombo handles those) or inside a
    // grid cell (AoTeclarEdicao handles those).
    AddHandler(KeyDownEvent, (_, e) =>
    {
        if (e.Key != Key.Tab || (Vm?.Ocupado ?? false)) return;

        var atual = _ordemTab.FirstOrDefault(c => c.IsKeyboardFocusWithin);

        if (atual == null || atual is AutoCompleteBox ||
            (atual == ListaItens && ListaItens.GetVisualDescendants().OfType<TextBox>().Any(t => t.IsKeyboardFocusWithin)))
            return;

        // Tab in a code field holding text is left unhandled here, so the code field's own
        // handling can look the code up.
        if (atual == CampoCodigo && !string.IsNullOrWhiteSpace(CampoCodigo.Text)) return;

        e.Handled = true;

        // Tab into the grid enters a cell: forward goes to the first cell of the selected row, or
        // the first row; Shift+Tab goes to the last cell of the last row.
        if (atual == ListaItens && Vm?.Itens.Count > 0)
        {
            bool voltar = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            var primeira = voltar ? Vm.Itens[^1] : Vm.ItemSelecionado ?? Vm.Itens[0];

            FocarCelula(primeira, voltar ? CelulasDaLinha.Length - 1 : 0);

            return;
        }

        FocarSelecionando(ProximoTab(atual, e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
    }, RoutingStrategies.Tunnel, handledEventsToo: false);

    // Enter on the grid starts editing the first cell of the selected row, or the first row.
    ListaItens.KeyDown += (_, e) =>
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true || !Vm.TemItens) return;

        e.Handled = true;
        FocarCelula(Vm.ItemSelecionado ?? Vm.Itens[0], 0);
    };
}

/// <summary>
/// Accepts two-digit or one-digit day and month with a four-digit year; surrounding spaces are
/// trimmed, the time part is dropped and anything else gives null.
/// </summary>
private static DateTime? LerData(TextBox campo)
{
    bool ok = DateTime.TryParseExact((campo.Text ?? "").Trim(), ["dd/MM/yyyy", "d/M/yyyy"],
        PtBr, System.Globalization.DateTimeStyles.None, out var data);

    return ok ? data.Date : null;
}

/// <summary>
/// Null dates give empty text. Setting Text fires the TextChanged handlers, which write the parsed
/// dates back to the view model.
/// </summary>
public void DefinirDatas(DateTime? data, DateTime? previsao)
{
    CampoData.Text = data?.ToString("dd/MM/yyyy", PtBr) ?? "";
    CampoPrevisao.Text = previsao?.ToString("dd/MM/yyyy", PtBr) ?? "";
}
/// <summary>
/// Shared Enter/Tab/Esc behaviour for an autocomplete box: aceitar applies a chosen item and
/// returns false to reject it, and proximo receives focus afterwards. The agendada and cancelando
/// flags are captured per box.
/// </summary>
private void ConfigurarCombo(AutoCompleteBox campo, Control proximo, Func<object?, Task<bool>> aceitar, bool opcional = false, bool limparComEsc = false)
{
    // The state is read at close time and again at Background priority. A selection that matches
    // the text only after the close, as from a mouse pick, consolidates the text and moves on; an
    // optional box closed empty is cleared and left.
    campo.DropDownClosed += async (_, _) =>
    {
        var sel = campo.SelectedItem;
        // With no selection this compares the text to itself and is true, so it only matters when
        // sel is set.
        bool combinaTexto = campo.Text == (sel?.ToString() ?? campo.Text);
        bool escolheu = sel != null && combinaTexto;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            sel = campo.SelectedItem;
            combinaTexto = campo.Text == (sel?.ToString() ?? campo.Text);

            if (!escolheu && sel != null && combinaTexto)
            {
                campo.Text = EscolhaNoCombo.TextoConsolidado(campo, campo.Text);
                FocarSelecionando(proximo);
            }
            else if (opcional && string.IsNullOrWhiteSpace(campo.Text))
            {
                campo.Text = "";
                FocarSelecionando(proximo);
            }
        }, DispatcherPriority.Background);
    };
    EscolhaNoCombo.GuardarEscolhaAoAbrir(campo);
    // agendada: an Enter lookup is posted and has not run yet. cancelando: Esc was pressed in a
    // box created with limparComEsc.
    bool agendada = false, cancelando = false;
    campo.AddHandler(KeyDownEvent, async (_, e) =>
    {
        if (e.Key == Key.Escape && limparComEsc)
            cancelando = true;
        if (e.Key is not (Key.Enter or Key.Tab)) return;

        string texto = campo.Text ?? "";

        // While a lookup is queued, further Enter or Tab keys are swallowed so they cannot queue a
        // second one.
        if (agendada) { e.Handled = true; return; }

        // The Esc mark is consumed by this key whichever branch follows.
        bool cancelado = cancelando;
        cancelando = false;

        // On a real choice, an exception from aceitar is reported and counts as a rejection; on
        // rejection the error is shown and focus stays in the box.
        if (EscolhaNoCombo.FoiEscolha(campo, texto))
        {
            e.Handled = true;
            bool aceito;
            try
            {
                aceito = await aceitar(campo.SelectedItem);
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                InformarErro(erro.Message);
                aceito = false;
            }
            if (!aceito) { await MostrarErroAsync(e.Key != Key.Enter); return; }
            campo.Text = EscolhaNoCombo.TextoConsolidado(campo, texto);
            FocarSelecionando(proximo);
        }
        else if (cancelado)
        {
            e.Handled = true;
        }
        else if (EscolhaNoCombo.TextoAutomatico(campo, texto))
        {
            e.Handled = true;
            Dispatcher.UIThread.Post(async () =>
            {
                if (campo.IsKeyboardFocusWithin && EscolhaNoCombo.FoiEscolha(campo, campo.Text ?? ""))
                {
                    if (!await aceitar(campo.SelectedItem)) { await MostrarErroAsync(e.Key != Key.Enter); return; }
                    campo.Text = EscolhaNoCombo.TextoConsolidado(campo, campo.Text ?? "");
                }
                FocarSelecionando(proximo);
            }, DispatcherPriority.Background);
        }
        else if (opcional && string.IsNullOrWhiteSpace(texto))
        {
            e.Handled = true;
            campo.Text = "";
            FocarSelecionando(proximo);
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            agendada = true;
            Dispatcher.UIThread.Post(async () =>
            {
                agendada = false;

                string atual = campo.Text ?? "";
                if (!campo.IsKeyboardFocusWithin || atual != texto || !EscolhaNoCombo.NaoEstaSelecionado(campo, atual)) return;
                if (string.IsNullOrWhiteSpace(atual))
                {
                    FocarSelecionando(proximo);
                    return;
                }
                // When the open dropdown's best suggestion extends the typed text, ignoring case
                // (typing "cam" with "Camisa" suggested), it is selected and the lookup stops
                // there; a second Enter then confirms it.
                string sugerido = EscolhaNoCombo.MelhorSugestao(campo, atual);
                if (campo.IsDropDownOpen && !string.IsNullOrEmpty(sugerido) &&
                    sugerido.Length > atual.Length &&
                    string.Equals(sugerido[..atual.Length], atual, StringComparison.OrdinalIgnoreCase))
                {
                    campo.SelectedItem = EscolhaNoCombo.ItemPara(campo, sugerido);
                    campo.Text = EscolhaNoCombo.TextoConsolidado(campo, sugerido);

                    return;
                }
                // Without a completion, the product box tries an exact item. If there is none or
                // it is rejected, the text is handed to AbrirNovoProduto as a code and the box is
                // cleared. Other boxes reopen the dropdown with their history cleared.
                campo.IsDropDownOpen = false;
                if (campo == CampoProduto)
                {
                    object? prod = EscolhaNoCombo.ItemPara(campo, atual);
                    if (prod == null || !await aceitar(prod)) { AbrirNovoProduto(atual); campo.Text = ""; return; }
                    campo.Text = EscolhaNoCombo.TextoConsolidado(campo, atual);
                    FocarSelecionando(proximo);
                }
                else
                {
                    EscolhaNoCombo.LimparHistorico(campo);
                    campo.IsDropDownOpen = true;
                }
            });
        }
    }, RoutingStrategies.Tunnel);

    // Bubble with handledEventsToo so Escape is seen even after the box handles it; while a
    // lookup is queued the key is swallowed.
    campo.AddHandler(KeyDownEvent, (_, e) =>
    {
        if (e.Key != Key.Escape) return;

        if (agendada)
        {
            e.Handled = true;
            return;
        }

        // A closed dropdown leaves Esc to other handlers; an open one is completed like Enter when
        // the suggestion extends the text, and otherwise just closed.
        if (!campo.IsDropDownOpen) return;

        e.Handled = true;

        string atual = campo.Text ?? "";
        string sugerido = EscolhaNoCombo.MelhorSugestao(campo, atual);
        if (!string.IsNullOrEmpty(sugerido) &&
            sugerido.Length > atual.Length &&
            string.Equals(sugerido[..atual.Length], atual, StringComparison.OrdinalIgnoreCase))
        {
            campo.SelectedItem = EscolhaNoCombo.ItemPara(campo, sugerido);
            campo.Text = EscolhaNoCombo.TextoConsolidado(campo, sugerido);
        }
        else campo.IsDropDownOpen = false;
    }, RoutingStrategies.Bubble, true);
}

/// <summary>
/// Disabled controls are ignored. A TextBox gets its text selected so typing replaces it.
/// </summary>
private static void FocarSelecionando(Control campo)
{
    if (!campo.IsEffectivelyEnabled)
        return;

    campo.Focus();
    if (campo is TextBox t) t.SelectAll();
}

/// <summary>
/// Walks the order circularly; adding the length keeps the index non-negative. With 21 entries,
/// going back from index 0 gives (0 - 1 + 21) % 21 = 20, BotaoFaturar. A control not in the list
/// gives i = -1, so going forward starts at index 0. If every control is disabled or hidden, the
/// current one is returned.
/// </summary>
private Control ProximoTab(Control? atual, bool voltar)
{
    int i = Array.IndexOf(_ordemTab, atual);

    for (int tentativa = 1; tentativa <= _ordemTab.Length; tentativa++)
    {
        var c = _ordemTab[(i + (voltar ? -tentativa : tentativa) + _ordemTab.Length) % _ordemTab.Length];
        if (c.IsEffectivelyEnabled && c.IsEffectivelyVisible) return c;
    }

    return atual!;
}

/// <summary>
/// The cell being edited is committed first. On success the focus move is started without being
/// awaited; on an error the field named by the error is focused.
/// </summary>
private Task SalvarConsignadoAsync(bool whatsApp) =>
    ComCelulaAplicadaAsync(async () =>
    {
        Vm?.AtualizarLegenda();

        // Through Executar, so a refusal the save leaves on the view model is shown.
        await Executar(() => Salvar?.Invoke(whatsApp) ?? Task.CompletedTask);

        if (Vm?.TemErro != true) _ = ConfirmarSalvoAsync(whatsApp);
        else FocarPeloErro();
    });

/// <summary>
/// After a save the focus goes where the operator carries on, once the screen has settled: the
/// first field of the screen made ready for the next consignment or, when the consignment stayed
/// saved on screen (its WhatsApp sending was cancelled), the button that sends it again.
/// </summary>
private Task ConfirmarSalvoAsync(bool whatsApp) => Dispatcher.UIThread.InvokeAsync(() =>
{
    // Nothing is focused when the window is hidden, is allowed to close, or has no view model.
    if (!IsVisible || _permitirFechar || Vm == null) return;
    if (Vm.Salvo) FocarSelecionando(whatsApp ? BotaoWhatsApp : BotaoSalvar);
    else FocarInicio();
}, DispatcherPriority.Background).GetTask();

/// <summary>The grid cell being typed in, if the keyboard is in one.</summary>
private TextBox? CampoEmEdicao =>
    ListaItens.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.IsKeyboardFocusWithin);

/// <summary>
/// Commits the grid cell being typed in, then runs the action. The cell's row and index are
/// remembered beforehand, so an error left by the action returns focus there. An unknown class
/// gives FindIndex -1, clamped to cell 0.
/// </summary>
private async Task ComCelulaAplicadaAsync(Func<Task> acao)
{
    var celula = CampoEmEdicao;
    var linha = celula?.DataContext as ItemOrcamentoTela;
    if (celula != null && linha != null)
        await EditarCampo(celula, CelulasDaLinha.FirstOrDefault(celula.Classes.Contains) ?? CelulasDaLinha[0]);

    int celulaErro = celula == null ? 0 : Math.Max(0, Array.FindIndex(CelulasDaLinha, celula.Classes.Contains));
    ItemOrcamentoTela? linhaErro = linha;

    await acao();

    if (Vm?.TemErro == true && linhaErro != null) FocarCelula(linhaErro, celulaErro);
}
/// <summary>
/// Refocuses only when the row is still in the list, the window is visible,
/// DialogoModal.SemFoco(this) holds and editing is allowed.
/// </summary>
private void VoltarACelula(ItemOrcamentoTela? linha, int celula)
{
    if (linha == null || !IsVisible || !DialogoModal.SemFoco(this) || Vm?.PodeEditar != true || !Vm.Itens.Contains(linha))
        return;

    FocarCelula(linha, celula);
}

/// <summary>
/// Matches the error text exactly, so these strings must match the view model's messages letter for
/// letter. Any other error leaves focus where it is.
/// </summary>
private void FocarPeloErro()
{
    if (!IsVisible || Vm?.PodeEditar != true || !Vm.TemErro)
        return;

    switch (Vm.Erro)
    {
        case "Obrigatório informar Vendedor!":
        case "Vendedor informado não existe.":
            FocarSelecionando(CampoVendedor);
            break;
        case "Obrigatorio informar Cliente!":
        case "Cliente informado não existe.":
            FocarSelecionando(CampoCliente);
            break;
        case "Nenhum produto inserido.":
            FocarSelecionando(CampoCodigo);
            break;
        case "Obrigatorio informar Data Inicial!":
            FocarSelecionando(CampoData);
            break;
        case "Obrigatorio informar Data Final!":
            FocarSelecionando(CampoPrevisao);
            break;
    }
}

    /// <summary>
    /// _incluindoEntrada blocks a second inclusion while one is awaited. bipe marks a call coming
    /// from a code read, and MostrarErroAsync then receives false. Success clears _produtoPreparado
    /// so the next product choice prepares the entry again.
    /// </summary>
    private async Task IncluirEntradaAsync(bool bipe = false)
    {
        if (_incluindoEntrada || Vm?.PodeEditar != true || Incluir == null)
            return;

        _incluindoEntrada = true;

        try
        {
            try
            {
                bool incluiu = await Incluir();

                if (incluiu)
                {
                    _produtoPreparado = null;
                    FocarCodigo();
                }
                else
                {
                    await MostrarErroAsync(!bipe);
                    FocarErroEntrada();
                }
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                InformarErro(erro.Message);
                await MostrarErroAsync(!bipe);

                FocarErroEntrada();
            }
        }
        finally
        {
            _incluindoEntrada = false;
        }
    }

    /// <summary>
    /// Looks the typed code up (Enter, Tab with text, or leaving the field). Enter is the reader's
    /// path: the product found is included at once. An empty field, a code whose product is already
    /// in the entry (leaving the field again would reset the quantity typed since) or a lookup
    /// already running is not looked up again.
    /// </summary>
    private async Task ProcessarCodigoAsync(bool incluir)
    {
        var codigo = (CampoCodigo.Text ?? "").Trim();
        if (_processandoCodigo || _modalAberto || BuscarCodigo == null || Vm?.PodeEditar != true || codigo.Length == 0)
            return;

        _processandoCodigo = true;
        try
        {
            // The entry is already prepared when the code equals the trimmed EAN or internal code
            // of the current entry product, so no lookup runs.
            var preparado = Vm.ProdutoEntrada?.Produto is { } p && (codigo == p.CodEan.Trim() || codigo == p.CodInterno.Trim());
            if (!preparado && !await BuscarCodigo(codigo))
            {
                await MostrarErroAsync(!incluir);
                FocarCodigo();
                return;
            }
            // The reader path includes at once with bipe set; a typed lookup only moves to the
            // quantity, and only if the code field still has focus.
            if (incluir) await IncluirEntradaAsync(true);
            else if (CampoCodigo.IsKeyboardFocusWithin) FocarSelecionando(CampoQtd);
        }
        finally
        {
            _processandoCodigo = false;
        }
    }

    /// <summary>
    /// A product text that matches no product of the list starts a new entry: what was prepared is
    /// dropped and the text is tried as a product code (an EAN or internal code typed or read into
    /// the description box).
    /// </summary>
    private async void AbrirNovoProduto(string texto)
    {
        _produtoPreparado = null;
        Vm?.LimparEntrada();
        CampoCodigo.Text = texto.Trim();
        FocarCodigo();
        // incluir is false, so a code that is found moves focus to the quantity instead of being
        // included.
        await ProcessarCodigoAsync(false);
    }

    /// <summary>
    /// The stock message carries the current stock after a fixed prefix, so it is matched by
    /// prefix; the others are exact. Unknown errors focus the code field.
    /// </summary>
    private void FocarErroEntrada()
    {
        var erro = Vm?.Erro ?? "";
        if (erro.StartsWith("Estoque Insuficiente para vender esse produto! Estoque Atual: ", StringComparison.Ordinal))
            FocarSelecionando(CampoQtd);
        else
            FocarSelecionando(erro switch
            {
                "Quantidade do Item nao pode ser zero ou negativo" or
                "Não permite quantidade do produto maior que 999999999!" or
                "Quantidade do Item nao pode ser parcial quando esta definido para UN ou PC" or
                "Não é possivel devolver mais do que a quantidade de Item!" => CampoQtd,

                "Valor Unitario nao pode ser zero ou negativo" => CampoUnitario,
                "Valor Total nao pode ser zero ou negativo" => CampoTotal,

                "Produto não informado." or
                "Produto informado não existe." => CampoProduto,

                _ => CampoCodigo
            });
    }

    /// <summary>
    /// Tab, Enter, Up and Down in a grid cell commit the cell and then move. The row is looked up
    /// again after the await because the edit may change the list.
    /// </summary>
    private async void AoTeclarEdicao(object? s, KeyEventArgs e)
    {
        if (e.Key is not (Key.Tab or Key.Enter or Key.Up or Key.Down) ||
            s is not TextBox campo || campo.DataContext is not ItemOrcamentoTela item || Vm?.PodeEditar != true)
            return;

        e.Handled = true;

        int celula = Array.FindIndex(CelulasDaLinha, c => campo.Classes.Contains(c));
        if (celula < 0) celula = 0;

        await EditarCampo(campo, CelulasDaLinha[celula]);

        int linha = Vm.Itens.IndexOf(item);
        if (linha < 0 || !IsVisible || !Vm.PodeEditar)
            return;

        if (e.Key == Key.Tab)
        {
            bool voltar = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            // Tab wraps across rows: from the last cell of row 0 it goes to cell 0 of row 1.
            // Leaving either end of the list moves to the next or previous control in the Tab
            // order.
            celula += voltar ? -1 : 1;

            if (celula < 0)
            {
                celula = CelulasDaLinha.Length - 1;
                linha--;
            }
            else if (celula >= CelulasDaLinha.Length)
            {
                celula = 0;
                linha++;
            }

            if (linha < 0 || linha >= Vm.Itens.Count)
            {
                FocarSelecionando(ProximoTab(ListaItens, voltar));
                return;
            }
        }
        else
            linha += e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0;

        if (linha < 0 || linha >= Vm.Itens.Count)
        {
            FocarSelecionando(campo);
            return;
        }

        FocarCelula(Vm.Itens[linha], celula);
    }

    /// <summary>
    /// Selecting and scrolling come first; the cell is looked for at Background priority so the
    /// row's containers exist by then. The index is clamped to a valid cell.
    /// </summary>
    private void FocarCelula(ItemOrcamentoTela destino, int celula)
    {
        ListaItens.SelectedItem = destino;
        ListaItens.ScrollIntoView(destino);
        string classe = CelulasDaLinha[Math.Clamp(celula, 0, CelulasDaLinha.Length - 1)];

        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible || Vm?.PodeEditar != true) return;

            var alvo = ListaItens.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(t => t.DataContext == destino && t.Classes.Contains(classe));

            if (alvo != null) FocarSelecionando(alvo);
        }, DispatcherPriority.Background);
    }

private void AoRedimensionar(object? a, Avalonia.Controls.SizeChangedEventArgs e)
{
    // Below 1200 pixels wide the window takes the "estreita" class and narrower column widths.
    // Grids carrying the "colunas" class are then refreshed through AtualizarColunas.
    Classes.Set("estreita", e.NewSize.Width < 1200);
    bool estreita = Classes.Contains("estreita");

    GradeCorpo.ColumnDefinitions = new(estreita ? "*,240" : "*,300");

    GradeEntrada.ColumnDefinitions = new(estreita ? "90,*,56,72,72,88" : "105,*,64,86,86,100");

    foreach (var grade in this.GetVisualDescendants().OfType<Grid>().Where(g => g.Classes.Contains("colunas")))
        AtualizarColunas(grade);
}
}
