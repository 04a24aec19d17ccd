namespace Pdv.Nucleo.Caixa;

/// <summary>
/// Numeracao do vale presente. Pura, sem banco.
/// </summary>
public static class ValePresente
{
    /// <summary>
    /// Numero do proximo cupom de troca, com o numero do caixa na frente.
    /// </summary>
    /// <remarks>
    /// Se o proximo cupom ja comeca com o numero do caixa, esse numero
    /// nao se repete: o caixa e seguido do restante do cupom.
    /// </remarks>
    public static string GerarNumero(int numCaixa, long ultimoCupomTroca)
    {
        string caixa = numCaixa.ToString();
        string cupom = (ultimoCupomTroca + 1).ToString();

        // The whole till number is compared, so till 12 with last 121 gives 122, not 12122.
        if (cupom.Length > 1 && cupom.StartsWith(caixa, StringComparison.Ordinal))
        {
            // The slice never passes the end of cupom; e.g. till 1, last 12: cupom "13", keep 1
            // char, result "13" rather than "113".
            int aproveitar = Math.Min(ultimoCupomTroca.ToString().Length, cupom.Length - caixa.Length);
            return caixa + cupom[caixa.Length..(caixa.Length + aproveitar)];
        }

        return caixa + cupom;
    }
}
