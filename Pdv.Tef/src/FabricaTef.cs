using Pdv.Tef.MercadoPago;
using Pdv.Tef.PayGo;
using Pdv.Tef.SiTef;
using Pdv.Tef.SmartTef;
using Pdv.Tef.SuperTef;
using Pdv.Tef.VotiTef;

namespace Pdv.Tef;

/// <summary>Monta o provedor a partir da configuracao do caixa. A janela recebe a interface, nunca a implementacao.</summary>
public static class FabricaTef
{
    /// <summary>Quando definido, troca os endereços dos provedores na nuvem pelas rotas deste servidor (<c>{EnderecoNuvem}/supertef</c> etc.).</summary>
    public static string? EnderecoNuvem { get; set; }

    private static string Nuvem(string padrao, string rota) =>
        string.IsNullOrWhiteSpace(EnderecoNuvem) ? padrao : EnderecoNuvem.TrimEnd('/') + "/" + rota;

    public static ITefProvider? Criar(ConfiguracaoTef config, LogTef? log = null)
    {
        // A null configuration throws here, while a configuration without TEF returns null rather
        // than throwing.
        ArgumentNullException.ThrowIfNull(config);
        if (!config.PossuiTef)
        {
            return null;
        }

        // Without a log passed in, providers still get a LogTef so every path can record events.
        var registro = log ?? new LogTef(null);
        // Each provider gets the same log instance; PayGo and SiTef receive a factory so their
        // library line is obtained when needed, not here.
        return config.Provedor switch
        {
            ProvedorTef.SuperTef => new SuperTefProvider(config, registro, Nuvem("https://api.supertef.com.br/api", "supertef"), null, null),
            ProvedorTef.SmartTef => new Tef.SmartTef.SmartTefProvider(config, registro, Nuvem("https://api.smarttef.mobi", "smarttef"), null, null, null),
            ProvedorTef.PayGo => new PayGoProvider(config, registro, () => LinhaPgWeb.DoProcesso(registro)),
            // Sem a CliSiTef montada a partir da configuracao, o caixa fica sem provedor.
            ProvedorTef.SiTef => CriarSiTef(config, registro),
            // Mercado Pago Point.
            ProvedorTef.MercadoPago => new MercadoPagoProvider(config, registro, Nuvem("https://api.mercadopago.com", "mercadopago"), null),
            // Voti TEF.
            ProvedorTef.VotiTef => new VotiTefProvider(config, registro, Nuvem("https://voti-tef-api.onrender.com/v1", "votitef"), null),
            _ => null,
        };
    }

    private static ITefProvider? CriarSiTef(ConfiguracaoTef config, LogTef registro)
    {
        // SiTef parameters are validated before building, so a rejected configuration is logged
        // with its reason and returns null.
        var montagem = ParametrosCliSiTef.Montar(config);
        if (montagem.Ok)
        {
            return new SiTefProvider(config, registro, () => LinhaCliSiTef.DoProcesso(registro), null, null);
        }

        registro.Registrar(default(Guid?), "FABRICA: o TEF SiTef deste caixa ficou sem provedor - configuracao recusada: " + montagem.Recusa + " Os cartoes nao passam pelo TEF");
        return null;
    }
}
