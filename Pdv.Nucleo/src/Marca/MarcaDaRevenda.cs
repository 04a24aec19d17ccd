namespace Pdv.Nucleo.Marca;

/// <summary>
/// Cores e logos da revenda, como o ERP as devolve.
/// </summary>
/// <param name="LogosPequenasLidas">
/// Se a resposta confirmou a leitura das logos pequenas; <c>null</c> quando a resposta nao
/// trouxe essa informacao.
/// </param>
public sealed record MarcaDaRevenda(
    int CodRevenda,
    string DesFantasia,
    string CorPrimaria,
    string CorSecundaria,
    string CorLogo,
    string LogoTopbar,
    string LogoIcone,
    string LogoCadastro,
    string DtaAlteracao,
    bool? LogosPequenasLidas = null);

/// <summary>O que o fluxo da marca fez.</summary>
public sealed record ResultadoMarca(bool Gravou, bool BuscouLogoDeCadastro, string Diagnostico);
