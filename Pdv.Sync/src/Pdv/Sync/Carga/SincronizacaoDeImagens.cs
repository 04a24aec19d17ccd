using System.Globalization;
using System.Text.Json;
using Pdv.Nucleo;

namespace Pdv.Sync.Carga;

/// <summary>Uma imagem publicada pela retaguarda: de quem é e de onde baixar.</summary>
public readonly record struct ImagemDoCatalogo(long CodProduto, long CodImagem, string Nome, string Url)
{
	/// <summary>O nome com que a imagem é gravada: o código do produto mais a extensão do nome.</summary>
	public string NomeDeArquivo => CodProduto.ToString(CultureInfo.InvariantCulture) + SincronizacaoDeImagens.ExtensaoDaImagem(Nome);

	/// <summary>O que muda quando a retaguarda troca a imagem: código, nome ou URL.</summary>
	public string Assinatura => $"{CodImagem}|{Nome}|{Url}";
}

/// <summary>
/// A conta que decide o que baixar, o que apagar e o que já está em dia — separada do disco e
/// da rede.
/// </summary>
public readonly record struct PlanoDeImagens(
	IReadOnlyList<ImagemDoCatalogo> Baixar,
	IReadOnlyList<string> Remover,
	IReadOnlyDictionary<string, string> JaEmDia);

/// <summary>Lógica da sincronização de imagens do catálogo.</summary>
public static class SincronizacaoDeImagens
{
	/// <summary>Arquivo que guarda o que está no disco.</summary>
	public const string ArquivoDoManifesto = "catalogo-imagens.json";

	/// <summary>
	/// A extensão tirada do nome da imagem: tudo a partir do primeiro ponto, em minúsculas.
	/// Sem ponto, com tamanho fora de 2 a 20 ou com caractere que não seja letra, dígito,
	/// "-", "." ou "_", fica ".jpg".
	/// </summary>
	public static string ExtensaoDaImagem(string? desNome)
	{
		var nome = (desNome ?? "").Trim();
		// The extension starts at the first dot, so "foto.final.PNG" yields ".final.png", not
		// ".png".
		var ponto = nome.IndexOf('.');
		if (ponto < 0) {
			return ".jpg";
		}
		var ext = nome[ponto..];
		// A lone "." has length 1 and falls back to ".jpg"; the upper bound keeps a long name from
		// producing a long file name.
		if (ext.Length < 2 || ext.Length > 20) {
			return ".jpg";
		}
		foreach (var c in ext) {
			// Only ASCII letters, digits, "-", "." and "_" pass, so a name with a slash or space
			// can never put a path separator into the saved file name.
			if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')) {
				return ".jpg";
			}
		}
		return ext.ToLowerInvariant();
	}

	/// <summary>O host da URL, ou vazio se ela não for absoluta.</summary>
	public static string HostDaUrl(string? url)
	{
		return Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u) ? u.Host : "";
	}

	/// <summary>Compara o catálogo com o que está no disco e as assinaturas de quando cada coisa veio.</summary>
	public static PlanoDeImagens Planejar(
		IEnumerable<ImagemDoCatalogo> catalogo,
		IEnumerable<string> arquivosEmDisco,
		IReadOnlyDictionary<string, string> manifesto)
	{
		// Duas imagens do mesmo produto virariam o mesmo nome de arquivo — fica a de
		// menor CodImagem.
		var porProduto = new Dictionary<long, ImagemDoCatalogo>();
		foreach (var img in catalogo) {
			// Products with code zero or below, or with no URL, are dropped before deduplication,
			// so they never reach either the download list or the expected names.
			if (img.CodProduto <= 0 || string.IsNullOrWhiteSpace(img.Url)) {
				continue;
			}
			// On a CodImagem tie the first one seen stays, so the result then depends on catalog
			// order.
			if (!porProduto.TryGetValue(img.CodProduto, out var atual) || img.CodImagem < atual.CodImagem) {
				porProduto[img.CodProduto] = img;
			}
		}

		var esperados = porProduto.Values.OrderBy(i => i.CodProduto).ToList();
		// The comparison ignores case, so "12.JPG" on disk counts as the expected "12.jpg" and is
		// neither removed nor downloaded twice.
		var nomesEsperados = new HashSet<string>(esperados.Select(i => i.NomeDeArquivo), StringComparer.OrdinalIgnoreCase);

		var disco = new HashSet<string>(arquivosEmDisco, StringComparer.OrdinalIgnoreCase);

		// Em disco, esperada e com a mesma assinatura: está em dia, não mexe.
		var baixar = new List<ImagemDoCatalogo>();
		var jaEmDia = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var imagem in esperados) {
			var nome = imagem.NomeDeArquivo;
			// All three must hold: a file missing from disk, missing from the manifest, or
			// carrying an old signature is downloaded again, even if only the URL changed.
			if (disco.Contains(nome) && manifesto.TryGetValue(nome, out var assinatura) && string.Equals(assinatura, imagem.Assinatura, StringComparison.Ordinal)) {
				jaEmDia[nome] = assinatura;
			} else {
				baixar.Add(imagem);
			}
		}

		// No disco e não esperada: vai embora, esteja ou não no manifesto.
		var remover = disco.Where(a => !nomesEsperados.Contains(a)).OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList();

		return new PlanoDeImagens(baixar, remover, jaEmDia);
	}

	/// <summary>Os nomes das imagens que estão hoje na pasta de destino.</summary>
	public static List<string> NomesEmDisco(string pasta)
	{
		if (!Directory.Exists(pasta)) {
			return new List<string>();
		}
		return Directory.EnumerateFiles(pasta)
			.Select(Path.GetFileName)
			.Where(n => !string.IsNullOrEmpty(n) && !string.Equals(n, ArquivoDoManifesto, StringComparison.OrdinalIgnoreCase))
			.Select(n => n!)
			.ToList();
	}

	/// <summary>Lê o manifesto de disco; se faltar ou vier corrompido, começa limpo.</summary>
	public static Dictionary<string, string> LerManifesto(string pasta)
	{
		try {
			var arquivo = Path.Combine(pasta, ArquivoDoManifesto);
			if (!File.Exists(arquivo)) {
				return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			}
			// A JSON "null" deserializes to null and also yields an empty manifest; an empty
			// manifest makes every image download again.
			var dados = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(arquivo));
			return dados is null
				? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				: new Dictionary<string, string>(dados, StringComparer.OrdinalIgnoreCase);
		} catch (Exception ex) when (ex is not OutOfMemoryException) {
			return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}
	}

	/// <summary>Grava o manifesto: a assinatura com que cada imagem foi baixada.</summary>
	public static void GravarManifesto(string pasta, IReadOnlyDictionary<string, string> assinaturas)
	{
		try {
			// The manifest is written with ordinal keys; case is ignored again only on reading.
			var dados = assinaturas.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
			File.WriteAllText(Path.Combine(pasta, ArquivoDoManifesto), JsonSerializer.Serialize(dados));
		} catch (Exception ex) when (ex is not OutOfMemoryException) {
			// Sem manifesto a próxima volta começa do zero — mais custo de rede, não perda de dado.
		}
	}
}

/// <summary>
/// Para de pedir imagem a um site que já mostrou estar fora do ar: conta as falhas seguidas
/// por host e, passando do limite, deixa aquele host para lá.
/// </summary>
/// <remarks>
/// É em memória de propósito: a contagem não passa de uma instância para outra.
/// </remarks>
public sealed class FreioPorHost
{
	/// <summary>Falhas seguidas que tiram um host do caminho.</summary>
	public const int LimiteDeFalhas = 10;

	private readonly object _trava = new();
	private readonly Dictionary<string, int> _seguidas = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, int> _ignoradas = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>O host já está abandonado? Se estiver, conta a imagem como ignorada.</summary>
	public bool Abandonado(string host)
	{
		if (string.IsNullOrEmpty(host)) {
			return false;
		}
		lock (_trava) {
			// Abandonment takes effect only at LimiteDeFalhas consecutive failures, 10 by default;
			// before that every request still goes out.
			if (!_seguidas.TryGetValue(host, out var seguidas) || seguidas < LimiteDeFalhas) {
				return false;
			}
			// Counts only the requests skipped after abandonment, for the Abandonos report.
			_ignoradas[host] = _ignoradas.GetValueOrDefault(host) + 1;
			return true;
		}
	}

	public void Falhou(string host)
	{
		if (string.IsNullOrEmpty(host)) {
			return;
		}
		lock (_trava) {
			// Failures accumulate with no time window; only Funcionou resets them.
			_seguidas[host] = _seguidas.GetValueOrDefault(host) + 1;
		}
	}

	/// <remarks>Zera as falhas seguidas do host.</remarks>
	public void Funcionou(string host)
	{
		if (string.IsNullOrEmpty(host)) {
			return;
		}
		lock (_trava) {
			// A single success, even after abandonment, returns the host to circulation.
			_seguidas[host] = 0;
		}
	}

	/// <summary>Os hosts abandonados e quantas imagens cada um tirou do caminho.</summary>
	public IReadOnlyList<(string Host, int Ignoradas)> Abandonos()
	{
		lock (_trava) {
			return _seguidas
				.Where(p => p.Value >= LimiteDeFalhas)
				.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
				.Select(p => (p.Key, _ignoradas.GetValueOrDefault(p.Key)))
				.ToList();
		}
	}
}
