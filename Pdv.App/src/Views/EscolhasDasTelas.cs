/*
 * Two choice enums; an unset value reads as ComItens or Voltar.
 */
namespace Pdv.App.Views;

public enum EscolhaCupomPresente
{
    ComItens,
    SemItens,
}

public enum OpcaoLimiteCredito
{
    Voltar,
    TentarNovamente,
    LiberarComFiscal,
}
