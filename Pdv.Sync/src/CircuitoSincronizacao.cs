namespace Pdv.Sync.Api;

/// <summary>Por que a sincronização não roda agora; Nenhum é o mesmo que Liberado.</summary>
public enum MotivoBloqueio { Liberado, VendaEmAndamento, ForaDaTelaPrincipal, EmCooldown, Nenhum = Liberado }

/// <summary>
/// Decide se o programa pode ir falar com a retaguarda agora, e por quanto tempo segura a
/// bronca depois de uma falha de comunicação.
/// </summary>
/// <remarks>
/// Sucesso zera o cooldown na hora; só uma falha de comunicação o arma, por alguns minutos.
/// </remarks>
public sealed class CircuitoSincronizacao
{
	private readonly TimeSpan _cooldown;
	private DateTime? _liberadoA;
	private readonly int _limiteBloqueios;
	private int _bloqueiosSeguidos;

	/// <param name="limiteBloqueiosConsecutivos">
	/// Quantas avaliações seguidas a venda em andamento ou a tela fora da principal seguram; a
	/// seguinte libera. Zero: seguram sempre. O cooldown nunca é furado.
	/// </param>
	public CircuitoSincronizacao(int cooldownMinutos = 10, int limiteBloqueiosConsecutivos = 0)
	{
		_limiteBloqueios = limiteBloqueiosConsecutivos;
		// Zero or negative falls back to 10 minutes instead of a cooldown that never holds.
		_cooldown = TimeSpan.FromMinutes(cooldownMinutos <= 0 ? 10 : cooldownMinutos);
	}

	/// <summary>Sem valor = pronto de imediato (nunca falhou, ou a última tentativa deu certo).</summary>
	public DateTime? LiberadoA => _liberadoA;

	/// <summary>Em cooldown até o instante de liberação, sem incluí-lo.</summary>
	public bool EmCooldown(DateTime agora) => _liberadoA is { } liberado && agora < liberado;

	/// <summary>A prioridade: venda em andamento, depois tela fora da principal, depois cooldown.</summary>
	public MotivoBloqueio Avaliar(DateTime agora, bool temVendaEmAndamento, bool naTelaPrincipal)
	{
		// The order sets the reason reported: a sale in progress outranks the other two even when
		// they also apply.
		if ((temVendaEmAndamento || !naTelaPrincipal) && (_limiteBloqueios <= 0 || ++_bloqueiosSeguidos <= _limiteBloqueios))
			return temVendaEmAndamento ? MotivoBloqueio.VendaEmAndamento : MotivoBloqueio.ForaDaTelaPrincipal;
		if (EmCooldown(agora)) return MotivoBloqueio.EmCooldown;
		_bloqueiosSeguidos = 0;
		return MotivoBloqueio.Liberado;
	}

	/// <summary>Só pode quando nada bloqueia.</summary>
	public bool PodeSincronizar(DateTime agora, bool temVendaEmAndamento, bool naTelaPrincipal) =>
		Avaliar(agora, temVendaEmAndamento, naTelaPrincipal) == MotivoBloqueio.Liberado;

	public void RegistrarSucesso() => _liberadoA = null;

	/// <summary>
	/// Each new failure pushes the release out from the given instant; failing at 14:00 with the
	/// default cooldown releases at 14:10, and EmCooldown is false at exactly 14:10.
	/// </summary>
	public void RegistrarFalhaDeComunicacao(DateTime agora) => _liberadoA = agora + _cooldown;
}
