using System;
using System.Linq;

namespace Pdv.Fiscal;

/// <summary>
/// Chave de acesso da NFC-e / NF-e.
///
/// <para>Chave = 44 dígitos: cUF(2) AAMM(4) CNPJ(14) mod(2) serie(3) nNF(9) tpEmis(1) cNF(8) cDV(1).
/// O DV é Módulo 11 sobre os 43 dígitos anteriores.</para>
/// </summary>
public static class ChaveAcesso
{
    /// <summary>Monta a NFC-e (modelo 65) — versão clássica, preservada para os chamadores existentes.</summary>
    public static string Montar(int cUf, DateTime dhEmi, string cnpj, int serie, long nNf, int tpEmis, int cNf)
        => Montar(cUf, dhEmi, cnpj, 65, serie, nNf, tpEmis, cNf);

    /// <summary>
    /// Monta a chave de 44 dígitos (<b>modelo 55 (NF-e) ou 65 (NFC-e)</b>, mesma estrutura). AAMM vem de
    /// <paramref name="dhEmi"/>; cNF vem de <paramref name="cNf"/>; cDV é Módulo 11 sobre os 43 dígitos.
    /// </summary>
    public static string Montar(int cUf, DateTime dhEmi, string cnpj, int modelo, int serie, long nNf, int tpEmis, int cNf)
    {
        if (modelo is not (55 or 65))
            throw new ArgumentOutOfRangeException(nameof(modelo), modelo, "A chave de acesso só aceita o modelo 55 (NF-e) ou 65 (NFC-e).");
        // The parts must produce 43 digits; a cUf or cNf larger than its format, or a CNPJ with
        // more than 14 digits, lengthens the key with no error.
        var corpo =
            cUf.ToString("00") +
            dhEmi.ToString("yyMM") +
            ChaveAcesso.SoNumeros(cnpj).PadLeft(14, '0') +
            modelo.ToString("00") +
            serie.ToString("000") +
            nNf.ToString("000000000") +
            tpEmis.ToString() +
            cNf.ToString("00000000");
        // e.g. a remainder of 3 gives a check digit of 8; a remainder of 0 or 1 gives 0.
        var dv = Modulo11(corpo);
        return corpo + dv;
    }

    /// <summary>Módulo 11 (pesos 2..9 da direita para a esquerda; resto 0 ou 1 → 0).</summary>
    public static int Modulo11(string digitos)
    {
        var soma = 0;
        var peso = 2;
        for (var i = digitos.Length - 1; i >= 0; i--)
        {
            // Assumes only digits; any other character enters with its offset from '0' and skews
            // the sum.
            soma += (digitos[i] - '0') * peso;
            // The weights cycle 2,3,…,9,2,… starting from the rightmost digit.
            peso = peso == 9 ? 2 : peso + 1;
        }

        var resto = soma % 11;
        return resto <= 1 ? 0 : 11 - resto;
    }

    /// <summary>Extrai o nNF (dígitos 26–34 da chave).</summary>
    public static long ExtrairNumero(string chave) => long.Parse(chave.Substring(25, 9));

    /// <summary>
    /// Modelo (55 NF-e | 65 NFC-e) — dígitos 21–22 (0-indexados 20..21) da chave de 44.
    /// </summary>
    public static int ExtrairModelo(string chave) => int.Parse(chave.Substring(20, 2));

    /// <summary>Extrai a série (dígitos 23–25 da chave).</summary>
    public static int ExtrairSerie(string chave) => int.Parse(chave.Substring(22, 3));

    /// <summary>tpEmis ('1' normal) — dígito 35 da chave (0-indexado 34).</summary>
    public static int ExtrairTipoEmissao(string chave) => chave[34] - '0';

    /// <summary>Extrai o código numérico (cNF) da chave — dígitos 36–43 (0-indexados 35..42).</summary>
    public static long ExtrairCodigoNumerico(string chave) => long.Parse(chave.Substring(35, 8));

    /// <summary>Mantém apenas dígitos.</summary>
    public static string SoNumeros(string texto) => new(texto.Where(char.IsAsciiDigit).ToArray());
}
