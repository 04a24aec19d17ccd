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
    /// Se o proximo cupom ja comeca com o numero do caixa, esse primeiro digito
    /// nao se repete: o caixa e seguido do restante do cupom.
    /// </remarks>
    public static string GerarNumero(int numCaixa, long ultimoCupomTroca)
    {
        string caixa = numCaixa.ToString();
        string cupom = (ultimoCupomTroca + 1).ToString();

        // Only the first character of the next number is compared, so a till number with more than
        // one digit never matches here.
        if (cupom.Length > 1 && cupom[..1] == caixa)
        {
            // The slice never passes the end of cupom; e.g. till 1, last 12: cupom "13", keep 1
            // char, result "13" rather than "113".
            int aproveitar = Math.Min(ultimoCupomTroca.ToString().Length, cupom.Length - 1);
            return caixa + cupom[1..(1 + aproveitar)];
        }

        return caixa + cupom;
    }
}
