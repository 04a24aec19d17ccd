namespace Pdv.Nucleo.Venda;

/// <summary>
/// Filters till sales by whether they have been sent.
/// </summary>
public enum EnvioVendaCaixa
{
    Todos,
    Enviadas,
    Pendentes
}
