namespace Pdv.Nucleo.Marca;

/// <summary>Resultado do download da logo; Motivo explica a falha.</summary>
public sealed record DownloadDoLogo(StatusDownloadLogo Status, byte[]? Bytes, string Motivo);
