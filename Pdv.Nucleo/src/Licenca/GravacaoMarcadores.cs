namespace Pdv.Nucleo.Licenca;

/// <summary>
/// Quais fontes aceitaram a gravação dos marcos: banco, arquivo na máquina,
/// arquivo na área do usuário. O caminho de cada arquivo entra no resumo.
/// </summary>
public readonly record struct GravacaoMarcadores(
    bool Banco,
    bool ArquivoMaquina,
    bool ArquivoUsuario,
    string CaminhoMaquina = "",
    string CaminhoUsuario = "")
{
    /// <summary>
    /// Counts the sources that accepted the write, from 0 to 3. In Resumo, an empty path still
    /// prints as "=ok" or "=falhou" with no name before it.
    /// </summary>
    public int Fontes => (Banco ? 1 : 0) + (ArquivoMaquina ? 1 : 0) + (ArquivoUsuario ? 1 : 0);

    /// <summary>
    /// Resumo do que cada fonte fez na gravação.
    /// </summary>
    public string Resumo => $"tb_loja={Situacao(Banco)}; {CaminhoMaquina}={Situacao(ArquivoMaquina)}; {CaminhoUsuario}={Situacao(ArquivoUsuario)}";

    private static string Situacao(bool aceitou) => aceitou ? "ok" : "falhou";
}
