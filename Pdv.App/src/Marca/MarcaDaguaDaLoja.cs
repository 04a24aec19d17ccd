using System;
using System.IO;

namespace Pdv.App.Marca;

/// <summary>A logo da loja, como a tela principal a mostra ao fundo da grade vazia.</summary>
public static class MarcaDaguaDaLoja
{
    /// <summary>
    /// Os bytes da logo gravada em <paramref name="caminho"/>; <c>null</c> quando a loja não tem
    /// logo no disco. A transparência fica por conta da tela (PdvOpacidadeMarcaDagua).
    /// </summary>
    public static byte[]? Preparar(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho))
            return null;
        var bytes = File.ReadAllBytes(caminho);
        return bytes.Length == 0 ? null : bytes;
    }
}
