using Avalonia.Controls;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>
/// O que a Tela TEF precisa do caixa para funcionar sozinha: de que fiscais o
/// crédito pendente vem, e como perguntar se a venda exige o Cartão Fiscal para
/// liberar o crédito (sai da Configuração de Venda do PDV, não da sessão do Erp).
/// </summary>
public sealed record ContextoTelaTef(
	FiscalCaixaRepositorio? Fiscais,
	Func<Task<bool>> LerPorCartaoAsync,
	Func<Window, string, string, Action<string>, Task<bool>> ImprimirViaAsync)
{
	/// <summary>
	/// O contexto do caixa de verdade: os fiscais do que está preso e a Tela usando a mesma
	/// <see cref="ImpressaoComprovanteTef.ImprimirViaAgoraAsync"/> das telas de venda.
	/// </summary>
	public static ContextoTelaTef DoCaixa(
		FabricaConexao fabrica,
		int codEmpresa,
		int codLoja,
		int numCaixa)
	{
		// Fails here instead of later, inside the lambdas that capture fabrica.
		ArgumentNullException.ThrowIfNull(fabrica);

		return new(
			new FiscalCaixaRepositorio(fabrica, codEmpresa, codLoja),
			() => PorCartaoAsync(fabrica, codEmpresa, codLoja, numCaixa),
			(janela, titulo, via, avisarErro) => ImpressaoComprovanteTef.ImprimirViaAgoraAsync(
				janela,
				fabrica,
				codEmpresa,
				codLoja,
				numCaixa,
				titulo,
				via,
				avisarErro));
	}

	/// <summary>
	/// Se a venda exige Cartão Fiscal para liberar o crédito. A Tela não conversa com o Erp e
	/// não tem a sessão do operador dele: lê a Configuração de Venda e, se a leitura falhar, não exige.
	/// </summary>
	private static async Task<bool> PorCartaoAsync(
		FabricaConexao fabrica,
		int codEmpresa,
		int codLoja,
		int numCaixa)
	{
		try
		{
			// Builds and loads the configuration on every call, so each question sees the current
			// setting rather than one cached when the context was built.
			var configuracao = await new ConfiguracaoVendaRepositorio(fabrica, codEmpresa, codLoja, numCaixa)
				.CarregarAsync();

			return configuracao.FlgExigeCartaoFiscal;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// Any read failure, including a database error, counts as not requiring the fiscal
			// card, so the credit is never blocked for lack of configuration. OutOfMemoryException
			// still propagates.
			return false;
		}
	}
}
