namespace Pdv.Perifericos;

/// <summary>
/// Papel em que um documento sai. Os números são os gravados na configuração da máquina
/// (0 = bobina, 2 = meia folha, 5 = folha).
/// </summary>
public enum FormatoImpressao
{
    Bobina = 0,
    A4MeiaFolha = 2,
    A4 = 5,
    /// <summary>Não é gravado: a folha segue o documento (na OS, o leiaute).</summary>
    Padrao = -1,
}
