using Pdv.Fiscal.Nfe;

namespace Pdv.App;

/// <summary>
/// Delegate de conciliação de NF-e junto à SEFAZ, ou o motivo pelo qual ela não está disponível.
/// Libera o recurso associado ao ser descartado.
/// </summary>
internal sealed class SefazDaConciliacaoNfe : IDisposable
{
    /// <summary>
    /// Owned by this instance and disposed with it; null when nothing needs releasing.
    /// </summary>
    private readonly IDisposable? _recurso;

    private SefazDaConciliacaoNfe(
        Func<TentativaNfe, IReadOnlyList<TentativaNfe>, CancellationToken, Task<NfeResultado>>? conciliar,
        string motivo,
        IDisposable? recurso)
    {
        Conciliar = conciliar;
        Motivo = motivo;
        _recurso = recurso;
    }

    /// <summary>
    /// Delegate que consulta a SEFAZ para uma tentativa e as demais pendentes.
    /// Null quando a conciliação está indisponível.
    /// </summary>
    public Func<TentativaNfe, IReadOnlyList<TentativaNfe>, CancellationToken, Task<NfeResultado>>? Conciliar { get; }

    /// <summary>Mensagem mostrada ao operador quando não há delegate utilizável.</summary>
    public string Motivo { get; }

    public static SefazDaConciliacaoNfe Disponivel(
        Func<TentativaNfe, IReadOnlyList<TentativaNfe>, CancellationToken, Task<NfeResultado>> conciliar,
        IDisposable? recurso = null)
        => new(conciliar ?? throw new ArgumentNullException(nameof(conciliar)), "", recurso);

    public static SefazDaConciliacaoNfe Indisponivel(string motivo)
        => new(null, string.IsNullOrWhiteSpace(motivo) ? "Conecte a internet e reinicie o PDV." : motivo.Trim(), null);

    public void Dispose() => _recurso?.Dispose();
}
