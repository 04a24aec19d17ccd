namespace Pdv.Perifericos;

/// <summary>Título do comprovante de troca.</summary>
public enum TipoComprovanteTroca
{
    Troca,
    Haver,
    Sangria,
}
