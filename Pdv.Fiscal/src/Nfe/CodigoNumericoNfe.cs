using System;
using System.Security.Cryptography;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// <c>cNF</c> — código numérico que compõe a chave de acesso da NF-e
/// (8 dígitos). A SEFAZ rejeita os "vazios": 00000000, todos os dígitos
/// iguais (11111111, 99999999...) e os de progressão 12345678 e
/// 98765432. <c>cNF</c> também nunca pode ser igual ao número da NF-e.
/// </summary>
internal static class CodigoNumericoNfe
{
    public static int Gerar(long numNF)
    {
        // Upper bound is exclusive, giving 0 to 99999999.
        return Gerar(numNF, sortear: () => RandomNumberGenerator.GetInt32(100000000));
    }

    /// <param name="sortear">Testes: injetar uma sequência conhecida.</param>
    internal static int Gerar(long numNF, Func<int> sortear)
    {
        // Retries until valid; rejected values are few, so this rarely loops.
        int cNf;
        do
            cNf = sortear();
        while (!Valido(cNf, numNF));
        return cNf;
    }

    public static bool Valido(int cNf, long numNF)
    {
        if (cNf < 0 || cNf > 99_999_999)
            return false;
        if (cNf == numNF)
            return false;

        // Zero-padding keeps leading zeros: 123 becomes "00000123".
        var digitos = cNf.ToString("00000000");
        return !Sequencia(digitos, 0) && !Sequencia(digitos, 1) && !Sequencia(digitos, 9);
    }

    /// <summary>
    /// Passo 0 matches all-equal digits, 1 an ascending run and 9 a descending one, since adding 9
    /// mod 10 subtracts 1; runs wrap, so 90123456 is also rejected.
    /// </summary>
    private static bool Sequencia(string digitos, int passo)
    {
        for (var i = 1; i < digitos.Length; i++)
            if ((digitos[i] - '0') != ((digitos[i - 1] - '0') + passo) % 10)
                return false;
        return true;
    }
}
