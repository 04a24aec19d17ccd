using System.Reflection;

namespace Pdv.App;

/// <summary>
/// Versão do PDV exibida ao operador, lida da versão informativa do executável.
/// </summary>
public static class VersaoDoPdv
{
    /// <summary>
    /// Versão do PDV já no formato da tela, com o <c>v</c> na frente e o metadado após o <c>+</c>
    /// retirado. Sem versão informativa, retorna vazio.
    /// </summary>
    public static string Rotulo { get; } = Formatar(
        typeof(VersaoDoPdv).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// Example: " 1.4.2+abc123 " becomes "v1.4.2"; null, blank or "+abc" alone give "".
    /// </summary>
    public static string Formatar(string? versaoInformativa)
    {
        string versao = (versaoInformativa ?? "").Trim();
        int metadado = versao.IndexOf('+');
        // The metadata after '+' is dropped before the empty check, so a version with only
        // metadata yields no label.
        if (metadado >= 0) versao = versao[..metadado];
        return versao.Length is 0 ? "" : "v" + versao;
    }
}
