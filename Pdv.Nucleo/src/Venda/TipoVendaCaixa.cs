namespace Pdv.Nucleo.Venda;

public enum TipoVendaCaixa
{
    Todos,
    NaoFiscal,
    Nfce,
    Sat,
    Nfe
}
