using System;

namespace Pdv.App.ViewModels;

/// <summary>
/// Impressora a que uma rotina manda a impressão: 1, 2 ou 3, ou <see cref="Todas"/> (0).
/// </summary>
public static class ImpressoraDaRotina
{
    /// <summary>
    /// Stored as code 0; Codigo also maps any unknown label to 0.
    /// </summary>
    public const string Todas = "Todas";

    /// <summary>Lista para o combo de cada rotina.</summary>
    public static readonly string[] Rotulos = [Todas, "Impressora 1", "Impressora 2", "Impressora 3"];

    /// <summary>0 com "Todas" ou texto fora da lista, senão 1, 2 ou 3.</summary>
    public static int Codigo(string? rotulo) => rotulo?.Trim() switch
    {
        "Impressora 1" => 1,
        "Impressora 2" => 2,
        "Impressora 3" => 3,
        _ => 0,
    };

    /// <summary>
    /// Any code other than 1 to 3, including negative ones, shows as Todas, so a round trip turns
    /// it into 0.
    /// </summary>
    public static string Rotulo(int codigo) => codigo switch
    {
        1 => "Impressora 1",
        2 => "Impressora 2",
        3 => "Impressora 3",
        _ => Todas,
    };
}

/// <summary>
/// Resultado da rotina Tabela de Preço: trocados, sem preço, fora da tabela e zerados.
/// </summary>
public sealed record ResultadoTabelaPreco(int Trocados, int SemPreco, int ForaDaTabela, int Zerados);
