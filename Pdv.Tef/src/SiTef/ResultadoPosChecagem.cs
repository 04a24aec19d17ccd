namespace Pdv.Tef.SiTef;

/// <summary>O que o passo 7 de cada caminho devolve: como o documento ficou no fim.</summary>
public sealed record ResultadoPosChecagem(
    DesfechoPosChecagem Desfecho,
    IReadOnlyList<string> Desfeitos,
    string Motivo);
