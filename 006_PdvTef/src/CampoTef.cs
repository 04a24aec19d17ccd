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
		// '@' placeholders become '*', the only placeholder the masking methods recognise.
		return (mascara ?? "").Replace('@', '*');
	}

	public static (int Minimo, int Maximo) Tamanhos(DefinicaoCampoTef campo)
	{
		ArgumentNullException.ThrowIfNull(campo, "campo");
		int num = Math.Max(0, campo.TamanhoMinimo);
		int num2 = Math.Max(0, campo.TamanhoMaximo);
		string text = MascaraDeDigitacao(campo.Mascara);
		// Currency masks keep the given limits. Otherwise a limit of zero or less falls back to
		// the placeholder count: "@@/@@" gives 4 and 4.
		if (!campo.Moeda && text.Length > 0)
		{
			int num3 = text.Count((char c) => c == '*');
			if (num2 == 0)
			{
				num2 = num3;
			}
			if (num == 0)
			{
				num = num3;
			}
		}
		return (Minimo: num, Maximo: num2);
	}

	public static string FormatarMoeda(long centavos)
	{
		// 123456 centavos gives "R$ 1.234,56".
		return "R$ " + ((decimal)centavos / 100m).ToString("#,##0.00", PtBr);
	}

	public static string RespostaMoeda(long centavos)
	{
		// Digits only, with at least three: 5 centavos gives "005", 1234 gives "1234".
		return ((decimal)centavos / 100m).ToString("0.00", CultureInfo.InvariantCulture).Replace(".", "", StringComparison.Ordinal);
	}

	public static string Filtrar(string texto, TipoEntradaCampoTef tipo)
	{
		if (string.IsNullOrEmpty(texto))
		{
			return "";
		}
		StringBuilder stringBuilder = new StringBuilder(texto.Length);
		string text = texto;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			switch (tipo)
			{
			case TipoEntradaCampoTef.Numerico:
				if (!char.IsAsciiDigit(c))
				{
					continue;
				}
				stringBuilder.Append(c);
				continue;
			case TipoEntradaCampoTef.Alfabetico:
				if (!char.IsLetter(c))
				{
					continue;
				}
				stringBuilder.Append(char.ToUpperInvariant(c));
				continue;
			case TipoEntradaCampoTef.AlfaNumerico:
				if (char.IsAsciiDigit(c))
				{
					stringBuilder.Append(c);
					continue;
				}
				if (!char.IsLetter(c))
				{
					continue;
				}
				stringBuilder.Append(char.ToUpperInvariant(c));
				continue;
			}
			// Read-only and free fields pass every character through unchanged.
			stringBuilder.Append(c);
		}
		return stringBuilder.ToString();
	}

	public static string AplicarMascara(string digitado, string mascaraDeDigitacao)
	{
		string text = (digitado ?? "").Trim();
		string text2 = mascaraDeDigitacao ?? "";
		StringBuilder stringBuilder = new StringBuilder();
		int num = 0;
		int num2 = 0;
		while (num2 < text2.Length && num < text.Length)
		{
			if (text2[num2] == '*')
			{
				stringBuilder.Append(text[num++]);
			}
			else
			{
				stringBuilder.Append(text2[num2]);
			}
			num2++;
		}
		return stringBuilder.ToString();
	}

	public static string RemoverMascara(string texto, string mascaraDeDigitacao)
	{
		string text = (texto ?? "").Trim();
		string text2 = mascaraDeDigitacao ?? "";
		StringBuilder stringBuilder = new StringBuilder();
		int num = Math.Min(text2.Length, text.Length);
		for (int i = 0; i < num; i++)
		{
			if (text2[i] == '*' || text2[i] != text[i])
			{
				stringBuilder.Append(text[i]);
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Returns an empty string when the length is acceptable; a limit of zero or less is not
	/// checked.
	/// </summary>
	public static string ConferirTamanho(string resposta, int minimo, int maximo)
	{
		int length = (resposta ?? "").Length;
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
