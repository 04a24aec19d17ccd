using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using Pdv.Nucleo;
using Pdv.Sync;
using Pdv.Sync.Api;

namespace Pdv.App.ViewModels;

/// <summary>O estado de cadastrar um veículo: o proprietário, e a placa, a marca, o modelo, a cor, o chassi, o ano e a
/// quilometragem — todos opcionais, menos a placa e o proprietário.
///
/// <para>O proprietário é um «ClienteAmigavel» escolhido da lista dos que estão carregados no caixa: o código da pessoa,
/// que o veículo amarra, <b>é</b> o código dele. O «PodeCadastrarCliente» diz à tela se ela pode oferecer o cadastro do
/// cliente.</para></summary>
public partial class CadVeiculoViewModel : ViewModelBase
{
    /// <summary>
    /// These are the maximum lengths Normalizar applies in Montar, counted after trimming.
    /// </summary>
    public const int LimitePlaca = 10, LimiteMarca = 200, LimiteModelo = 200, LimiteCor = 100,
                     LimiteChassi = 20, LimiteAnoModelo = 10, LimiteKm = 7;

    public const string MsgPlacaObrigatoria = "Campo Placa é obrigatorio";
    public const string MsgProprietarioObrigatorio = "Campo Proprietario é obrigatorio";
    public const string MsgPlacaRepetida = "Ja existe essa placa registrada pra esse cliente";
    public const string MsgSemInternet = "É Necessario ter acesso a internet para salvar o veiculo.";
    public const string MsgSucesso = "Veiculo Cadastrado com sucesso.";

    /// <summary>O que está no campo de proprietário não é um cliente da lista.</summary>
    public const string MsgProprietarioNaoExiste = "Proprietário informado não existe.";

    /// <summary>A API respondeu «success: false».</summary>
    public const string MsgRecusado = "O servidor recusou o cadastro do veículo";

    /// <summary>
    /// A timeout doesn't prove the save failed. The message tells the attendant to wait for the
    /// next client load before retrying, so the vehicle isn't registered twice.
    /// </summary>
    public const string MsgTempoEsgotado =
        "O servidor não respondeu a tempo e o veículo pode ter sido cadastrado no ERP. Para não cadastrar em dobro, "
      + "espere a próxima carga de clientes e procure a placa no VEÍCULO antes de cadastrar de novo.";

    /// <summary>
    /// The save succeeded but no code came back, so the vehicle is expected to arrive with the next
    /// client load.
    /// </summary>
    public const string MsgSemCodigo =
        "O veículo foi cadastrado no ERP, mas a resposta não trouxe o código. Ele chega a este caixa na próxima carga de clientes.";

    /// <summary>
    /// The message ends in ": " so the local error can be appended after it.
    /// </summary>
    public const string MsgGravacaoLocalFalhou =
        "O veículo foi cadastrado no ERP, mas não foi gravado neste caixa (ele chega na próxima carga de clientes): ";

    /// <summary>
    /// The message ends in ": " so the reason the check failed can be appended after it.
    /// </summary>
    public const string MsgFalhaConferirPlaca = "Não foi possível conferir a placa neste caixa: ";

    /// <summary>Cadastrou um cliente e ele ainda não chegou a este caixa.</summary>
    public const string MsgClienteCadastradoNaoChegou =
        "O cliente foi cadastrado no ERP, mas ainda não chegou a este caixa. Escolha-o na lista depois da próxima carga de clientes.";

    public const string TituloSucesso = "CADASTRO DE VEÍCULO";

    /// <summary>O cliente escolhido como proprietário: o que será mandado <i>pra</i> API (o código da pessoa) e o nome.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProprietarioEscolhido))]
    private ClienteAmigavel? proprietario;

    /// <summary>O que está escrito no campo de proprietário. É este (e não o escolhido) que é conferido ao validar o
    /// salvar.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProprietarioEscolhido))]
    private string proprietarioTexto = "";

    [ObservableProperty] private string placa = "";
    [ObservableProperty] private string marca = "";
    [ObservableProperty] private string modelo = "";
    [ObservableProperty] private string cor = "";
    [ObservableProperty] private string chassi = "";
    [ObservableProperty] private string anoModelo = "";
    /// <summary>
    /// Km is never passed through Normalizar. KmInteiro keeps only its ASCII digits, so "12.345 km"
    /// becomes 12345, and an empty value or one too large for an int becomes 0.
    /// </summary>
    [ObservableProperty] private string km = "";
    [ObservableProperty] private bool ocupado;

    /// <summary>Se o cliente do campo de proprietário pode ser cadastrado daqui.</summary>
    [ObservableProperty] private bool podeCadastrarCliente;

    /// <summary>Se o que está no campo é, de fato, o cliente escolhido — o nome dele, igual letra por letra.</summary>
    public bool ProprietarioEscolhido => Proprietario is not null && string.Equals(Proprietario.Nome, ProprietarioTexto, StringComparison.Ordinal);

    /// <summary>O atendente escolheu um cliente: guarda o nome no campo do proprietário.</summary>
    public void EscolherProprietario(ClienteAmigavel cliente)
    {
        // Proprietario is set before the text. Both setters raise ProprietarioEscolhido, and it
        // becomes true only once both are set.
        Proprietario = cliente;
        // A null client leaves the field empty, so Validar reports the owner as required rather
        // than as nonexistent.
        ProprietarioTexto = cliente?.Nome ?? "";
    }

    /// <summary>Por que não pode salvar agora, e em qual campo ficou — o 1º que faltou; nulo quando pode.</summary>
    public (string Mensagem, CampoCadVeiculo Campo)? Validar()
    {
        // The checks run in a fixed order: plate, then an empty owner, then an owner that wasn't
        // chosen. Only the first failure is returned, with the field to focus.
        if (string.IsNullOrWhiteSpace(Placa))
            return (MsgPlacaObrigatoria, CampoCadVeiculo.Placa);

        if (string.IsNullOrWhiteSpace(ProprietarioTexto))
            return (MsgProprietarioObrigatorio, CampoCadVeiculo.Proprietario);

        // This check compares the typed text with the chosen client's name, ordinally. If the
        // attendant edits the field after picking, it fails even when the text matches another
        // loaded client.
        if (!ProprietarioEscolhido)
            return (MsgProprietarioNaoExiste, CampoCadVeiculo.Proprietario);

        // Null means saving may go ahead. Montar still throws if no owner is chosen.
        return null;
    }

    /// <summary>A quilometragem como número: só os dígitos; o que não cabe num «int» fica em 0.</summary>
    public int KmInteiro
        => int.TryParse(new string((Km ?? "").Where(char.IsAsciiDigit).ToArray()), NumberStyles.None, CultureInfo.InvariantCulture, out var km)
            ? km : 0;

    /// <summary>O que será mandado para a API. O proprietário é o código da pessoa do cliente escolhido; os textos passam
    /// pelos limites dos campos. O chamador confere se pode salvar antes.</summary>
    public VeiculoParaCadastrar Montar() => Proprietario is { } dono
        ? new VeiculoParaCadastrar(dono.Cliente.CodPessoa,
            Normalizar(Placa, LimitePlaca), Normalizar(Marca, LimiteMarca), Normalizar(Modelo, LimiteModelo),
            Normalizar(Cor, LimiteCor), Normalizar(Chassi, LimiteChassi), Normalizar(AnoModelo, LimiteAnoModelo),
            KmInteiro)
        : throw new InvalidOperationException("O proprietário precisa estar escolhido.");

    /// <summary>Maiúsculas e cortado no limite do campo.</summary>
    public static string Normalizar(string texto, int limite)
    {
        var limpo = (texto ?? "").Trim().ToUpperInvariant();
        // The text is trimmed and upper-cased before its length is checked. After the cut,
        // trailing spaces are trimmed again, so the result can be shorter than the limit: "ABC
        // DEF" with limit 4 becomes "ABC".
        return limpo.Length <= limite ? limpo : limpo[..limite].TrimEnd();
    }

    /// <summary>A tela quer a confirmação do atendente.</summary>
    public event Func<Task>? ConfirmacaoPedida;

    /// <summary>Enquanto trabalha, não pede outra confirmação.</summary>
    public Task PedirConfirmacaoAsync()
        => Ocupado ? Task.CompletedTask : ConfirmacaoPedida?.Invoke() ?? Task.CompletedTask;
}

/// <summary>Um passo da tarefa de abertura do caixa e seu estado na tela («○» pendente, «●» na vez, «✕» falhou, «✓»
/// pronto). Os registros guardados pelo passo e o motivo de um passo pulado entram na linha.</summary>
public partial class EtapaChecklist : ObservableObject
{
    public EtapaChecklist(string nome)
    {
        Nome = nome;
        // Detalhe starts empty rather than null, so Texto can read its Length safely.
        Detalhe = "";
    }

    /// <summary>O nome do passo.</summary>
    public string Nome { get; }

    /// <summary>
    /// Every property derived from the state must be listed here, or the screen won't refresh it
    /// when the state changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Icone), nameof(Texto), nameof(Concluida),
        nameof(Executando), nameof(Falhou))]
    private EstadoEtapa estado;

    /// <summary>Os registros guardados neste passo.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Texto))]
    private int registros;

    /// <summary>O motivo do passo pulado. Aparece depois do nome na linha.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Texto))]
    private string detalhe;

    /// <summary>O passo já terminou — andou ou foi pulado.</summary>
    public bool Concluida => Estado is EstadoEtapa.Concluida or EstadoEtapa.Pulada;
    /// <summary>
    /// Executando is true only for the step currently running. A step that has finished counts
    /// under Concluida instead.
    /// </summary>
    public bool Executando => Estado == EstadoEtapa.Executando;
    public bool Falhou => Estado == EstadoEtapa.Falhou;

    /// <summary>
    /// The default arm covers both Concluida and Pulada, so a skipped step also shows "✓". The
    /// difference appears only in Texto.
    /// </summary>
    public string Icone => Estado switch
    {
        EstadoEtapa.Pendente => "○",
        EstadoEtapa.Executando => "●",
        EstadoEtapa.Falhou => "✕",
        _ => "✓",
    };

    /// <summary>O texto do passo na linha: na vez, o nome com os registros até aqui; pronto, o nome com os que guardou;
    /// pulado, o nome com o motivo (o detalhe) quando houver — «Lançamentos · offline».</summary>
    public string Texto => Estado switch
    {
        EstadoEtapa.Executando => Registros > 0 ? $"{Nome}… {Registros.ToString("N0", PtBr)}" : Nome + "…",
        EstadoEtapa.Concluida => Registros > 0 ? $"{Nome} · {Registros.ToString("N0", PtBr)}" : Nome,
        EstadoEtapa.Pulada when Detalhe.Length > 0 => $"{Nome} · {Detalhe}",
        _ => Nome,
    };

    // O número do passo (ponto de milhar) com a cultura pt-BR fixa.
    private static readonly CultureInfo PtBr = new("pt-BR");
}
