namespace Pdv.App.ViewModels;

/// <summary>Mapeamento do formato de ordem de serviço entre rótulo (tela/DAV) e nCod do EcfListaRelatorios.</summary>
/// <remarks>
/// Bobina é o código 0 no DAO ("Folha (0=bobina, 2=1/2 folha, 3=gero, 4=etiqueta, 5=folha)"). A4 em
/// foto/serviço é o mesmo código 5.
/// </remarks>
public static class FormatoDaOrdemServico
{
    /// <summary>Rótulo exibido na ação "Imprimir ordem…" e gravado ao baixar orçamento.</summary>
    public const string Bobina = "Bobina";
    /// <summary>
    /// A stored code 2 reads back as Folha but saves again as 5, so a half-sheet setting becomes A4
    /// after one round trip.
    /// </summary>
    public const string Folha = "Folha";

    /// <summary>Dica da aba "Ordem" do card Configurações.</summary>
    public const string Dica = "Folha = meia folha no genérico; A4 no celular, na informática e na oficina";

    /// <summary>Rótulos que aparecem na combo de "Formato da ordem" do card Configurações da oficina.</summary>
    public static readonly string[] Rotulos = { Bobina, Folha };

    /// <summary>Código nCod por rótulo. Rótulo vazio/desconhecido cai em 0 (bobina).</summary>
    public static int Codigo(string? rotulo) => rotulo?.Trim() == Folha ? 5 : 0;

    /// <summary>Rótulo de volta a partir do código nCod. 2 e 5 mostram Folha.</summary>
    public static string Rotulo(int codigo) => codigo is 2 or 5 ? Folha : Bobina;
}

/// <summary>Mapeamento do formato do card de orçamento/renegociação entre rótulo (padrão DAV) e nCod do EcfListaRelatorios.</summary>
public static class FormatoDePapel
{
    /// <summary>
    /// Code 0 is also the fallback for blank or unknown labels, so an unrecognised label saves the
    /// same as Bobina.
    /// </summary>
    public const string Bobina = "Bobina";
    public const string MeiaFolha = "A4 meia folha";
    public const string Folha = "A4";

    /// <summary>
    /// Labels must match the switch exactly after trimming; any other text, including a change in
    /// case, saves as 0.
    /// </summary>
    public static readonly string[] Rotulos = { Bobina, MeiaFolha, Folha };

    /// <summary>Código nCod por rótulo: meia folha é 2, A4 é 5; vazio/desconhecido cai em 0 (bobina).</summary>
    public static int Codigo(string? rotulo) => rotulo?.Trim() switch
    {
        MeiaFolha => 2,
        Folha => 5,
        _ => 0
    };

    /// <summary>Rótulo de volta a partir do código nCod.</summary>
    public static string Rotulo(int codigo) => codigo switch
    {
        2 => MeiaFolha,
        5 => Folha,
        _ => Bobina
    };
}
