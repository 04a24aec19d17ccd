/*
 * Drives the login screen. EntrarAsync checks the e-mail, then optionally authenticates against
 * the server with an MD5 hash of the password. It passes that result, together with optional API
 * lookups, to ServicoLogin, and the verdict decides whether Entrou fires, Encerrou fires or an
 * error is shown. VerificarConexaoAsync separately probes the server and sets the status
 * properties that SemConexao combines. Results reach the host through the events, the callback
 * properties and the observable properties. The Ocupado flag makes overlapping login attempts
 * return at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Npgsql;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Marca;
using System;
using System.Threading;
using System.Threading.Tasks;
using Pdv.Sync.Api;

namespace Pdv.App.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// null! applies only under the parameterless constructor; EntrarAsync checks it and shows a
    /// message instead of throwing.
    /// </summary>
    private readonly ServicoLogin _servico = null!;
    /// <summary>
    /// When this is null, EntrarAsync skips server authentication and passes FalhaDeRede to
    /// ServicoLogin.
    /// </summary>
    private readonly ServicoAutenticacao? _autenticacao;
    /// <summary>
    /// Each optional API service is wrapped in a lookup delegate only when it is not null;
    /// otherwise null is passed.
    /// </summary>
    private readonly ServicoUsuarioApi? _usuariosDaApi;
    private readonly ServicoPerfilApi? _perfisDaApi;
    private readonly ServicoLicencaApi? _licencaDaApi;
    private readonly ServicoSituacaoFinanceiraApi? _situacaoFinanceiraDaApi;
    private readonly ClienteApi? _cliente;

    [ObservableProperty]
    private string email = "";

    [ObservableProperty]
    private string senha = "";

    [ObservableProperty]
    private string mensagem = "";

    [ObservableProperty]
    private bool temMensagem;

    [ObservableProperty]
    private bool mensagemEhAviso;

    [ObservableProperty]
    private bool ocupado;

    [ObservableProperty]
    private string situacao = "Verificando conexão…";

    /// <summary>
    /// Both connection flags notify SemConexao, because it is computed from them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SemConexao))]
    private bool servidorAlcancavel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SemConexao))]
    private bool verificandoConexao = true;

    /// <summary>
    /// Leaves every service null, so EntrarAsync reports the login service as unavailable.
    /// </summary>
    public LoginViewModel()
    {
    }

    public LoginViewModel(ServicoLogin servico,
        ServicoAutenticacao? autenticacao = null,
        ClienteApi? cliente = null,
        ServicoUsuarioApi? usuariosDaApi = null,
        ServicoPerfilApi? perfisDaApi = null,
        ServicoLicencaApi? licencaDaApi = null,
        ServicoSituacaoFinanceiraApi? situacaoFinanceiraDaApi = null)
    {
        _servico = servico;
        _autenticacao = autenticacao;
        _cliente = cliente;
        _usuariosDaApi = usuariosDaApi;
        _perfisDaApi = perfisDaApi;
        _licencaDaApi = licencaDaApi;
        _situacaoFinanceiraDaApi = situacaoFinanceiraDaApi;
    }

    /// <summary>
    /// False while a check is running, even if an earlier check failed to reach the server.
    /// </summary>
    public bool SemConexao => !VerificandoConexao && !ServidorAlcancavel;

    public event Action<UsuarioLocal>? Entrou;

    public event Action<string>? Encerrou;

    public Func<string, Task>? MostrarAvisoModal { get; set; }

    public Func<UsuarioLocal, Task>? AtualizarMarca { get; set; }

    public Action<string>? RegistrarDiagnostico { get; set; }

    public async Task VerificarConexaoAsync()
    {
        // With nothing to probe, the state becomes a finished, unreachable check, so SemConexao
        // turns true.
        if (_autenticacao == null || _cliente == null)
        {
            VerificandoConexao = false;
            ServidorAlcancavel = false;
            Situacao = "Modo local";
            return;
        }

        VerificandoConexao = true;
        Situacao = "Verificando conexão…";
        bool alcancavel = await _cliente.SondarAsync(DateTime.Now, CancellationToken.None);
        ServidorAlcancavel = alcancavel;
        VerificandoConexao = false;
        Situacao = alcancavel ? "Servidor conectado" : "Sem conexão — o caixa abre com validação local";
    }

    [RelayCommand]
    private async Task EntrarAsync()
    {
        // A second invocation while a login is running is ignored.
        if (Ocupado)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Email))
        {
            Avisar("Informe o e-mail.", false);
            return;
        }

        Ocupado = true;
        TemMensagem = false;
        try
        {
            if (_servico == null)
            {
                Avisar("Serviço de login indisponível.", false);
                return;
            }

            // Stays FalhaDeRede when no authentication service exists, so ServicoLogin gets the
            // same result as for an unreachable server.
            ResultadoAutenticacao resultado = ResultadoAutenticacao.FalhaDeRede;
            bool servidorOficial = false;
            DateTime? dataDoServidor = null;
            if (_autenticacao != null)
            {
                // A null password is hashed as an empty string, and only the hash is sent.
                string senhaHash = HashSenha.Md5(Senha ?? "");
                RetornoAutenticacao retorno = await _autenticacao.AutenticarAsync(Email, senhaHash, CancellationToken.None);
                resultado = retorno.Resultado;
                servidorOficial = retorno.ServidorOficial;
                dataDoServidor = retorno.DataDoServidor;
                // A blank token leaves any token already on the client in place.
                if (_cliente != null && !string.IsNullOrWhiteSpace(retorno.Token))
                {
                    _cliente.Token = retorno.Token;
                }

                // Only failures that carry detail text are logged.
                if (resultado != ResultadoAutenticacao.Ok && retorno.Detalhe.Length > 0)
                {
                    Registrar($"Login de {Email?.Trim()}: {resultado} -- {retorno.Detalhe}");
                }

                VerificandoConexao = false;
                // Any result other than FalhaDeRede counts as reaching the server, including a
                // rejected password.
                ServidorAlcancavel = resultado != ResultadoAutenticacao.FalhaDeRede;
                Situacao = ServidorAlcancavel ? "Servidor conectado" : "Sem conexão — o caixa abre com validação local";
            }

            VereditoLogin veredito = await _servico.EntrarAsync(Email, Senha, resultado,
                _usuariosDaApi == null ? null : new BuscarUsuarioNaApi(_usuariosDaApi.BuscarPorCredencialAsync),
                _perfisDaApi == null ? null : new BuscarPerfilNaApi(_perfisDaApi.BuscarPorIdAsync),
                servidorOficial,
                dataDoServidor,
                _licencaDaApi == null ? null : new BuscarLicencaNaApi(_licencaDaApi.BuscarAsync),
                _situacaoFinanceiraDaApi == null ? null : new BuscarSituacaoFinanceiraNaApi(_situacaoFinanceiraDaApi.BuscarAsync),
                CancellationToken.None);
            Registrar(veredito.Diagnostico);

            switch (veredito.Acao)
            {
                case AcaoLogin.Entrar:
                    // The brand refresh runs only when the server returned Ok, and is skipped when
                    // the user enters with any other result.
                    if (resultado == ResultadoAutenticacao.Ok)
                    {
                        await AtualizarMarcaAsync(veredito.Usuario);
                    }

                    // The warning is set inline first; the modal, if present, is awaited before
                    // Entrou fires.
                    if (!string.IsNullOrWhiteSpace(veredito.Aviso))
                    {
                        Avisar(veredito.Aviso, true);
                        if (MostrarAvisoModal != null)
                        {
                            await MostrarAvisoModal(veredito.Aviso);
                        }
                    }

                    Entrou?.Invoke(veredito.Usuario);
                    break;
                case AcaoLogin.Encerrar:
                    Encerrou?.Invoke(veredito.Mensagem);
                    break;
                // Any other action is a refusal: the message is shown as an error and the password
                // is cleared.
                default:
                    Avisar(veredito.Mensagem, false);
                    Senha = "";
                    break;
            }
        }
        catch (NpgsqlException ex)
        {
            // Only local database errors are caught here; other exceptions leave the command after
            // finally runs.
            Registrar(DiagnosticoLogin.BancoLocalIndisponivel(ex.Message));
            Avisar("Não foi possível abrir o PDV neste terminal. Chame o suporte.", false);
        }
        finally
        {
            // Resets Ocupado on every exit, including the early return and exceptions.
            Ocupado = false;
        }
    }

    private async Task AtualizarMarcaAsync(UsuarioLocal usuario)
    {
        if (AtualizarMarca == null)
        {
            return;
        }

        // A brand failure is logged and swallowed so login goes on; OutOfMemoryException still
        // propagates.
        try
        {
            await AtualizarMarca(usuario);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Registrar(DiagnosticoMarca.FalhaInesperada(ex.GetType().Name, ex.Message));
        }
    }

    private void Avisar(string texto, bool aviso)
    {
        Mensagem = texto;
        MensagemEhAviso = aviso;
        // Blank text leaves TemMensagem false.
        TemMensagem = !string.IsNullOrWhiteSpace(texto);
    }

    private void Registrar(string diagnostico)
    {
        // Blank diagnostics, or no sink set, are dropped silently.
        if (string.IsNullOrWhiteSpace(diagnostico) || RegistrarDiagnostico == null)
        {
            return;
        }

        // Sends one trimmed line per call and drops blank lines; for example, "a\n\n b " logs "a"
        // and then "b".
        foreach (string linha in diagnostico.Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            RegistrarDiagnostico(linha);
        }
    }
}
