using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Pdv.App.Teclado;

using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Cadastro rápido de veículo no modal da ordem de serviço. O veículo nasce no ERP (que
/// exige internet) e já fica neste caixa selecionado. Teclado: o campo do
/// proprietário lista os clientes e, com o proprietário escolhido, o foco
/// pula para a placa; daí Enter passa de um campo ao outro até o CONFIRMAR, e
/// no CONFIRMAR o Enter confirma; Esc volta sem cadastrar. A tela só coleta —
/// persistir no caixa e escrever no ERP é do chamador.
/// </summary>
public partial class CadVeiculoWindow : Window
{
    /// <summary>Busca os clientes que casam com o texto digitado no campo do proprietário.</summary>
    public System.Func<string, Task<IEnumerable<object>>>? BuscarProprietarios { get; set; }

    /// <summary>Abre o cadastro de cliente (botão "+").</summary>
    public System.Func<Task>? CadastrarCliente { get; set; }

    /// <summary>Enquanto o Esc fecha a lista do proprietário, o fechamento não move o foco.</summary>
    private bool _cancelandoLista;

    private CadVeiculoViewModel? Vm => DataContext as CadVeiculoViewModel;

    public CadVeiculoWindow()
    {
        InitializeComponent();

        // Waits 300 ms after the last keystroke before searching, so each key press does not
        // query.
        CampoProprietario.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        CampoProprietario.AsyncPopulator = async (texto, _) =>
        {
            if (BuscarProprietarios == null)
            {
                // With no search provider set, the list stays empty instead of failing.
                return Array.Empty<object>();
            }

            var nomeSelecionado = (CampoProprietario.SelectedItem as ClienteAmigavel)?.Nome;
            if (EscolhaNoCombo.EcoDaEscolha(texto, nomeSelecionado, CampoProprietario.IsDropDownOpen))
            {
                // Throwing TaskCanceledException makes the AutoCompleteBox drop this population.
                // Text that only echoes the chosen name, while the list is closed, must not start
                // a search and reopen the list.
                throw new TaskCanceledException();
            }

            var resultado = await BuscarProprietarios(texto ?? "");
            // The search may finish after the user typed more or picked an owner. A stale result
            // would then overwrite the current list, so it is dropped the same way.
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoProprietario.Text, CampoProprietario.SelectedItem))
            {
                throw new TaskCanceledException();
            }

            return resultado;
        };

        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoProprietario);

        // Fechar a lista com o proprietário escolhido leva o foco à placa. Vai
        // depois do fechamento, para não disputar o foco com a própria lista.
        CampoProprietario.DropDownClosed += (_, _) =>
        {
            if (_cancelandoLista)
            {
                return;
            }

            // Background priority runs this after the list has finished closing and settling its
            // own focus.
            Dispatcher.UIThread.Post(() =>
            {
                // The window may have closed, or a registration may have started, between the
                // close and this callback.
                if (IsVisible && Vm is { Ocupado: false, ProprietarioEscolhido: true })
                {
                    Focar(CampoPlaca);
                }
            }, DispatcherPriority.Background);
        };

        // Enter no campo do proprietário com a lista fechada: avança para a placa
        // se o campo está vazio ou o proprietário já foi escolhido.
        CampoProprietario.AddHandler(KeyDownEvent, (_, e) =>
        {
            // The handler is added with handledEventsToo, so it still sees Enter after the
            // AutoCompleteBox marks it handled.
            if (e.Key != Key.Enter || CampoProprietario.IsDropDownOpen || Vm is not { } vm)
            {
                return;
            }

            // Enter is consumed even while busy, so it reaches no other handler. With text typed
            // but no owner chosen, it does nothing.
            e.Handled = true;
            if (vm.Ocupado)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(CampoProprietario.Text) || vm.ProprietarioEscolhido)
            {
                Focar(CampoPlaca);
            }
        }, RoutingStrategies.Bubble, true);

        // Enter de um campo ao outro até o CONFIRMAR (que tem teclas próprias).
        AoEnter(CampoPlaca, CampoMarca);
        AoEnter(CampoMarca, CampoModelo);
        AoEnter(CampoModelo, CampoCor);
        AoEnter(CampoCor, CampoChassi);
        AoEnter(CampoChassi, CampoAnoModelo);
        AoEnter(CampoAnoModelo, CampoKm);
        AoEnter(CampoKm, BotaoConfirmar);

        // Os campos de texto do veículo ficam em maiúsculas.
        foreach (var campo in new[] { CampoPlaca, CampoMarca, CampoModelo, CampoCor, CampoChassi, CampoAnoModelo })
        {
            Maiusculas(campo);
        }

        // KM só aceita dígitos: o resto é barrado na digitação e removido ao colar.
        CampoKm.AddHandler(TextInputEvent, (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Text) && !e.Text.All(char.IsAsciiDigit))
            {
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Pasted text skips TextInputEvent, so non-digits are stripped here instead.
        CampoKm.TextChanged += (_, _) =>
        {
            var valor = CampoKm.Text ?? "";
            var digitos = new string(valor.Where(char.IsAsciiDigit).ToArray());
            if (digitos != valor)
            {
                // Setting Text raises TextChanged again. That second pass finds only digits and
                // stops, so there is no loop.
                CampoKm.Text = digitos;
            }
        };

        // Foca o primeiro campo ao abrir (e ativa a janela).
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            Activate();
            FocarPrimeiro();
        });

        // Não fecha enquanto o cadastro está em andamento.
        Closing += (_, e) =>
        {
            var vm = Vm;
            if (vm is { Ocupado: true })
            {
                // This also blocks the title-bar close while a registration is running, not only
                // Esc and VOLTAR.
                e.Cancel = true;
            }
        };

        // Esc e Enter no CONFIRMAR tratados no túnel, antes do controle focado.
        AddHandler(KeyDownEvent, AoTeclar, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Foca o primeiro campo: a placa se o proprietário já está escolhido, senão o
    /// proprietário.
    /// </summary>
    public void FocarPrimeiro() => Focar(Vm?.ProprietarioEscolhido == true ? CampoPlaca : CampoProprietario);

    /// <summary>Foca o campo indicado.</summary>
    public void Focar(CampoCadVeiculo campo) => Focar(campo switch
    {
        CampoCadVeiculo.Proprietario => CampoProprietario,
        CampoCadVeiculo.Placa => CampoPlaca,
        CampoCadVeiculo.Marca => CampoMarca,
        CampoCadVeiculo.Modelo => CampoModelo,
        CampoCadVeiculo.Cor => CampoCor,
        CampoCadVeiculo.Chassi => CampoChassi,
        CampoCadVeiculo.AnoModelo => CampoAnoModelo,
        _ => CampoKm,
    });

    private static void Focar(Control campo)
    {
        campo.Focus();
        if (campo is TextBox caixa)
        {
            // Selecting all lets the next keystroke replace the old value.
            caixa.SelectAll();
        }
    }

    /// <summary>
    /// Bubble-phase KeyDown sends Enter to the next field. On CONFIRMAR, Enter is instead taken by
    /// AoTeclar in the tunnel.
    /// </summary>
    private static void AoEnter(TextBox campo, Control proximo) =>
        campo.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            Focar(proximo);
        };

    private static void Maiusculas(TextBox campo) =>
        campo.TextChanged += (_, _) =>
        {
            var valor = campo.Text ?? "";
            var maiusculas = valor.ToUpperInvariant();
            // The reassignment below re-enters this handler once. The text is then already
            // uppercase and nothing changes.
            if (maiusculas != valor)
            {
                var posicao = campo.CaretIndex;
                campo.Text = maiusculas;
                // The caret is kept where it was, within the new text, so typing mid-field does
                // not jump to the start.
                campo.CaretIndex = Math.Min(posicao, maiusculas.Length);
            }
        };

    private async void AoTeclar(object? s, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;

                // Tecla segurada (repetição) não age.
                if (TeclasPresas.EhRepeticao(e) || Vm is not { Ocupado: false } vmEsc)
                {
                    break;
                }

                // Lista do proprietário aberta: o Esc só a fecha, sem escolher.
                if (CampoProprietario.IsDropDownOpen)
                {
                    // While this flag is set, DropDownClosed skips its jump to the plate, so Esc
                    // leaves focus on the owner field. It only covers closings raised during this
                    // call.
                    _cancelandoLista = true;
                    try
                    {
                        EscolhaNoCombo.FecharSemEscolher(CampoProprietario);
                    }
                    finally
                    {
                        // The finally clears the flag even if closing throws. Otherwise every
                        // later close of the list would stop moving focus.
                        _cancelandoLista = false;
                    }

                    break;
                }

                // Texto no campo do proprietário: o Esc limpa o campo e a escolha.
                if (CampoProprietario.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CampoProprietario.Text))
                {
                    // The ViewModel's choice is cleared together with the control, so
                    // ProprietarioEscolhido cannot stay true with an empty field.
                    vmEsc.EscolherProprietario(null);
                    CampoProprietario.SelectedItem = null;
                    CampoProprietario.Text = "";
                    break;
                }

                // Esc closes only when no list is open and the owner field holds no text to clear.
                Close(null);
                break;
            // This is handled in the tunnel with Handled set, so the button's own Enter activation
            // never runs and one Enter confirms only once.
            case Key.Enter when BotaoConfirmar.IsFocused:
                e.Handled = true;
                if (!TeclasPresas.EhRepeticao(e) && Vm != null)
                {
                    await Vm.PedirConfirmacaoAsync();
                }

                break;
        }
    }

    private async void AoConfirmar(object? s, RoutedEventArgs e)
    {
        if (Vm != null)
        {
            await Vm.PedirConfirmacaoAsync();
        }
    }

    private void AoVoltar(object? s, RoutedEventArgs e)
    {
        if (Vm is { Ocupado: true })
        {
            return;
        }

        Close(null);
    }

    private async void AoCadastrarCliente(object? s, RoutedEventArgs e)
    {
        // "+": cadastra um cliente sem sair do cadastro do veículo.
        if (CadastrarCliente == null || Vm is { Ocupado: true })
        {
            return;
        }

        await CadastrarCliente();
    }

    private void AoListarProprietarios(object? s, RoutedEventArgs e)
    {
        // Com texto, limpa o campo; vazio, abre a lista.
        CampoProprietario.Focus();
        // The arrow button toggles: with text it clears the field, empty it opens the full list
        // (MinimumPrefixLength is 0).
        if (string.IsNullOrEmpty(CampoProprietario.Text))
        {
            CampoProprietario.IsDropDownOpen = true;
        }
        else
        {
            CampoProprietario.Text = "";
        }
    }
}
