using System.Security.Cryptography;
using System.Text;

namespace Pdv.Nucleo.Login;

/// <summary>
/// O hash da senha no formato que o login da API espera: MD5.
/// </summary>
public static class HashSenha
{
    /// <summary>
    /// MD5 em hex minúsculo de 32 caracteres, sem "-", da senha aparada.
    /// </summary>
    public static string Md5(string senha)
    {
        ArgumentNullException.ThrowIfNull(senha);

        // Trimmed first, so " abc " and "abc" give the same hash. The result is always 32
        // lowercase hex characters.
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(senha.Trim()));
        return Convert.ToHexStringLower(hash);
    }
}
