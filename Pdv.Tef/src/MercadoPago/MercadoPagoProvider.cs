namespace Pdv.Tef.MercadoPago;

/// <summary>Mercado Pago Point: a API do provedor, com o token da loja.</summary>
public sealed class MercadoPagoProvider(ConfiguracaoTef config, LogTef log, string endereco, HttpClient? http = null)
    : ProvedorNuvemTef(config, log, endereco, http, null, null)
{
    public override ProvedorTef Provedor => ProvedorTef.MercadoPago;

    protected override string Token(ConfiguracaoTef config) => config.MercadoPagoTokenLoja;
}
