using Pdv.Tef;

namespace Pdv.App;

/// <summary>
/// Resultado da operação administrativa de TEF aberta por cima da venda em
/// andamento. <see cref="Transacao"/> traz o retorno da transação;
/// <see cref="ImprimirDepois"/> indica se a impressão fica para quando a
/// janela fechar.
/// </summary>
public sealed record AdministrativoTefNoPdv(
    bool Aprovada,
    string Aviso,
    TransacaoTef Transacao,
    bool ImprimirDepois = true);
