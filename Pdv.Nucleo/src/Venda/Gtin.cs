namespace Pdv.Nucleo.Venda;

/// <summary>
///     Validação do dígito verificador GS1 de um código de barras de 8, 12, 13 ou 14 dígitos.
/// </summary>
public static class Gtin
{
    public static bool Valido(string codigo)
    {
        string digitos = codigo.Trim();
        // The unsigned cast folds lengths 12 to 14 into one test: a shorter length wraps to a
        // large value and fails.
        if (!(digitos.Length == 8 || (uint)(digitos.Length - 12) <= 2u)) return false;
        if (!digitos.All(char.IsAsciiDigit)) return false;
        // For 4006381333931 the sum is 89, so the check digit is (10 - 9) % 10 = 1.
        int soma = 0; // da direita para a esquerda, sem o verificador, pesos alternados 3 e 1
        for (int i = digitos.Length - 2, peso = 3; i >= 0; i--)
        {
            soma += (digitos[i] - '0') * peso;
            peso = peso == 3 ? 1 : 3;
        }

        // The outer modulo maps a remainder of zero to check digit 0 instead of 10.
        return ((10 - (soma % 10)) % 10) == digitos[^1] - '0';
    }
}
