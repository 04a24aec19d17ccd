using System;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Item recebido do proprietário do orçamento para salvar (criar ou atualizar).
/// Porta de <c>SalvarOrcamento.ItemOrcamento</c> do Delphi.
///
/// <para><b>CodItem = 0</b> → item novo (o serviço gera CodItem via
/// <c>GENERATOR fci_itaorc</c>). <b>CodItem &gt; 0</b> → reusa ou atualiza a
/// linha existente (identifica por CodItem, não por CodPlu — mesmo doc pode
/// conter 2 linhas do mesmo produto quando a 2ª foi transformada).</para>
///
/// <para><b>CodItemErp</b> é o pedido_venda.cod_item do ERP original
/// (rastreabilidade). Em edições, APENAS CodItemErp == 0 é o discriminador fiável
/// de item novo (CodItem=0 com item já gravado causava COD_ITEMERP=0 e CFA0002
/// na cascata tabpre). 0 em edições → preserva o valor atual (nunca sobrescreve
/// com 0). Em item novo sem origem ERP, fica 0.</para>
///
/// <para><b>Transformado</b> = true marca linhas criadas por "Transformar Pedido em
/// Venda" — essas NÃO devem sofrer parceiro/ApurarLucro/recálculos no
/// descarregamento.</para>
/// </summary>
public sealed record ItemOrcamento(
    long CodPlu,
    string CodInterno,
    string CodEan,
    string Descricao,
    string Unidade,
    string? Marca,
    decimal Qtd,
    decimal ValUnitarioBruto,
    decimal ValDescontoItem,
    decimal ValDescontoVenda,
    decimal ValAcrescimoVenda,
    decimal ValCusto,
    long CodImposto,
    long CodNcm,
    string? Ncm,
    long CodCest,
    string? Cest,
    bool FlgDescricaoAdicional,
    long CodItemErp = 0,
    long CodItem = 0,
    bool Transformado = false,
    string? StatusCondicional = "",
    decimal QtdDevolvida = 0m,
    DateTime? DtaDevolucao = null)
{
    /// <summary>Qtd NÃO devolvida (a vender agora).</summary>
    public decimal Saldo => Qtd - QtdDevolvida;

    /// <summary>Preço unitário efetivo gravado no banco (arredonda 2 casas).</summary>
    public decimal ValUnitarioLiquido =>
        RoundAbnt.Arredondar(ValUnitarioBruto - ValDescontoItem , 2);

    /// <summary>Espelho de CalcularValorTotalItemOrcamento (Delphi SalvarOrcamento.pas:273)</summary>
    public decimal Subtotal => RoundAbnt.Arredondar(Saldo * ValUnitarioLiquido, 2);

    /// <summary>Espelho de CalcularValorTotalItemOrcamento (Delphi SalvarOrcamento.pas:275)</summary>
    public decimal Total => RoundAbnt.Arredondar(Subtotal - ValDescontoVenda + ValAcrescimoVenda, 2);
}
