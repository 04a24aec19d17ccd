namespace Pdv.Dados.Repositorios;

/// <summary>Projeção da tabela tb_marca para a topbar do PDV.</summary>
public sealed record MarcaLinha(
    int? CodRevenda,
    string CorPrimaria,
    string CorSecundaria,
    string CorLogo,
    string LogoTopbar,
    string LogoIcone,
    string LogoCadastro);

/// <summary>Projeção mínima para controle de cache da marca (DtaAlteracao + presença de logo).</summary>
public sealed record CacheDaMarca(
    string DtaAlteracao,
    bool TemLogoCadastro);
