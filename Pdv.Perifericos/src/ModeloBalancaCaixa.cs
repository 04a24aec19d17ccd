namespace Pdv.Perifericos;

/// <summary>Protocolo da balança ligada ao caixa; vem da marca cadastrada (<see cref="BalancaCaixa.ModeloDaMarca"/>).</summary>
public enum ModeloBalancaCaixa
{
    Nenhum,
    Filizola,
    Toledo,
    Urano,
    Toledo2090,
    Toledo2180,
    Toledo9091,
    LucasTec,
    Magna,
    Digitron,
    Magellan,
    UranoPop,
    Lider,
    Rinnert,
    Muller,
    Saturno,
    Afts,
    Libratek,
    Micheletti,
    Alfa,
}
