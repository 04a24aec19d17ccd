using System.Security.Cryptography;
using System.Text;

namespace Pdv.Fiscal;

/// <summary>
/// QR Code da NFC-e / URL do consumidor.
/// </summary>
public static class QrCodeNfce
{
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    public static string Montar(string chave, int tpAmb, string idCsc, string csc, string urlQrCode,
        DateTime? emissaoOffline = null, decimal? vNfOffline = null, string? digestBase64Offline = null)
    {
        var idInformado = idCsc.Trim();
        // Normalizes the CSC id, so "000001" becomes "1". Non-numeric input throws
        // FormatException.
        var id = int.Parse(idInformado, Inv).ToString(Inv);
        // The prefix is "<key>|2|<tpAmb>|". The offline fields are appended to it, and it is
        // hashed together with the id and the CSC.
        var prefixo = new StringBuilder(chave).Append("|2|").Append(tpAmb).Append('|');

        string hashHex;
        if (ChaveAcesso.ExtrairTipoEmissao(chave) == CanalEmissao.Offline)
        {
            var hex = HexDaStringAscii(digestBase64Offline
                ?? throw new InvalidOperationException("QR offline exige o DigestValue."));

            // Nestas UFs o digest vai em hexadecimal minúsculo.
            var uf = int.Parse(chave.Substring(0, 2), Inv);
            if (uf is 35 or 41 or 50)
                hex = hex.ToLowerInvariant();

            // Offline mode requires both values. Calling .Value on a null one throws
            // InvalidOperationException. The day is two digits, and the total is invariant with
            // two decimals: 12.5 becomes "12.50".
            prefixo
                .Append(emissaoOffline!.Value.Day.ToString("00", Inv)).Append('|')
                .Append(vNfOffline!.Value.ToString("0.00", Inv)).Append('|')
                .Append(hex).Append('|');
        }
        // The CSC enters only the SHA-1 input and never the URL. The hash is uppercase hex.
        hashHex = Convert.ToHexString(SHA1.HashData(Encoding.ASCII.GetBytes(prefixo + id + csc)));

        // Avoids a second "?p=" when the configured URL already ends with it.
        var sep = urlQrCode.Contains("?p=", StringComparison.Ordinal) ? "" : "?p=";
        return urlQrCode + sep + prefixo + id + "|" + hashHex;
    }

    /// <summary>
    /// CSC de homologação: identificador <c>"000001"</c> e, como código, os 8 primeiros
    /// caracteres do CNPJ formatado, o ano e <c>"0001"</c>.
    /// </summary>
    public static (string Id, string Csc) CscHomologacao(string cnpj, int ano)
    {
        // Any non-digit means the CNPJ is taken as already formatted. Otherwise it is masked
        // first. For example, "12345678000190" with 2024 gives "12.345.620240001".
        var digitos = cnpj.Any(c => !char.IsAsciiDigit(c)) ? cnpj[..8] : Mascarar(ChaveAcesso.SoNumeros(cnpj))[..8];
        return ("000001", digitos + ano.ToString(Inv) + "0001");
    }

    private static string Mascarar(string d) =>
        $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}";

    /// <summary>
    /// Hexadecimal (maiúsculo) dos bytes ASCII do texto.
    /// </summary>
    public static string HexDaStringAscii(string texto)
        => Convert.ToHexString(Encoding.ASCII.GetBytes(texto));
}
