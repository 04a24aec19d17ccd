namespace Pdv.Fiscal;

/// <summary>
/// Um XML autorizado localizado: caminho, conteúdo e chave de acesso.
/// </summary>
public sealed record XmlFiscalLocalizado(string Caminho, string Conteudo, string Chave, bool DoLegado);
