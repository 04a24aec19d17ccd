using System;
using System.Linq;

namespace Pdv.Tef.SiTef;

/// <summary>Parametros de ConfiguraIntSiTefInterativoEx para a loja e o terminal deste caixa.</summary>
/// <param name="IpSiTef">Endereco do SiTef.</param>
/// <param name="IdLoja">Codigo da loja no SiTef.</param>
/// <param name="IdTerminal">Codigo do terminal no SiTef.</param>
/// <param name="ParametrosAdicionais">Parametros adicionais opcionais repassados a CliSiTef.</param>
public sealed record ConfiguracaoCliSiTef(
    string IpSiTef,
    string IdLoja,
    string IdTerminal,
    string ParametrosAdicionais)
{
    /// <summary>Porta usada pela PinPad.</summary>
    public string PortaPinPad { get; init; } = "";

    /// <summary>Mensagem no display da PinPad.</summary>
    public string MensagemPinPad { get; init; } = "";

    /// <summary>O que faltou quando a PinPad nao pode ser usada.</summary>
    public string Aviso { get; init; }

    /// <summary>
    /// Compares only the four values sent to ConfiguraIntSiTefInterativoEx, ordinal and
    /// case-sensitive; PortaPinPad, MensagemPinPad and Aviso are ignored. A null argument yields
    /// false.
    /// </summary>
    public bool MesmaTupla(ConfiguracaoCliSiTef outra) =>
        outra is not null &&
        string.Equals(IpSiTef, outra.IpSiTef, StringComparison.Ordinal) &&
        string.Equals(IdLoja, outra.IdLoja, StringComparison.Ordinal) &&
        string.Equals(IdTerminal, outra.IdTerminal, StringComparison.Ordinal) &&
        string.Equals(ParametrosAdicionais, outra.ParametrosAdicionais, StringComparison.Ordinal);

    /// <summary>Por que a configuracao nao serve, antes de carregar a DLL. Motivo legivel; <c>null</c> quando passa.</summary>
    public string Recusa()
    {
        // Checked in this order, so only the first missing field is reported, even if several are
        // blank.
        if (string.IsNullOrWhiteSpace(IpSiTef))
        {
            return "O endereço do SiTef não está configurado para esta loja. Preencha no ERP, em Frente de Caixa → Parâmetros Gerais → Endereço do SiTef.";
        }

        if (string.IsNullOrWhiteSpace(IdLoja))
        {
            return "O código da loja SiTef não está configurado. Preencha no ERP, em Frente de Caixa → Parâmetros Gerais → Código da loja SiTef.";
        }

        if (string.IsNullOrWhiteSpace(IdTerminal))
        {
            return "Terminal SiTef não configurado para este caixa.";
        }

        // Blank additional parameters are allowed; they are treated as an empty string, which
        // passes the ASCII check.
        if (!SoAscii(IpSiTef) || !SoAscii(IdLoja) || !SoAscii(IdTerminal) || !SoAscii(ParametrosAdicionais ?? ""))
        {
            return "A configuração do SiTef tem caracteres que a CliSiTef não aceita (só ASCII, sem acento).";
        }

        return null;
    }

    /// <summary>
    /// Accepts only printable ASCII from space to tilde, so control characters such as tab or
    /// newline are rejected as well as accented letters. An empty string passes.
    /// </summary>
    internal static bool SoAscii(string texto) => texto.All(c => c >= ' ' && c <= '~');

    /// <summary>Nao mostra o valor dos parametros adicionais, so o tamanho.</summary>
    public override string ToString() =>
        $"IP {IpSiTef}, loja {IdLoja}, terminal {IdTerminal}, parametros adicionais com {(ParametrosAdicionais ?? "").Length} caractere(s)";
}
