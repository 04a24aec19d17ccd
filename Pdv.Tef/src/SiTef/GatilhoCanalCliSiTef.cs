namespace Pdv.Tef.SiTef;

/// <summary>
/// Deixa na pasta da CliSiTef o gatilho (<see cref="CaminhoCliSiTef.NomeGatilho"/>) que pede ao atalho
/// do PDV o pacote da CliSiTef: só quando o caixa usa o SiTef.
/// </summary>
public static class GatilhoCanalCliSiTef
{
    public static bool MarcarSeSiTef(ConfiguracaoTef configuracao, string? pasta = null)
    {
        ArgumentNullException.ThrowIfNull(configuracao);
        if (configuracao.Provedor != ProvedorTef.SiTef)
            return false;
        var destino = pasta ?? CaminhoCliSiTef.DiretorioTrabalhoPadrao();
        var arquivo = Path.Combine(destino, CaminhoCliSiTef.NomeGatilho);
        if (File.Exists(arquivo))
            return false;
        Directory.CreateDirectory(destino);
        File.WriteAllText(arquivo, ProvedorTef.SiTef.Nome());
        return true;
    }
}
