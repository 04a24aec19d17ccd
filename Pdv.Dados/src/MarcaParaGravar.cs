namespace Pdv.Dados.Repositorios;

/// <summary>
/// A marca da revenda pronta para <see cref="MarcaRepositorio.GravarAsync"/>: as cores e, quando
/// marcado, os logos pequenos e o de cadastro.
/// </summary>
public sealed record MarcaParaGravar(
    int CodRevenda,
    string CorPrimaria,
    string CorSecundaria,
    string CorLogo,
    string DtaAlteracao,
    bool GravarLogosPequenas,
    string? LogoTopbar,
    string? LogoIcone,
    bool GravarLogoCadastro,
    string? LogoCadastro);
