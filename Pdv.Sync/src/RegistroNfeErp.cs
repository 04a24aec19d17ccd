namespace Pdv.Sync.Api;

/// <summary>
/// Registro da NFe importada/processada pelo ERP, conforme a API externa de NFe.
///
/// Trafega o numero que o ERP precisa para cancelar a NFe
/// (<see cref="DesChaveNfe"/>), os demais dados de controle do PDV
/// (<see cref="StatusNota"/>, <see cref="JaExistia"/>) e o endereco do XML
/// gravado pelo ERP (<see cref="UrlXml"/>).
/// </summary>
public sealed record RegistroNfeErp(
    long CodNfe,
    long NumNF,
    long NumSerie,
    string DesChaveNfe,
    string StatusNota,
    string UrlXml,
    bool JaExistia);
