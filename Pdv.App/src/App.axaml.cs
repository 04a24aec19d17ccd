using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Conexao;
using Pdv.Dados.Migracao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Marca;
using Pdv.Perifericos;
using Pdv.Sync.Api;
using Avalonia.Controls;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using System.IO;
using System.Threading.Tasks;

namespace Pdv.App
{
    public class App : Avalonia.Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            BarraDeTarefasPdv.Instalar();
            EscolhaNoCombo.FecharListaNoToque();
            DicaNaJanela.Instalar();
            SelecionarAoEntrar.Instalar();
            Teclado.TeclasPresas.Instalar();
        }

        public override void OnFrameworkInitializationCompleted()
        {
            InstalarGuardaDeExcecao();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = MontarJanelaInicial(desktop);
            base.OnFrameworkInitializationCompleted();
        }

        // O PDV nunca morre em silêncio durante o dia de venda: cada exceção deixa um registro em
        // erros.log, e uma da interface mostra um aviso — o caixa orienta o suporte em vez de
        // descobrir o estrago depois na ponta do lápis.
        private void InstalarGuardaDeExcecao()
        {
            // Marking the exception handled keeps the dispatcher running, so the process does not
            // close mid-sale; the error is still logged and shown to the cashier.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                e.Handled = true;
                RegistrarFalha("UI", e.Exception);
                MostrarFalha(e.Exception);
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // SetObserved keeps an unobserved task fault from escalating to a process crash;
                // such faults are only logged, never shown, since they may come from background
                // work after the fact.
                e.SetObserved();
                RegistrarFalha("Task", e.Exception);
            };
            // This handler cannot stop termination; it only tries to leave a trace.
            // ExceptionObject may not be an Exception, in which case null is logged.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                RegistrarFalha("Fatal", e.ExceptionObject as Exception);
        }

        private bool _mostrandoFalha;

        private void MostrarFalha(Exception erro)
        {
            // Uma exceção atrás da outra não empilha janelas em cima do caixa
            if (_mostrandoFalha)
                return;
            // The flag is cleared only when the error window closes or fails to open, so while one
            // is visible later UI exceptions are logged but not displayed.
            _mostrandoFalha = true;
            try
            {
                var janela = new JanelaDeErro(
                    "O PDV se recuperou de um erro inesperado — a operação atual pode não ter sido concluída.\n\n" + erro.Message);
                janela.Closed += (_, _) => _mostrandoFalha = false;
                janela.Show();
            }
            catch (Exception)
            {
                // If the error window itself throws, the flag is reset so the next exception can
                // try again instead of being silenced for the rest of the session.
                _mostrandoFalha = false;
            }
        }

        private static void RegistrarFalha(string origem, Exception? erro)
        {
            try
            {
                string pasta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv");
                Directory.CreateDirectory(pasta);
                File.AppendAllText(Path.Combine(pasta, "erros.log"),
                    $"[{DateTime.Now:dd/MM/yyyy HH:mm:ss}] [{origem}] {erro}{Environment.NewLine}{Environment.NewLine}");
            }
            catch (Exception) { }
        }

        // O número do caixa vem dos parâmetros do banco. Parâmetro ilegível cai no caixa 0.
        private static int LerNumeroDoCaixa(FabricaConexao fabrica)
        {
            try
            {
                // The identity is all zeros here because the register number is needed before any
                // user or store is known.
                var parametros = new ParametroRepositorio(fabrica, new IdentidadeTerminal(0, 0, 0));
                // Blocks synchronously because this runs inside the Entrou event handler, which
                // expects the register number before continuing.
                return parametros.ObterNumeroCaixaAsync().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>A primeira janela: o erro de configuração ou de banco, ou o login. A configuração é
        /// procurada a partir de <paramref name="pastaDaConfiguracao"/> (a pasta do programa quando nula).</summary>
        internal static Window MontarJanelaInicial(IClassicDesktopStyleApplicationLifetime desktop,
            string? pastaDaConfiguracao = null)
        {
            // Banco primeiro: sem banco preparado, não há login.
            ConfiguracaoPdv config;
            try
            {
                config = ConfiguracaoPdv.CarregarProcurandoAcima(pastaDaConfiguracao);
            }
            catch (Exception ex) when (ex is ConfiguracaoAusenteException or ConfiguracaoInvalidaException)
            {
                return new JanelaDeErro(ex.Message);
            }

            // Serviços de fora que a configuração aponta para outro endereço.
            Pdv.Fiscal.EnderecosSefaz.EnderecoLocal = config.Enderecos.Sefaz;
            Pdv.Tef.FabricaTef.EnderecoNuvem = config.Enderecos.TefNuvem;
            if (!string.IsNullOrWhiteSpace(config.Enderecos.Cep))
                ServicoCep.Endereco = config.Enderecos.Cep;

            var fabrica = new FabricaConexao(config);
            // Migration runs before any repository is built, so every service below sees the
            // current schema; a failed migration shows only the error window and no login.
            var resultadoMigracao = new MigradorBanco(fabrica).Atualizar();
            if (resultadoMigracao.Desfecho == MigradorBanco.Desfecho.Falhou)
                return new JanelaDeErro(resultadoMigracao.Mensagem);

            var servico = new ServicoLogin(fabrica,
                new UsuarioRepositorio(fabrica),
                new PerfilUsuarioRepositorio(fabrica));

            // A marca é a primeira coisa aplicada: o login e as telas de aviso já saem com ela.
            var marcas = new Pdv.App.Marca.CarregadorDeMarca(fabrica);
            // Applied before the login window is built so the login and any early notices already
            // use the store colors instead of the XAML defaults.
            marcas.AplicarAntesDoLogin();

            // The token on this shared client is cleared in VoltarAoLogin; every service built
            // from it follows that logout.
            var api = new ClienteApi(config.Api, "1.0.0");
            var autenticacao = new ServicoAutenticacao(api);
            var usuariosDaApi = new ServicoUsuarioApi(api);
            var perfisDaApi = new ServicoPerfilApi(api);
            var licencaDaApi = new ServicoLicencaApi(api);
            var situacaoFinanceiraDaApi = new ServicoSituacaoFinanceiraApi(api);

            var marcaDoLogin = new MarcaDoLogin(new MarcaRepositorio(fabrica));
            var logosDaLoja = new ServicoLogoLojaApi(api);
            var marcasDaApi = new ServicoMarcaApi(api);

            Window MontarLogin(bool aposSair)
            {
                var vm = new LoginViewModel(servico, autenticacao, api, usuariosDaApi,
                    perfisDaApi, licencaDaApi, situacaoFinanceiraDaApi)
                {
                    Email = aposSair ? "" : Pdv.App.Marca.UltimaSessao.EmailAnterior()
                };
                var login = new LoginWindow { DataContext = vm };
                vm.MostrarAvisoModal = texto => AvisoWindow.MostrarAsync(login, texto, "ATENÇÃO", true);
                vm.RegistrarDiagnostico = texto => LogCarga.Gravar([texto], "login");
                vm.AtualizarMarca = async usuario =>
                {
                    int codEmpresa = usuario.CodEmpresa;
                    int codLoja = usuario.CodLoja;
                    // A logo da loja é baixada em paralelo com a marca, com uma espera curta no
                    // login. Falha (offline, loja sem logo) não interrompe nada.
                    Task<ResultadoLogoLoja> logo = LogoDaLoja.AtualizarAsync(codEmpresa, codLoja,
                        logosDaLoja.BuscarAsync, logosDaLoja.BaixarAsync,
                        LogoEscPos.NormalizarLogo, ct: default);
                    // The delay is started with the download, so the login waits at most
                    // EsperaNoLogin for the logo; a slower download keeps running and only its
                    // diagnostics are logged later.
                    Task espera = Task.Delay(LogoDaLoja.EsperaNoLogin);
                    // Runs on the default scheduler, off the UI thread, and fires whether the
                    // download succeeds, fails or is cancelled; GravarDiagnosticoDoLogo ignores
                    // anything but success.
                    _ = logo.ContinueWith(GravarDiagnosticoDoLogo, TaskScheduler.Default);

                    Exception? falhaMarca = null;
                    try
                    {
                        ResultadoMarca marca = await marcaDoLogin.AtualizarAsync(
                            codEmpresa, codLoja, marcasDaApi.BuscarMarcaAsync, marcasDaApi.BuscarLogoDeCadastroAsync);
                        if (marca.Diagnostico.Length > 0)
                            LogCarga.Gravar(marca.Diagnostico.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                                "marca");
                    }
                    catch (Exception ex)
                    {
                        // The brand error is held rather than thrown so the logo wait below still
                        // happens, and it is rethrown afterwards so the view model still sees the
                        // failure.
                        falhaMarca = ex;
                    }

                    // A espera da logo acontece mesmo quando a marca falhou.
                    await Task.WhenAny(logo, espera);
                    if (falhaMarca != null)
                        throw falhaMarca;
                };
                vm.Entrou += usuario =>
                {
                    // Read again on every login, so a change to the register parameter takes
                    // effect without restarting.
                    int numeroDoCaixa = LerNumeroDoCaixa(fabrica);
                    SessaoCaixa.DadosDaTela dadosDaTela = SessaoCaixa.LerDadosDaTelaAsync(fabrica, usuario, numeroDoCaixa)
                        .GetAwaiter().GetResult();
                    string? caixaDeOutroUsuario = dadosDaTela.CaixaDeOutroUsuario;
                    if (caixaDeOutroUsuario != null)                       // caixa aberto por outro usuário: recusa o login
                    {
                        LogCarga.Gravar([$"Login de {usuario.Email} recusado no caixa {numeroDoCaixa}: {caixaDeOutroUsuario}"], "login");
                        // Fire-and-forget: the login handler returns at once while the notice
                        // stays modal; AvisoDeCaixaRecusado does its own logging and cleanup.
                        _ = AvisoDeCaixaRecusado(login, caixaDeOutroUsuario);
                        return;
                    }
                    // Só login aceito mexe na referência da sessão.
                    Pdv.App.Marca.UltimaSessao.Registrar(usuario.CodEmpresa, usuario.CodLoja, usuario.Email);
                    // Company branding replaces the pre-login brand only after the register check
                    // passes, so a refused login leaves the neutral brand in place.
                    marcas.AplicarDaEmpresa(usuario.CodEmpresa, usuario.CodLoja);
                    var main = new MainWindow();
                    SessaoCaixa sessao = SessaoCaixa.Montar(fabrica, api, usuario, numeroDoCaixa,
                        main, desktop, dadosDaTela, null, VoltarAoLogin);
                    sessao.AplicarNa(main);
                    main.Opened += sessao.AoAbrirPrincipal;
                    // MainWindow is switched before login.Close so the desktop lifetime never sees
                    // zero windows and does not shut the app down.
                    desktop.MainWindow = main;
                    main.Show();
                    login.Close();
                };
                vm.Encerrou += mensagem => AvisoQueSobreviveAoLogin(login, mensagem);
                return login;
            }

            // "Sair": limpa o token, volta à marca padrão e abre um login novo.
            void VoltarAoLogin()
            {
                api.Token = "";
                marcas.AplicarAntesDoLogin();
                var loginDeNovo = MontarLogin(aposSair: true);
                desktop.MainWindow = loginDeNovo;
                loginDeNovo.Show();
            }

            // O caixa recusado vê o aviso e, ao confirmar, recebe uma tela de login nova.
            async Task AvisoDeCaixaRecusado(LoginWindow login, string aviso)
            {
                try
                {
                    await AvisoWindow.MostrarAsync(login, aviso, "ATENÇÃO", true);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    LogCarga.Gravar("login", ex);
                }
                finally
                {
                    // The new login is opened before the old one closes, for the same reason, and
                    // runs even if the notice failed.
                    VoltarAoLogin();
                    login.Close();
                }
            }

            // O aviso de sessão encerrada fica na tela até o caixa confirmar; então o login fecha.
            // Falha ao mostrar o aviso vai para o log.
            async Task AvisoQueSobreviveAoLogin(LoginWindow login, string texto)
            {
                try
                {
                    await AvisoWindow.MostrarAsync(login, texto, "ATENÇÃO", true);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    LogCarga.Gravar("login", ex);
                }
                finally
                {
                    login.Close();
                }
            }

            return MontarLogin(aposSair: false);
        }

        private static void GravarDiagnosticoDoLogo(Task<ResultadoLogoLoja> logo)
        {
            // A failed or cancelled download has no Result to read, so it is skipped here rather
            // than rethrown from the continuation.
            if (!logo.IsCompletedSuccessfully || logo.Result.Diagnostico.Length == 0)
                return;
            LogCarga.Gravar(logo.Result.Diagnostico.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                "logo-loja");
        }
    }
}
