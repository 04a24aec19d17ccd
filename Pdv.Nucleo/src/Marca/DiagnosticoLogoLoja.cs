/*
 * Formats the diagnostic sentences for each outcome of the store-logo update. Each method only
 * interpolates its arguments into fixed text and keeps no state. Two of the texts embed timing
 * values read from LogoDaLoja at call time: the retry wait after a failed download and the total
 * time limit.
 */
namespace Pdv.Nucleo.Marca;

/// <summary>Frases de diagnostico do fluxo da logo da loja.</summary>
public static class DiagnosticoLogoLoja
{
    public static string NaoObtido(int codEmpresa, int codLoja)
        => $"GET da logo da loja {codLoja} da empresa {codEmpresa} nao devolveu dados: a logo gravada neste terminal fica valendo.";

    /// <summary>
    /// Both store ids appear so the log shows which store the response actually described. The text
    /// states that nothing was changed.
    /// </summary>
    public static string DeOutraLoja(int codLoja, int idLojaDaResposta)
        => $"A resposta da logo veio da loja {idLojaDaResposta}, e nao da loja {codLoja}: nada foi alterado.";

    public static string LeituraNaoConfirmada(int codLoja)
        => $"O ERP nao confirmou a leitura da logo da loja {codLoja}: a logo gravada fica valendo.";

    public static string UrlInvalida(int codLoja, string url)
        => $"URL da logo da loja {codLoja} nao e' http/https absoluta: {url}";

    public static string ArquivoAusenteNoServidor(int codLoja, string url)
        => $"A logo da loja {codLoja} nao existe no servidor ({url}): registrada como loja sem logo.";

    /// <summary>
    /// TotalHours is a double formatted with the current culture, so a 90-minute wait prints as 1.5
    /// or 1,5 depending on that culture.
    /// </summary>
    public static string DownloadFalhou(int codLoja, string url, string motivo)
        => $"Download da logo da loja {codLoja} falhou ({url}): {motivo}. Nova tentativa em {LogoDaLoja.EsperaAposFalha.TotalHours} h.";

    public static string ImagemInvalida(int codLoja)
        => $"A imagem baixada para a logo da loja {codLoja} nao abriu: a logo anterior fica valendo.";

    public static string ErroDeDisco(int codLoja, string erro)
        => $"Erro de disco ao gravar a logo da loja {codLoja}: {erro}";

    public static string Atualizado(int codLoja, string dtaAlteracao)
        => $"Logo da loja {codLoja} atualizada (alteracao no ERP: {dtaAlteracao}).";

    /// <summary>
    /// TotalSeconds is also a culture-formatted double, so a limit of 2.5 s prints with a
    /// fractional part instead of being rounded.
    /// </summary>
    public static string TempoEsgotado(int codLoja)
        => $"A logo da loja {codLoja} nao chegou em {LogoDaLoja.LimiteTotal.TotalSeconds} s: a logo gravada fica valendo.";

    public static string FalhaInesperada(int codLoja, string tipo, string mensagem)
        => $"Falha ao atualizar a logo da loja {codLoja} ({tipo}): {mensagem}";

    public static string RemovidoNoErp(int codLoja)
        => $"A logo da loja {codLoja} foi removida no ERP e apagada deste terminal.";
}
