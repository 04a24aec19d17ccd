namespace Pdv.App;

/// <summary>Por que a NF-e não pode seguir: o texto ao operador e o campo da finalização que ele deve corrigir.</summary>
internal sealed record RecusaPreCondicaoNfe(string Texto, FocoPreCondicaoNfe Foco = FocoPreCondicaoNfe.Atual);
