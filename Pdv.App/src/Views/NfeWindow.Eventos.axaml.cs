using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class NfeWindow : Window
{
    /// <summary>
    /// Unknown field names give null, so callers must handle a missing target.
    /// </summary>
    private Control? ControleDoCampo(string campo) => campo switch
    {
        "NATUREZA" => CampoNatureza,
        "SAIDA" => CampoSaida,
        "RETIRADA" => ParRetirada,
        "TIPO" => CampoTipoPessoa,
        "CPF_CNPJ" => CampoDocumento,
        "INDICADOR_IE" => CampoIndicadorIe,
        "IE" => CampoIe,
        "CONSUMIDOR_FINAL" => ParConsumidorFinal,
        "CEP" => CampoCep,
        "ENDERECO" => CampoEndereco,
        "NUMERO" => CampoNumero,
        "BAIRRO" => CampoBairro,
        "COMPLEMENTO" => CampoComplemento,
        "CIDADE" => CampoCidade,
        "EMAIL" => CampoEmail,
        "SUFRAMA" => CampoSuframa,
        "MODALIDADE" => CampoModalidade,
        "TRANSPORTADORA" => CampoTransportadora,
        "PLACA" => CampoPlaca,
        "UF_VEICULO" => CampoUfVeiculo,
        "QTD_VOLUMES" => CampoQtdVolumes,
        "NUM_VOLUMES" => CampoNumVolumes,
        "PESO_LIQUIDO" => CampoPesoLiquido,
        "PESO_BRUTO" => CampoPesoBruto,
        "OBSERVACAO" => CampoObservacao,
        "ENTREGA" => ParEntrega,
        "ENTREGA_NOME" => CampoEntregaNome,
        "ENTREGA_CPF_CNPJ" => CampoEntregaDocumento,
        "ENTREGA_CEP" => CampoEntregaCep,
        "ENTREGA_ENDERECO" => CampoEntregaEndereco,
        "ENTREGA_NUMERO" => CampoEntregaNumero,
        "ENTREGA_BAIRRO" => CampoEntregaBairro,
        "ENTREGA_COMPLEMENTO" => CampoEntregaComplemento,
        "ENTREGA_CIDADE" => CampoEntregaCidade,
        _ => null
    };

    private void AoTeclarAntes(object? remetente, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;

        switch (e.Key)
        {
            case Key.Tab:
                AoTab(vm, e);
                break;
            case Key.Enter:
                AoEnter(vm, e);
                break;
            // The when clause limits the arrows to an open CFOP cell while editing. Otherwise Up
            // and Down match no case and keep their default.
            case Key.Up or Key.Down when vm.PodeEditar && CelulaFocada() is { } celula:
                // Dentro da célula do CFOP as setas andam entre os itens.
                e.Handled = true;
                NavegarNaCelula(vm, celula, e.Key, voltar: false);
                break;
            case Key.Left or Key.Right:
                AoSetaNoPar(vm, e);
                break;
            // This case must come before the plain Space case, which would otherwise toggle a pair
            // while the emit button has the focus.
            case Key.Space when BotaoEmitir.IsKeyboardFocusWithin:
                // No botão de emitir o Espaço não age: quem emite é o F9.
                e.Handled = true;
                break;
            case Key.Space:
                AoSetaNoPar(vm, e);
                break;
            // Delete is swallowed only in the list outside a cell. Inside a cell it still deletes
            // text.
            case Key.Delete when vm.PodeEditar && ListaItens.IsKeyboardFocusWithin && CelulaFocada() is null:
                // Na lista, fora da célula, o Delete não age.
                e.Handled = true;
                break;
        }
    }

    private void AoTab(NfeViewModel vm, KeyEventArgs e)
    {
        var voltar = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        if (vm.Estado == EstadoTelaNfe.ErroContexto)
        {
            // Carga falhou: o único trecho do Tab que faz sentido é escolher
            // entre tentar de novo e voltar.
            e.Handled = true;
            (BotaoTentarDeNovo.IsKeyboardFocusWithin ? BotaoVoltar : BotaoTentarDeNovo)
                .Focus(NavigationMethod.Tab);
            return;
        }
        if (vm.Estado != EstadoTelaNfe.Editando)
        {
            e.Handled = true;  // Carregando/Emitindo: o Tab não sai de lá.
            return;
        }
        // Com o calendário aberto o Tab fica com ele.
        if (BotaoCalendario.Flyout?.IsOpen == true) return;

        // Dentro da célula do CFOP o que vale é ir e voltar entre os itens.
        if (CelulaFocada() is { } celula)
        {
            e.Handled = true;
            NavegarNaCelula(vm, celula, Key.Tab, voltar);
            return;
        }

        // The first control in _ordemTab that contains the focus decides where Tab goes next.
        // Order matters when controls are nested.
        var foco = _ordemTab.FirstOrDefault(c => c.IsKeyboardFocusWithin);
        // O dropdown do campo também responde ao Tab.
        if (foco is AutoCompleteBox) return;

        e.Handled = true;
        // When the focus is on no known control, Tab enters at CampoNatureza, and Shift+Tab at
        // BotaoEmitir.
        if (foco is null)
        {
            // O primeiro campo — ou, voltando, o último.
            Focar(voltar ? BotaoEmitir : CampoNatureza);
        }
        else if (ReferenceEquals(foco, ListaItens) && vm.Itens.Count > 0)
        {
            // Chega no item selecionado, não na primeira célula; sem seleção,
            // no primeiro item.
            if (voltar) IrParaControle(ProximoTab(ListaItens, voltar: true), voltar: true);
            else FocarCelula(ListaItens.SelectedItem as ItemNfeTela ?? vm.Itens[0]);
        }
        else
        {
            IrParaControle(ProximoTab(foco, voltar), voltar);
        }
    }

    private void AoEnter(NfeViewModel vm, KeyEventArgs e)
    {
        if (vm.Estado == EstadoTelaNfe.ErroContexto)
        {
            // Num botão o Enter ativa o próprio botão; fora dele, tenta de novo.
            if (FocoAtual() is Button) return;
            e.Handled = true;
            _ = TentarDeNovoAsync();
            return;
        }
        if (vm.Estado != EstadoTelaNfe.Editando)
        {
            e.Handled = true;  // Carregando/Emitindo: o Enter não age.
            return;
        }

        // Dentro da célula o Enter passa para o item seguinte, mantendo o CFOP
        // aberto.
        if (CelulaFocada() is { } celula)
        {
            e.Handled = true;
            NavegarNaCelula(vm, celula, Key.Enter, voltar: false);
            return;
        }

        // O Enter no "CFOP P/ TODOS" aplica em todos os itens.
        if (CampoCfopTodos.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            vm.AplicarCfopATodos();
            return;
        }

        // O Enter na lista abre a célula do CFOP do item selecionado.
        if (ListaItens.IsKeyboardFocusWithin && vm.Itens.Count > 0)
        {
            e.Handled = true;
            FocarCelula(ListaItens.SelectedItem as ItemNfeTela ?? vm.Itens[0]);
            return;
        }

        // Enter só anda; quem EMITE é o F9.
        if (BotaoEmitir.IsKeyboardFocusWithin) { e.Handled = true; return; }

        var campo = _cadeiaEnter.FirstOrDefault(c => c.IsKeyboardFocusWithin);
        // When no chained field has the focus, or an AutoCompleteBox has it, Enter keeps its
        // default behaviour.
        if (campo is null or AutoCompleteBox) return;

        // O combo com a lista aberta aceita o Enter como escolha da opção.
        if (campo is ComboBox comboAberto && comboAberto.IsDropDownOpen) return;

        e.Handled = true;

        // Observação é o último campo da cadeia: o Enter nela recalcula.
        if (campo == CampoObservacao)
        {
            vm.Recalcular();
            return;
        }

        // Sem transporte, os campos dele são pulados.
        if (campo == CampoModalidade && vm.SemTransporte)
        {
            Focar(CampoObservacao);
            return;
        }

        Focar(ProximoNaCadeia(campo));
    }

    private void AoSetaNoPar(NfeViewModel vm, KeyEventArgs e)
    {
        if (!vm.PodeEditar) return;

        if (ParRetirada.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            vm.RetiradaNaLoja = !vm.RetiradaNaLoja;
            // The pair gets the focus back after the toggle, so the next arrow or Space acts on it
            // again.
            Focar(ParRetirada);
        }
        else if (ParConsumidorFinal.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            vm.ConsumidorFinal = !vm.ConsumidorFinal;
            Focar(ParConsumidorFinal);
        }
        else if (ParEntrega.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            vm.EntregaEmOutroEndereco = !vm.EntregaEmOutroEndereco;
            Focar(ParEntrega);
        }
    }

    // Confirma o CFOP da célula e vai para a célula do item vizinho; o Tab na
    // borda da lista sai dela.
    private void NavegarNaCelula(NfeViewModel vm, TextBox celula, Key tecla, bool voltar)
    {
        if (celula.DataContext is not ItemNfeTela item) return;

        // Confirming the CFOP can end editing. In that case there is no move to another cell.
        vm.ConfirmarCfop(item);
        if (!vm.PodeEditar) return;

        // An item missing from the list gives -1, and the bounds check below then blocks any move.
        var indice = vm.Itens.IndexOf(item);
        var alvo = tecla switch
        {
            Key.Tab => voltar ? indice - 1 : indice + 1,
            Key.Up => indice - 1,
            _ => indice + 1,
        };

        // With 3 items, Down on the last one gives index 3, which is out of range. The focus stays
        // put, and only Tab leaves the list.
        if (indice >= 0 && alvo >= 0 && alvo < vm.Itens.Count)
        {
            FocarCelula(vm.Itens[alvo]);
            return;
        }

        // Borda da lista: o Tab segue para o controle seguinte.
        if (tecla == Key.Tab) IrParaControle(ProximoTab(ListaItens, voltar), voltar);
    }

    private async void AoTeclar(object? remetente, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;

        switch (e.Key)
        {
            case Key.F9:
                e.Handled = true;
                // A held F9 sends repeated KeyDown events. Only the first one emits.
                if (TeclasPresas.EhRepeticao(e)) return;
                await EmitirAsync();
                break;
            case Key.F10:
                // F10 is marked handled so it does nothing on this screen.
                e.Handled = true;
                break;
            case Key.Escape:
                e.Handled = true;
                await EscAsync(vm);
                break;
        }
    }

    // Voltar avisa antes de largar uma NF-e que já reservou um número.
    private async Task VoltarAsync()
    {
        // Um aviso de desistir por vez.
        if (_voltando || Vm is not { } vm) return;

        switch (vm.Estado)
        {
            case EstadoTelaNfe.Carregando:
                // The load is cancelled before closing, so no result arrives for a window that is
                // already closed.
                _carga?.Cancel();  // nada foi validado: volta como veio
                Fechar(ResultadoTelaNfe.Voltou());
                return;
            case EstadoTelaNfe.ErroContexto:
                Fechar(ResultadoTelaNfe.Voltou());
                return;
            case EstadoTelaNfe.Editando:
                if (!vm.NumeroReservado)
                {
                    // Sem número reservado, nada a desfazer.
                    Fechar(ResultadoTelaNfe.Voltou());
                    return;
                }
                _voltando = true;
                try
                {
                    var focoAntes = FocoAtual();
                    // The screen state is checked again after the dialog closes. If it left
                    // Editando while the question was open, giving up no longer applies.
                    var desacordo = !await Perguntar("DESISTIR DA NF-e", vm.MensagemDaDesistencia())
                                    || vm.Estado != EstadoTelaNfe.Editando;
                    if (desacordo)
                    {
                        // Declining or a changed state restores the focus without selecting text,
                        // so the field's content is not overwritten by the next key.
                        if (focoAntes is not null) FocarSemSelecionar(focoAntes);
                        break;
                    }
                    ResultadoTelaNfe resultado;
                    try
                    {
                        resultado = await vm.DesistirAsync();
                    }
                    catch (Exception erro) when (erro is not OutOfMemoryException)
                    {
                        await Avisar("NF-e", $"Não foi possível desistir da NF-e: {erro.Message}");
                        break;  // a nota segue na tela
                    }
                    Fechar(resultado);
                }
                finally
                {
                    // This is cleared even when an await throws, so a later Voltar is never
                    // blocked for good.
                    _voltando = false;
                }
                break;
        }
    }

    private async void AoVoltar(object? remetente, RoutedEventArgs e) => await VoltarAsync();

    private async void AoEmitir(object? remetente, RoutedEventArgs e) => await EmitirAsync();

    private async void AoTentarDeNovo(object? remetente, RoutedEventArgs e) => await TentarDeNovoAsync();

    // "CFOP P/ TODOS": aplica o CFOP digitado a todos os itens.
    private void AoAplicarCfop(object? remetente, RoutedEventArgs e) => Vm?.AplicarCfopATodos();

    private async void AoEditarCadastro(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not { PodeEditar: true } vm) return;
        await vm.AtualizarCadastroAsync();
    }

    // Lista as pendências; escolher uma leva ao campo dela.
    private async void AoVerPendencias(object? remetente, RoutedEventArgs e)
    {
        // The list opens only while editing and only when there are pending items.
        if (Vm is not { PodeEditar: true } vm || !vm.TemPendencias) return;
        var focoAntes = FocoAtual();
        // QtdRecusas above zero means at least one item blocks emission. Otherwise they are only
        // warnings.
        var orientacao = vm.QtdRecusas > 0
            ? "Corrija as pendências em vermelho antes de emitir. Escolha uma e vá ao campo dela."
            : "Nada impede a emissão: são avisos para conferir.";
        var alvo = await ListarPendenciasAsync(vm, "PENDÊNCIAS DA NF-e", orientacao);
        // The focus is restored only when no pending item was chosen, or when its field could not
        // be reached.
        if (alvo is not null && IrPara(alvo)) return;
        // Fechou a lista sem ir a lugar nenhum: o foco volta de onde estava.
        if (focoAntes is not null) FocarSemSelecionar(focoAntes);
    }

    private Task<AlvoPendencia?> ListarPendenciasAsync(NfeViewModel vm, string titulo, string orientacao)
        => MostrarPendencias(titulo, orientacao, vm.Pendencias.ToArray(), vm.PrimeiraRecusaComAlvo);

    private void AoConfirmarCampo(object? remetente, RoutedEventArgs e)
    {
        if (Vm is { PodeEditar: true } vm) vm.Recalcular();
    }

    // Sair do CEP de entrega busca o endereço.
    private void AoSairDoCepEntrega(object? remetente, RoutedEventArgs e)
    {
        if (Vm is { PodeEditar: true } vm) vm.BuscarCepEntregaAsync(false);
    }

    private void AoBuscarCepEntrega(object? remetente, RoutedEventArgs e)
    {
        if (Vm is { PodeEditar: true } vm) vm.BuscarCepEntregaAsync(true);
    }

    // Saída da célula do CFOP confere o que foi digitado.
    private void AoSairDaCelula(object? remetente, RoutedEventArgs e)
    {
        if (remetente is TextBox { DataContext: ItemNfeTela item } && Vm is { PodeEditar: true } vm)
            vm.ConfirmarCfop(item);
    }

    // A célula do CFOP só aceita dígitos.
    private void AoDigitarCelula(object? remetente, TextInputEventArgs e)
    {
        if (e.Source is not TextBox { } celula ||
            !celula.Classes.Contains("celula") || string.IsNullOrEmpty(e.Text)) return;

        // One character that is not a digit refuses the whole input, so a paste like "51a2" enters
        // nothing.
        if (!e.Text.All(char.IsAsciiDigit)) e.Handled = true;
    }

    private void ConfigurarSaida()
    {
        CampoSaida.AddHandler(TextInputEvent, AoDigitarSaida, RoutingStrategies.Tunnel, false);
        // O calendário abre na data atual do campo; sem valor, vale hoje.
        if (BotaoCalendario.Flyout is { } calendario)
        {
            calendario.Opened += (_, _) =>
            {
                // While the calendar is being loaded from the field, SelectedDatesChanged fires.
                // This flag keeps AplicarDataDoCalendario from writing that value back into the
                // field.
                _preparandoCalendario = true;
                try
                {
                    DateTime? dataAtual = null;
                    var texto = (CampoSaida.Text ?? "").Trim();
                    // Only the first 10 characters are read, so "dd/MM/yyyy HH:mm" still yields
                    // its date. Anything shorter or unparseable leaves the selection empty and
                    // shows today.
                    if (texto.Length >= 10 && DateTime.TryParseExact(
                            texto[..10], "dd/MM/yyyy", PtBr, DateTimeStyles.None, out var parseada))
                        dataAtual = parseada.Date;
                    CalendarioSaida.SelectedDate = dataAtual;
                    CalendarioSaida.DisplayDate = dataAtual ?? DateTime.Today;
                }
                finally
                {
                    _preparandoCalendario = false;
                }
            };
        }
        // Mudou a seleção: o campo recebe a data, com o calendário aberto.
        CalendarioSaida.SelectedDatesChanged += (_, _) => AplicarDataDoCalendario(false);
        // O clique num dia aplica a data e fecha o calendário.
        CalendarioSaida.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (e.Source is CalendarDayButton) AplicarDataDoCalendario(true);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // O Enter numa data também aplica e fecha.
        CalendarioSaida.AddHandler(KeyUpEvent, (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            AplicarDataDoCalendario(true);
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    // Aplica o dia escolhido mantendo a hora que o campo já tinha (ou a atual);
    // 'fechar' fecha o calendário e devolve o foco ao campo.
    private void AplicarDataDoCalendario(bool fechar)
    {
        if (_preparandoCalendario || CalendarioSaida.SelectedDate is not { } data) return;
        // The time comes from the field when the whole field parses with one of FormatosSaida.
        // Otherwise the current time is used.
        var hora = TimeOnly.FromDateTime(DateTime.Now);
        if (DateTime.TryParseExact((CampoSaida.Text ?? "").Trim(), FormatosSaida,
                PtBr, DateTimeStyles.None, out var anterior))
            hora = TimeOnly.FromDateTime(anterior);
        CampoSaida.Text = $"{data.ToString("dd/MM/yyyy", PtBr)} {hora.ToString("HH:mm", PtBr)}";
        if (!fechar) return;
        // Only a click on a day or Enter closes the calendar and recalculates. A selection change
        // alone just updates the field.
        BotaoCalendario.Flyout?.Hide();
        CampoSaida.Focus();
        Vm?.Recalcular();
    }

    private void AoDigitarSaida(object? remetente, TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text) || Vm?.PodeEditar != true) return;

        // Only a single typed character other than a digit or "/", ":" or " " is refused here.
        // Longer input, such as a paste, goes on to the checks below.
        var unico = e.Text.Length == 1 && !char.IsAsciiDigit(e.Text[0]);
        if (unico) unico = e.Text is not ("/" or ":" or " ");
        if (unico) { e.Handled = true; return; }

        var atual = CampoSaida.Text ?? "";
        // The selection can run backwards, so start and end are ordered and clamped into the text.
        // With "12/03" and a selection of 5..2, the range becomes 2..5.
        var inicio = Math.Clamp(Math.Min(CampoSaida.SelectionStart, CampoSaida.SelectionEnd), 0, atual.Length);
        var fim = Math.Clamp(Math.Max(CampoSaida.SelectionStart, CampoSaida.SelectionEnd), inicio, atual.Length);
        // Digitando no fim do campo, o separador da máscara entra sozinho antes
        // do dígito.
        var noFim = inicio == atual.Length && fim == inicio;
        if (!e.Text.All(char.IsAsciiDigit))
        {
            // Um separador logo depois de outro é ignorado.
            if (noFim && e.Text.Length == 1 && atual.Length > 0 && EhSeparadorDaSaida(atual[^1]))
                e.Handled = true;
            return;
        }
        var inserir = e.Text;
        // Digits typed in the middle of the text are inserted as typed, with no separator added.
        if (noFim) inserir = SeparadorDaSaida(atual) + inserir;

        var novo = atual[..inicio] + inserir + atual[fim..];
        // 16 = "dd/MM/yyyy HH:mm"; sem separador a inserir, vale o padrão Avalonia.
        if (inserir == e.Text || novo.Length > 16) return;

        e.Handled = true;
        CampoSaida.Text = novo;
        // The caret is placed after the separator and the digit, since the text was replaced as a
        // whole.
        CampoSaida.CaretIndex = inicio + inserir.Length;
    }

    private static bool EhSeparadorDaSaida(char c) => c is '/' or ':' or ' ';

    // O separador que entra antes do dígito digitado, conforme a parte da data
    // (dia, mês, ano, hora) que acabou de ser preenchida.
    internal static string SeparadorDaSaida(string texto)
    {
        // An empty text, or one already ending in a separator, gets nothing added, so separators
        // never double up.
        if (string.IsNullOrEmpty(texto) || EhSeparadorDaSaida(texto[^1])) return "";
        var separadores = texto.Count(EhSeparadorDaSaida);
        // LastIndexOfAny returns -1 when there is no separator, so the count becomes the whole
        // length. For example, "12" gives 2 digits after 0 separators, and "12/03/2024" gives 4
        // digits after 2 separators.
        var digitosSeguidos = texto.Length - 1 - texto.LastIndexOfAny(['/', ' ', ':']);
        // Each separator is offered only once the group before it is full. With "12/03/2024", the
        // 2 separators and 4 digits yield " ", so the next digit becomes "12/03/2024 1".
        return separadores switch
        {
            0 when digitosSeguidos >= 2 => "/",  // dia cheio, falta o mês
            1 when digitosSeguidos >= 2 => "/",  // mês cheio, falta o ano
            2 when digitosSeguidos >= 4 => " ",  // ano cheio, falta a hora
            3 when digitosSeguidos >= 2 => ":",  // hora cheia, faltam os minutos
            _ => "",
        };
    }

    // Autocomplete das cidades (fatura e entrega) e da transportadora.
    private void ConfigurarBuscas()
    {
        foreach (var campo in new[] { CampoCidade, CampoEntregaCidade })
        {
            // The delay keeps a search from starting on every keystroke. Cities wait 280 ms, and
            // the carrier waits 150 ms.
            campo.MinimumPopulateDelay = TimeSpan.FromMilliseconds(280);
            campo.AsyncPopulator = async (texto, ct) =>
            {
                if (Vm is not { } vm) return [];
                var escolhido = (campo.SelectedItem as CidadeNfeAmigavel)?.ToString();
                // The text that fires here can be just the echo of the item already chosen.
                // Cancelling prevents a search that would reopen the list over the choice.
                if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, campo.IsDropDownOpen))
                    throw new TaskCanceledException();  // a lista não caça mais a escolha
                var itens = await vm.BuscarCidadesAsync(texto ?? "", ct);
                // A search that finishes after the user picked or changed the text is dropped, so
                // stale results are not shown.
                if (EscolhaNoCombo.BuscaChegouDepois(texto, campo.Text, campo.SelectedItem))
                    throw new TaskCanceledException();  // a busca chegou depois da escolha
                return itens;
            };
        }

        CampoTransportadora.MinimumPopulateDelay = TimeSpan.FromMilliseconds(150);
        CampoTransportadora.AsyncPopulator = async (texto, ct) =>
        {
            if (Vm is not { } vm) return [];
            var escolhido = (CampoTransportadora.SelectedItem as TransportadoraAmigavel)?.ToString();
            if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoTransportadora.IsDropDownOpen))
                throw new TaskCanceledException();  // a lista não caça mais a escolha
            var itens = await vm.BuscarTransportadorasAsync(texto ?? "", ct);
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoTransportadora.Text,
                    CampoTransportadora.SelectedItem))
                throw new TaskCanceledException();  // a busca chegou depois da escolha
            return itens;
        };
    }
}
