/*
 * Describes the fields a payment-terminal (TEF) prompt asks for, and turns operator input into the
 * text sent back. A mask uses '@' for each input slot; MascaraDeDigitacao turns these into '*',
 * which is the form AplicarMascara and RemoverMascara expect. Tamanhos works out length bounds
 * from the mask, and Filtrar keeps only the characters the entry type allows. ConferirTamanho then
 * checks the result. Amounts are kept as whole cents: FormatarMoeda builds the on-screen text, and
 * RespostaMoeda builds the reply string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Pdv.Tef;

public sealed record DefinicaoCampoTef
{
	public string Titulo
	{
		get;
		init;
	} = "";

	public string Mascara
	{
		get;
		init;
	} = "";

	public TipoEntradaCampoTef Tipo
	{
		get;
		init;
	} = TipoEntradaCampoTef.Livre;

	public int TamanhoMinimo
	{
		get;
		init;
	}

	public int TamanhoMaximo
	{
		get;
		init;
	}

	public bool Ocultar
	{
		get;
		init;
	}

	public string ValorInicial
	{
		get;
		init;
	} = "";

	/// <summary>
	/// A mask that contains either "R$" or "@,@@" marks the field as currency.
	/// </summary>
	public bool Moeda => CampoTef.EhMoeda(Mascara);
}

public static class CampoTef
{
	private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

	public static bool EhMoeda(string mascara)
	{
		if (!(mascara ?? "").Contains("R$", StringComparison.Ordinal))
		{
			return (mascara ?? "").Contains("@,@@", StringComparison.Ordinal);
		}
		return true;
	}

	public static string MascaraDeDigitacao(string mascara)
	{
		return (mascara ?? "").Replace('@', '*');
	}

	public static (int Minimo, int Maximo) Tamanhos(DefinicaoCampoTef campo)
	{
		ArgumentNullException.ThrowIfNull(campo, "campo");
		int minimo = Math.Max(0, campo.TamanhoMinimo);
		int maximo = Math.Max(0, campo.TamanhoMaximo);
		string mascara = MascaraDeDigitacao(campo.Mascara);
		// Currency masks are skipped, so their unset bounds stay 0. A 0 bound means no limit in
		// ConferirTamanho.
		if (!campo.Moeda && mascara.Length > 0)
		{
			// Example: for "@@/@@" with both bounds unset, there are 4 slots, so minimum and
			// maximum both become 4.
			int posicoes = mascara.Count((char c) => c == '*');
			if (maximo == 0)
			{
				maximo = posicoes;
			}
			if (minimo == 0)
			{
				minimo = posicoes;
			}
		}
		return (Minimo: minimo, Maximo: maximo);
	}

	public static string FormatarMoeda(long centavos)
	{
		// For example, 123456 becomes "R$ 1.234,56", using pt-BR grouping and decimal separators.
		return "R$ " + (centavos / 100m).ToString("#,##0.00", PtBr);
	}

	public static string RespostaMoeda(long centavos)
	{
		// The decimal point is removed and the result keeps at least three digits: 1234 becomes
		// "1234" and 5 becomes "005".
		return (centavos / 100m).ToString("0.00", CultureInfo.InvariantCulture).Replace(".", "", StringComparison.Ordinal);
	}

	public static string Filtrar(string texto, TipoEntradaCampoTef tipo)
	{
		if (string.IsNullOrEmpty(texto))
		{
			return "";
		}
		StringBuilder saida = new StringBuilder(texto.Length);
		for (int i = 0; i < texto.Length; i++)
		{
			char c = texto[i];
			switch (tipo)
			{
			case TipoEntradaCampoTef.Numerico:
				if (!char.IsAsciiDigit(c))
				{
					continue;
				}
				saida.Append(c);
				continue;
			case TipoEntradaCampoTef.Alfabetico:
				if (!char.IsLetter(c))
				{
					continue;
				}
				saida.Append(char.ToUpperInvariant(c));
				continue;
			case TipoEntradaCampoTef.AlfaNumerico:
				if (char.IsAsciiDigit(c))
				{
					saida.Append(c);
					continue;
				}
				if (!char.IsLetter(c))
				{
					continue;
				}
				saida.Append(char.ToUpperInvariant(c));
				continue;
			}
			// Reached only for Livre, SomenteLeitura or any other type; the character is kept
			// unchanged.
			saida.Append(c);
		}
		return saida.ToString();
	}

	public static string AplicarMascara(string digitado, string mascaraDeDigitacao)
	{
		string digitos = (digitado ?? "").Trim();
		string mascara = mascaraDeDigitacao ?? "";
		StringBuilder saida = new StringBuilder();
		int posDigito = 0;
		int posMascara = 0;
		while (posMascara < mascara.Length && posDigito < digitos.Length)
		{
			if (mascara[posMascara] == '*')
			{
				saida.Append(digitos[posDigito++]);
			}
			else
			{
				saida.Append(mascara[posMascara]);
			}
			posMascara++;
		}
		return saida.ToString();
	}

	public static string RemoverMascara(string texto, string mascaraDeDigitacao)
	{
		string mascarado = (texto ?? "").Trim();
		string mascara = mascaraDeDigitacao ?? "";
		StringBuilder saida = new StringBuilder();
		int tamanho = Math.Min(mascara.Length, mascarado.Length);
		for (int i = 0; i < tamanho; i++)
		{
			// A character is kept if it sits under a '*' slot, or if it differs from the mask
			// literal at that position. For example, "12/34" gives "1234". Text beyond the mask
			// length is dropped.
			if (mascara[i] == '*' || mascara[i] != mascarado[i])
			{
				saida.Append(mascarado[i]);
			}
		}
		return saida.ToString();
	}

	public static string ConferirTamanho(string resposta, int minimo, int maximo)
	{
		int length = (resposta ?? "").Length;
		// An empty string means the reply passed. The minimum is checked first, and a bound of 0
		// or less turns that check off.
		if (minimo > 0 && length < minimo)
		{
			return "O tamanho mínimo para este campo é: " + minimo.ToString(CultureInfo.InvariantCulture);
		}
		if (maximo > 0 && length > maximo)
		{
			return "O tamanho máximo para este campo é: " + maximo.ToString(CultureInfo.InvariantCulture);
		}
		return "";
	}

	public static TipoEntradaCampoTef TipoDoCodigo(byte codigo)
	{
		return codigo switch
		{
			0 => TipoEntradaCampoTef.SomenteLeitura, 
			1 => TipoEntradaCampoTef.Numerico, 
			2 => TipoEntradaCampoTef.Alfabetico, 
			3 => TipoEntradaCampoTef.AlfaNumerico, 
			_ => TipoEntradaCampoTef.Livre, 
		};
	}
}
