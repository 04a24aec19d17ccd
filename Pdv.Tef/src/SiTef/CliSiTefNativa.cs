/*
 * Declares the native signatures of the CliSiTef exports as delegates and the Exports table that
 * binds each delegate to its function pointer. Carregar calls Exports.Resolver with the loaded
 * handle. Resolver looks up every export by its exported name and wraps it in the matching
 * delegate type, and the table cannot be changed after it is built. Text arguments cross as byte
 * arrays already built by Z, and every delegate uses the platform default calling convention.
 */
using System;
using System.Runtime.InteropServices;

namespace Pdv.Tef.SiTef;

/// <summary>
/// Assinaturas nativas das funcoes exportadas pela CliSiTef.
/// </summary>
public sealed partial class CliSiTefNativa
{
    /// <summary>
    /// Winapi selects the platform default convention, which on the x64 process that Conferir
    /// requires is the single native convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ConfiguraIntSiTefInterativoEx(
        byte[] ipSiTef,
        byte[] idLoja,
        byte[] idTerminal,
        short reservado,
        byte[] parametrosAdicionais);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int IniciaFuncaoSiTefInterativo(
        int funcao,
        byte[] valor,
        byte[] cupomFiscal,
        byte[] dataFiscal,
        byte[] horaFiscal,
        byte[] operador,
        byte[] paramAdic);

    /// <summary>
    /// The ref parameters pass addresses so the DLL can update the command, the field type and the
    /// size limits. The buffer is In and Out so that text written by the DLL comes back, and
    /// tamBuffer gives its capacity.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ContinuaFuncaoSiTefInterativo(
        ref int comando,
        ref int tipoCampo,
        ref short tamMinimo,
        ref short tamMaximo,
        [In, Out] byte[] buffer,
        int tamBuffer,
        int continua);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void FinalizaFuncaoSiTefInterativo(
        short confirma,
        byte[] cupomFiscal,
        byte[] dataFiscal,
        byte[] horaFiscal,
        byte[] paramAdic);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ObtemQuantidadeTransacoesPendentesNativa(byte[] dataFiscal, byte[] cupomFiscal);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int EscreveMensagemPermanentePinPadNativa(byte[] mensagem);

    /// <summary>
    /// One delegate type serves every export that takes no arguments and returns an int.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int SemParametros();

    /// <summary>
    /// Both buffers are In and Out so the version text written by the DLL is copied back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ObtemVersaoNativa([In, Out] byte[] versaoCliSiTef, [In, Out] byte[] versaoCliSiTefI);

    /// <summary>Os ponteiros resolvidos uma vez em <see cref="Carregar"/>.</summary>
    private sealed class Exports
    {
        /// <summary>
        /// Required init members make Resolver set every export before the table exists.
        /// </summary>
        public required ConfiguraIntSiTefInterativoEx Configura { get; init; }

        public required IniciaFuncaoSiTefInterativo Inicia { get; init; }

        public required ContinuaFuncaoSiTefInterativo Continua { get; init; }

        public required FinalizaFuncaoSiTefInterativo Finaliza { get; init; }

        public required ObtemQuantidadeTransacoesPendentesNativa QuantidadePendentes { get; init; }

        public required EscreveMensagemPermanentePinPadNativa MensagemPinPad { get; init; }

        public required SemParametros PresencaPinPad { get; init; }

        public required SemParametros KeepAlivePinPad { get; init; }

        public required ObtemVersaoNativa ObtemVersao { get; init; }

        public required SemParametros DescarregaMensagens { get; init; }

        /// <summary>
        /// If any name is missing, GetExport throws EntryPointNotFoundException, which Carregar
        /// converts. No partial table is returned.
        /// </summary>
        public static Exports Resolver(IntPtr handle) => new()
        {
            Configura = Export<ConfiguraIntSiTefInterativoEx>(handle, "ConfiguraIntSiTefInterativoEx"),
            Inicia = Export<IniciaFuncaoSiTefInterativo>(handle, "IniciaFuncaoSiTefInterativo"),
            Continua = Export<ContinuaFuncaoSiTefInterativo>(handle, "ContinuaFuncaoSiTefInterativo"),
            Finaliza = Export<FinalizaFuncaoSiTefInterativo>(handle, "FinalizaFuncaoSiTefInterativo"),
            QuantidadePendentes = Export<ObtemQuantidadeTransacoesPendentesNativa>(handle, "ObtemQuantidadeTransacoesPendentes"),
            MensagemPinPad = Export<EscreveMensagemPermanentePinPadNativa>(handle, "EscreveMensagemPermanentePinPad"),
            PresencaPinPad = Export<SemParametros>(handle, "VerificaPresencaPinPad"),
            KeepAlivePinPad = Export<SemParametros>(handle, "KeepAlivePinPad"),
            ObtemVersao = Export<ObtemVersaoNativa>(handle, "ObtemVersao"),
            DescarregaMensagens = Export<SemParametros>(handle, "DescarregaMensagens"),
        };

        /// <summary>
        /// The delegate type must match the native signature, because the wrapper marshals
        /// arguments according to T.
        /// </summary>
        private static T Export<T>(IntPtr handle, string nome) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(handle, nome));
    }
}
