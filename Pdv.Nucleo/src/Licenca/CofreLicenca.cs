using System.Text;
using System.Security.Cryptography;

namespace Pdv.Nucleo.Licenca;

/// <summary>
/// Cadeado XOR por empresa. Não é segurança forte: impede mexer no arquivo
/// pelo editor de texto e troca de empresa.
/// </summary>
public static class CofreLicenca
{
    private const int TamanhoHash = 16;
    private static string Segredo() => "SEGREDO_LICENCA_PLACEHOLDER";
    /// <summary>
    /// The company code is appended in invariant digits. Companies 3 and 30 get different keys, so
    /// one company's blob fails the hash check under another.
    /// </summary>
    private static string Chave(int codEmpresa) => Segredo() + codEmpresa.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Cifra o texto ligado a empresa dona do registro. A cifra em si continua
    /// XOR contra a leitura casual do arquivo. O hash de 16 chars evita
    /// distribuir copia de arquivo entre empresas e vira alarme de adulteracao:
    /// cortado, reescrito ou copiado de outra empresa nao decifra.
    /// </summary>
    public static string Cifrar(string texto, int codEmpresa)
    {
        ArgumentNullException.ThrowIfNull(texto);

        var chave = Encoding.UTF8.GetBytes(Chave(codEmpresa));
        var dados = Encoding.UTF8.GetBytes(texto);

        // Byte i is XORed with key byte i mod key length, so the key repeats over text longer than
        // itself.
        for (var i = 0; i < dados.Length; i++)
            dados[i] ^= chave[i % chave.Length];

        // The result is base64 of the XORed bytes, a dot, then 16 hex chars. Base64 never contains
        // a dot, so the last dot always splits the two parts.
        return Convert.ToBase64String(dados) + "." + HashDe(texto, codEmpresa);
    }

    /// <summary>
    /// Tenta decifrar bytes que podem ter sido trocados por alguem no disco.
    /// O false deixa o chamador montar o motivo do bloqueio.
    /// </summary>
    public static bool TentarDecifrar(string blob, int codEmpresa, out string texto)
    {
        texto = "";

        if (string.IsNullOrWhiteSpace(blob))
            return false;

        var corte = blob.LastIndexOf('.');
        // Rejects a blob with no dot, an empty cipher part (dot first) or an empty hash part (dot
        // last).
        if (corte <= 0 || corte == blob.Length - 1)
            return false;

        var parteCifrada = blob[..corte];
        var hashInformado = blob[(corte + 1)..];

        byte[] cru;
        try
        {
            cru = Convert.FromBase64String(parteCifrada);
        }
        catch (FormatException)
        {
            return false;
        }

        var chave = Encoding.UTF8.GetBytes(Chave(codEmpresa));

        for (var i = 0; i < cru.Length; i++)
            cru[i] ^= chave[i % chave.Length];

        var claro = Encoding.UTF8.GetString(cru);

        // The hash is recomputed from the decoded text, so an edit to either part fails here. A
        // stored hash of another length also returns false.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(HashDe(claro, codEmpresa)), Encoding.UTF8.GetBytes(hashInformado)))
            return false;

        texto = claro;
        return true;
    }

    private static string HashDe(string texto, int codEmpresa)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(texto + Chave(codEmpresa)));
        // Keeps the first 16 of the 64 lowercase hex chars, that is 64 of the 256 bits.
        return Convert.ToHexStringLower(bytes)[..TamanhoHash];
    }
}

/// <summary>
/// O que uma fonte guarda sobre o relógio: banco, arquivo na máquina ou
/// arquivo na área de usuário. Campo nulo ou vazio significa ausente; cifra
/// que não confere vira adulteração na consolidação.
/// </summary>
public readonly record struct FonteMarcadores(string? UltimaValidacaoCifrada, string? MarcaDaguaCifrada);
