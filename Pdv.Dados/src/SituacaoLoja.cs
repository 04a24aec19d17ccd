namespace Pdv.Dados.Repositorios;

// Situacao da LOJA conforme o cadastro local, usada pelo login para saber se o
// terminal pode operar sem depender do cache de licenca.
//
// A consulta devolve null quando a loja nao esta na base local: isso significa
// que o backend nao tem como responder, que e' o sintoma de base
// dessincronizada, nao de loja congelada.
//
// As flags sao bool: o select ja troca NULL por false, que e' o "nunca
// aconteceu" que tb_loja traz de base.
//
// TipoLicenca e VencimentoTrial: texto da regra de trial, vazio quando nao ha.
public sealed record SituacaoLoja(
    int CodRevenda,
    bool Cancelada,
    bool Bloqueada,
    bool Inadimplente,
    string TipoLicenca,
    string VencimentoTrial);
