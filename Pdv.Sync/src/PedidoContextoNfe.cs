using System.Collections.Generic;

namespace Pdv.Sync.Api
{
    /// <summary>
    /// Dados extraídos do pedido para consultar o ERP antes de montar a NFC-e.
    /// </summary>
    /// <param name="IdCliente">
    /// Cliente do pedido.
    /// </param>
    /// <param name="CodImpostos">
    /// Códigos de imposto dos itens do pedido.
    /// </param>
    /// <param name="Ncms">
    /// NCMs dos itens do pedido.
    /// </param>
    /// <param name="UfDestino">
    /// UF de destino da operação.
    /// </param>
    public sealed record PedidoContextoNfe(
        long IdCliente,
        IReadOnlyList<long> CodImpostos,
        IReadOnlyList<string> Ncms,
        string UfDestino);
}
