namespace Pdv.Nucleo.Atalhos;

/// <summary>
/// Tudo o que o despacho de uma tecla precisa saber sobre a tela no momento em
/// que ela e apertada, sem depender de janela.
/// </summary>
public readonly record struct EstadoTela(
    ContextoTela Contexto,
    int RamoAtividade = 0,
    bool TemItensNaVenda = false,
    bool GridProdutosFocado = false);
