using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Pdv.App.Teclado;
using Pdv.Dados.Repositorios;
using Pdv.Tef;

namespace Pdv.App.Views;

/// <summary>
/// Escolhe a taxa do cartão usando o que veio cadastrado no banco: administradora, bandeira,
/// tipo de transação e parcelas. Também recebe o número de autorização da venda.
/// </summary>
public partial class TaxaCartaoWindow : Window
{
    /// <summary>Repositório para montar as listas. Sem ele, trocar a seleção não busca nada.</summary>
    private TaxaCartaoRepositorio? _repo;

    /// <summary>Evita que os eventos de seleção disparem buscas enquanto as listas são carregadas.</summary>
    private bool _carregando;

    /// <summary>Quando ligado, o campo de autorização não é obrigatório.</summary>
    private bool _autorizacaoOpcional;

    /// <summary>Venda acabada no TEF: esta tela só confere a taxa, sem cancelar nem fechar.
    /// CONFIRMAR é o único jeito de sair.</summary>
    private bool _semCancelar;

    /// <summary>Marca que o fechamento vem do CONFIRMAR: só esse passa na conciliação.</summary>
    private bool _confirmando;

    /// <summary>Número de parcelas que o TEF realmente aprovou (1 quando foi à vista).</summary>
    private int _parcelaDesejada;

    /// <summary>Modalidade que o TEF cobrou: débito casa com a taxa de débito, e não com crédito.</summary>
    private TipoCobrancaTef _tipoDoTef;

    /// <summary>Tipo que já estava na reserva anterior.</summary>
    private string _tipoAnterior = "";

    /// <summary>Texto da bandeira como o TEF a imprimiu. Vazio quando o TEF não diz (automático).</summary>
    private string _bandeiraDoTef = "";

    /// <summary>Depois do primeiro aviso de divergência, o mesmo CONFIRMAR passa: o operador leu.</summary>
    private bool _divergenciaAvisada;

    public TaxaCartaoWindow()
    {
        InitializeComponent();
        Opened += AoAbrir;
        KeyDown += AoTeclarEnter;
        // Esc no túnel, antes de o botão Voltar (IsCancel) fechar a janela na conciliação.
        AddHandler(KeyDownEvent, AoTeclarEsc, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Closing += AoFechando;
        Encadear(ComboOperadora, ComboBandeira);
        Encadear(ComboBandeira, ComboTipo);
        Encadear(ComboTipo, ComboParcela);
        Encadear(ComboParcela, CampoAutorizacao);
    }

    /// <summary>Escolhe a taxa do cartão, antes de fechar a venda. Por padrão a autorização
    /// é obrigatória.</summary>
    /// <param name="dono">Janela onde a escolha é modal (a reserva, o caixa).</param>
    /// <param name="repo">Repositório das taxas.</param>
    /// <param name="autorizacaoDoTef">Quando o TEF aprovou e não enviou a autorização no
    /// comprovante: o campo fica opcional.</param>
    public static async Task<TaxaCartaoEscolhida?> PedirAsync(
        Window? dono, TaxaCartaoRepositorio? repo, bool autorizacaoDoTef = false)
    {
        // _carregando starts on so that filling the lists does not fire lookups before both are
        // ready.
        var janela = new TaxaCartaoWindow
        {
            _repo = repo,
            _carregando = true,
            _autorizacaoOpcional = autorizacaoDoTef
        };
        if (autorizacaoDoTef)
            janela.RotuloAutorizacao.Text = "Nº DE AUTORIZAÇÃO (opcional: vem do TEF)";

        var operadoras = await repo.OperadorasAsync();
        var bandeiras = await repo.BandeirasAsync();
        janela.ComboOperadora.ItemsSource = operadoras;
        janela.ComboBandeira.ItemsSource = bandeiras;
        // This is cleared only after both ItemsSource assignments. Any SelectionChanged raised
        // while the lists are being filled therefore returns early. The SelectedItem assignments
        // below are what start the fetches.
        janela._carregando = false;

        janela.ComboOperadora.SelectedItem = operadoras.FirstOrDefault();
        janela.ComboBandeira.SelectedItem = bandeiras.FirstOrDefault();

        return await DialogoModal.MostrarAsync<TaxaCartaoEscolhida?>(janela, dono);
    }

    /// <summary>
    /// Venda acabada no TEF: confere a taxa. O cartão já foi cobrado, então esta tela NÃO
    /// cancela, NÃO fecha e a única saída é CONFIRMAR. Pré-marca a administradora da reserva
    /// anterior, a bandeira que casa com a do TEF (ou a anterior) e, nas listas, o tipo e a
    /// parcela que o TEF cobrou. O fluxo com Voltar, que não marca nada e permite escolher
    /// livre, é <see cref="PedirAsync"/>.
    /// </summary>
    /// <param name="dono">Janela onde a tela é modal.</param>
    /// <param name="repo">Repositório das taxas.</param>
    /// <param name="anterior">Taxa que estava reservada (mesma cobrança de antes).</param>
    /// <param name="parcelasDoTef">Parcelas que o TEF aprovou (1 quando foi à vista).</param>
    /// <param name="bandeiraDoTef">Bandeira como o TEF a imprimiu. Vazio no modo automático.</param>
    /// <param name="autorizacaoDoTef">Número de autorização do TEF.</param>
    /// <param name="tipoDoTef">Modalidade que o TEF cobrou (débito ou crédito). O operador
    /// também consegue trocar na própria tela.</param>
    public static async Task<TaxaCartaoEscolhida?> ConciliarAsync(
        Window? dono, TaxaCartaoRepositorio? repo, TaxaCartaoEscolhida anterior,
        int parcelasDoTef, string bandeiraDoTef, string autorizacaoDoTef,
        TipoCobrancaTef tipoDoTef = TipoCobrancaTef.Nenhum)
    {
        // In conciliation a previous reservation is required. The fallbacks and the return value
        // depend on it.
        System.ArgumentNullException.ThrowIfNull(anterior);

        var janela = new TaxaCartaoWindow
        {
            _repo = repo,
            _carregando = true,
            _autorizacaoOpcional = true,
            _semCancelar = true,
            _parcelaDesejada = Math.Max(1, parcelasDoTef),
            _tipoDoTef = tipoDoTef,
            _tipoAnterior = anterior.TipoTransacao ?? "",
            _bandeiraDoTef = bandeiraDoTef ?? ""
        };
        // Without Voltar, CONFIRMAR is the only visible exit.
        janela.BotaoVoltar.IsVisible = false;
        janela.RotuloAutorizacao.Text = "Nº DE AUTORIZAÇÃO (do TEF)";
        // Com autorização já gravada, ela prevalece sobre a do TEF.
        janela.CampoAutorizacao.Text = anterior.CodAutorizacao.Trim().Length > 0
            ? anterior.CodAutorizacao
            : autorizacaoDoTef;
        // The message is shown before the lists load, so the operator sees what the terminal
        // charged from the start. Later errors overwrite it.
        janela.MostrarErro(
            $"O TEF aprovou {Math.Max(1, parcelasDoTef)}x" +
            (string.IsNullOrWhiteSpace(bandeiraDoTef) ? "" : " na bandeira " + bandeiraDoTef.Trim()) +
            ". Confira a taxa: o cartão já foi cobrado, então esta tela só sai confirmando.");

        var operadoras = await repo.OperadorasAsync();
        var bandeiras = await repo.BandeirasAsync();
        janela.ComboOperadora.ItemsSource = operadoras;
        janela.ComboBandeira.ItemsSource = bandeiras;
        // As in PedirAsync, the search runs only after both lists exist. Selecting the
        // administrator first returns early because no card brand is selected yet. Selecting the
        // card brand then fetches the types.
        janela._carregando = false;

        // O TEF imprime outro nome que o da casa ("VISA CREDITO" × "VISA"): casa por inclusão.
        var bandeiraTef = TefDaFinalizacao.NormalizarBandeira(bandeiraDoTef);
        Pdv.Dados.Repositorios.ItemCartao? bandeiraPega = null;
        foreach (var ba in bandeiras)
        {
            var nomeBan = TefDaFinalizacao.NormalizarBandeira(ba.Descricao);
            // Both names must be non-empty. An empty string is contained in any string, so an
            // empty name would match the first card brand in the list. In automatic mode, when the
            // terminal sends no card brand, nothing is pre-matched.
            if (bandeiraTef.Length > 0 && nomeBan.Length > 0 &&
                (nomeBan.Contains(bandeiraTef, StringComparison.Ordinal) ||
                 bandeiraTef.Contains(nomeBan, StringComparison.Ordinal)))
            {
                // The first card brand in list order that matches wins. A looser name, such as one
                // short house name contained in several terminal names, can pick an earlier entry.
                bandeiraPega = ba;
                break;
            }
        }
        janela.ComboOperadora.SelectedItem =
            operadoras.FirstOrDefault(o => o.Id == anterior.CodOperadora) ?? operadoras.FirstOrDefault();
        // The order of preference is the card brand matched to the terminal, then the previous
        // reservation's brand, then the first in the list.
        janela.ComboBandeira.SelectedItem =
            bandeiraPega ?? bandeiras.FirstOrDefault(b => b.Id == anterior.CodBandeira) ?? bandeiras.FirstOrDefault();

        // Sem resultado do diálogo, fica a reserva anterior.
        return await DialogoModal.MostrarAsync<TaxaCartaoEscolhida?>(janela, dono) ?? anterior;
    }

    // Encadeamento do Enter: a tela abre no primeiro controle e o Enter avança de um para o outro
    // até o botão final. Sem isso o Enter fica engolido pelos ComboBox (sobem/descem itens) e só
    // um clique no botão fecha a escolha. Depois de escolher, o Enter também fecha (abaixo).

    /// <summary>
    /// Enter no combo com o dropdown fechado passa o foco para o próximo controle. O handler
    /// fica no túnel, antes de o próprio ComboBox tratar a tecla.
    /// </summary>
    private static void Encadear(ComboBox combo, Control proximo)
    {
        combo.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // With the dropdown open, Enter belongs to the ComboBox to pick the highlighted item.
            if (e.Key != Key.Enter || combo.IsDropDownOpen) return;
            // The key is marked handled before the repeat check. A held-down Enter is swallowed
            // instead of reaching the ComboBox.
            e.Handled = true;
            // Teclado preso repetindo não pode passar de um campo para o outro sozinho.
            if (TeclasPresas.EhRepeticao(e)) return;
            proximo.Focus();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// <summary>Trocar administradora ou bandeira busca os tipos daquela combinação.</summary>
    private async void AoTrocarOperadoraBandeira(object? r, SelectionChangedEventArgs e)
    {
        if (_carregando || _repo == null) return;
        if (ComboOperadora.SelectedItem is not ItemCartao operadora) return;
        if (ComboBandeira.SelectedItem is not ItemCartao bandeira) return;
        ComboTipo.ItemsSource = null;
        ComboParcela.ItemsSource = null;
        try
        {
            var tipos = await _repo.TiposTransacaoAsync(operadora.Id, bandeira.Id);
            ComboTipo.ItemsSource = tipos;
            // Ao conciliar começa pelo tipo que o TEF cobrou.
            ComboTipo.SelectedItem = _semCancelar
                ? TefDaFinalizacao.TipoDaTaxaParaOTef(tipos, _tipoDoTef, _parcelaDesejada, _tipoAnterior)
                : tipos.FirstOrDefault();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MostrarErro($"Falha ao buscar as taxas: {ex.Message}");
        }
    }

    /// <summary>Trocar o tipo (crédito ou débito) pode mudar quais parcelas existem e em qual
    /// dia a administradora paga.</summary>
    private async void AoTrocarTipo(object? r, SelectionChangedEventArgs e)
    {
        if (_carregando || _repo == null) return;
        if (ComboOperadora.SelectedItem is not ItemCartao operadora) return;
        if (ComboBandeira.SelectedItem is not ItemCartao bandeira) return;
        // Types are plain strings. Without a selected type there is nothing to look up.
        if (ComboTipo.SelectedItem is not string tipo) return;
        try
        {
            var parcelas = await _repo.ParcelasAsync(operadora.Id, bandeira.Id, tipo);
            ComboParcela.ItemsSource = parcelas;
            // Se o TEF aprovou 4x e essa bandeira/tipo tem 4x, já vem marcado. Quando não casa,
            // na conciliação fica sem parcela e o operador escolhe; fora dela, cai na 1ª parcela.
            var daTef = parcelas.FirstOrDefault(p =>
                _parcelaDesejada > 0 && p.QtdParcela == _parcelaDesejada);
            // In conciliation an unmatched instalment stays empty, so Confirmar stops at the
            // instalment check. This forces the operator to pick one instead of silently taking
            // the first.
            ComboParcela.SelectedItem = daTef
                ?? (_semCancelar ? null : parcelas.FirstOrDefault());
            if (_semCancelar && daTef == null)
            {
                MostrarErro(
                    $"O TEF aprovou {_parcelaDesejada}x, que não existe no tipo {tipo} desta " +
                    $"bandeira: escolha o tipo e a parcela da taxa.");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MostrarErro($"Falha ao buscar as parcelas: {ex.Message}");
        }
    }

    /// <summary>Fecha a escolha pelo botão.</summary>
    private void AoConfirmar(object? r, Avalonia.Interactivity.RoutedEventArgs e) => Confirmar();

    /// <summary>Voltar desiste: devolve nulo. Na tela de conciliação não faz nada.</summary>
    private void AoVoltar(object? r, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The Voltar button is hidden in conciliation. This still refuses a null result if the
        // handler is reached.
        if (_semCancelar) return;
        Close(null);
    }

    /// <summary>
    /// Fecha a escolha com a parcela, a autorização, a administradora, a bandeira e o tipo.
    /// </summary>
    private void Confirmar()
    {
        // The authorisation is optional when it comes from the terminal. In conciliation it is
        // always optional.
        if (!_autorizacaoOpcional && string.IsNullOrWhiteSpace(CampoAutorizacao.Text))
        {
            MostrarErro("Autorização deve ser informado!");
            CampoAutorizacao.Focus();
            return;
        }
        if (ComboParcela.SelectedItem is not ParcelaTaxaCartao parcela)
        {
            MostrarErro("Numero de parcela deve ser Selecionado!");
            ComboParcela.Focus();
            return;
        }
        // Na conciliação, uma taxa que não confere com o TEF é avisada no primeiro CONFIRMAR;
        // o segundo mantém a escolha.
        var bandeiraEscolhida = (ComboBandeira.SelectedItem as ItemCartao)?.Descricao ?? "";
        // The mismatch warning fires only once per window. _divergenciaAvisada is never reset, so
        // after the first warning any later CONFIRMAR keeps the current choice, even if the
        // operator changed it in between.
        if (_semCancelar && !_divergenciaAvisada &&
            TefDaFinalizacao.TaxaDivergeDoTef(parcela.QtdParcela, bandeiraEscolhida,
                _parcelaDesejada, _bandeiraDoTef))
        {
            _divergenciaAvisada = true;
            MostrarErro(
                $"A taxa escolhida ({bandeiraEscolhida.Trim()} {parcela.QtdParcela}x) não confere com o TEF " +
                $"({(_bandeiraDoTef.Trim().Length > 0 ? _bandeiraDoTef.Trim() + " " : "")}{_parcelaDesejada}x). Confira; CONFIRMAR de novo mantém esta taxa.");
            return;
        }

        // This must be set before Close. AoFechando cancels every close in conciliation unless
        // this flag is already on.
        _confirmando = true;
        Close(new TaxaCartaoEscolhida(
            parcela.Id,
            parcela.QtdParcela,
            parcela.PerTaxa,
            parcela.QtdDiasParaReceber,
            (CampoAutorizacao.Text ?? "").Trim(),
            (ComboOperadora.SelectedItem as ItemCartao)?.Id ?? 0,
            (ComboBandeira.SelectedItem as ItemCartao)?.Id ?? 0,
            (ComboBandeira.SelectedItem as ItemCartao)?.Descricao ?? "",
            ComboTipo.SelectedItem as string ?? ""));
    }

    /// <summary>Mostra a mensagem em vermelho, abaixo dos campos.</summary>
    private void MostrarErro(string mensagem)
    {
        TextoErro.Text = mensagem;
        TextoErro.IsVisible = true;
    }

    /// <summary>Ao abrir, o foco vai para a administradora.</summary>
    private void AoAbrir(object? r, EventArgs e)
    {
        ComboOperadora.Focus();
    }

    /// <summary>Enter dentro da tela confirma a escolha.</summary>
    private void AoTeclarEnter(object? r, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // The key is marked handled before the repeat check, so a key stuck repeating never
        // confirms on its own.
        e.Handled = true;
        if (TeclasPresas.EhRepeticao(e)) return;
        Confirmar();
    }

    // Conciliação: o Esc não fecha (a venda acabaria gravada sem taxa, no cartão que o TEF
    // já cobrou). Só o botão Confirmar sai daqui.
    private void AoTeclarEsc(object? r, KeyEventArgs e)
    {
        // BotaoVoltar has IsCancel and is hidden in conciliation. Marking Esc handled here stops
        // it from closing the window by any other route.
        if (_semCancelar && e.Key == Key.Escape)
            e.Handled = true;
    }

    private void AoFechando(object? r, WindowClosingEventArgs e)
    {
        // In conciliation this blocks the title-bar X, Alt+F4 and any Close call not made by
        // Confirmar. The card has already been charged, so the window must not close without a
        // fee.
        if (_semCancelar && !_confirmando)
            e.Cancel = true;
    }
}
