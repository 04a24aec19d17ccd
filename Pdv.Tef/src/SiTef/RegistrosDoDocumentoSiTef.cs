namespace Pdv.Tef.SiTef;

/// <summary>
/// Os registros do cupom ALHEIOS contados após a transação (guia PL2, §4.1,
/// NCAMPOS): o que segura o 023 do desfazimento — §4.10, a transação no limbo
/// — é que no comprovante de OUTRA transação.
/// </summary>
public sealed record RegistrosDoDocumentoSiTef(
    int Esperadas,
    IReadOnlySet<string> DeOutros);
