/*
 * Document kinds in the overview; Outro is the default value 0.
 */
namespace Pdv.Nucleo.Venda;

public enum DocumentoDaVisaoGeral
{
    Outro,

    SemDocumentoFiscal,

    Fiscal
}
