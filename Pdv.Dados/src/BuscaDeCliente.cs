namespace Pdv.Dados.Repositorios;

/// <summary>
/// Normalizacao do texto de busca de cliente.
/// </summary>
public static class BuscaDeCliente
{
    /// <summary>Devolve so os digitos do texto, ignorando espaco e ( ) - . /. Devolve "" se aparecer outro caractere.</summary>
    public static string SoDigitos(string? texto)
    {
        var saida = "";
        foreach (var ch in (texto ?? "").Trim())
        {
            if (ch is >= '0' and <= '9')
            {
                saida += ch;
                continue;
            }
            if (ch is ' ' or '(' or ')' or '-' or '.' or '/')
                continue;
            // Any other character rejects the whole text, so a name never yields partial digits:
            // "(11) 9876-5432" gives "1198765432", "Ana 12" gives "".
            return "";
        }
        return saida;
    }

    /// <summary>Devolve apenas letras maiusculas + digitos do documento. "" se houver pontuacao invalida ou nao houver digito.</summary>
    public static string Documento(string? texto)
    {
        var digitos = "";
        var temDigito = false;
        foreach (var ch in (texto ?? "").Trim().ToUpperInvariant())
        {
            if (ch is >= '0' and <= '9')
            {
                digitos += ch;
                temDigito = true;
                continue;
            }
            // Letters are kept only alongside a digit: "ab.12" gives "AB12", "ABC" gives "".
            // Accented letters fall outside A-Z and reject the text.
            if (ch is >= 'A' and <= 'Z')
            {
                digitos += ch;
                continue;
            }
            if (ch is ' ' or '(' or ')' or '-' or '.' or '/')
                continue;
            return "";
        }
        return temDigito ? digitos : "";
    }
}
