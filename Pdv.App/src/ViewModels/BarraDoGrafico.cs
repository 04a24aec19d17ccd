namespace Pdv.App.ViewModels
{
    /// <summary>Barra do grafico de pagamentos de hoje. <see cref="Proporcao"/> e a altura da parte
    /// colorida dentro da coluna, de 0 a 1 (o resto da coluna fica transparente); o texto e <see cref="RotuloCurto"/>.</summary>
    public sealed record BarraDoGrafico(string Rotulo, string RotuloCurto, string Dica, double Proporcao);
}
