namespace Pdv.Tef.SuperTef;

/// <summary>SuperTEF: a API web do provedor, com a chave do cliente no cabeçalho <c>cliente_chave</c>.</summary>
public sealed class SuperTefProvider(ConfiguracaoTef config, LogTef log, string endereco, HttpClient? http = null, TimeSpan? pausa = null)
    : ProvedorNuvemTef(config, log, endereco, http, pausa, null)
{
    public override ProvedorTef Provedor => ProvedorTef.SuperTef;

    protected override string Token(ConfiguracaoTef config) => config.SuperTefClienteChave;

    protected override void Autenticar(HttpRequestMessage pedido, string token) => pedido.Headers.Add("cliente_chave", token);
}
