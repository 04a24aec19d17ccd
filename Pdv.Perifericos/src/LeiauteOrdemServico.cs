namespace Pdv.Perifericos;

/// <summary>Leiaute da ordem de serviço impressa, pelo equipamento do ramo da loja.</summary>
public enum LeiauteOrdemServico
{
    Generico,
    Celular,
    Informatica,
    Oficina,
}
