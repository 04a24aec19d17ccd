/*
 * Puts a transaction library behind an interface so implementations can be swapped; every member
 * but End returns a short status code, and PP-prefixed members form a PIN-pad group.
 */
namespace Pdv.Tef.PayGo;

public interface IPgWebLib
{
    short Init(string diretorioTrabalho);
    short NewTransac(byte operacao);
    short AddParam(ushort info, string valor);
    /// <summary>
    /// Fills a caller-allocated array and reports a count through numParam, which is read after the
    /// call.
    /// </summary>
    short ExecTransac(byte[] vetorGetData, ref short numParam);
    short GetResult(ushort info, byte[] buffer);
    short Confirmation(uint status, string reqNum, string locRef, string extRef, string virtMerch, string authSyst);
    short IdleProc();
    short PPEventLoop(byte[] display);
    short PPAbort();
    short PPGetCard(ushort indice);
    short PPGetPIN(ushort indice);
    short PPGetData(ushort indice);
    short PPGoOnChip(ushort indice);
    short PPFinishChip(ushort indice);
    short PPConfirmData(ushort indice);
    short PPGenericCMD(ushort indice);
    short PPTestKey(ushort indice);
    short PPRemoveCard();
    short PPDisplay(string mensagem);
    short PPSetIdleImage(string mensagem, string imagem);
    void End();
}
