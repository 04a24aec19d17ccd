namespace Pdv.Dados.Repositorios;

/// <summary>
/// Linha da tb_loja com os dados de identificação da empresa.
/// </summary>
public sealed record LojaLinha(
    int CodEmpresa,
    string RazaoSocial,
    string Cnpj,
    string Uf,
    int TpoRamoAtividade);
