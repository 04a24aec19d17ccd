namespace Pdv.Fiscal.Nfe;

/// <summary>Endereços dos serviços da NF-e (modelo 55) por UF e ambiente.</summary>
public static class EnderecosSefazNfe
{
    /// <summary>O NFeAutorizacao4 da UF; InvalidOperationException para uma UF sem autorizador conhecido.</summary>
    public static string Autorizacao(string uf, int tpAmb) =>
        EnderecosSefaz.Servico(ModeloFiscal.Nfe, uf, tpAmb, ServicoSefaz.NFeAutorizacao4);
}
