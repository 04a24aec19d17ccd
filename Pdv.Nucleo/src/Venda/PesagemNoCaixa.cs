using System;

namespace Pdv.Nucleo.Venda;

// Pesagem do produto pela balança na venda no caixa. Precisa da balança nesta máquina e do
// produto pesado, com FLG_ENVIA_BALANCA e que não seja kit.
public static class PesagemNoCaixa
{
    // Texto mostrado ao operador no caso do peso zero.
    public const string ColoqueOProduto = "Coloque o produto na balan\u00e7a";

    // Só pesa quando o código digitado é mais curto que um código de barras (13 dígitos).
    public static bool DevePesar(
        bool balancaNoCaixa,
        ProdutoParaVenda produto,
        string codigoDigitado)
    {
        ArgumentNullException.ThrowIfNull(produto);

        // A null code counts as empty, so it is shorter than 13 and weighing proceeds.
        return balancaNoCaixa
            && produto.FlgEnviaBalanca
            && produto.EhPesado
            && !produto.FlgKit
            && (codigoDigitado ?? "").Trim().Length < 13;
    }

    // Sem informação da balança no caixa, assume que ela existe.
    public static bool RecusaNoBoot(bool? balancaNoCaixa, ProdutoParaVenda produto, string codigoDigitado) =>
        DevePesar(balancaNoCaixa ?? true, produto, codigoDigitado);

    // Peso positivo vira quantidade de 3 casas; zero e os códigos reservados (negativos) viram o
    // motivo da falha.
    public static ResultadoPesagem Avaliar(decimal pesoLido)
    {
        if (pesoLido > 0m)
        {
            // The weight is rounded before the positive check, so 0.0004 becomes 0.000 and reports
            // the "place the product" message.
            decimal qtd = Math.Round(pesoLido, 3, MidpointRounding.AwayFromZero);

            return qtd > 0m ? ResultadoPesagem.Peso(qtd) : ResultadoPesagem.Falha(ColoqueOProduto);
        }

        // Any negative code not listed here is reported as negative weight.
        string motivo = pesoLido switch
        {
            0m => ColoqueOProduto,
            -1m => "Peso instável",
            -2m => "Peso negativo",
            -9m => "Balança desconectada",
            -10m => "Sobrepeso",
            -11m => "Balança ainda não está pronta para pesar",
            -12m => "Erro de calibração da balança",
            _ => "Peso negativo"
        };

        return ResultadoPesagem.Falha(motivo);
    }
}
