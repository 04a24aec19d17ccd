namespace Pdv.Perifericos;

/// <param name="Opaca">Os quatro cantos da imagem são opacos.</param>
public sealed record LogoDaTela(byte[] Imagem, bool Opaca);
