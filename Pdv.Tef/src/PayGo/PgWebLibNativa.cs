using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Pdv.Tef.PayGo;

/// <summary>
///     Implementação de produção de <see cref="IPgWebLib" />: chama a PGWebLib.DLL x64 pelo
///     caminho absoluto distribuído no PDV. A DLL é carregada sob demanda, na primeira operação.
/// </summary>
/// <remarks>
///     <para>
///         A carga só acontece em Windows x64, depois de conferir o arquivo e a versão mínima.
///         Sem a DLL o PDV sobe normalmente e as chamadas devolvem o código de biblioteca não
///         carregada.
///     </para>
///     <para><b>Depois que <see cref="End" /> rodou, nenhuma carga nova é feita neste processo.</b></para>
///     <para>
///         A variável <c>PGWebLibPermiteAtualiza</c> do processo fica <c>False</c> durante o uso
///         da biblioteca e volta a <c>True</c> (também no usuário) quando a carga falha ou quando
///         a biblioteca é encerrada.
///     </para>
/// </remarks>
public sealed class PgWebLibNativa : IPgWebLib
{
    /// <summary>
    ///     Nome lógico da biblioteca nos <c>DllImport</c>; o resolver o liga ao handle carregado
    ///     pelo caminho absoluto.
    /// </summary>
    private const string Biblioteca = "PGWebLib";

    /// <summary>Variável de ambiente que autoriza a PGWebLib a aplicar atualizações.</summary>
    private const string VariavelPermiteAtualiza = "PGWebLibPermiteAtualiza";

    /// <summary>Retorno das operações enquanto a biblioteca não está carregada.</summary>
    private const short NaoCarregada = -2487;

    /// <summary>
    /// Shared by every instance: one library per process. Carregar and End change it only under
    /// Trava. The forwarding methods read _handle without the lock.
    /// </summary>
    private static readonly object Trava = new();
    private static nint _handle;
    private static string _caminhoCarregado = "";
    /// <summary>
    /// Once set to true it is never reset, so a process that ran End cannot load the library again.
    /// </summary>
    private static bool _encerrada;

    static PgWebLibNativa()
    {
        // Registered once for the whole assembly in the static constructor. The runtime allows a
        // single resolver per assembly and throws if a second one is set, so this must not move
        // into the instance constructor.
        NativeLibrary.SetDllImportResolver(typeof(PgWebLibNativa).Assembly, Resolver);
    }

    /// <param name="caminho">
    ///     Caminho absoluto da PGWebLib.DLL x64. Nulo/branco ⇒
    ///     <see cref="CaminhoPgWebLib.Padrao" />.
    /// </param>
    public PgWebLibNativa(string? caminho = null)
    {
        // A null, empty or whitespace path falls back to the default. The file is checked only
        // later, in Carregar.
        Caminho = string.IsNullOrWhiteSpace(caminho) ? CaminhoPgWebLib.Padrao() : caminho;
    }

    /// <summary>Caminho configurado (pode ser o default embora a DLL não exista).</summary>
    public string Caminho { get; }

    /// <summary>
    /// A non-zero handle is the only sign of a load. Every forwarding method except Init returns
    /// NaoCarregada until Init has loaded the library.
    /// </summary>
    private static bool Carregada => _handle != nint.Zero;

    // ─────────────────────────────── funções nativas ───────────────────────────────

    [DllImport(Biblioteca, EntryPoint = "PW_iInit", ExactSpelling = true)]
    private static extern short PW_iInit(byte[] pszWorkingDir);

    [DllImport(Biblioteca, EntryPoint = "PW_iNewTransac", ExactSpelling = true)]
    private static extern short PW_iNewTransac(byte bOper);

    [DllImport(Biblioteca, EntryPoint = "PW_iAddParam", ExactSpelling = true)]
    private static extern short PW_iAddParam(ushort wParam, byte[]? pszValue);

    [DllImport(Biblioteca, EntryPoint = "PW_iExecTransac", ExactSpelling = true)]
    private static extern short PW_iExecTransac([In, Out] byte[] vstParam, ref short piNumParam);

    [DllImport(Biblioteca, EntryPoint = "PW_iGetResult", ExactSpelling = true)]
    private static extern short PW_iGetResult(ushort iInfo, [In, Out] byte[] pszData, uint ulDataSize);

    [DllImport(Biblioteca, EntryPoint = "PW_iConfirmation", ExactSpelling = true)]
    private static extern short PW_iConfirmation(
        uint ulResult,
        byte[]? pszReqNum,
        byte[]? pszLocRef,
        byte[]? pszExtRef,
        byte[]? pszVirtMerch,
        byte[]? pszAuthSyst);

    [DllImport(Biblioteca, EntryPoint = "PW_iIdleProc", ExactSpelling = true)]
    private static extern short PW_iIdleProc();

    [DllImport(Biblioteca, EntryPoint = "PW_iPPEventLoop", ExactSpelling = true)]
    private static extern short PW_iPPEventLoop([In, Out] byte[] pszDisplay, uint ulDisplaySize);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPAbort", ExactSpelling = true)]
    private static extern short PW_iPPAbort();

    [DllImport(Biblioteca, EntryPoint = "PW_iPPGetCard", ExactSpelling = true)]
    private static extern short PW_iPPGetCard(ushort uiIndex);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPGetPIN", ExactSpelling = true)]
    private static extern short PW_iPPGetPIN(ushort uiIndex);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPGetData", ExactSpelling = true)]
    private static extern short PW_iPPGetData(ushort uiIndex);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPGoOnChip", ExactSpelling = true)]
    private static extern short PW_iPPGoOnChip(ushort uiIndex);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPFinishChip", ExactSpelling = true)]
    private static extern short PW_iPPFinishChip(ushort uiIndex);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPConfirmData", ExactSpelling = true)]
    private static extern short PW_iPPConfirmData(ushort uiIndex);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPGenericCMD", ExactSpelling = true)]
    private static extern short PW_iPPGenericCMD(ushort uiIndex);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPTestKey", ExactSpelling = true)]
    private static extern short PW_iPPTestKey(ushort uiIndex);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPRemoveCard", ExactSpelling = true)]
    private static extern short PW_iPPRemoveCard();

    [DllImport(Biblioteca, EntryPoint = "PW_iPPDisplay", ExactSpelling = true)]
    private static extern short PW_iPPDisplay(byte[]? pszMsg);

    [DllImport(Biblioteca, EntryPoint = "PW_iPPSetIdleImage", ExactSpelling = true)]
    private static extern short PW_iPPSetIdleImage(byte[]? pszIdleMsg, byte[]? pszIdleImage);

    [DllImport(Biblioteca, EntryPoint = "PW_End", ExactSpelling = true)]
    private static extern void PW_End();

    // ────────────────────────────── carregamento ──────────────────────────────

    /// <summary>
    ///     Resolve o <c>DllImport</c> de <c>PGWebLib</c> para o handle carregado pelo caminho
    ///     absoluto: as assinaturas guardam o nome da biblioteca, e este resolver liga cada
    ///     chamada ao arquivo configurado. Assim nada depende do diretório de trabalho ser a
    ///     pasta da DLL.
    /// </summary>
    private static nint Resolver(string nome, Assembly assembly, DllImportSearchPath? busca)
    {
        // Other names return zero, which lets the runtime use its normal probing for them.
        if (!string.Equals(nome, Biblioteca, StringComparison.OrdinalIgnoreCase))
        {
            return nint.Zero;
        }

        // Throwing instead of returning zero keeps the runtime from probing for a PGWebLib by name
        // in other folders before Carregar has loaded the configured file.
        if (_handle == nint.Zero)
        {
            throw new DllNotFoundException("PGWebLib ainda não carregada pelo caminho absoluto.");
        }

        return _handle;
    }

    private void Carregar()
    {
        lock (Trava)
        {
            // Checked before anything else, so even a call with the same path fails after End.
            if (_encerrada)
            {
                // Depois de PW_End a biblioteca não é carregada de novo neste processo.
                throw new PgWebLibIndisponivelException(
                    "A PGWebLib já foi encerrada neste processo. " +
                    "Feche e abra o PDV para usar o TEF.");
            }

            // Repeat calls with the same path return here without reloading. The path comparison
            // ignores case, as Windows paths do.
            if (Carregada)
            {
                // Uma só DLL por processo: outro caminho é recusado.
                if (!string.Equals(_caminhoCarregado, Caminho, StringComparison.OrdinalIgnoreCase))
                {
                    throw new PgWebLibIndisponivelException(
                        $"A PGWebLib já está carregada de {_caminhoCarregado}.");
                }

                return;
            }

            // The platform and architecture checks run before the file is touched, so on other
            // systems no path is read.
            if (!OperatingSystem.IsWindows())
            {
                throw new PgWebLibIndisponivelException(
                    "O TEF PayGo (PGWebLib) só funciona no Windows.");
            }

            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                throw new PgWebLibIndisponivelException(
                    "O PDV não está rodando em 64 bits (x64): a PGWebLib distribuída é x64.");
            }

            var defeito = CaminhoPgWebLib.Conferir(Caminho);
            if (defeito is not null)
            {
                throw new PgWebLibIndisponivelException(defeito);
            }

            // Versão mínima conferida antes da carga: uma DLL antiga é recusada sem ser carregada.
            var versao = LerVersao(Caminho);
            if (!CaminhoPgWebLib.VersaoSuficiente(versao))
            {
                throw new PgWebLibIndisponivelException(
                    $"A PGWebLib em {Caminho} tem versão {versao}, inferior à mínima " +
                    $"{CaminhoPgWebLib.VersaoMinima}. Reinstale ou atualize o PDV.");
            }

            // Set to False before Load so the library already sees it while loading. Line 220
            // turns it back to True if the load fails.
            DefinirPermiteAtualiza(permite: false);

            try
            {
                _handle = NativeLibrary.Load(Caminho);
                // The path is recorded only after Load succeeds, so a failed load leaves Carregada
                // false and the path empty.
                _caminhoCarregado = Caminho;
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException)
            {
                DefinirPermiteAtualiza(permite: true);
                throw new PgWebLibIndisponivelException(
                    $"Não foi possível carregar a PGWebLib de {Caminho}: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    ///     Versão da biblioteca (recurso <c>FileVersion</c> do arquivo), sem carregá-la.
    /// </summary>
    private static string? LerVersao(string caminho)
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(caminho).FileVersion;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException)
        {
            // Arquivo sumido entre a conferência e a leitura: a carga real que reporte.
            return null;
        }
    }

    /// <summary>
    ///     Define <c>PGWebLibPermiteAtualiza</c> no processo e, quando <c>True</c>, também no
    ///     usuário. Best effort de propósito: falhas aqui não interrompem o TEF.
    /// </summary>
    private static void DefinirPermiteAtualiza(bool permite)
    {
        // bool.TrueString and bool.FalseString give "True" and "False", the values described in
        // the class remarks.
        var valor = permite ? bool.TrueString : bool.FalseString;

        try
        {
            Environment.SetEnvironmentVariable(VariavelPermiteAtualiza, valor);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or ArgumentException)
        {
            // Segue e tenta o registro do usuário abaixo.
        }

        // Só "True" é gravado no usuário.
        if (!permite)
        {
            // False is written only for the process. The user-level value is left as it was and is
            // raised to True again on failure or End.
            return;
        }

        try
        {
            Environment.SetEnvironmentVariable(
                VariavelPermiteAtualiza, valor, EnvironmentVariableTarget.User);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or ArgumentException
            or UnauthorizedAccessException or IOException
            or PlatformNotSupportedException)
        {
            // Sem a persistência no usuário, segue apenas com o valor do processo.
        }
    }

    // ─────────────────────────────── IPgWebLib ───────────────────────────────

    /// <inheritdoc />
    public short Init(string diretorioTrabalho)
    {
        // Init is the only call that loads the library. Failures surface here as
        // PgWebLibIndisponivelException and not as a return code.
        Carregar();
        return PW_iInit(TextoTef.ParaAnsiZ(diretorioTrabalho));
    }

    /// <inheritdoc />
    public short NewTransac(byte operacao)
    {
        return Carregada ? PW_iNewTransac(operacao) : NaoCarregada;
    }

    /// <inheritdoc />
    public short AddParam(ushort info, string? valor)
    {
        return Carregada ? PW_iAddParam(info, TextoTef.ParaAnsiZOuNulo(valor)) : NaoCarregada;
    }

    /// <inheritdoc />
    public short ExecTransac(byte[] vetorGetData, ref short numParam)
    {
        ArgumentNullException.ThrowIfNull(vetorGetData);
        // The buffer must hold all 11 structures: 12500 × 11 = 137500 bytes, even when numParam
        // asks for fewer.
        if (vetorGetData.Length < PwGetData.Tamanho * PwGetData.TamanhoVetor)
        {
            throw new ArgumentException(
                "Vetor PW_GetData menor que 11 estruturas.", nameof(vetorGetData));
        }

        // The count is capped at 10, one below the 11 structures in the buffer. A numParam of 25
        // is passed as 10 and the caller sees the reduced value through ref.
        if (numParam > PwGetData.Capacidade)
        {
            numParam = PwGetData.Capacidade;
        }

        return Carregada ? PW_iExecTransac(vetorGetData, ref numParam) : NaoCarregada;
    }

    /// <inheritdoc />
    public short GetResult(ushort info, byte[] buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // The whole buffer length is passed as the size the library may write.
        return Carregada ? PW_iGetResult(info, buffer, (uint)buffer.Length) : NaoCarregada;
    }

    /// <inheritdoc />
    public short Confirmation(
        uint status,
        string? reqNum,
        string? locRef,
        string? extRef,
        string? virtMerch,
        string? authSyst)
    {
        if (!Carregada)
        {
            return NaoCarregada;
        }

        return PW_iConfirmation(
            status,
            TextoTef.ParaAnsiZOuNulo(reqNum),
            TextoTef.ParaAnsiZOuNulo(locRef),
            TextoTef.ParaAnsiZOuNulo(extRef),
            TextoTef.ParaAnsiZOuNulo(virtMerch),
            TextoTef.ParaAnsiZOuNulo(authSyst));
    }

    /// <inheritdoc />
    public short IdleProc()
    {
        return Carregada ? PW_iIdleProc() : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPEventLoop(byte[] display)
    {
        ArgumentNullException.ThrowIfNull(display);
        // The display buffer's length is given to the library as its writable size.
        return Carregada ? PW_iPPEventLoop(display, (uint)display.Length) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPAbort()
    {
        return Carregada ? PW_iPPAbort() : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPGetCard(ushort indice)
    {
        return Carregada ? PW_iPPGetCard(indice) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPGetPIN(ushort indice)
    {
        return Carregada ? PW_iPPGetPIN(indice) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPGetData(ushort indice)
    {
        return Carregada ? PW_iPPGetData(indice) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPGoOnChip(ushort indice)
    {
        return Carregada ? PW_iPPGoOnChip(indice) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPFinishChip(ushort indice)
    {
        return Carregada ? PW_iPPFinishChip(indice) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPConfirmData(ushort indice)
    {
        return Carregada ? PW_iPPConfirmData(indice) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPGenericCMD(ushort indice)
    {
        return Carregada ? PW_iPPGenericCMD(indice) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPTestKey(ushort indice)
    {
        return Carregada ? PW_iPPTestKey(indice) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPRemoveCard()
    {
        return Carregada ? PW_iPPRemoveCard() : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPDisplay(string? mensagem)
    {
        return Carregada ? PW_iPPDisplay(TextoTef.ParaAnsiZOuNulo(mensagem)) : NaoCarregada;
    }

    /// <inheritdoc />
    public short PPSetIdleImage(string? mensagem, string? imagem)
    {
        return Carregada
            ? PW_iPPSetIdleImage(
                TextoTef.ParaAnsiZOuNulo(mensagem), TextoTef.ParaAnsiZOuNulo(imagem))
            : NaoCarregada;
    }

    /// <inheritdoc />
    public void End()
    {
        lock (Trava)
        {
            // End before any load is a no-op and does not set _encerrada, so a later Init can
            // still load.
            if (!Carregada || _encerrada)
            {
                return;
            }

            try
            {
                // The handle is not freed here; after End only the flag blocks further loads.
                PW_End();
            }
            finally
            {
                // Mesmo se PW_End falhar, marcar como encerrada é o que impede qualquer carga
                // nova neste processo.
                _encerrada = true;
                DefinirPermiteAtualiza(permite: true);
            }
        }
    }
}
