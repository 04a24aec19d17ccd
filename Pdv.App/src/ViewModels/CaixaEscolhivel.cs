namespace Pdv.App.ViewModels;

/// <summary>
/// Um caixa que pode ser escolhido na troca de caixa: o número, o último
/// cupom NFC-e emitido nele e se é o caixa atual.
/// </summary>
public sealed record CaixaEscolhivel(int NumPdv, int UltimoCupomNfce, bool Atual)
{
    /// <summary>O título na lista — «Caixa 1», «Caixa 3»…</summary>
    public string Titulo => $"Caixa {NumPdv}";

    /// <summary>«Em uso · última NFC-e nº 9106» / «Nunca utilizado».</summary>
    public string Detalhe => UltimoCupomNfce > 0
        ? $"Em uso · última NFC-e nº {UltimoCupomNfce}"
        : "Nunca utilizado";

    /// <summary>Já teve NFC-e.</summary>
    public bool EmUso => UltimoCupomNfce > 0;
}
