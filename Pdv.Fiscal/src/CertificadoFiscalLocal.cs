using Npgsql;

using Pdv.Dados.Conexao;

using System.Data.Common;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Pdv.Fiscal;

/// <summary>
/// O certificado A1 que o caixa usa para assinar, lido de <c>tb_certificado_digital</c>:
/// o PFX, a senha, o ambiente (<see cref="TpAmb"/>) e o tipo do certificado.
/// </summary>
public sealed record CertificadoFiscalLocal(
    byte[] Pfx,
    string Senha,
    int TpAmb,
    string TpoCertificado)
{
    /// <summary>O certificado carregado do próprio array, com a chave no perfil do
    /// usuário. O chamador faz <c>using</c>.</summary>
    public X509Certificate2 Abrir() =>
        X509CertificateLoader.LoadPkcs12(Pfx, Senha, X509KeyStorageFlags.UserKeySet);

    /// <summary>
    /// Lists only the environment and the certificate type, so the PFX bytes and the password never
    /// reach logs or debugger output. The compiler-generated record ToString would print both.
    /// </summary>
    public override string ToString() =>
        $"CertificadoFiscalLocal {{ TpAmb = {TpAmb}, TpoCertificado = {TpoCertificado} }}";
}
