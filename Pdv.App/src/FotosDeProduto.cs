/*
 * Serves product photos decoded at two fixed widths, each width with its own cache keyed by PLU
 * code. Buscar decodes a photo on first request and stores the result, null included; Limpar
 * empties both caches so later lookups read the disk again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;

namespace Pdv.App;

// Cache de fotos de produto. Carrega da pasta local de imagens sob demanda,
// redimensionando na decodificação para não segurar resolução cheia na memória.
public static class FotosDeProduto
{
    private static readonly Dictionary<long, Bitmap?> Miniaturas = new();
    private static readonly Dictionary<long, Bitmap?> Grandes = new();

    public static bool Ativas { get; set; }

    public static Bitmap? Miniatura(long codPlu) => Buscar(Miniaturas, codPlu, 96);
    public static Bitmap? Grande(long codPlu) => Buscar(Grandes, codPlu, 380);

    private static Bitmap? Buscar(Dictionary<long, Bitmap?> cache, long codPlu, int largura)
    {
        // Returns null before locking or caching, so switching Ativas on later still loads photos.
        if (!Ativas || codPlu <= 0) return null;
        lock (cache)
        {
            if (cache.TryGetValue(codPlu, out var existente)) return existente;
            Bitmap? bmp = null;
            try
            {
                var pasta = Pdv.Sync.Carga.ServicoCarga.PastaImagensProdutos;
                var arq = Directory.Exists(pasta)
                    ? Directory.EnumerateFiles(pasta, codPlu + ".*").FirstOrDefault() : null;
                if (arq != null)
                {
                    using var fs = File.OpenRead(arq);
                    bmp = Bitmap.DecodeToWidth(fs, largura, BitmapInterpolationMode.HighQuality);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                bmp = null;
            }
            // A missing file or failed decode is stored as null, so it is not retried until
            // Limpar.
            cache[codPlu] = bmp;
            return bmp;
        }
    }

    // Invalida o cache.
    public static void Limpar()
    {
        lock (Miniaturas) Miniaturas.Clear();
        lock (Grandes) Grandes.Clear();
    }
}
