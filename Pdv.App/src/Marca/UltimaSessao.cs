using System;
using System.IO;

namespace Pdv.App.Marca;

/// <summary>
/// A referência do último login aceito neste terminal: empresa, loja e e-mail, em um arquivo
/// da pasta do PDV. Dá a marca de antes do login e o e-mail já preenchido.
/// </summary>
public static class UltimaSessao
{
    public static string Arquivo { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv", "ultima-sessao.txt");

    /// <summary>Empresa e loja do último login; <c>null</c> quando não há registro legível.</summary>
    public static (int CodEmpresa, int CodLoja)? Loja()
    {
        var linhas = Ler();
        return linhas.Length >= 2 && int.TryParse(linhas[0], out var empresa) && int.TryParse(linhas[1], out var loja)
            ? (empresa, loja)
            : null;
    }

    public static string EmailAnterior()
    {
        var linhas = Ler();
        return linhas.Length >= 3 ? linhas[2] : "";
    }

    public static void Registrar(int codEmpresa, int codLoja, string email)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
            File.WriteAllLines(Arquivo, [codEmpresa.ToString(), codLoja.ToString(), email?.Trim() ?? ""]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sem a referência, o próximo login só sai sem e-mail preenchido e com a marca neutra.
        }
    }

    private static string[] Ler()
    {
        try
        {
            return File.Exists(Arquivo) ? File.ReadAllLines(Arquivo) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
