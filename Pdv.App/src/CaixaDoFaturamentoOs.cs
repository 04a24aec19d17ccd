using System;
using System.Threading.Tasks;
using Pdv.Nucleo;

namespace Pdv.App;

/// <summary>
/// Comportamento do caixa durante um faturamento de O.S.:
/// trava de movimento ao abrir (<see cref="BloquearVenda"/> / <see cref="MotivoDoBloqueio"/>) e
/// reativação ao fim (<see cref="FinalizacaoFechou"/>, chamado ao fechar a finalização).
/// </summary>
public sealed record CaixaDoFaturamentoOs(
    Action<string> BloquearVenda,
    Func<string> MotivoDoBloqueio,
    Func<bool, Task> FinalizacaoFechou);
