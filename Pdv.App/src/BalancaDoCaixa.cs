using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos;

namespace Pdv.App;

/// <summary>A balanca deste caixa e a serial de <c>ConfigMaquina</c>, que e do PC, nao de tela.
///
/// Uma serial so fala com uma balanca de cada vez: configurar, pesar, testar e desligar passam
/// por uma fila por causa disso.</summary>
public sealed class BalancaDoCaixa
{
    private const string ErroAoConfigurar = "Erro ao configurar a balança: ";

    private readonly Func<ConfigBalancaCaixa, BalancaCaixa> _criar;
    private readonly Action<Exception> _registrarErro;
    private BalancaCaixa? _balanca;
    private readonly SemaphoreSlim _umPorVez = new(1, 1);

    /// <summary>O motivo, em frase pronta para o caixa, de pedir o peso sem ter como pesar.</summary>
    private string _semBalanca = "A balança ainda não foi configurada.";

    public BalancaDoCaixa(Func<ConfigBalancaCaixa, BalancaCaixa> criar, Action<Exception> registrarErro)
    {
        _criar = criar ?? throw new ArgumentNullException(nameof(criar));
        _registrarErro = registrarErro ?? throw new ArgumentNullException(nameof(registrarErro));
    }

    /// <summary>Tem balanca cadastrada, mesmo que ainda nao tenha dado no primeiro peso.</summary>
    public bool NoCaixa { get; private set; }

    /// <summary>Tem balanca com a linha de leitura aberta.</summary>
    public bool Ativa => _balanca?.Ativa == true;

    /// <summary>A balanca deste caixa, montada da serial do <c>ConfigMaquina</c> que e do PC.</summary>
    public static ConfigBalancaCaixa ConfigDa(ConfigMaquina maquina)
    {
        ArgumentNullException.ThrowIfNull(maquina);
        var intervalo = BalancaCaixa.IntervaloEfetivo(maquina.BalancaIntervalo);
        return new ConfigBalancaCaixa(
            BalancaCaixa.ModeloDaMarca(maquina.BalancaMarca),
            intervalo,
            new ConfigPortaSerial(maquina.BalancaPorta, maquina.BalancaBaudRate, maquina.BalancaDataBits,
                maquina.BalancaParity, maquina.BalancaStopBits, maquina.BalancaHandshaking, intervalo));
    }

    /// <summary>Liga a balanca que ja esta no <see cref="ConfigMaquina"/>, que e quem manda no PC.
    /// Devolve o motivo em frase pronta, ou nulo se ligou ou se nao ha balanca a ligar.</summary>
    public async Task<string?> ConfigurarAsync(ConfigMaquina maquina)
    {
        ArgumentNullException.ThrowIfNull(maquina);
        await _umPorVez.WaitAsync();
        try
        {
            // The previous scale is closed first. An early return below then never leaves the old
            // port open under a new configuration.
            Desativar();
            NoCaixa = maquina.TemBalanca;
            // This is the default reason when no scale exists. It is overwritten only for a
            // missing port or a creation error. PesarAsync shows it only while _balanca is null.
            _semBalanca = "A marca de balança \"" + maquina.BalancaMarca
                + "\" não é reconhecida. Escolha a marca na configuração do caixa.";
            // With no scale registered the result is null, not a message. NoCaixa false then keeps
            // DevePesar from asking for a weight.
            if (!NoCaixa)
                return null;
            var config = ConfigDa(maquina);
            // For an unknown brand, NoCaixa stays true, so the weight is still requested.
            // PesarAsync then answers with the unrecognized-brand message above.
            if (config.Modelo == ModeloBalancaCaixa.Nenhum)
                return null;
            if (string.IsNullOrEmpty(config.Porta.Porta))
            {
                _semBalanca = "A porta da balança não está configurada. Escolha a porta na configuração do caixa.";
                return null;
            }
            BalancaCaixa balanca;
            try
            {
                balanca = _criar(config);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _registrarErro(ex);
                _semBalanca = ErroAoConfigurar + ex.Message;
                return _semBalanca;
            }
            // The scale is stored before activation. If Ativar fails, PesarAsync still has an
            // instance and retries opening it.
            _balanca = balanca;
            return await AtivarAsync(balanca);
        }
        finally
        {
            _umPorVez.Release();
        }
    }

    /// <summary>Desliga depois que a operacao em andamento na balanca terminar.</summary>
    public async Task DesativarAsync()
    {
        await _umPorVez.WaitAsync();
        try { Desativar(); }
        finally { _umPorVez.Release(); }
    }

    /// <summary>
    /// The field is cleared before Dispose. A scale whose Dispose throws is therefore never left in
    /// _balanca.
    /// </summary>
    public void Desativar()
    {
        var antiga = _balanca;
        _balanca = null;
        if (antiga == null) return;
        try { antiga.Dispose(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _registrarErro(ex); }
    }

    public bool DevePesar(ProdutoParaVenda? produto, string? codigoDigitado)
        => PesagemNoCaixa.DevePesar(NoCaixa, produto, codigoDigitado);

    /// <summary>Le o peso da hora, religando a balanca antes se a linha de leitura nao estiver aberta.</summary>
    public async Task<ResultadoPesagem> PesarAsync()
    {
        await _umPorVez.WaitAsync();
        try
        {
            var balanca = _balanca;
            if (balanca == null)
                return ResultadoPesagem.Falha(_semBalanca);
            if (!balanca.Ativa)
            {
                var aviso = await AtivarAsync(balanca);
                if (aviso != null)
                    return ResultadoPesagem.Falha(aviso);
            }
            decimal peso;
            // LerPeso blocks on the serial line, so it runs off the caller's thread.
            try { peso = await Task.Run(balanca.LerPeso); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _registrarErro(ex);
                // The line is closed after a read error. The next PesarAsync sees Ativa false and
                // reopens it through AtivarAsync.
                try { balanca.Desativar(); }
                catch (Exception ex2) when (ex2 is not OutOfMemoryException) { _registrarErro(ex2); }
                return ResultadoPesagem.Falha("Erro leitura balança. " + ex.Message);
            }
            return PesagemNoCaixa.Avaliar(peso);
        }
        finally
        {
            _umPorVez.Release();
        }
    }

    /// <summary>Testa a balanca com a configuracao digitada na tela, antes de gravar. A balanca que
    /// esta ligada e desligada durante o teste, porque a porta nao pode ser aberta ao mesmo tempo,
    /// e volta a ser ligada depois se continuar sendo a do caixa.</summary>
    public async Task<ResultadoPesagem> TestarAsync(ConfigMaquina digitada)
    {
        ArgumentNullException.ThrowIfNull(digitada);
        // Validation happens before taking the queue. Bad screen input returns at once and never
        // interrupts the scale in use.
        var config = ConfigDa(digitada);
        if (config.Modelo == ModeloBalancaCaixa.Nenhum)
            return ResultadoPesagem.Falha(string.IsNullOrWhiteSpace(digitada.BalancaMarca)
                ? "Escolha a marca da balança."
                : "A marca de balança \"" + digitada.BalancaMarca + "\" não é reconhecida. Escolha a marca na lista.");
        if (string.IsNullOrEmpty(config.Porta.Porta))
            return ResultadoPesagem.Falha("Escolha a porta da balança.");
        await _umPorVez.WaitAsync();
        try
        {
            var emUso = _balanca;
            // Only a scale with its line open is closed and reopened afterwards. An inactive one
            // stays inactive.
            var eraAtiva = emUso?.Ativa == true;
            if (eraAtiva)
            {
                try { await Task.Run(emUso!.Desativar); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { _registrarErro(ex); }
            }
            var resultado = await TestarComBalancaPropriaAsync(config);
            // Desativar e Ativar caminham juntos: nada le este caixa durante o teste (uma serial
            // so fala com uma balanca de cada vez), entao a que estava aberta volta igual.
            if (eraAtiva && _balanca == emUso)
            {
                try { await Task.Run(emUso!.Ativar); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { _registrarErro(ex); }
            }
            return resultado;
        }
        finally
        {
            _umPorVez.Release();
        }
    }

    private async Task<ResultadoPesagem> TestarComBalancaPropriaAsync(ConfigBalancaCaixa config)
    {
        BalancaCaixa balanca;
        try
        {
            // The test scale is a separate instance. It is never stored in _balanca and is always
            // disposed in the finally below.
            balanca = _criar(config);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _registrarErro(ex);
            return ResultadoPesagem.Falha("Erro ao testar a balança: " + ex.Message);
        }
        try
        {
            var aviso = await AtivarAsync(balanca);
            if (aviso != null)
                return ResultadoPesagem.Falha(aviso);
            decimal peso;
            try { peso = await Task.Run(balanca.LerPeso); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _registrarErro(ex);
                // A read error here only logs and disposes. The scale in use is handled by the
                // caller.
                return ResultadoPesagem.Falha(FraseDaAbertura(ex, config.Porta.Porta));
            }
            return PesagemNoCaixa.Avaliar(peso);
        }
        finally
        {
            try { balanca.Dispose(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { _registrarErro(ex); }
        }
    }

    /// <summary>Liga a linha de leitura da balanca fora da thread de quem chamou, porque abrir a
    /// porta pode demorar. Devolve o aviso do caixa, ou nulo se ligou.</summary>
    private async Task<string?> AtivarAsync(BalancaCaixa balanca)
    {
        try
        {
            await Task.Run(balanca.Ativar);
            return null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _registrarErro(ex);
            // This carries the same prefix as creation errors, so the cashier sees both as
            // configuration failures.
            return ErroAoConfigurar + FraseDaAbertura(ex, balanca.Porta);
        }
    }

    /// <summary>O motivo de a balança nao ligar, em frase pronta, para que o operador do caixa
    /// saiba o que fazer.</summary>
    public static string FraseDaAbertura(Exception erro, string porta)
    {
        ArgumentNullException.ThrowIfNull(erro);
        return erro switch
        {
            FileNotFoundException or DirectoryNotFoundException => "Porta " + porta + " não encontrada",
            UnauthorizedAccessException => "Porta " + porta + " não acessível (em uso por outro programa ou sem permissão)",
            _ => erro.Message,
        };
    }
}
