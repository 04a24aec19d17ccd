/*
 * Where an EAN code came from; Bipagem is the default value 0.
 */
namespace Pdv.Nucleo.Venda;

public enum OrigemDoEan
{
    Bipagem,
    Documento,
    OrdemServico
}
