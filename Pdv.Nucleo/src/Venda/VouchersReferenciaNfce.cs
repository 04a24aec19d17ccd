namespace Pdv.Nucleo.Venda;

/// <summary>Serie e numero lidos de uma chave de acesso de NF-e.</summary>
public sealed record NumeracaoChaveNfe(int Serie, long NumNf);

/// <summary>Leitura da serie e do numero gravados numa chave de acesso de NF-e (modelo 55).</summary>
public static class ChaveNfeDoTef
{
    public const string ModeloNfe = "55";
    private const int Tamanho = 44;
    private const int InicioCnpj = 6, FimCnpj = 20;
    private const int InicioModelo = 20;
    private const int InicioSerie = 22, InicioNumero = 25;

    /// <param name="chave">Chave de acesso de 44 caracteres.</param>
    /// <returns>A numeracao, ou nulo quando a chave nao e' uma chave de NF-e — tamanho, caractere fora da faixa da chave, modelo que nao e' 55 ou numero zero.</returns>
    public static NumeracaoChaveNfe Ler(string chave)
    {
        var c = (chave ?? "").Trim();
        if (c.Length != Tamanho)
            return null;
        for (int i = 0; i < c.Length; i++)
        {
            char ch = c[i];
            // CNPJ do emitente pode ser alfanumerico.
            bool letra = i >= InicioCnpj && i < FimCnpj;
            if (!(letra ? char.IsAsciiLetterOrDigit(ch) : char.IsAsciiDigit(ch)))
                return null;
        }
        // The two characters of the model field must be exactly "55".
        if (string.CompareOrdinal(c, InicioModelo, ModeloNfe, 0, 2) != 0)
            return null;
        // The series is read from 3 digits, so it is at most 999 and fits an int. A zero series is
        // accepted.
        int serie = (int)Numero(c, InicioSerie, 3);
        long num = Numero(c, InicioNumero, 9);
        // A zero number makes the key invalid.
        return num <= 0 ? null : new NumeracaoChaveNfe(serie, num);
    }

    private static long Numero(string texto, int inicio, int tamanho)
    {
        // This relies on the loop above having checked that these positions are ASCII digits. A
        // 9-digit number fits a long without overflow.
        long v = 0;
        for (int i = inicio; i < inicio + tamanho; i++)
            v = v * 10 + (texto[i] - '0');
        return v;
    }
}
