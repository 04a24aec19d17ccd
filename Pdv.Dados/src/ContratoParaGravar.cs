namespace Pdv.Dados.Repositorios;

// Parametros para gravar o contrato da loja. ConfigurarP
// (UGeral.pas:4385-4395): no Delphi cancelada >= 1 vira flg_cancelado, e
// bloqueada (mais um campo da licenca) vira flg_bloqueado.
//
// TEXTO DA REGRA (VencimentoTrial/TipoLicenca): mesma origem do LicencaDados.
// A API so os manda em bloqueio/congelamento/bloqueio-trial; o
// congelamento legado sai SEM "-licenca" (OWebLicenca.pas:1156). Gravar o
// que a API manda (inclusive em branco) deixa o cadastro local honesto.
// CodRevenda: TNumeric32 no Delphi, le com .AsInteger.
public sealed record ContratoParaGravar(
    int CodEmpresa,
    int CodLoja,
    bool Cancelada,
    bool Bloqueada,
    bool Inadimplente,
    string TipoLicenca,
    string VencimentoTrial,
    int? CodRevenda = null);
