/*
 * Puts the CliSiTef library behind an interface: Conferir and Carregar check and load it,
 * optionally accepting a simulated one, and the int-returning calls carry its status codes back to
 * callers.
 */
namespace Pdv.Tef.SiTef;

public interface ICliSiTef
{
    string Caminho { get; }

    string Conferir(bool aceitaSimulada);

    void Carregar(bool aceitaSimulada);

    int Configura(string ipSiTef, string idLoja, string idTerminal, string parametrosAdicionais);

    int Inicia(int funcao, string valor, string cupomFiscal, string dataFiscal, string horaFiscal,
        string operador, string paramAdic);

    /// <summary>
    /// The caller keeps comando, tipoCampo, the size limits and the buffer between calls; each call
    /// rewrites them by reference.
    /// </summary>
    int Continua(ref int comando, ref int tipoCampo, ref short tamanhoMinimo, ref short tamanhoMaximo,
        byte[] buffer, int continua);

    void Finaliza(short confirma, string cupomFiscal, string dataFiscal, string horaFiscal, string paramAdic);

    int ObtemQuantidadeTransacoesPendentes(string dataFiscal, string cupomFiscal);

    int EscreveMensagemPermanentePinPad(string mensagem);

    int VerificaPresencaPinPad();

    int KeepAlivePinPad();

    int ObtemVersao(byte[] versaoCliSiTef, byte[] versaoCliSiTefI);

    int DescarregaMensagens();
}
