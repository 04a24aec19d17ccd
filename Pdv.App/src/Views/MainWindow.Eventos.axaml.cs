using Pdv.App.ViewModels;
using Pdv.Nucleo.Atalhos;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Linq;

namespace Pdv.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Encerra a digitação em curso — manda a quantidade ou o desconto da linha à venda —
    /// para um atalho não jogar o que se estava digitando no lixo (#92).
    /// </summary>
    /// <returns>Se a digitação foi aplicada (ou não havia nenhuma) e o atalho pode seguir.</returns>
    private async System.Threading.Tasks.Task<bool> AplicarCelulaPendenteAsync()
    {
        // Sem isto, quem abre modal após modal reenfila a mesma confirmação.
        if (_aplicandoCelula) return false;

        if (CelulaFocada() is { } focada
            && focada.DataContext is LinhaItem linha && CelulaPendente(focada))
        {
            // A célula aplica aqui: a espera guardada já não vale.
            _celulaEmEspera = null;
            // The modal parameter is null because there is nothing to move focus to after
            // confirming; the result decides whether the shortcut proceeds.
            return await ConfirmarAsync(linha, EhDesconto(focada), focada.Text ?? "", focada, null);
        }

        // The pending cell is taken out before confirming, so it is applied at most once;
        // returning false here stops the shortcut when the held edit could not be applied.
        if (TomarCelulaEmEspera() is { } espera && !await ConfirmarEsperaAsync(espera, null))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Encerra a digitação em curso e, com ela aplicada, despacha o atalho.
    /// </summary>
    private async void AplicarPendenteEDespachar(AcaoPdv acao)
    {
        if (await AplicarCelulaPendenteAsync())
        {
            Despachar(acao);
        }
    }

    /// <summary>
    /// Aplica a digitação que ficou em espera atrás do modal, se a linha ainda estiver na venda.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmarEsperaAsync(CelulaEmEspera espera, Control? destino)
    {
        if (DataContext is not VendaViewModel venda)
        {
            // Sem venda rodando nada precisa assegurar.
            return true;
        }

        // Comparison is by reference, not by item number: a row removed and replaced by another
        // with the same number must not receive the held text.
        if (!venda.Linhas.Any(l => ReferenceEquals(l, espera.Linha)))
        {
            // A linha saiu da venda enquanto o modal estava aberto: a digitação não é aplicada.
            venda.MensagemEhErro = true;
            venda.Mensagem = MsgCelulaNaoAplicada;
            // Returning true lets the shortcut run even though the edit was discarded; the error
            // message tells the operator what was lost.
            return true;
        }

        return await ConfirmarAsync(
            espera.Linha, espera.Desconto, espera.Texto, CelulaDaLinha(espera.Linha.Numero, espera.Desconto), destino);
    }

    /// <summary>
    /// Aplica o texto na linha de número <paramref name="numero"/>, como quantidade ou como desconto.
    /// Enquanto aplica, <see cref="_aplicandoCelula"/> segura novas confirmações.
    /// </summary>
    /// <returns>Se o tanto pôde ser lançado — a célula volta ao valor antigo quando não.</returns>
    private async System.Threading.Tasks.Task<bool> AplicarTextoAsync(int numero, bool desconto, string texto, TextBox celula)
    {
        // The injected delegate takes precedence over the view model; the fallback lambda is only
        // built when no delegate is set and a sale exists.
        Func<int, bool, string, System.Threading.Tasks.Task<bool>>? aplicar = AplicarCelula;
        if (aplicar is null && Venda is { } venda)
        {
            aplicar = (seq, d, digitado) =>
                d ? venda.EditarDescontoNaGradeAsync(seq, digitado) : venda.EditarQuantidadeNaGradeAsync(seq, digitado);
        }
        if (aplicar is null)
        {
            return false;
        }

        var aplicou = false;
        // The flag is raised before the await so that a second confirmation arriving while this
        // one is in flight is refused by AplicarCelulaPendenteAsync.
        _aplicandoCelula = true;
        try
        {
            aplicou = await aplicar(numero, desconto, texto);
            return aplicou;
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            if (DataContext is VendaViewModel vm)
            {
                vm.MensagemEhErro = true;
                vm.Mensagem = "Não foi possível alterar o item: " + erro.Message;
            }
            return false;
        }
        finally
        {
            // Cleared in finally so that an exception from the delegate cannot leave every later
            // confirmation blocked.
            _aplicandoCelula = false;

            // Runs both when the delegate returns false and when it throws, since aplicou only
            // becomes true on a successful return.
            if (!aplicou && celula is not null)
            {
                // A célula que não aplicou volta ao valor antigo.
                Desfazer(celula);
            }
        }
    }

    /// <summary>
    /// Localiza, na grade, a célula de quantidade ou de desconto da linha.
    /// </summary>
    private TextBox? CelulaDaLinha(int numero, bool desconto)
    {
        var classe = desconto ? ClasseDesconto : ClasseQuantidade;
        // Searches the realized visual tree, so a row scrolled out of view and virtualized away
        // gives null; callers must handle that.
        return ListaItens.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(t => t.DataContext is LinhaItem l
                && l.Numero == numero && t.Classes.Contains(classe));
    }

    /// <summary>
    /// Põe o foco na célula da linha. Se a linha já não estiver na venda, ou a célula
    /// não puder receber foco, o foco vai para o campo padrão da venda.
    /// </summary>
    private void FocarCelula(int numero, bool desconto)
    {
        // Depois do layout: a célula pode ainda não existir.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Com a venda bloqueada por um modal, o foco fica com ele.
            if (!IsVisible
                || DataContext is not VendaViewModel vm
                || Venda?.InteracaoVendaBloqueada == true)
            {
                return;
            }

            // The row is looked up by number after the deferred post, because the sale may have
            // changed between the request and the layout pass.
            var linha = vm.Linhas.FirstOrDefault(l => l.Numero == numero);
            if (linha is null)
            {
                FocarPadraoDaVenda();
                return;
            }

            ListaItens.ScrollIntoView(linha);

            // A cell that exists but is hidden or disabled does not get focus; falling back keeps
            // the keyboard in a usable field.
            if (CelulaDaLinha(numero, desconto) is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } celula)
            {
                celula.Focus();
            }
            else
            {
                FocarPadraoDaVenda();
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Na célula da grade só entram dígitos, vírgula, ponto e sinal. Numa célula bloqueada
    /// a digitação é engolida e o motivo do bloqueio é avisado.
    /// </summary>
    private void AoDigitarNaCelula(object? remetente, TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text) || CelulaFocada() is not { } celula
            || celula.DataContext is not LinhaItem linha)
        {
            return;
        }

        if (celula.IsReadOnly)
        {
            e.Handled = true;
            var motivo = EhDesconto(celula) ? linha.MotivoDescontoBloqueado : linha.MotivoQuantidadeBloqueada;
            // The flag prevents a burst of keystrokes from queuing one warning per character; it
            // is only cleared in AvisarCelulaBloqueada's finally.
            if (motivo.Length > 0 && !_avisandoCelulaBloqueada)
            {
                _avisandoCelulaBloqueada = true;
                // Fora deste manuseio — ver AvisarCelulaBloqueada.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => AvisarCelulaBloqueada(motivo));
            }
            return;
        }

        // Only filters characters; a text like "1,2,3" or "--" still gets through and is left to
        // the apply step to reject.
        if (e.Text.Any(c => !char.IsDigit(c) && c is not (',' or '-' or '.')))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Avisa por que a célula não pode ser editada; sem quem avise na grade, o motivo
    /// fica na mensagem da venda. O foco volta ao campo padrão da venda.
    /// </summary>
    private async void AvisarCelulaBloqueada(string motivo)
    {
        try
        {
            if (AvisarNaGrade is { } avisar)
            {
                await avisar(motivo);
                return;
            }

            if (Venda is not null)
            {
                await Venda.AvisarNaGradeAsync(motivo);
            }
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            if (DataContext is VendaViewModel vm)
            {
                vm.MensagemEhErro = true;
                vm.Mensagem = motivo;
            }
        }
        finally
        {
            // Released in finally so that a failed or thrown warning does not silence all later
            // warnings.
            _avisandoCelulaBloqueada = false;
            FocarPadraoDaVenda();
        }
    }

    /// <summary>Troca o modo de busca e devolve o foco ao campo do código.</summary>
    private void AoTrocarModoBusca(object? remetente, RoutedEventArgs e)
    {
        Venda?.TrocarModoBusca();
        CampoCodigo.Focus();
    }

    /// <summary>Troca o tipo de desconto; vindo do mouse, devolve o foco a um campo da entrada.</summary>
    private void AoTrocarTipoDesconto(object? remetente, RoutedEventArgs e)
    {
        Venda?.TrocarTipoDesconto();

        // Only a mouse click moves focus onto the chip; a change from the keyboard keeps the focus
        // where it was.
        if (!_chipTrocadoPeloMouse)
        {
            return;
        }

        _chipTrocadoPeloMouse = false;

        // O clique no chip levou o foco: volta ao desconto, à quantidade ou ao campo padrão.
        if (CampoDesconto.IsEffectivelyEnabled)
        {
            CampoDesconto.Focus();
        }
        else if (EstadoAtualDaQtd().Item1 && CampoQtd.IsEffectivelyEnabled)
        {
            FocarQuantidade();
        }
        else
        {
            FocarPadraoDaVenda();
        }
    }

    /// <summary>
    /// Registra o item em edição, depois de aplicar a digitação pendente da grade.
    /// </summary>
    private async void AoAdicionarItem(object? remetente, RoutedEventArgs e)
    {
        if (Venda is null || !await AplicarCelulaPendenteAsync())
        {
            return;
        }

        await Venda.RegistrarAtualAsync();
    }

    /// <summary>
    /// Leva o foco à caixa de pesquisa e abre a lista de produtos; com texto digitado,
    /// limpa o texto.
    /// </summary>
    private void AoListarTodosProdutos(object? remetente, RoutedEventArgs e)
    {
        CampoDescricao.Focus();
        if (string.IsNullOrEmpty(CampoDescricao.Text))
        {
            CampoDescricao.IsDropDownOpen = true;
        }
        else
        {
            CampoDescricao.Text = "";
        }
    }

    /// <summary>Mesma ação da tecla F11, via o botão do rodapé.</summary>
    private void AoAbrirFavoritos(object? remetente, RoutedEventArgs e)
    {
        if (DataContext is not VendaViewModel venda)
        {
            return;
        }

        var acao = venda.Processar(new TeclaPdv(TeclaFisica.F11));
        if (acao != AcaoPdv.Nenhuma)
        {
            AplicarPendenteEDespachar(acao);
        }
    }

    /// <summary>Mesma ação da tecla F12, via o botão do rodapé.</summary>
    private void AoAbrirTabelaProdutos(object? remetente, RoutedEventArgs e)
    {
        if (DataContext is not VendaViewModel venda)
        {
            return;
        }

        var acao = venda.Processar(new TeclaPdv(TeclaFisica.F12));
        if (acao != AcaoPdv.Nenhuma)
        {
            AplicarPendenteEDespachar(acao);
        }
    }

    /// <summary>Mesma ação do atalho Ctrl+F, via o botão do rodapé.</summary>
    private void AoInformarCliente(object? remetente, RoutedEventArgs e)
    {
        if (DataContext is VendaViewModel vm)
        {
            // Records the action as if Ctrl+F had been pressed, so the footer button and the
            // shortcut leave the same trace.
            vm.RegistrarAcao("Ctrl+F", AcaoPdv.ClienteFidelidade);
            AplicarPendenteEDespachar(AcaoPdv.ClienteFidelidade);
        }
    }

    /// <summary>
    /// Trocar pelo menu de contexto do chip: fecha o menu e segue o caminho do botão de cliente.
    /// </summary>
    private void AoTrocarClienteFidelidade(object? remetente, RoutedEventArgs e)
    {
        ChipClienteFidelidade.Flyout?.Hide();
        AoInformarCliente(remetente, e);
    }

    /// <summary>
    /// Tira o cliente da venda, depois de aplicar a digitação pendente da grade.
    /// </summary>
    private async void AoRemoverClienteFidelidade(object? remetente, RoutedEventArgs e)
    {
        ChipClienteFidelidade.Flyout?.Hide();

        if (Venda is null)
        {
            return;
        }

        try
        {
            // If the pending cell is rejected, the customer is not removed, so the sale is not
            // changed with an edit left half-applied.
            if (!await AplicarCelulaPendenteAsync())
            {
                return;
            }

            await Venda.RemoverClienteFidelidadeAsync();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            if (DataContext is VendaViewModel vm)
            {
                vm.MensagemEhErro = true;
                vm.Mensagem = "Não foi possível remover o cliente: " + erro.Message;
            }
        }
    }

    /// <summary>Botões de comando definidos nas configurações.</summary>
    private void AoClicarComando(object? remetente, RoutedEventArgs e)
    {
        // Only buttons whose DataContext is a BotaoComando are handled; the shortcut is recorded
        // before dispatch, just as the physical key would do.
        if (remetente is not Button { DataContext: BotaoComando botao }
            || DataContext is not VendaViewModel venda)
        {
            return;
        }

        venda.RegistrarAcao(botao.Atalho, botao.Acao);
        AplicarPendenteEDespachar(botao.Acao);
    }

    public void CarregarMarcaDagua(string caminho)
    {
        Avalonia.Media.Imaging.Bitmap? preparado = null;

        try
        {
            if (Pdv.App.Marca.MarcaDaguaDaLoja.Preparar(caminho) is { } bytes)
            {
                using var stream = new System.IO.MemoryStream(bytes);
                preparado = new Avalonia.Media.Imaging.Bitmap(stream);
            }
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Any failure to prepare or decode the image leaves no watermark and shows the empty
            // glyph instead.
            preparado = null;
        }

        // O Bitmap anterior é descartado aqui, ao ser trocado.
        var antiga = MarcaDaguaLoja.Source as Avalonia.Media.Imaging.Bitmap;
        MarcaDaguaLoja.Source = preparado;
        MarcaDaguaLoja.IsVisible = preparado is not null;
        GlifoVazio.IsVisible = preparado is null;

        // The reference check guards against disposing the bitmap that was just assigned.
        if (antiga is not null && !ReferenceEquals(antiga, preparado))
        {
            antiga.Dispose();
        }
    }

    private void AoTicarRelogio(object? remetente, EventArgs e)
    {
        (DataContext as VendaViewModel)?.AtualizarRelogio();
    }

    private void AoRedimensionarGrade(object? remetente, SizeChangedEventArgs e)
    {
        AjustarColunasDaGrade();
    }

    private void AoTrocarContexto(object? remetente, EventArgs e)
    {
        AcompanharColunas(DataContext as VendaViewModel);
    }

    private void AoRedimensionarLista(object? remetente, SizeChangedEventArgs e)
    {
        AtualizarAltura(e.NewSize.Height);
    }

    private void AoRedimensionarAreaLogo(object? remetente, SizeChangedEventArgs e)
    {
        AjustarLogo();
    }

    private void AoRedimensionarLogo(object? remetente, SizeChangedEventArgs e)
    {
        AjustarLogo();
    }

    private void AoAbrirJanela(object? remetente, EventArgs e)
    {
        (DataContext as VendaViewModel)?.AtualizarRelogio();
        _relogio.Start();
        CampoCodigo.Focus();
    }

    private void AoAtivarJanela(object? remetente, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (IsActive) FocarDeVolta(); });
    }

    private void AoFocarCampoEntrada(object? remetente, FocusChangedEventArgs e)
    {
        if (e.Source is TextBox campo) _qtdFoiOUltimoCampo = campo == CampoQtd;
    }

    private void AoDigitarSeparadorNaQtd(object? remetente, TextInputEventArgs e)
    {
        if (e.Text is { } digitado && (digitado.Contains('.') || digitado.Contains(',')))
        {
            // Só uma vírgula na quantidade: o separador digitado conta com o que sobra
            // fora da seleção.
            var texto = CampoQtd.Text ?? "";
            // Start and end are ordered and clamped because a backward selection gives start
            // greater than end, and stale indices can exceed the text length.
            var de = Math.Clamp(Math.Min(CampoQtd.SelectionStart, CampoQtd.SelectionEnd), 0, texto.Length);
            var ate = Math.Clamp(Math.Max(CampoQtd.SelectionStart, CampoQtd.SelectionEnd), 0, texto.Length);
            // Example: text "1,5" with ",5" selected leaves "1", so a new separator is accepted
            // because the existing comma will be overwritten.
            var restante = texto.Remove(de, ate - de);

            if (UmaVirgulaSo(digitado, restante.Contains(',')) is not { Length: > 0 } inteiro)
            {
                // Já há vírgula: o separador é engolido.
                e.Handled = true;
            }
            else
            {
                // The typed text is replaced with whatever UmaVirgulaSo returns, so "." can be
                // inserted as a different separator.
                e.Text = inteiro;
            }
        }
    }

    private void AoDigitarNaQtd(object? remetente, TextInputEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.Text)) Venda?.MarcarQuantidadeDigitada();
    }

    private void AoTeclarNaQtd(object? remetente, KeyEventArgs e)
    {
        // Teclas que mudam o texto sem passar pela digitação: apagar, colar e recortar.
        if (e.Key is Key.Back or Key.Delete
            || e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key is Key.V or Key.X
            || e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.Insert)
        {
            Venda?.MarcarQuantidadeDigitada();
        }
    }

    private void AoTeclarNoCodigo(object? remetente, KeyEventArgs e)
    {
        // Backspace que esvazia o campo: com um só caractere, ou com tudo selecionado.
        if (e.Key == Key.Back
            && CampoCodigo.Text is { Length: >= 1 } texto
            && (texto.Length <= 1 || CampoCodigo.SelectedText == texto))
        {
            e.Handled = true;
            Despachar(AcaoPdv.LimpaCampos);
        }
    }

    private async System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<object>> BuscarProdutosDaDescricao(string? texto, System.Threading.CancellationToken cancelamento)
    {
        // A single empty query after the box has been cleared programmatically returns nothing, so
        // the list does not reopen with every product.
        if (_limpandoBusca && string.IsNullOrEmpty(texto))
        {
            _limpandoBusca = false;
            return [];
        }

        _limpandoBusca = false;

        return BuscarNaDescricao is { } buscarNaGrade
            ? await buscarNaGrade(texto ?? "")
            : Venda is { } venda
                ? await venda.BuscarProdutosAsync(texto ?? "")
                : [];
    }

    private void AoTeclarNaDescricao(object? remetente, KeyEventArgs e)
    {
        // Backspace in an empty box clears the entry only when no modal is blocking the sale, or
        // when there is no sale at all.
        if (e.Key == Key.Back
            && string.IsNullOrEmpty(CampoDescricao.Text)
            && Venda is null or { InteracaoVendaBloqueada: false })
        {
            Despachar(AcaoPdv.LimpaCampos);
            // O foco volta à caixa: o operador segue digitando nela.
            CampoDescricao.Focus();
        }
    }

    private void AoAbrirListaDescricao(object? remetente, EventArgs e)
    {
        _listaDescricaoAberta = true;
    }

    private void AoDesmarcarDispensaDaDescricao(object? remetente, EventArgs e)
    {
        _listaDescricaoDispensada = false;
    }

    private void AoPressionarNaJanela(object? remetente, PointerPressedEventArgs e)
    {
        // Marks the list as dismissed before the selection event fires, so a click outside the
        // list that closes it does not count as a choice.
        if (CampoDescricao.IsDropDownOpen && !NaListaDaDescricao(e.Source as Visual))
        {
            // O clique não escolhe nada — ele vai mexer na tela (um cartão, outro
            // campo), e a escolha não pode roubar esse foco.
            _listaDescricaoDispensada = true;
        }
    }

    private void AoSelecionarNaDescricao(object? remetente, EventArgs e)
    {
        if (Venda is null && EscolherNaDescricao is null) return;

        // Só conta a seleção feita com a lista aberta.
        if (!_listaDescricaoAberta)
        {
            return;
        }
        _listaDescricaoAberta = false;

        // Quem dispensou a lista a fechou com um clique fora dela.
        var dispensada = _listaDescricaoDispensada;
        // Both flags are reset before the post, so the next opening starts clean even if the
        // deferred code returns early.
        _listaDescricaoDispensada = false;

        // Depois da resposta do clique: escolher muda a venda, e o popup ainda fecha.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (CampoDescricao.SelectedItem is not ProdutoAmigavel escolhido)
            {
                return;
            }

            // Limpa na hora, para a mesma seleção não disparar de novo.
            CampoDescricao.SelectedItem = null;

            // A escolha só vale com o foco na caixa, na lista dela ou na quantidade.
            if (dispensada
                || !CampoDescricao.IsKeyboardFocusWithin
                     && !EscolhaNoCombo.FocoNaLista(CampoDescricao)
                     && !CampoQtd.IsFocused)
            {
                return;
            }

            if (EscolherNaDescricao is { } escolherNaGrade)
            {
                await escolherNaGrade(escolhido.Produto);
            }
            else if (Venda is { InteracaoVendaBloqueada: false } venda)
            {
                // When a modal has locked the sale, the choice is dropped instead of being
                // registered behind the modal.
                await venda.RegistrarEscolhidoAsync(escolhido.Produto);
            }
        });
    }
}
