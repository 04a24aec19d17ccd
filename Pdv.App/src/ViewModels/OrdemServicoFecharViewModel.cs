/*
 * Pure rules for spreading a service-order discount or surcharge. Lido maps a stored integer to a
 * RateioOs. Recebe tells whether an item takes part in that split. Validar checks the requested
 * amounts against the sums held in BasesRateioOs and returns an error message, or null when they
 * can be applied. PercentualDoDesconto turns the discount into a percentage of the chosen base.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Pdv.Dados;
using Pdv.Dados.Repositorios;

namespace Pdv.App.ViewModels;

/// <summary>Guarda pura do rateio da O.S. (sem E/S).</summary>
public static class RateioDaOrdemServico
{
    public const string MsgSemItens = "Obrigatorio ter ao menos um item inserido para poder dar desconto / acréscimo!";
    public const string MsgSemProduto = "Nao existe item do tipo PRODUTO inserido para ratear o Desconto/Acréscimo!";
    public const string MsgSemServico = "Nao existe item do tipo SERVIÇO inserido para ratear o Desconto/Acréscimo!";
    public const string MsgDescontoProdutos = "Valor do desconto maior ou igual da soma dos produtos!";
    public const string MsgDescontoServicos = "Valor do desconto maior ou igual da soma dos SERVIÇOS!";
    public const string MsgAcrescimoBase = "Valor do acréscimo maior ou igual da soma dos produtos!";
    public const string MsgLiquido = "Valor Liquido deve ser maior que 0.";

    /// <summary>
    /// 1 maps to Produtos and 2 to Servicos; any other value, including 0 or negatives, falls back
    /// to TotalGeral.
    /// </summary>
    public static RateioOs Lido(int valor) => valor switch
    {
        1 => RateioOs.Produtos,
        2 => RateioOs.Servicos,
        _ => RateioOs.TotalGeral,
    };

    /// <summary>Um item entra no cálculo ou não.</summary>
    public static bool Recebe(RateioOs rateio, bool ehServico) => rateio switch
    {
        RateioOs.Produtos => !ehServico,
        RateioOs.Servicos => ehServico,
        _ => true,
    };

    /// <summary>
    /// Valida o rateio pedido contra as somas da O.S.. <c>null</c> = pode aplicar.
    /// </summary>
    public static string? Validar(BasesRateioOs bases, RateioOs rateio, decimal desconto, decimal acrescimo)
    {
        ArgumentNullException.ThrowIfNull(bases);
        decimal @base = bases.Base(rateio);
        // Empty-base cases come first, so a zero or negative base reports the missing item type
        // before any discount comparison. TotalGeral has no case here and only meets the net check
        // below.
        switch (rateio)
        {
            case RateioOs.Produtos when @base <= 0:
                return MsgSemProduto;
            case RateioOs.Servicos when @base <= 0:
                return MsgSemServico;
            case RateioOs.Produtos when desconto >= @base:
                return MsgDescontoProdutos;
            case RateioOs.Servicos when desconto >= @base:
                return MsgDescontoServicos;
        }
        // A surcharge equal to or above the base is rejected for both the product and the service
        // split. Both cases return the same message.
        if ((rateio == RateioOs.Produtos || rateio == RateioOs.Servicos) && acrescimo >= @base)
        {
            return MsgAcrescimoBase;
        }
        // Net amount check for every split. For example, base 100, discount 30 and surcharge 10
        // give 80 and pass. A TotalGeral base of 50 with a discount of 60 gives -10 and fails.
        if (@base - desconto + acrescimo <= 0)
        {
            return MsgLiquido;
        }
        return null;
    }

    /// <summary>Percentual do desconto sobre a base do rateio.</summary>
    public static decimal PercentualDoDesconto(decimal desconto, decimal baseDoRateio) =>
        baseDoRateio > 0 ? desconto / baseDoRateio * 100 : 100;
}

/// <summary>Bases do rateio.</summary>
public sealed record BasesRateioOs(decimal TotalProdutos, decimal TotalServicos, decimal TotalGeral)
{
    /// <summary>
    /// Every value other than Produtos or Servicos returns TotalGeral, the same fallback Lido uses.
    /// </summary>
    public decimal Base(RateioOs rateio) => rateio switch
    {
        RateioOs.Produtos => TotalProdutos,
        RateioOs.Servicos => TotalServicos,
        _ => TotalGeral,
    };
}
