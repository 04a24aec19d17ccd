namespace Pdv.App.ViewModels
{
    /// <summary>Um dia ou um mes pronto para desenhar: rotulo do eixo + uma pilha por serie.</summary>
    public sealed record MesDoGrafico(string Rotulo, string ValorTexto, string ValorCurto, string Dica, double Vendas, double Cancelamentos, double Descontos);
}
