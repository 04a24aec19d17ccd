namespace Pdv.Perifericos;

/// <summary>Formato do arquivo de carga da balança etiquetadora (<see cref="CargaBalanca.ModeloPorNome"/>).</summary>
public enum ModeloBalanca
{
    Filizola,
    Toledo,
    Urano,
    UranoS,
    ToledoMgv5,
    ToledoMgv6,
    UranoUrf32,
    Ramuza,
    ToledoMgv5V1,
}
