namespace Pdv.Sync.Api;

/// <summary>
/// O que a API devolveu numa chamada: código HTTP e corpo cru. <c>Status == 0</c> quer dizer
/// que nem chegou a haver resposta (exceção de rede) e o texto está em <c>Erro</c>.
/// </summary>
/// <remarks>
/// O corpo fica cru de propósito: quem chama é que entende o formato (cada API tem um), e
/// este tipo não amarra a um contrato que pode mudar do lado delas.
/// </remarks>
public readonly record struct RespostaApi(int Status, string Corpo, string Erro = "")
{
	/// <summary>2xx: a API aceitou a chamada.</summary>
	public bool Ok => Status is >= 200 and < 300;

	/// <summary>401/403: a sessão expirou (ou a API não deixa este usuário).</summary>
	public bool NaoAutorizado => Status is 401 or 403;

	/// <summary>0 = nem chegou a haver resposta: rede caída, DNS, timeout.</summary>
	public bool SemResposta => Status == 0;
}
