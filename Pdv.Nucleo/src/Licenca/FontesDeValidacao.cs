namespace Pdv.Nucleo.Licenca;

/// <summary>Contagens de <see cref="GravacaoMarcadores.Fontes"/>: nenhuma ou todas as 3 fontes gravaram.</summary>
public static class FontesDeValidacao
{
    public const int Nenhuma = 0;
    public const int Todas = 3;
}
