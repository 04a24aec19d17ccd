/*
 * Handles keyboard and focus for the service-order window. Autocomplete combos confirm their value
 * on Enter or Tab and then move focus on. The item grid is walked cell by cell with the arrows and
 * Tab. Save, import, discount and sync first apply the cell being edited, then send focus back to
 * that cell, to the field named by the current error, or to the start. Vehicles come from the
 * delegates the owner assigns. The grid's responsible-person cells are wired once per reused
 * control and kept in step with their row. Flags such as _aceiteDaLista, _listarVeiculos,
 * _veiculoAoAbrir and _cancelandoCombos carry context from a handler to the callback it triggers,
 * so each is set just before that call and read at its start.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;
using System.Collections;

namespace Pdv.App.Views;

public partial class OrdemServicoWindow : Window
{
    /// <summary>
    /// Wires one AutoCompleteBox so Enter or Tab means accept-then-advance. A tunnel handler notes
    /// an Enter that closes the open list. A bubble handler, which also sees handled events, calls
    /// aceitar with the selected item, shows the error when it returns false, and otherwise focuses
    /// proximo(). Shift with Enter or Tab is left to the default behavior. With opcional, blank
    /// text skips aceitar and focus still advances.
    /// </summary>
    private void ConfigurarCombo(AutoCompleteBox campo, Func<Control?> proximo, Func<object?, Task<bool>> aceitar,
        bool opcional = false, Func<object?, string>? nomeDoItem = null, Func<bool>? semEscolhaValida = null,
        Action? aoFecharSemEscolha = null, bool ativarAoEnter = true)
    {
        // Collapses several close notifications into a single posted refocus.
        bool agendada = false;
        // Set by Enter in the open list and read by DropDownClosed, so a close caused by a choice
        // does not run aoFecharSemEscolha.
        bool escolhendo = false;
        // Enter that closed the list: the only Enter that confirms when ativarAoEnter is off.
        bool enterNaLista = false;
        campo.DropDownClosed += (_, _) =>
        {
            // Read and cleared before the checks so the flag never carries over into the next
            // close.
            bool escolheu = escolhendo;
            escolhendo = false;
            // aoFecharSemEscolha runs only when the list really closed without Enter, the field is
            // visible, no programmatic cancel is under way and no modal holds focus.
            // semEscolhaValida must also not return false; a null delegate counts as allowed.
            if (aoFecharSemEscolha != null && !escolheu && !campo.IsDropDownOpen && campo.IsVisible && !_cancelandoCombos
                && DialogoModal.SemFoco(this) && semEscolhaValida?.Invoke() != false)
            {
                aoFecharSemEscolha();
            }
        };
        if (aoFecharSemEscolha != null)
        {
            // Ao fechar a lista, o foco volta ao campo com o texto selecionado.
            void focarSeFechouDeVerdade()
            {
                // Cleared first so a later close can schedule again.
                agendada = false;
                // Posted at Background priority, so the check runs after pending focus changes
                // settle; it refocuses only if focus is still inside the combo.
                if (!campo.IsDropDownOpen && campo.IsKeyboardFocusWithin && IsVisible)
                {
                    FocarSelecionando(campo);
                }
            }
            void agendar()
            {
                if (agendada)
                {
                    return;
                }
                agendada = true;
                Dispatcher.UIThread.Post(focarSeFechouDeVerdade, DispatcherPriority.Background);
            }
            campo.PropertyChanged += (_, e) =>
            {
                if (e.Property == AutoCompleteBox.IsDropDownOpenProperty && e.NewValue is false)
                {
                    agendar();
                }
            };
            // The refocus is also scheduled when the template is applied.
            campo.TemplateApplied += (_, _) => agendar();
        }

        if (nomeDoItem == null)
        {
            EscolhaNoCombo.GuardarEscolhaAoAbrir(campo);
        }
        else
        {
            EscolhaNoCombo.GuardarEscolhaAoAbrir(campo, nomeDoItem);
        }
        // Tunnel runs before the control's own key handling closes the list, so IsDropDownOpen
        // still shows the list that Enter is confirming.
        campo.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (campo.IsDropDownOpen && e.Key == Key.Enter)
            {
                // Enter com a lista aberta confirma a opcao ao fechar.
                escolhendo = true;
                enterNaLista = true;
                // Closing here raises DropDownClosed with escolhendo already true.
                campo.IsDropDownOpen = false;
            }
        }, RoutingStrategies.Tunnel);
        campo.AddHandler(KeyDownEvent, async (_, e) =>
        {
            // Every key consumes enterNaLista, so it only applies to the key event that set it.
            bool daLista = enterNaLista;
            enterNaLista = false;
            // The list is still open, so its own key handling is in progress and there is nothing
            // to confirm.
            if (campo.IsDropDownOpen)
            {
                return;
            }
            if (e.Key is Key.Enter or Key.Tab)
            {
                // With ativarAoEnter false, an Enter typed in a closed field has daLista false and
                // returns with its default behavior. An Enter that closed the list has daLista
                // true and confirms.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || (e.Key == Key.Enter && !ativarAoEnter && !daLista))
                {
                    return;
                }
                // Marked handled so Tab does not also move focus through the default order.
                e.Handled = true;
                bool ok = true;
                // Null text makes the comparison false. So an optional field with null, empty or
                // blank text keeps ok true and just advances.
                if (!opcional || campo.Text?.Trim().Length > 0)
                {
                    // Tells the vehicle's acceptance whether this Enter picked from the open list.
                    _aceiteDaLista = daLista;
                    // Awaited, so the window may change meanwhile; that is why visibility and
                    // modal focus are checked again before moving focus.
                    ok = await aceitar(campo.SelectedItem);
                }
                if (!ok)
                {
                    // Not awaited; focus stays in the field so the value can be corrected.
                    _ = MostrarErroAsync();
                    return;
                }
                if (proximo() is { } alvo && DialogoModal.SemFoco(this) && IsVisible)
                {
                    FocarSelecionando(alvo);
                }
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// Foca o campo, se habilitado, e seleciona o texto quando for um TextBox.
    private static void FocarSelecionando(Control campo)
    {
        // A disabled target is ignored and focus stays where it is.
        if (!campo.IsEffectivelyEnabled)
        {
            return;
        }
        campo.Focus();
        if (campo is TextBox caixa)
        {
            caixa.SelectAll();
        }
    }

    /// Proximo controle da ordem de TAB declarada em <see cref="_ordemTab"/>, pulando os desabilitados
    /// ou invisiveis. A volta e circular.
    private Control ProximoTab(Control atual, bool voltar)
    {
        int n = _ordemTab.Length;
        int pos = Array.IndexOf(_ordemTab, atual);
        for (int i = 1; i <= n; i++)
        {
            // Double modulo keeps the index non-negative. With n=5, pos=0 and going back, i=1
            // gives ((0-1)%5+5)%5 = 4, the last control. If atual is not in the array, pos is -1
            // and going forward starts at index 0.
            Control candidato = _ordemTab[((pos + (voltar ? -i : i)) % n + n) % n];
            if (candidato.IsEffectivelyEnabled && candidato.IsEffectivelyVisible)
            {
                return candidato;
            }
        }
        // No other enabled, visible control was found.
        return atual;
    }

    /// <summary>
    /// Applies the focused cell and counts modals before and after. If applying opened a dialog, or
    /// left the window hidden or not editable, it reports failure and returns focus to the cell. On
    /// success it leaves focus alone so the caller can restore it after its own action.
    /// </summary>
    private async Task<bool> AplicarCelulaEmEdicaoAsync()
    {
        // Captured before applying, since applying may move focus.
        var celula = CelulaFocada();
        int modais = DialogoModal.ModaisJaAbertos(this);
        if (await AplicarCelulaAsync() && DialogoModal.ModaisJaAbertos(this) == modais
            && IsVisible && Vm?.PodeEditar == true)
        {
            return true;
        }
        VoltarACelula(celula);
        return false;
    }

    private async Task DescontoAsync()
    {
        var celula = CelulaFocada();
        // Runs only when the discount is allowed and the pending cell was applied without error.
        if (Vm?.PodeDesconto != true || !await AplicarCelulaEmEdicaoAsync())
        {
            return;
        }
        await Executar(Desconto);
        VoltarACelula(celula);
    }

    private async Task SincronizarAsync()
    {
        var celula = CelulaFocada();
        // Nothing to do without pending items; the pending cell is applied first, as for saving.
        if (Vm?.TemPendentes != true || !await AplicarCelulaEmEdicaoAsync())
        {
            return;
        }
        await Executar(Sincronizar);
        VoltarACelula(celula);
    }

    /// Devolve o foco a celula que estava em edicao, se a janela esta visivel e nenhum dialogo ficou com o foco.
    private void VoltarACelula((Pdv.App.ViewModels.ItemOrcamentoTela,int)? celula)
    {
        // The row must still be in Itens, because the action that ran may have removed or replaced
        // it.
        if (celula is ({ } linha, int coluna) && IsVisible && DialogoModal.SemFoco(this))
        {
            OrdemServicoViewModel? m = Vm;
            if (m != null && m.PodeEditar && m.Itens.Contains(linha))
            {
                FocarCelula(linha, coluna);
            }
        }
    }

    /// Toda rotina que grava a ordem passa por aqui. Aplica antes a celula que o vendedor alterou e ainda nao
    /// confirmou, para que a rotina grave o valor que esta na tela.
    private async Task SalvarOrdemAsync(Func<Task> acao)
    {
        var celula = CelulaFocada();
        if (!await AplicarCelulaEmEdicaoAsync())
        {
            return;
        }
        // Reset before the action so that only a value set while the action runs is seen below.
        _focarInicioAoLiberar = false;
        await Executar(acao);
        // Order of preference: go to the start if requested, else the field of the error, else
        // back to the edited cell.
        if (_focarInicioAoLiberar && IsVisible)
        {
            _focarInicioAoLiberar = false;
            FocarInicio();
        }
        else if (!FocarPeloErro())
        {
            VoltarACelula(celula);
        }
    }

    /// Importa a ordem. Aplica antes a celula em edicao, igual a SalvarOrdemAsync.
    private async Task ImportarOrdemAsync()
    {
        var celula = CelulaFocada();
        if (Vm?.PodeImportar != true || !await AplicarCelulaEmEdicaoAsync())
        {
            return;
        }
        _focarInicioAoLiberar = false;
        await Executar(Importar);
        if (_focarInicioAoLiberar && IsVisible)
        {
            _focarInicioAoLiberar = false;
            FocarInicio();
        }
        else
        {
            // Unlike saving, import does not try the error field and goes straight back to the
            // cell.
            VoltarACelula(celula);
        }
    }

    /// Foca o campo do erro atual.
    private bool FocarPeloErro()
    {
        // Returning false lets the caller fall back to the edited cell.
        if (!IsVisible || Vm is not { } m || !m.PodeEditar || !m.TemErro)
        {
            return false;
        }
        // Matches the view model's messages exactly; any other text falls to default and returns
        // false.
        switch (Vm.Erro)
        {
            case "Obrigatório informar Vendedor!" or "Vendedor informado não existe.":
                // When the vendor field is disabled, the client field takes the focus.
                FocarSelecionando(CampoVendedor.IsEffectivelyEnabled ? CampoVendedor : CampoCliente);
                return true;
            case "Cliente informado não existe.":
                FocarSelecionando(CampoCliente);
                return true;
            case "Status informado não existe.":
                FocarSelecionando(CampoStatus);
                return true;
            case "Garantia informada não existe.":
                FocarSelecionando(CampoGarantia);
                return true;
            case "Responsável informado não existe.":
                FocarSelecionando(CampoResponsavel);
                return true;
            case "Obrigatorio ter ao menos um item inserido!":
                FocarSelecionando(CampoCodigo);
                return true;
            case "Obrigatorio informar Data Inicial!":
                FocarSelecionando(CampoInicio);
                return true;
            case "Obrigatorio informar Data Final!":
                FocarSelecionando(CampoPrevisao);
                return true;
            case "Veículo informado não existe.":
                FocarSelecionando(CampoVeiculo);
                return true;
            case "KM nao pode ser maior que 1 milhão":
                FocarSelecionando(CampoKm);
                return true;
            default:
                return false;
        }
    }

    // =================== orcamento (grade Produto/Qtd/...) ===================

    /// Foca o campo de entrada do item que causou o erro atual; sem erro conhecido, volta ao Codigo.
    private void FocarErroEntrada()
    {
        // A null error becomes empty and ends at CampoCodigo.
        string erro = Vm?.Erro ?? "";
        // Matched by prefix because the message ends with the current stock amount.
        if (erro.StartsWith("Estoque Insuficiente para vender esse produto! Estoque Atual: ", StringComparison.Ordinal))
        {
            FocarSelecionando(CampoQtd);
            return;
        }
        Control alvo = erro switch
        {
            "Quantidade do Item nao pode ser zero ou negativo"
                or "Não permite quantidade do produto maior que 99999999!" => CampoQtd,
            "Valor Unitario nao pode ser zero ou negativo"
                or "Não permitido vender abaixo do valor de venda!" => CampoUnitario,
            "Valor Total nao pode ser zero ou negativo" => CampoTotal,
            "Produto não informado." or "Produto informado não existe." => CampoProduto,
            "Obrigatório informar Responsavel!" or "Responsável informado não existe." => CampoResponsavel,
            _ => CampoCodigo,
        };
        FocarSelecionando(alvo);
    }

    /// <summary>
    /// async void handler: e.Handled is set before the await, because once the await yields the
    /// event has finished routing.
    /// </summary>
    private async void AoTeclarEdicao(object? s, KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.Down or Key.Enter or Key.Tab)
        {
            if (s is TextBox campo && campo.DataContext is ItemOrcamentoTela && Vm?.PodeEditar == true)
            {
                e.Handled = true;
                var item = (ItemOrcamentoTela)campo.DataContext;
                // The cell index comes from the style class the TextBox carries; with no matching
                // class it is treated as the first cell.
                int celula = Array.FindIndex(CelulasDaLinha, c => campo.Classes.Contains(c));
                if (celula < 0)
                {
                    celula = 0;
                }
                // The cell's value is handled before navigation, so the move starts from the
                // edited value.
                await EditarCampo(campo, CelulasDaLinha[celula]);
                Navegar(item, celula, e.Key, e.KeyModifiers.HasFlag(KeyModifiers.Shift), campo);
            }
        }
    }

    private void AoTeclarDetalhe(object? s, KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.Down or Key.Enter or Key.Tab &&
            s is Button botao && botao.DataContext is ItemOrcamentoTela linha && Vm?.PodeEditar == true)
        {
            e.Handled = true;
            // The detail button is treated as the row's last cell.
            Navegar(linha, CelulasDaLinha.Length - 1, e.Key, e.KeyModifiers.HasFlag(KeyModifiers.Shift), botao);
        }
    }

    /// Setas mudam de linha; Tab e Shift+Tab percorrem as celulas e, saindo da grade, seguem a ordem de TAB.
    private void Navegar(ItemOrcamentoTela item, int celula, Key tecla, bool voltar, Control atual)
    {
        // Vm is taken as non-null here; an item no longer in Itens stops navigation.
        int linha = Vm!.Itens.IndexOf(item);
        if (linha < 0 || !IsVisible || Vm.PodeEditar != true)
        {
            return;
        }
        if (tecla == Key.Tab)
        {
            // Tab wraps across rows. With 4 cells, Tab on cell 3 gives 4, which becomes cell 0 of
            // the next row. Shift+Tab on cell 0 goes to the last cell of the row above.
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
                // Tab past the first or last row leaves the grid, following the TAB order from
                // ListaItens.
                FocarSelecionando(ProximoTab(ListaItens, voltar));
                return;
            }
        }
        else
        {
            // Enter adds 0, so it refocuses the same cell in the same row.
            linha += tecla == Key.Up ? -1 : tecla == Key.Down ? 1 : 0;
        }
        // Fora da grade, o foco fica no controle atual.
        if (linha < 0 || linha >= Vm.Itens.Count)
        {
            FocarSelecionando(atual);
            return;
        }
        FocarCelula(Vm.Itens[linha], celula);
    }

    /// <summary>
    /// Selects the row and scrolls it into view right away. The search for the cell's control is
    /// posted at Background so the row's controls exist once layout has run. An out-of-range cell
    /// index is clamped.
    /// </summary>
    private void FocarCelula(ItemOrcamentoTela destino, int celula)
    {
        ListaItens.SelectedItem = destino;
        ListaItens.ScrollIntoView(destino);
        string classe = CelulasDaLinha[Math.Clamp(celula, 0, CelulasDaLinha.Length - 1)];
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible || Vm?.PodeEditar != true)
            {
                return;
            }
            // Row controls are found by DataContext and style class, so the control bound to the
            // destination row is the one focused.
            Control? foco = ListaItens.GetVisualDescendants().OfType<Control>()
                .FirstOrDefault(c => c.DataContext == destino && c.Classes.Contains(classe)
                    && (c is TextBox or Button or AutoCompleteBox));
            if (foco != null)
            {
                FocarSelecionando(foco);
            }
        }, DispatcherPriority.Background);
    }

    // ------------- oficina (veiculos) ------------------------

    public Func<string, long, Task<IReadOnlyList<VeiculoOficina>>>? BuscarVeiculos { get; set; }

    public Func<long, Task<IReadOnlyList<VeiculoOficina>>>? ListarVeiculos { get; set; }

    public Func<Task<bool>>? CadastrarVeiculo { get; set; }

    private void ConfigurarOficina()
    {
        // O KM aceita so digitos.
        CampoKm.AddHandler(TextInputEvent, (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Text) && !e.Text.All(char.IsAsciiDigit))
            {
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        CampoKm.TextChanged += (_, _) =>
        {
            string atual = CampoKm.Text ?? "";
            string soDigitos = OrdemServicoViewModel.SoDigitos(atual);
            if (soDigitos != atual)
            {
                // Setting Text raises TextChanged again, but the second pass already matches and
                // stops.
                CampoKm.Text = soDigitos;
            }
        };
        // Guarda o veiculo escolhido quando a lista abre.
        CampoVeiculo.PropertyChanged += (_, e) =>
        {
            if (e.Property == AutoCompleteBox.IsDropDownOpenProperty && e.NewValue is true)
            {
                // Recorded only when a vehicle is chosen (code above zero); otherwise null.
                _veiculoAoAbrir = Vm is { CodVeiculoEscolhido: > 0 } m ? m.VeiculoSelecionado : null;
            }
        };
    }

    /// Volta o SelectedItem ao veiculo de antes da lista abrir quando o texto ainda e o de um veiculo.
    private void DevolverVeiculoAoAbrir()
    {
        VeiculoOficina? antes = _veiculoAoAbrir;
        string texto = CampoVeiculo.Text;
        // A selection that changed while its text is still that vehicle's description is put back.
        // With no selection, the earlier vehicle is restored if the text still equals its
        // description.
        if (CampoVeiculo.SelectedItem is VeiculoOficina atual
            ? atual != antes && string.Equals(texto, atual.Descricao, StringComparison.Ordinal)
            : antes != null && string.Equals(texto, antes.Descricao, StringComparison.Ordinal))
        {
            CampoVeiculo.SetCurrentValue(AutoCompleteBox.SelectedItemProperty, antes);
        }
    }

    private async Task<IEnumerable<object>> PopularVeiculosAsync(string? texto, CancellationToken ct)
    {
        // One-shot flag from the list button, cleared on every call so only the populate it
        // triggered lists everything.
        bool aoListar = _listarVeiculos;
        _listarVeiculos = false;
        OrdemServicoViewModel? vm = Vm;
        if (vm?.MostraVeiculo != true)
        {
            return Array.Empty<object>();
        }
        string textoAtual = (texto ?? "").Trim();
        // O texto ainda e o do veiculo escolhido: lista os veiculos do proprietario, com o escolhido primeiro.
        bool daAbertura = vm.CodVeiculoEscolhido > 0 && textoAtual == (vm.VeiculoTexto ?? "").Trim();
        // The text is still the chosen vehicle's and the list is closed, so the populate is
        // cancelled instead of offering suggestions.
        if (!aoListar && daAbertura && !CampoVeiculo.IsDropDownOpen)
        {
            throw new TaskCanceledException();
        }
        long cliente = vm.CodProprietarioDaBusca;
        IReadOnlyList<VeiculoOficina> resultados;
        if (aoListar || daAbertura)
        {
            if (ListarVeiculos == null)
            {
                return Array.Empty<object>();
            }
            VeiculoOficina? aberto = daAbertura ? vm.VeiculoSelecionado : null;
            resultados = await ListarVeiculos(cliente);
            if (aberto != null)
            {
                // Puts the chosen vehicle first and drops its duplicate from the owner's list by
                // Id.
                resultados = new List<VeiculoOficina> { aberto }.Concat(resultados.Where(v => v.Id != aberto.Id)).ToArray();
            }
        }
        else
        {
            // Free search needs at least two characters: "a" returns an empty list.
            if (textoAtual.Length < 2 || BuscarVeiculos == null)
            {
                return Array.Empty<object>();
            }
            resultados = await BuscarVeiculos(textoAtual, cliente);
        }
        // Descarta a busca que chegou depois de o texto ou a escolha mudarem.
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoVeiculo.Text, CampoVeiculo.SelectedItem))
        {
            throw new TaskCanceledException();
        }
        return resultados;
    }

    /// <summary>
    /// Always returns true so the combo advances; an error from choosing is shown but does not
    /// block focus.
    /// </summary>
    private async Task<bool> AceitarVeiculoAsync(object? escolhido)
    {
        // Read before any await, while it still describes the key that led here.
        bool aceiteDaLista = _aceiteDaLista;
        if (escolhido is not VeiculoOficina v || Vm is not { } m)
        {
            return true;
        }
        // Typed confirmation, or the same vehicle as before opening, only writes the description
        // back into the text.
        if (!aceiteDaLista || v == _veiculoAoAbrir)
        {
            m.VeiculoTexto = v.Descricao;
            return true;
        }
        m.LimparErro();
        await m.EscolherVeiculo(v);
        if (m.TemErro)
        {
            await MostrarErroAsync(true);
        }
        return true;
    }

    /// <summary>
    /// The button toggles the list: open closes without choosing, closed opens the full list for
    /// the owner.
    /// </summary>
    private void AoListarVeiculos(object? s, RoutedEventArgs e)
    {
        if (Vm is not { PodeEditar: true, MostraVeiculo: true })
        {
            return;
        }
        if (CampoVeiculo.IsDropDownOpen)
        {
            // Lista aberta: o botao fecha sem escolher.
            _cancelandoCombos = true;
            try
            {
                EscolhaNoCombo.FecharSemEscolher(CampoVeiculo);
            }
            finally
            {
                _cancelandoCombos = false;
            }
            CampoVeiculo.Focus();
            return;
        }
        CampoVeiculo.Focus();
        // Set before opening so the populate this triggers lists every vehicle rather than
        // searching.
        _listarVeiculos = true;
        CampoVeiculo.IsDropDownOpen = true;
    }

    /// Campos de responsavel ligados que estao visiveis numa linha da grade.
    private IEnumerable<AutoCompleteBox> CelulasDeResponsavel()
    {
        // The set keeps controls no longer shown; only visible ones bound to a row are returned.
        return _responsaveisLigados.Where(c => c.IsEffectivelyVisible && c.DataContext is ItemOrcamentoTela);
    }

    /// Liga cada campo de responsavel da grade uma vez so, na primeira carga.
    private void AoCarregarResponsavel(object? s, RoutedEventArgs e)
    {
        // Add returns false for a control already wired, so reloading a recycled cell does not
        // attach its handlers twice.
        if (s is AutoCompleteBox campo && _responsaveisLigados.Add(campo))
        {
            LigarResponsavel(campo);
        }
    }

    /// Filtro local dos responsaveis, confirmacao da escolha na linha e navegacao por teclado.
    private void LigarResponsavel(AutoCompleteBox campo)
    {
        // Waits 300 ms after the last keystroke before filtering.
        campo.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        var celula = new EstadoCelulaResponsavel(campo, this);
        campo.AsyncPopulator = (texto, _) => celula.BuscarResponsaveisAsync(texto);
        EscolhaNoCombo.GuardarEscolhaAoAbrir(campo);
        campo.DropDownClosed += (_, _) =>
        {
            // Closing done by SincronizarResponsavel must not confirm again.
            if (_sincronizandoCelula)
            {
                return;
            }
            if (campo.SelectedItem is ResponsavelAmigavel
                && campo.DataContext is ItemOrcamentoTela item && Vm is { } m && m.PodeEditar
                && ConfirmarResponsavelDaCelula(campo))
            {
                // After a confirmed pick from the list, focus returns to the same row's
                // responsible cell.
                FocarCelula(item, Array.IndexOf(CelulasDaLinha, CelulaResponsavel));
            }
        };
        campo.LostFocus += (_, _) =>
        {
            if (campo.IsDropDownOpen || _sincronizandoCelula)
            {
                return;
            }
            ConfirmarResponsavelDaCelula(campo);
        };
        campo.GotFocus += (_, _) => AbrirAutomaticoQuandoEditavel(campo);
        // Also handles events already marked handled, since the inner parts of the control may
        // mark the release handled.
        campo.AddHandler(PointerReleasedEvent, (s, e) => AbrirAutomaticoQuandoEditavel(campo),
            RoutingStrategies.Bubble, handledEventsToo: true);
        campo.AddHandler(KeyDownEvent, (_, e) => AoTeclarResponsavel(campo, e),
            RoutingStrategies.Tunnel, handledEventsToo: false);
        // O texto interno pede para aparecer a cada tecla; a grade nao rola de lado por isso.
        campo.AddHandler(RequestBringIntoViewEvent, (_, e) => e.Handled = true,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        // O mesmo controle e reaproveitado para outras linhas: mostra o responsavel da linha atual.
        campo.DataContextChanged += celula.AoMudarDataContext;
        celula.Religar();
    }

    private void AoTeclarResponsavel(AutoCompleteBox campo, KeyEventArgs e)
    {
        // Arrows, Enter and Tab only, and only for an editable row.
        if (e.Key is not (Key.Up or Key.Down or Key.Enter or Key.Tab)
            || Vm?.PodeEditar != true
            || campo.DataContext is not ItemOrcamentoTela item)
        {
            return;
        }
        // Tab always leaves the cell; arrows and Enter go to the list while it is open.
        if (campo.IsDropDownOpen && e.Key != Key.Tab)
        {
            // Com a lista aberta, setas e Enter sao dela.
            return;
        }
        e.Handled = true;
        ConfirmarResponsavelDaCelula(campo);
        Navegar(item, Array.IndexOf(CelulasDaLinha, CelulaResponsavel), e.Key,
            e.KeyModifiers.HasFlag(KeyModifiers.Shift), campo);
    }

    /// Grava na linha o responsavel com que o campo terminou e mostra o erro, se houver.
    private bool ConfirmarResponsavelDaCelula(AutoCompleteBox campo)
    {
        if (campo.DataContext is not ItemOrcamentoTela item || Vm is not { PodeEditar: true } m)
        {
            return true;
        }
        // Both the picked item and the raw text go to the view model, which decides whether the
        // row accepts them.
        bool ok = m.ConfirmarResponsavelDaLinha(item, campo.SelectedItem as ResponsavelAmigavel, campo.Text);
        SincronizarResponsavel(campo, item);
        if (!ok)
        {
            _erroNovo = m.TemErro;
            // Posted so the error shows after the current focus or key event has finished.
            Dispatcher.UIThread.Post(async () => await MostrarErroAsync(true), DispatcherPriority.Background);
        }
        return ok;
    }

    private void SincronizarResponsavel(AutoCompleteBox campo, ItemOrcamentoTela? item)
    {
        // Rebuilds the row's responsible from its stored code and trimmed name; a code of zero or
        // less means no responsible.
        ResponsavelAmigavel? responsavel = item != null && item.CodResponsavel > 0
            ? new ResponsavelAmigavel(new ResponsavelOrdemServico(item.CodResponsavel, item.NomeResponsavel.Trim(), "", ""))
            : null;
        // Guard against this code's own close and value changes being seen as user edits.
        _sincronizandoCelula = true;
        try
        {
            if (campo.IsDropDownOpen)
            {
                campo.IsDropDownOpen = false;
            }
            // The selection is replaced only when it differs from the row's responsible, so an
            // equal selection is kept.
            if (responsavel == null || campo.SelectedItem is not ResponsavelAmigavel o || !MesmoResponsavel(item!, o))
            {
                campo.SetCurrentValue(AutoCompleteBox.SelectedItemProperty, responsavel);
            }
            string texto = responsavel?.Nome ?? "";
            if ((campo.Text ?? "") != texto)
            {
                campo.SetCurrentValue(AutoCompleteBox.TextProperty, texto);
            }
        }
        finally
        {
            // Cleared in finally so a failure cannot leave the cell's handlers muted.
            _sincronizandoCelula = false;
        }
        MostrarInicioDoNome(campo);
    }
}
