using System;

namespace Pdv.Tef.SiTef;

/// <summary>
/// Chamadas as funcoes interativas da CliSiTef, com os textos convertidos para ASCII terminado em zero.
/// </summary>
public sealed partial class CliSiTefNativa
{
    /// <summary>
    /// Configura a conexao com o SiTef para a loja e o terminal; o campo reservado vai sempre 0.
    /// </summary>
    public int Configura(string ipSiTef, string idLoja, string idTerminal, string parametrosAdicionais) =>
        Dll.Configura(Z(ipSiTef), Z(idLoja), Z(idTerminal), 0, Z(parametrosAdicionais));

    /// <summary>
    /// Inicia a transacao interativa; os passos seguintes vem de
    /// <see cref="CliSiTefNativa.Continua(ref int, ref int, ref short, ref short, byte[], int)"/>.
    /// </summary>
    public int Inicia(int funcao, string valor, string cupomFiscal, string dataFiscal, string horaFiscal, string operador, string paramAdic) =>
        Dll.Inicia(funcao, Z(valor), Z(cupomFiscal), Z(dataFiscal), Z(horaFiscal), Z(operador), Z(paramAdic));

    /// <summary>
    /// Continua a transacao iniciada. Comando, tipo de campo e tamanhos vao e voltam por referencia;
    /// o buffer precisa ter ao menos 20000 bytes e seu tamanho e passado a DLL.
    /// </summary>
    public int Continua(ref int comando, ref int tipoCampo, ref short tamanhoMinimo, ref short tamanhoMaximo, byte[] buffer, int continua)
    {
        // The native call writes up to tamBuffer bytes into this array, so the length passed must
        // be the real one.
        ArgumentNullException.ThrowIfNull(buffer);

        // Below 20000 bytes the call is refused before reaching the DLL; the actual Length,
        // possibly larger, is what gets passed.
        if (buffer.Length < 20000)
        {
            throw new ArgumentException("Buffer do Continua menor que 20000 bytes.", nameof(buffer));
        }

        // Refs are forwarded unchanged so the caller's loop sees the command and limits the DLL
        // returned.
        return Dll.Continua(ref comando, ref tipoCampo, ref tamanhoMinimo, ref tamanhoMaximo, buffer, buffer.Length, continua);
    }

    /// <summary>
    /// Encerra a transacao: <c>confirma</c> 1 confirma, 0 desfaz.
    /// </summary>
    public void Finaliza(short confirma, string cupomFiscal, string dataFiscal, string horaFiscal, string paramAdic) =>
        Dll.Finaliza(confirma, Z(cupomFiscal), Z(dataFiscal), Z(horaFiscal), Z(paramAdic));

    /// <summary>Quantidade de transacoes pendentes para a data e o cupom fiscal.</summary>
    public int ObtemQuantidadeTransacoesPendentes(string dataFiscal, string cupomFiscal) =>
        Dll.QuantidadePendentes(Z(dataFiscal), Z(cupomFiscal));

    /// <summary>
    /// Mensagem permanente no display da PinPad. Verifique antes com <see cref="VerificaPresencaPinPad"/>.
    /// </summary>
    public int EscreveMensagemPermanentePinPad(string mensagem) =>
        Dll.MensagemPinPad(Z(mensagem));

    /// <summary>Indica se ha PinPad no terminal.</summary>
    public int VerificaPresencaPinPad() => Dll.PresencaPinPad();

    /// <summary>
    /// Verifica se a comunicacao com a PinPad continua ativa.
    /// </summary>
    public int KeepAlivePinPad() => Dll.KeepAlivePinPad();

    /// <summary>
    /// Versoes da CliSiTef e da CliSiTefI, escritas nos dois buffers; cada um precisa ter ao menos 65 bytes.
    /// </summary>
    public int ObtemVersao(byte[] versaoCliSiTef, byte[] versaoCliSiTefI)
    {
        // Neither buffer may be null, because the DLL writes into both.
        ArgumentNullException.ThrowIfNull(versaoCliSiTef);
        ArgumentNullException.ThrowIfNull(versaoCliSiTefI);

        // Each buffer must hold at least 65 bytes; a 64-byte buffer on either side is rejected,
        // even if the other is large enough.
        if (versaoCliSiTef.Length < 65 ||
            versaoCliSiTefI.Length < 65)
        {
            throw new ArgumentException("Buffer do ObtemVersao menor que 65 bytes.");
        }

        return Dll.ObtemVersao(versaoCliSiTef, versaoCliSiTefI);
    }

    /// <summary>Pede a CliSiTef que descarregue as mensagens carregadas.</summary>
    public int DescarregaMensagens() => Dll.DescarregaMensagens();
}
