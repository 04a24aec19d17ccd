using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>
/// Uma devolução que já foi gravada, com o aviso que só faz sentido depois de gravar.
/// </summary>
public sealed record ResultadoTrocaConcluida(TrocaRegistrada Registro, string AvisoPosCommit = "");
