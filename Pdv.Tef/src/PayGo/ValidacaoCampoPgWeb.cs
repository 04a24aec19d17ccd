/*
 * Validates an operator's field entry according to a numeric validation code. Codes 2 to 5 reduce
 * the entry to ASCII digits and apply a modulo 10 check, a CPF/CNPJ check, an MMAA date check or a
 * DDMMAA date check. Any other code checks only non-emptiness (code 1) and, for numeric fields,
 * numeric limits. The normalized entry returns through `ref resposta` and the error text through
 * `out erro`, which is cleared on success. CPF and CNPJ share one modulo 11 check-digit routine
 * that differs only in its maximum weight.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Pdv.Tef.PayGo;

/// <summary>
/// Regras de validação de campo solicitadas pelo processador PayGo.
/// </summary>
public static class ValidacaoCampoPgWeb
{
    /// <summary>
    /// Valida a entrada do operador. Nas validações de módulo 10, CPF/CNPJ
    /// e data, a resposta volta normalizada só com dígitos.
    /// </summary>
    public static bool Validar(
        ref string resposta,
        byte validacao,
        TipoEntradaCampoTef tipo,
        uint valorMinimo,
        uint valorMaximo,
        string msgValidacao,
        string msgDadoMaior,
        string msgDadoMenor,
        DateTime hoje,
        out string erro)
    {
        resposta ??= "";
        // The error starts as the generic validation message; a limit failure replaces it, and
        // success clears it.
        erro = (msgValidacao ?? "").Trim();

        bool valido;
        switch (validacao)
        {
            case 2:
                resposta = SoDigitos(resposta);
                valido = Modulo10(resposta);
                break;
            case 3:
                resposta = SoDigitos(resposta);
                valido = CpfOuCnpj(resposta);
                break;
            case 4:
                resposta = SoDigitos(resposta);
                valido = Mmaa(resposta, hoje);
                break;
            case 5:
                resposta = SoDigitos(resposta);
                valido = Ddmmaa(resposta, hoje);
                break;
            default:
                // Code 1 demands non-empty text, while other unlisted codes accept anything,
                // including empty text.
                valido = validacao != 1 || resposta.Length > 0;

                // Estes limites utilizam número, não a quantidade de caracteres.
                if (valido && tipo == TipoEntradaCampoTef.Numerico)
                {
                    // `NumberStyles.None` accepts bare digits only, with no sign, space or
                    // separator. Text that fails to parse (empty, letters, too large for long)
                    // becomes -1, which fails only a nonzero minimum and never the maximum.
                    long numero = long.TryParse(
                        resposta,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out long lido)
                        ? lido
                        : -1;

                    // A zero limit means no bound on that side. For example, with a maximum of
                    // 500, "750" fails with `msgDadoMaior`.
                    if (valorMaximo > 0 && numero > valorMaximo)
                    {
                        valido = false;
                        erro = (msgDadoMaior ?? "").Trim();
                    }
                    else if (valorMinimo > 0 && numero < valorMinimo)
                    {
                        valido = false;
                        erro = (msgDadoMenor ?? "").Trim();
                    }
                }

                break;
        }

        if (valido)
        {
            erro = "";
        }

        return valido;
    }

    /// <summary>
    /// `char.IsAsciiDigit` keeps only '0' to '9' and drops other Unicode digits; null yields an
    /// empty string.
    /// </summary>
    public static string SoDigitos(string texto)
        => new(Enumerable.Where(texto ?? "", char.IsAsciiDigit).ToArray());

    /// <summary>
    /// Módulo 10 usado na identificação do cliente nos dados chave.
    /// </summary>
    public static bool Modulo10(string numero)
    {
        if (string.IsNullOrEmpty(numero)
            || numero.Length < 2
            || !numero.All(char.IsAsciiDigit))
        {
            return false;
        }

        // The last digit is the check digit. Walking left from the one before it, weights
        // alternate 2, 1, and each product's two digits are added, so 8*2=16 adds 7.
        int soma = 0;
        int peso = 2;
        for (int i = numero.Length - 2; i >= 0; i--)
        {
            int produto = (numero[i] - '0') * peso;
            soma += produto / 10 + produto % 10;
            peso = peso == 2 ? 1 : 2;
        }

        // The check digit brings the sum up to the next multiple of 10. For "79927398713", the sum
        // is 67, giving (10-7)%10 = 3, which matches the last digit.
        int digito = (10 - soma % 10) % 10;
        return digito == numero[^1] - '0';
    }

    public static bool CpfOuCnpj(string documento)
    {
        string digitos = SoDigitos(documento);
        // Twelve or more digits go to `Cnpj`, which needs exactly 14, and fewer go to `Cpf`, which
        // needs exactly 11. Entries of 12 or 13 digits therefore fail.
        return digitos.Length >= 12 ? Cnpj(digitos) : Cpf(digitos);
    }

    public static bool Cpf(string cpf)
    {
        if (cpf is null || cpf.Length != 11 || !cpf.All(char.IsAsciiDigit))
        {
            return false;
        }

        // Todos os dígitos iguais são rejeitados, embora passem pelos DVs.
        if (cpf.All(c => c == cpf[0]))
        {
            return false;
        }

        // The first check digit comes from the first nine digits. The second comes from the first
        // ten, which include the first check digit.
        return cpf[9] - '0' == DvModulo11(cpf[..9], 11)
            && cpf[10] - '0' == DvModulo11(cpf[..10], 11);
    }

    public static bool Cnpj(string cnpj)
    {
        if (cnpj is null || cnpj.Length != 14 || !cnpj.All(char.IsAsciiDigit))
        {
            return false;
        }

        // Um CNPJ composto apenas por zeros é rejeitado.
        if (cnpj.All(c => c == '0'))
        {
            return false;
        }

        // The weights run 2 to 9 from the right and then restart at 2.
        return cnpj[12] - '0' == DvModulo11(cnpj[..12], 9)
            && cnpj[13] - '0' == DvModulo11(cnpj[..13], 9);
    }

    private static int DvModulo11(string corpo, int pesoMaximo)
    {
        int soma = 0;
        int peso = 2;
        for (int posicao = corpo.Length - 1; posicao >= 0; posicao--)
        {
            soma += (corpo[posicao] - '0') * peso;
            // With a maximum weight of 11, CPF bodies of up to ten digits never wrap. CNPJ weights
            // cycle 2..9.
            peso = peso == pesoMaximo ? 2 : peso + 1;
        }

        int resto = soma % 11;
        // A remainder of 0 or 1 gives digit 0. Otherwise the digit is 11 minus the remainder: a
        // sum of 295 leaves 9, giving 2.
        return resto < 2 ? 0 : 11 - resto;
    }

    public static bool Mmaa(string mmaa, DateTime hoje)
        => mmaa is { Length: 4 } && Ddmmaa("01" + mmaa, hoje);

    public static bool Ddmmaa(string ddmmaa, DateTime hoje)
    {
        if (ddmmaa is not { Length: 6 } || !ddmmaa.All(char.IsAsciiDigit))
        {
            return false;
        }

        int dia = int.Parse(
            ddmmaa[..2],
            CultureInfo.InvariantCulture);
        int mes = int.Parse(
            ddmmaa.Substring(2, 2),
            CultureInfo.InvariantCulture);
        // The century comes from `hoje`, so the leap-year rule follows the resolved year. Day 29
        // of month 02 passes only if that year is a leap year.
        int ano = hoje.Year / 100 * 100 + int.Parse(
            ddmmaa.Substring(4, 2),
            CultureInfo.InvariantCulture);

        return mes is >= 1 and <= 12
            && dia >= 1
            && dia <= DateTime.DaysInMonth(ano, mes);
    }
}
