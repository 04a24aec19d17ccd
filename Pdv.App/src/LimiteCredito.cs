/*
 * Checks whether a customer's credit balance covers an amount before an item is included. It first
 * probes connectivity and then asks a balance function, sorting the outcome into not consulted,
 * answered or ERP failed. When the balance is known, LiberarInclusaoAsync decides from it
 * directly; otherwise it asks the operator what to do. The static factories wire the probe and
 * balance functions to the ERP client and customer service.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using Avalonia.Controls;
using Pdv.App.Views;
using Pdv.Sync.Api;

namespace Pdv.App;

internal enum DesfechoLimiteCredito { NaoConsultou, Respondeu, ErpFalhou }

internal readonly record struct SaldoLimiteCredito(DesfechoLimiteCredito Desfecho, decimal Saldo)
{
	/// <summary>
	/// Also true for ErpFalhou, so a failed ERP call counts as a known balance of zero rather than
	/// sending the operator to the prompt.
	/// </summary>
	public bool Conhecido => Desfecho != DesfechoLimiteCredito.NaoConsultou;

	public bool PorFalha => Desfecho == DesfechoLimiteCredito.ErpFalhou;
}

internal sealed class ConsultaLimiteCredito
{
	private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

	private readonly Func<Task<bool>> _temInternet;
	private readonly Func<long, Task<decimal>> _saldo;

	public ConsultaLimiteCredito(Func<Task<bool>> temInternet, Func<long, Task<decimal>> saldo)
	{
		_temInternet = temInternet ?? throw new ArgumentNullException(nameof(temInternet));
		_saldo = saldo ?? throw new ArgumentNullException(nameof(saldo));
	}

	public static ConsultaLimiteCredito DoErp(ClienteApi api, ServicoCliente servico) =>
		new(InternetDoErp(api), SaldoDoErp(servico));

	public static Func<Task<bool>> InternetDoErp(ClienteApi api)
	{
		ArgumentNullException.ThrowIfNull(api);

		return async () =>
		{
			// Without a token or an available network, the ERP probe is skipped and the result is
			// false.
			var tem = !string.IsNullOrWhiteSpace(api.Token)
				&& NetworkInterface.GetIsNetworkAvailable();

			if (tem)
				tem = await api.SondarAsync(DateTime.Now);

			return tem;
		};
	}

	public static Func<long, Task<decimal>> SaldoDoErp(ServicoCliente servico)
	{
		ArgumentNullException.ThrowIfNull(servico);

		return async codigo => (await servico.SaldoCompletoAsync(codigo)).Credito;
	}

	public static string FraseSaldoInsuficiente(decimal saldo) =>
		"Saldo de crédito do cliente insuficiente, Saldo Atual: " + saldo.ToString("#,##0.00", PtBr);

	public async Task<bool> TemInternetAsync()
	{
		try
		{
			return await _temInternet();
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			return false;
		}
	}

	public async Task<SaldoLimiteCredito> ConsultarAsync(long codPessoa)
	{
		// A throwing connectivity probe yields false here, so it also ends as NaoConsultou.
		if (!await TemInternetAsync())
			return new SaldoLimiteCredito(DesfechoLimiteCredito.NaoConsultou, 0m);

		try
		{
			var saldo = await _saldo(codPessoa);
			return new SaldoLimiteCredito(DesfechoLimiteCredito.Respondeu, saldo);
		}
		catch (SessaoDoErpRecusadaException)
		{
			// A refused ERP session is handled like having no internet, so the operator is
			// prompted instead of being shown a zero balance.
			return new SaldoLimiteCredito(DesfechoLimiteCredito.NaoConsultou, 0m);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			return new SaldoLimiteCredito(DesfechoLimiteCredito.ErpFalhou, 0m);
		}
	}

	public async Task<bool> LiberarInclusaoAsync(
		long codPessoa,
		decimal valor,
		Func<string, Task> avisar,
		Func<Task<OpcaoLimiteCredito>> perguntar,
		Func<Task<bool>> pedirFiscal,
		Action<SaldoLimiteCredito>? consultou = null)
	{
		while (true)
		{
			var saldo = await ConsultarAsync(codPessoa);

			if (saldo.Conhecido)
			{
				consultou?.Invoke(saldo);

				// An equal balance is enough: a balance of 50 allows a value of 50. After
				// ErpFalhou the balance is 0, so any positive value is refused with the warning.
				if (saldo.Saldo >= valor)
					return true;

				await avisar(FraseSaldoInsuficiente(saldo.Saldo));
				return false;
			}

			// A choice other than Voltar or LiberarComFiscal loops and queries the balance again.
			var opcao = await perguntar();

			if (opcao == OpcaoLimiteCredito.Voltar)
				return false;

			if (opcao == OpcaoLimiteCredito.LiberarComFiscal)
				return await pedirFiscal();
		}
	}

	public static Func<Task<OpcaoLimiteCredito>> TelaDeLimite(Window dona) =>
		() => LimiteCreditoWindow.PerguntarAsync(dona);
}
