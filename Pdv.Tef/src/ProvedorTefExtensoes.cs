namespace Pdv.Tef;

public static class ProvedorTefExtensoes
{
    /// <summary>A bandeira instala um programa (plug-in) na máquina do PDV.</summary>
    public static bool EhDedicado(this ProvedorTef provedor) =>
        provedor is ProvedorTef.PayGo or ProvedorTef.SiTef;

    /// <summary>O terminal responde pela rede, sem plug-in na máquina do PDV.</summary>
    public static bool EhNuvem(this ProvedorTef provedor) =>
        provedor is ProvedorTef.SmartTef or ProvedorTef.SuperTef or ProvedorTef.MercadoPago or ProvedorTef.VotiTef;

    /// <summary>
    /// Unlisted values get the generic label "TEF" instead of throwing.
    /// </summary>
    public static string Nome(this ProvedorTef provedor) => provedor switch
    {
        ProvedorTef.PayGo => "PayGo",
        ProvedorTef.SiTef => "SiTef",
        ProvedorTef.SmartTef => "SmartTEF",
        ProvedorTef.SuperTef => "SuperTEF",
        ProvedorTef.MercadoPago => "Mercado Pago",
        ProvedorTef.VotiTef => "IXBEMEX TEF",
        _ => "TEF",
    };
}
