namespace Pdv.Tef.SmartTef;

/// <summary>SmartTEF: a API do provedor, com o token da loja.</summary>
public sealed class SmartTefProvider(ConfiguracaoTef config, LogTef log, string endereco, HttpClient? http = null, TimeSpan? pausa = null, TimeSpan? limite = null)
    : ProvedorNuvemTef(config, log, endereco, http, pausa, limite)
{
    public override ProvedorTef Provedor => ProvedorTef.SmartTef;

    protected override string Token(ConfiguracaoTef config) => config.SmartTokenLoja;
}
