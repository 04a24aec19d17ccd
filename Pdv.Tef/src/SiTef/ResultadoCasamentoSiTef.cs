namespace Pdv.Tef.SiTef;

/// <summary>
/// Onde o casamento do caminho mais lento parou — para o resumo do
/// diagnóstico dizer o que SE CONFIRMOU contra a tentativa original, não só o
/// desenho do caminho. <paramref name="NumeroPagamento"/> viaja junto quando
/// algum passo confirmou o documento pelo número dele (o <c>com004</c> ou o
/// <c>ConsultaMensagemGP</c>), e é planta para o estorno nominal do passo 7.
/// </summary>
public sealed record ResultadoCasamentoSiTef(
    CasamentoPagamentoSiTef Casamento,
    string NumeroPagamento);
