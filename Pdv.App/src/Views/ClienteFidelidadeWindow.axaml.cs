using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.Dados.Repositorios;

namespace Pdv.App.Views;

public partial class ClienteFidelidadeWindow : Window
{
    // O último cliente que o vendedor CLICOU ou CONFIRMOU na busca. Serve para
    // saber se o texto do campo ainda é o nome escolhido.
    private ClienteFidelidadeAmigavel? _escolhido;

    public ClienteFidelidadeWindow()
    {
        InitializeComponent();
        // Focus goes to the field on open so the user can start typing right away.
        Opened += (_, _) => CampoCliente.Focus();

        // O AutoCompleteBox busca enquanto o vendedor digita, e a escolha pode
        // ser feita SÓ COM O TECLADO.
        CampoCliente.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        CampoCliente.AsyncPopulator = async (texto, ct) =>
        {
            if (Buscador is null)
                return Array.Empty<object>();

            // Texto que é só o eco do item escolhido não dispara nova busca.
            // Ver EscolhaNoCombo.EcoDaEscolha.
            var escolhido = CampoCliente.SelectedItem as ClienteFidelidadeAmigavel;
            // Throwing TaskCanceledException makes the AutoCompleteBox drop this population
            // instead of replacing the list with results for the chosen name.
            if (EscolhaNoCombo.EcoDaEscolha(
                    texto, escolhido?.Nome, CampoCliente.IsDropDownOpen))
                throw new TaskCanceledException();

            // Passing "" for a null text keeps the search function's argument non-null; with
            // MinimumPrefixLength = 0 an empty text is a search in its own right.
            var itens = await Buscador(texto ?? "");
            // Resposta que demorou furou a fila: descarta (BuscaChegouDepois).
            if (EscolhaNoCombo.BuscaChegouDepois(
                    texto, CampoCliente.Text, CampoCliente.SelectedItem))
                throw new TaskCanceledException();
            return itens;
        };

        CampoCliente.SelectionChanged += (_, _) =>
        {
            if (Vm is null) return;
            // Escolheu um nome da lista: vira o cliente da venda.
            if (CampoCliente.SelectedItem is ClienteFidelidadeAmigavel a)
            {
                // _escolhido is set before Vm.Cliente so a TextChanged raised by the selection
                // sees the new choice.
                _escolhido = a;
                Vm.Cliente = a.Cliente;
                Vm.Aviso = "";
            }
        };

        // This handler also fires when DefinirCliente writes the name, and it keeps the customer
        // bound because the text matches _escolhido; the comparison ignores case and surrounding
        // spaces.
        CampoCliente.TextChanged += (_, _) =>
        {
            var vm = Vm;
            if (vm is null) return;
            var txt = (CampoCliente.Text ?? "").Trim();
            // Só mantém o cliente amarrado quando o texto BATE com o nome que
            // o vendedor já escolheu. Qualquer outra digitação apaga a escolha.
            vm.Cliente = _escolhido is not null
                      && string.Equals(txt, _escolhido.Nome.Trim(),
                          StringComparison.OrdinalIgnoreCase)
                ? _escolhido.Cliente : null;
        };

        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoCliente);

        CampoCliente.AddHandler(KeyDownEvent, (_, e) =>
        {
            // ENTER com a lista aberta: fecha a lista (ver
            // EscolhaNoCombo.Recolher) e fica com o item selecionado.
            if (e.Key != Key.Enter || !CampoCliente.IsDropDownOpen) return;
            // Marking the key handled here, during tunneling, keeps this ENTER from reaching the
            // IsDefault Confirmar button while the list is open.
            e.Handled = true;
            EscolhaNoCombo.Recolher(CampoCliente, CampoCliente.Text);
            // SelectedItem is read only after Recolher, so the customer kept is the one the arrows
            // selected; with none selected, the sale's customer is cleared too.
            _escolhido = CampoCliente.SelectedItem as ClienteFidelidadeAmigavel;
            var vm = Vm;
            if (vm is not null) vm.Cliente = _escolhido?.Cliente;
        }, RoutingStrategies.Tunnel);
    }

    private ClienteFidelidadeViewModel? Vm => DataContext as ClienteFidelidadeViewModel;

    /// <summary>
    /// Busca os clientes que batem com o texto (nome, CPF, fantasia ou telefone).
    /// </summary>
    public Func<string, Task<IEnumerable<object>>>? Buscador { get; set; }

    /// <summary>
    /// Pré-seleciona um cliente específico; o vendedor só confere.
    /// </summary>
    public void DefinirCliente(ClienteFinanceiro cliente)
    {
        ArgumentNullException.ThrowIfNull(cliente);
        var escolhido = new ClienteFidelidadeAmigavel(cliente);
        // _escolhido, SelectedItem and then Text are set in this order so the TextChanged from the
        // Text write keeps Vm.Cliente instead of clearing it.
        _escolhido = escolhido;
        CampoCliente.SelectedItem = escolhido;
        CampoCliente.Text = escolhido.Nome;
        var vm = Vm;
        if (vm is not null) vm.Cliente = cliente;
    }

    private void AoConfirmar(object? remetente, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm?.Cliente is not { } cliente)
        {
            // Text typed without a match gets the "does not exist" message; an empty field points
            // to the list or to SEM CLIENTE.
            vm?.AvisarErro((CampoCliente.Text ?? "").Trim().Length > 0
                ? "Cliente informado não existe."
                : "Escolha um cliente na lista ou use SEM CLIENTE (ESC).");
            CampoCliente.Focus();
            return;
        }
        Close(new EscolhaClienteFidelidade(cliente));
    }

    private void AoSemCliente(object? remetente, RoutedEventArgs e) =>
        Close(new EscolhaClienteFidelidade(null));

    // O "v" — abre a lista inteira de clientes sem o vendedor ter que digitar.
    // Com texto no campo, limpa o texto: com MinimumPrefixLength = 0 a busca vazia traz a lista completa.
    private void AoListarTodos(object? remetente, RoutedEventArgs e)
    {
        CampoCliente.Focus();
        if (string.IsNullOrEmpty(CampoCliente.Text))
            CampoCliente.IsDropDownOpen = true;
        else
            CampoCliente.Text = "";
    }
}
