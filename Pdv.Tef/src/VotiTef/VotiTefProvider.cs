namespace Pdv.Tef.VotiTef;

/// <summary>Voti TEF: a API do provedor, com o token da loja.</summary>
public sealed class VotiTefProvider(ConfiguracaoTef config, LogTef log, string endereco, HttpClient? http = null)
    : ProvedorNuvemTef(config, log, endereco, http, null, null)
{
    public override ProvedorTef Provedor => ProvedorTef.VotiTef;

    protected override string Token(ConfiguracaoTef config) => config.VotiTefTokenLoja;
}
