using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

// A janela liga as caixas de texto à view-model: as teclas avançam os
// campos, diálogos pedem a senha e cada célula da grade deixa corrigir
// quantidade, preço e desconto.
public partial class OrdemServicoWindow
{
    private async void AoDesenharPadrao(object? s, RoutedEventArgs e)
    {
        // Checked before yielding so that a locked or already busy window never moves the cursor
        // to the password field.
        if (Vm is not { PodeEditar: true } || _modalAberto) { return; }

        // Cursor na senha já no primeiro desenho; a espera dá a vez ao
        // render antes de abrir o diálogo.
        FocarSelecionando(CampoSenha);
        // Background priority lets the pending layout and render run before the unlock dialog
        // opens over the window.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

        // A espera deixou a tela passar: a ordem pode ter sido trocada,
        // outro diálogo pode ter aberto ou a janela pode ter fechado.
        if (_modalAberto || _processandoCodigo || _incluindoEntrada
            || _editandoCelulas.Count > 0 || !IsVisible
            || Vm is not { PodeEditar: true } vmAtual)
        {
            return;
        }

        // While this is set, the other handlers (cell edits, error notices, leaving Total) return
        // early, so no second dialog stacks on this one.
        _modalAberto = true;
        string? senha;
        try
        {
            senha = await PadraoDesbloqueioWindow.PedirAsync(this, vmAtual.Senha);
        }
        finally
        {
            // Cleared in finally so the window does not stay locked if the dialog throws.
            _modalAberto = false;
        }
        // A null result leaves the current password unchanged.
        if (senha is not null) { vmAtual.Senha = senha; }
        // The window may have closed or the order may have become read-only while the dialog was
        // open.
        if (IsVisible && vmAtual.PodeEditar) { FocarSelecionando(CampoSenha); }
    }

    // Acompanha o erro da instância atual da view-model: cada erro novo
    // é marcado para ser mostrado uma vez.
    private void LigarErroDaVm()
    {
        // Unhooking the previous view-model stops its errors from raising the flag and keeps the
        // handler from being attached twice.
        if (_vmDoErro is not null) { _vmDoErro.PropertyChanged -= AoMudarErro; }
        _vmDoErro = Vm;
        if (_vmDoErro is not null) { _vmDoErro.PropertyChanged += AoMudarErro; }
    }

    private void AoMudarErro(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OrdemServicoViewModel.Erro)
            && Vm?.TemErro == true)
        {
            // The flag is set only while an error is actually present. A property change that
            // clears the error leaves any pending flag as it is.
            _erroNovo = true;
        }
    }

    private void InformarErro(string mensagem)
    {
        Vm?.InformarErro(mensagem);
        // Follows the outcome, so a message the view-model does not keep as an error is never
        // shown.
        _erroNovo = Vm?.TemErro == true;
    }

    // Mostra o erro pendente da view-model. enterFecha=false: ENTER não
    // fecha o aviso, só o botão OK.
    public async Task MostrarErroAsync(bool enterFecha = true)
    {
        // In these cases the flag stays set and the error is shown on a later call. It is not
        // lost.
        if (!_erroNovo || _modalAberto || !IsVisible || _permitirFechar) { return; }
        if (Vm is { TemErro: true, Ocupado: false } vm)
        {
            // Cleared before the await so a reentrant call during the notice cannot show the same
            // error twice.
            _erroNovo = false;
            _modalAberto = true;
            try { await AvisoWindow.MostrarAsync(this, vm.Erro, "ATENÇÃO", enterFecha); }
            finally { _modalAberto = false; }
        }
    }

    private void AoCarregarColunas(object? s, RoutedEventArgs e)
    {
        if (s is Grid grid) { AtualizarColunas(grid); }
    }

    private void AtualizarColunas(Grid grid)
    {
        // Example: at width 1300 the string is "92,0,*,…". The code column appears but the
        // reference column stays at 0.
        grid.ColumnDefinitions = new ColumnDefinitions(ColunasDaGrade(_largura));
    }

    // 10 colunas: cód | referência | descrição | quantidade | unitário |
    // desconto | total | acréscimo% | xml | X. Cód/referência entram
    // nos breakpoints mais largos.
    public static string ColunasDaGrade(double largura) =>
        largura < 1200 ? "0,0,*,58,76,90,80,120,32,32"
        : largura < 1280 ? "0,0,*,72,90,110,100,150,34,34"
        : largura < 1600 ? "92,0,*,72,90,110,100,150,34,34"
        : "92,105,*,72,90,110,100,150,34,34";

    public void FocarCodigo()
    {
        // Selecting the whole text means the next scan or typed code replaces the old one instead
        // of being appended to it.
        CampoCodigo.Focus();
        CampoCodigo.SelectAll();
    }

    // Manda o cursor para o campo de cliente.
    public void FocarInicio() => FocarSelecionando(CampoCliente);

    // Toda ação assíncrona dos botões passa por aqui: uma exceção vira
    // aviso em vez de derrubar a tela.
    private async Task Executar(Func<Task> acao)
    {
        // A locked window ignores the action and shows no pending error either.
        if (acao is null || Travada) { return; }
        try { await acao(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _modalAberto = true;
            try { await AvisoWindow.MostrarAsync(this, e.Message, "ATENÇÃO", true); }
            finally { _modalAberto = false; }
        }
        // O erro da view-model aparece depois da ação, não por cima de um
        // diálogo ainda aberto.
        await MostrarErroAsync();
    }

    private async void AoIncluir(object? s, RoutedEventArgs e) => await IncluirEntradaAsync(false);

    private async void AoImportar(object? s, RoutedEventArgs e) => await ImportarOrdemAsync();

    private async void AoSincronizar(object? s, RoutedEventArgs e) => await Executar(Sincronizar);

    private async void AoDesconto(object? s, RoutedEventArgs e) => await DescontoAsync();

    private async void AoSalvar(object? s, RoutedEventArgs e) => await SalvarOrdemAsync(Salvar);

    private async void AoWhatsApp(object? s, RoutedEventArgs e)
    {
        if (Vm?.PodeWhatsApp ?? false) { await SalvarOrdemAsync(SalvarWhatsApp); }
    }

    private async void AoFaturar(object? s, RoutedEventArgs e) => await FaturarAsync();

    private async Task FaturarAsync()
    {
        // A cell still being edited is applied first. If applying it fails, invoicing does not
        // start.
        if (Vm is not { PodeFaturar: true } || !await AplicarCelulaEmEdicaoAsync())
        {
            return;
        }
        // Reset here so that only a request raised during this invoicing sends focus back to the
        // customer field.
        _focarInicioAoLiberar = false;

        await Executar(Faturar);
        if (_focarInicioAoLiberar && IsVisible)
        {
            _focarInicioAoLiberar = false;
            FocarInicio();
        }
        else if (IsVisible && Vm is { PodeEditar: true, TemErro: false })
        {
            FocarSelecionando(CampoObs);
        }
        else if (!FocarPeloErro()
            && IsVisible && Vm is { PodeEditar: true })
        {
            FocarSelecionando(CampoObs);
        }
    }

    private async void AoVoltar(object? s, RoutedEventArgs e) => await Executar(Voltar);

    private void AoListarVendedores(object? s, RoutedEventArgs e) => AbrirLista(CampoVendedor);

    private void AoListarStatus(object? s, RoutedEventArgs e) => AbrirLista(CampoStatus);

    private void AoListarGarantias(object? s, RoutedEventArgs e) => AbrirLista(CampoGarantia);

    private void AoListarClientes(object? s, RoutedEventArgs e) => AbrirLista(CampoCliente);

    private void AoListarResponsaveis(object? s, RoutedEventArgs e) => AbrirLista(CampoResponsavel);

    private static void AbrirLista(AutoCompleteBox campo)
    {
        campo.Focus();
        // A field with text is only cleared. The list is opened directly only when the field is
        // already empty.
        if (campo.Text is { Length: > 0 }) { campo.Text = ""; }
        else { campo.IsDropDownOpen = true; }
    }

    private async void AoAbrirDetalhe(object? s, RoutedEventArgs e)
    {
        if (s is Control c && c.DataContext is ItemOrcamentoTela item)
        {
            await AbrirDetalheDaLinhaAsync(item, s as Control);
        }
    }

    // Duplo clique na linha abre o detalhe; dentro de uma célula editável
    // ou de um botão o toque é deles.
    private async void AoDuploCliqueNaLinha(object? s, TappedEventArgs e)
    {
        // Passing true includes the source itself, so a tap on the TextBox or Button is excluded
        // too.
        if (e.Source is Visual v
            && (v.FindAncestorOfType<TextBox>(true) is not null || v.FindAncestorOfType<Button>(true) is not null))
        {
            return;
        }

        if (Vm?.ItemSelecionado is { } item)
        {
            await AbrirDetalheDaLinhaAsync(item, null);
        }
    }

    private async void AoEditarQuantidade(object? s, RoutedEventArgs e) => await EditarCampo(s, "quantidadeItem");

    private async void AoEditarUnitario(object? s, RoutedEventArgs e) => await EditarCampo(s, "unitarioItem");

    private async void AoEditarDesconto(object? s, RoutedEventArgs e) => await EditarCampo(s, "descontoItem");

    private async Task EditarCampo(object? s, string campoDaCelula)
    {
        // Each TextBox is handled once at a time. A second event arriving during the await for the
        // same cell is ignored.
        if (_modalAberto || s is not TextBox campo
            || campo.DataContext is not ItemOrcamentoTela item
            || _editandoCelulas.Contains(campo))
        {
            return;
        }
        // On a read-only order the typed text is discarded and the cell shows the row value again.
        if (Vm?.PodeEditar != true)
        {
            campo.Text = TextoDaCelula(item, campoDaCelula);
            return;
        }
        _editandoCelulas.Add(campo);

        try
        {
            var valor = campo.Text ?? "";
            // Texto igual ao da linha: nada a aplicar.
            if (campo.Text == TextoDaCelula(item, campoDaCelula))
            {
                return;
            }

            // When no Editar handler is attached, nothing is applied and the cell reverts below.
            await Executar(() => Editar?.Invoke(item, valor, campoDaCelula) ?? Task.CompletedTask);

            // Edição recusada ou ajustada: a célula volta ao valor da linha.
            campo.Text = TextoDaCelula(item, campoDaCelula);
        }
        finally
        {
            _editandoCelulas.Remove(campo);
        }
    }

    /// <summary>
    /// Any other field name falls back to quantity.
    /// </summary>
    private static string TextoDaCelula(ItemOrcamentoTela item, string campoDaCelula) =>
        campoDaCelula switch
        {
            "unitarioItem" => item.UnitarioTexto,
            "descontoItem" => item.DescontoItemTexto,
            _ => item.QuantidadeTexto,
        };

    // Saiu do campo Total: recalcula o unitário da entrada.
    private void AoSairTotal(object? s, RoutedEventArgs e)
    {
        if (_modalAberto) { return; }
        if (Vm is { PodeEditar: true, TemProdutoEntrada: true })
        {
            Vm.RecalcularUnitarioEntrada(true);
        }
    }

    // Typeahead nos campos que têm opções; aceitar um item grava na
    // view-model e avança para o próximo campo.
    private void ConfigurarNavegacao()
    {
        // When the seller field is disabled, focus skips straight to the start date.
        ConfigurarCombo(CampoCliente,
            () => CampoVendedor.IsEffectivelyEnabled ? CampoVendedor : CampoInicio,
            escolhido =>
            {
                // A selection that is not a ClienteAmigavel sets the customer to null and the text
                // to empty.
                Vm.Cliente = escolhido as ClienteAmigavel;
                // Sem isso o campo mantém o texto digitado e o cliente
                // escolhido só aparecia depois de salvar.
                Vm.ClienteTexto = Vm.Cliente?.Nome ?? "";
                return Task.FromResult(true);
            });

        ConfigurarCombo(CampoVendedor, () => CampoInicio,
            escolhido =>
            {
                Vm.VendedorSelecionado = escolhido as VendedorAmigavel;
                Vm.VendedorTexto = Vm.VendedorSelecionado?.Vendedor.Nome ?? "";
                return Task.FromResult(true);
            });

        ConfigurarCombo(CampoStatus, () => CampoResponsavel,
            escolhido =>
            {
                Vm.StatusSelecionado = escolhido as StatusAmigavel;
                Vm.StatusTexto = Vm.StatusSelecionado?.Descricao ?? "";
                return Task.FromResult(true);
            });

        // Do responsável o foco segue para o equipamento da ordem.
        ConfigurarCombo(CampoResponsavel, PrimeiroDoEquipamento,
            escolhido =>
            {
                Vm.Responsavel = escolhido as ResponsavelAmigavel;
                Vm.ResponsavelTexto = Vm.Responsavel?.Nome ?? "";
                return Task.FromResult(true);
            });

        // The extra arguments give the vehicle text shown, the "already chosen" check (code > 0)
        // and the hook that runs when the list opens.
        ConfigurarCombo(CampoVeiculo, () => CampoKm,
            AceitarVeiculoAsync, true, item => (item as VeiculoOficina)?.Descricao,
            () => Vm?.CodVeiculoEscolhido > 0, DevolverVeiculoAoAbrir);

        ConfigurarOficina();

        ConfigurarCombo(CampoGarantia, () => CampoObs,
            escolhido =>
            {
                Vm.TermoGarantia = escolhido as TermoGarantiaAmigavel;
                Vm.GarantiaTexto = Vm.TermoGarantia?.Descricao ?? "";
                return Task.FromResult(true);
            });

        // Produto: escolher preenche os campos de entrada; _produtoPreparado
        // evita selecionar de novo o mesmo produto.
        ConfigurarCombo(CampoProduto, () => CampoQtd,
            async escolhido =>
            {
                if (escolhido is not ProdutoAmigavel amigavel || SelecionarProduto is null)
                {
                    return false;
                }
                // The product is selected again when it is a different one or when the product
                // text was changed since it was prepared.
                if (!ReferenceEquals(_produtoPreparado, amigavel.Produto)
                    || Vm.ProdutoTexto != amigavel.Produto.Descricao)
                {
                    // A failed selection returns false and leaves _produtoPreparado untouched.
                    if (!await SelecionarProduto(amigavel))
                    {
                        return false;
                    }
                    _produtoPreparado = amigavel.Produto;
                }
                return true;
            },
            ativarAoEnter: false);

        // Datas: máscara dd/mm/aaaa e botão de calendário atrelado ao campo.
        CalendarioOrcamento.Configurar(BotaoCalendarioInicio, CalendarioInicio, CampoInicio);
        CalendarioOrcamento.Configurar(BotaoCalendarioPrevisao, CalendarioPrevisao, CampoPrevisao);
        CalendarioOrcamento.LigarMascara(CampoInicio, () => Vm?.PodeEditar == true);
        CalendarioOrcamento.LigarMascara(CampoPrevisao, () => Vm?.PodeEditar == true);
        // Text that is partial or invalid sets the date to null on each keystroke.
        CampoInicio.TextChanged += (_, _) => { if (Vm is not null) { Vm.Inicio = LerData(CampoInicio); } };
        CampoPrevisao.TextChanged += (_, _) => { if (Vm is not null) { Vm.Previsao = LerData(CampoPrevisao); } };

        // ENTER avança, igual aos outros campos de texto avulsos.
        AoEnter(CampoInicio, () => CampoPrevisao);
        AoEnter(CampoPrevisao, () => CampoStatus);
        AoEnter(CampoKm, () => CampoAcessorios);
        AoEnter(CampoAparelho, () => CampoMarca);
        AoEnter(CampoMarca, () => CampoModelo);
        AoEnter(CampoModelo, () => CampoSerie);
        AoEnter(CampoSerie, () => CampoSenha);
        AoEnter(CampoSenha, () => CampoAcessorios);
        AoEnter(CampoAcessorios, () => CampoDefeito);
        AoEnter(CampoDefeito, () => CampoCodigo);
        AoEnter(CampoObs, () => CampoObsInterna);
        AoEnter(CampoObsInterna, () => CampoCodigo);

        CampoQtd.KeyDown += (_, e) =>
        {
            // Quantity and unit price recompute the total before focus moves on, so the total
            // field shows the current value.
            if (e.Key != Key.Enter || Vm?.PodeEditar != true) { return; }
            e.Handled = true;
            Vm.RecalcularTotalEntrada();
            FocarSelecionando(CampoUnitario);
        };
        CampoUnitario.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || Vm?.PodeEditar != true) { return; }
            e.Handled = true;
            Vm.RecalcularTotalEntrada();
            FocarSelecionando(CampoTotal);
        };
        CampoTotal.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter || Vm?.PodeEditar != true) { return; }
            e.Handled = true;
            // ENTER on Total adds the entry, the same action as the Include button.
            await IncluirEntradaAsync(false);
        };
        foreach (var campo in new[] { CampoQtd, CampoUnitario, CampoTotal })
        {
            // Recalcula enquanto se digita, só no campo que tem o foco.
            campo.TextChanged += (_, _) =>
            {
                // Only the focused field pushes its value. Text written into the other fields by
                // the recalculation does not trigger another recalculation.
                if (!campo.IsKeyboardFocusWithin || Vm is not { PodeEditar: true, TemProdutoEntrada: true })
                {
                    return;
                }
                if (ReferenceEquals(campo, CampoQtd))
                {
                    Vm.QuantidadeEntrada = campo.Text ?? "";
                    Vm.RecalcularTotalEntrada();
                }
                else if (ReferenceEquals(campo, CampoUnitario))
                {
                    Vm.UnitarioEntrada = campo.Text ?? "";
                    Vm.RecalcularTotalEntrada();
                }
                else
                {
                    Vm.TotalEntrada = campo.Text ?? "";
                    // Editing the total derives the unit price instead of the total.
                    Vm.RecalcularUnitarioEntrada(false);
                }
            };
        }
        // Ordem do Tab pela tela: Tab avança, Shift+Tab volta.
        _ordemTab = new Control[]
        {
            BotaoSincronizar, BotaoImportar, CampoCliente, CampoVendedor,
            CampoResponsavel, CampoInicio, CampoPrevisao, CampoGarantia, CampoStatus, CampoObs,
            CampoObsInterna, CampoCodigo, CampoProduto, CampoQtd, CampoUnitario, CampoTotal,
            BotaoIncluir, ListaItens,
            CampoVeiculo, CampoKm,
            CampoAparelho, CampoMarca, CampoModelo, CampoSerie, CampoSenha,
            CampoAcessorios, CampoDefeito, BotaoVoltar, BotaoDesconto, BotaoWhatsApp, BotaoSalvar, BotaoFaturar,
        };
        // Tunnel a partir da janela: o Tab chega aqui antes dos controles.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // While the view-model is busy, Tab is left to the default handling.
            if (e.Key != Key.Tab || (Vm?.Ocupado ?? false))
            {
                return;
            }

            // O Tab dentro da grade fica com cada célula.
            var atual = _ordemTab.FirstOrDefault(c => c.IsKeyboardFocusWithin);
            // Controls outside the list, autocomplete boxes and focused grid cells keep their own
            // Tab behaviour.
            if (atual is null || atual is AutoCompleteBox
                || (ReferenceEquals(atual, ListaItens) && CelulaDaGradeFocada()))
            {
                return;
            }
            // A typed code keeps Tab in the code field, where it is handled as input.
            if (ReferenceEquals(atual, CampoCodigo) && !string.IsNullOrWhiteSpace(CampoCodigo.Text))
            {
                return;
            }

            e.Handled = true;

            // Na lista de itens o Tab entra na primeira (ou, com Shift, na última) célula editável.
            if (ReferenceEquals(atual, ListaItens) && Vm?.Itens.Count > 0)
            {
                var reverso = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                // Forward goes to the selected row, or the first row. Shift+Tab goes to the last
                // row's last editable cell.
                var item = !reverso ? Vm.ItemSelecionado ?? Vm.Itens[0] : Vm.Itens[^1];
                FocarCelula(item, reverso ? CelulasDaLinha.Length - 1 : 0);
            }
            else
            {
                // The list counts as an ordinary stop when it has no items.
                FocarSelecionando(ProximoTab(atual, e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // ENTER na lista abre a primeira célula editável da linha.
        ListaItens.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || Vm is not { PodeEditar: true, TemItens: true })
            {
                return;
            }
            e.Handled = true;
            // With no selected row, the first row is opened.
            FocarCelula(Vm.ItemSelecionado ?? Vm.Itens[0], 0);
        };
    }

    // Por qual campo se entra, conforme o equipamento da ordem.
    private Control PrimeiroDoEquipamento() =>
        Vm?.MostraVeiculo == true ? CampoVeiculo
            : Vm?.MostraAparelho == true ? CampoAparelho
            : CampoAcessorios;

    /// <summary>
    /// Only TextBoxes and "detalhe" buttons count as grid cells.
    /// </summary>
    private bool CelulaDaGradeFocada() =>
        ListaItens.GetVisualDescendants().OfType<Control>()
            .Any(c => c.IsKeyboardFocusWithin
                && (c is TextBox || (c is Button b && b.Classes.Contains("detalhe"))));

    private static void AoEnter(TextBox campo, Func<Control> proximo)
    {
        campo.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            FocarSelecionando(proximo());
        };
    }

    /// <summary>
    /// Both formats accept single-digit day or month. The time part is discarded.
    /// </summary>
    private static DateTime? LerData(TextBox campo) =>
        DateTime.TryParseExact((campo.Text ?? "").Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy" },
                               PtBr, DateTimeStyles.None, out var d)
            ? d.Date : null;

    public void DefinirDatas(DateTime? inicio, DateTime? previsao)
    {
        // A null date clears the field.
        CampoInicio.Text = inicio?.ToString("dd/MM/yyyy", PtBr) ?? "";
        CampoPrevisao.Text = previsao?.ToString("dd/MM/yyyy", PtBr) ?? "";
    }

    // Só preenche as datas que estão vazias.
    public void DefinirDatasVazias(DateTime inicio, DateTime previsao)
    {
        // Only blank fields are filled. Invalid text that is not blank is kept.
        if (string.IsNullOrWhiteSpace(CampoInicio.Text))
        {
            CampoInicio.Text = inicio.ToString("dd/MM/yyyy", PtBr);
        }
        if (string.IsNullOrWhiteSpace(CampoPrevisao.Text))
        {
            CampoPrevisao.Text = previsao.ToString("dd/MM/yyyy", PtBr);
        }
    }
}
