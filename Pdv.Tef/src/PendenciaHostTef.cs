namespace Pdv.Tef;

/// <summary>
/// A venda que a rede autorizou no host mas o equipamento deixou ficar pendente.
/// Convém desfazer — senão o cliente fica com o valor bloqueado. O texto da
/// pendência dizia onde o host aguarda: <c>ReqNum</c> a PayGo e a e.Rede, e
/// <c>LocRef</c>/<c>ExtRef</c>/<c>VirtMerch</c> (npos.h) na Fiserv. A baixa resolve
/// pela <c>ReqNum</c>, o desfazimento pela <c>LocRef</c>.
/// </summary>
public sealed record PendenciaHostTef(
    string ReqNum, string LocRef, string ExtRef, string VirtMerch, string AuthSyst)
{
    /// <summary>A rede do host e o NSU — para o operador saber qual venda está.</summary>
    public string Descricao()
        => (AuthSyst.Trim().Length > 0 ? AuthSyst.Trim() : "rede não informada")
           + (ExtRef.Trim().Length > 0 ? ", NSU " + ExtRef.Trim() : "");
}
