using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using System.Globalization;

namespace Pdv.App.ViewModels;

/// <summary>ViewModel do cadastro de cliente: guarda o que o usuário digitou na tela.</summary>
public partial class CadClienteViewModel : ViewModelBase
{
    /// <summary>Zero quando é cadastro novo; outro valor quando é edição.</summary>
    [ObservableProperty] private long codPessoaEdicao;
    /// <summary>Chave interna do cliente sendo editado.</summary>
    public long CodInternoEdicao { get; set; }
    /// <summary>Rótulo de edição exibido na tela.</summary>
    [ObservableProperty] private string edicaoRotulo = "";
    /// <summary>True quando é edição, false quando é novo.</summary>
    [ObservableProperty] private bool emEdicao;
    [ObservableProperty] private string nome = "";
    /// <summary>Nome fantasia; pode ficar vazio.</summary>
    [ObservableProperty] private string fantasia = "";
    [ObservableProperty] private string cpfCnpj = "";
    [ObservableProperty] private string rgIe = "";
    /// <summary>
    /// A new record starts as an individual person until the user changes it.
    /// </summary>
    [ObservableProperty] private bool pessoaFisica = true;
    [ObservableProperty] private string cep = "";
    [ObservableProperty] private string endereco = "";
    [ObservableProperty] private string numeroEndereco = "";
    [ObservableProperty] private string bairro = "";
    [ObservableProperty] private string complemento = "";
    /// <summary>
    /// The collection is get-only, so bindings keep this one instance. Refill it with Clear and Add
    /// instead of replacing it.
    /// </summary>
    public ObservableCollection<CidadeAmigavel> Cidades { get; } = new();
    /// <summary>A cidade escolhida no combo.</summary>
    [ObservableProperty] private CidadeAmigavel? cidadeSelecionada;
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string telefone = "";
    [ObservableProperty] private string celular = "";
    [ObservableProperty] private string contato = "";
    /// <summary>
    /// Kept as raw text and only interpreted by Nascimento(). Surrounding spaces are trimmed there,
    /// and both "05/03/1990" and "5/3/1990" parse, while any other shape yields null.
    /// </summary>
    [ObservableProperty] private string dataNascimento = "";
    /// <summary>
    /// Same rule as Cidades: keep this instance and change only its contents.
    /// </summary>
    public ObservableCollection<VendedorAmigavel> Vendedores { get; } = new();
    /// <summary>O vendedor escolhido no combo.</summary>
    [ObservableProperty] private VendedorAmigavel? vendedorSelecionado;
    [ObservableProperty] private string observacao = "";
    [ObservableProperty] private bool ocupado;
    /// <summary>Indica que a busca do CEP está em andamento.</summary>
    [ObservableProperty] private bool buscandoCep;
    /// <summary>
    /// O aviso da janela, como "cadastrado com sucesso" ou "preencha o nome". O <c>[NotifyPropertyChangedFor]</c> manda
    /// também a notificação de <see cref="TemAviso"/>, pra tela acordar quando o texto passa de vazio pra preenchido (ou o inverso).
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemAviso))] private string aviso = "";
    /// <summary>True quando o aviso é de falha; False quando é de sucesso.</summary>
    [ObservableProperty] private bool avisoEhErro;
    /// <summary>
    /// Whitespace-only text counts as no notice, so a blank message never makes the notice area
    /// appear.
    /// </summary>
    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);
    /// <summary>Mostra o aviso como erro.</summary>
    public void AvisarErro(string texto) { Aviso = texto; AvisoEhErro = true; }
    /// <summary>Mostra o aviso como sucesso; é o contrário do <see cref="AvisarErro"/>.</summary>
    public void AvisarSucesso(string texto) { Aviso = texto; AvisoEhErro = false; }
    /// <summary>
    /// Devolve a data de nascimento digitada como DateTime; texto que não vira data devolve null.
    /// Só lê e devolve um valor; não toca em nada desta tela.
    /// </summary>
    public DateTime? Nascimento() =>
        DateTime.TryParseExact(DataNascimento.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy" },
            new CultureInfo("pt-BR"), DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Evento que a tela assina para fazer a busca do CEP.</summary>
    public event Func<Task>? BuscaCepPedida;
    /// <summary>Evento que a tela assina para tratar o CONFIRMAR.</summary>
    public event Func<Task>? ConfirmacaoPedida;
    /// <summary>
    /// When no view has subscribed, this returns a completed task, so callers can always await it.
    /// With several subscribers, only the last handler's task is returned, so earlier handlers are
    /// not awaited.
    /// </summary>
    public Task PedirBuscaCepAsync() => BuscaCepPedida?.Invoke() ?? Task.CompletedTask;
    /// <summary>
    /// Same rule as the CEP request: no subscriber means an immediately completed task, and with
    /// several subscribers only the last one's task is awaited.
    /// </summary>
    public Task PedirConfirmacaoAsync() => ConfirmacaoPedida?.Invoke() ?? Task.CompletedTask;
}
