using System.Text;
using System.Text.RegularExpressions;

namespace Pdv.Tef.SiTef;

/// <summary>
/// Gerador do <c>CliSiTef.ini</c> lido pela biblioteca CliSiTef: transacoes adicionais,
/// porta do pinpad e trace, mais um overlay de homologacao opcional aplicado por ultimo.
/// <para>
/// O conteudo e' sempre remontado do zero a cada chamada.
/// </para>
/// </summary>
public static class IniCliSiTef
{
    /// <summary>
    /// Tipos de transacao adicionais (TransacoesAdicionaisHabilitadas), separados por <c>;</c>.
    /// </summary>
    public const string TransacoesAdicionaisHabilitadas = "7;8;3624;3625;4178";

    /// <summary>Porta automatica do CliSiTef (USB detectada sozinha). Padrao quando a
    /// configuracao nao diz a porta do pinpad.</summary>
    public const string PortaAutomatica = "AUTO_USB";

    /// <summary>Sem pinpad.</summary>
    public const string SemPinPad = "NENHUM";

    /// <summary>Monta <c>[PinPadCompartilhado] Porta=</c> a partir da configuracao
    /// (<c>tef_portatef</c>). Aceita <c>AUTO_USB</c> / <c>NENHUM</c> (qualquer caixa),
    /// <c>COM</c> seguido de 1 a 3 digitos ou o numero puro; o resto devolve <c>null</c>.</summary>
    public static string? Porta(string? tefPortaTef)
    {
        var t = (tefPortaTef ?? "").Trim();
        if (t.Length == 0) return PortaAutomatica;

        if (t.Equals(PortaAutomatica, StringComparison.OrdinalIgnoreCase)) return PortaAutomatica;
        if (t.Equals(SemPinPad, StringComparison.OrdinalIgnoreCase))       return SemPinPad;

        // "COM3", "com 3" and "3" all end up as "3". "COM" alone leaves an empty string and is
        // refused.
        if (t.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) t = t[3..].Trim();

        // NumberStyles.None rejects signs, inner spaces and separators. The length limit caps the
        // value at 999, and "0" or "COM0" are refused. Leading zeros are dropped on output, so
        // "007" becomes "7".
        if (t.Length is <= 0 or > 3
            || !int.TryParse(t, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out var n)
            || n <= 0)
            return null;

        return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// <paramref name="portaPinPad"/>=<c>configuracao_pdv.tef_portatef</c>. Devolve o
    /// <c>CliSiTef.ini</c> montado: secoes base e, se houver e for valido, o overlay de
    /// homologacao aplicado POR ULTIMO (secoes novas sao acrescentadas, chaves existentes
    /// sao sobrescritas). Porta nao reconhecida vira <c>AUTO_USB</c> com aviso.
    /// </summary>
    public static IniGeradoCliSiTef Montar(string? portaPinPad, string? overlay)
    {
        var aviso = new List<string>();
        var porta = Porta(portaPinPad);
        // An invalid port is never fatal: it falls back to AUTO_USB and the warning is returned to
        // the caller.
        if (porta is null)
        {
            aviso.Add($"porta do pinpad '{(portaPinPad ?? "").Trim()}' (tef_portatef) nao reconhecida: vai {PortaAutomatica}");
            porta = PortaAutomatica;
        }
        var secoes = new List<Secao>
        {
            new("Geral",
                ("TransacoesAdicionaisHabilitadas", TransacoesAdicionaisHabilitadas)),
            new("PinPadCompartilhado",
                ("Porta", porta)),
            new("CliSiTef",
                ("HabilitaTrace", "1")),
            new("CliSiTefI",
                ("HabilitaTrace", "1")),
        };

        var aplicouOverlay = false;
        if (overlay is not null)
        {
            var mudancas = LerOverlay(overlay, out var erroOverlay);
            // A single bad line discards the whole overlay. The base sections are still written
            // unchanged.
            if (mudancas is null)
            {
                aviso.Add($"overlay de homologacao (CliSiTef.homologacao.ini) recusado inteiro: {erroOverlay}");
            }
            else
            {
                foreach (var (secaoNome, chave, valor) in mudancas)
                {
                    // Sections are matched without regard to case. A base section keeps its own
                    // spelling, and a new section is added at the end with the overlay's spelling.
                    var secao = secoes.Find(s => s.Nome.Equals(secaoNome, StringComparison.OrdinalIgnoreCase));
                    if (secao is null)
                        secoes.Add(secao = new Secao(secaoNome));

                    secao.Definir(chave, valor);
                }
                aplicouOverlay = true;
                aviso.Add($"overlay de homologacao aplicado: {mudancas.Count} chave(s)");
            }
        }

        var saida = new StringBuilder();
        foreach (var secao in secoes)
        {
            // Sections are separated by a blank line, and every line ends in CRLF.
            if (saida.Length > 0)
                saida.Append("\r\n");

            saida.Append('[').Append(secao.Nome).Append("]\r\n");
            foreach (var (chave, valor) in secao.Itens)
                saida.Append(chave).Append('=').Append(valor).Append("\r\n");
        }

        return new IniGeradoCliSiTef(saida.ToString(), aplicouOverlay, aviso);
    }


    /// <summary>
    /// Grava <c>CliSiTef.ini</c> na <paramref name="pasta"/> da biblioteca, escrevendo num
    /// temporario e renomeando, e pula a gravacao se o conteudo e' identico ao que ja esta
    /// la. Devolve <c>true</c> se o arquivo foi reescrito.
    /// </summary>
    public static bool Gravar(string pasta, string conteudo)
    {
        var destino = Path.Combine(pasta, "CliSiTef.ini");
        var novo = Encoding.ASCII.GetBytes(conteudo);
        // The comparison is on the ASCII bytes, so an unchanged ini keeps its timestamp and is not
        // rewritten. Any character outside ASCII would turn into '?' here.
        if (File.Exists(destino) && File.ReadAllBytes(destino).AsSpan().SequenceEqual(novo))
            return false;

        Directory.CreateDirectory(pasta);
        // A random suffix gives each call its own temporary file. With CreateNew, an existing file
        // with the same name makes the open fail instead of being overwritten.
        var temporario = destino + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var fs = new FileStream(temporario, FileMode.CreateNew, FileAccess.Write,
                                           FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(novo);
                fs.Flush(flushToDisk: true);
            }
            // The file is replaced by a rename, so the library never reads a half-written
            // CliSiTef.ini. If the move fails, the old file stays as it was.
            File.Move(temporario, destino, overwrite: true);
            return true;
        }
        catch
        {
            // The delete failure is swallowed so the original exception is what gets rethrown.
            // OutOfMemoryException is not swallowed.
            try { File.Delete(temporario); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
            throw;
        }
    }

    /// <summary>
    /// Overlay de homologacao: <c>[Secao]</c> + <c>chave=valor</c> por linha. Aceita linhas
    /// em branco, comentarios com <c>#</c> e <c>;</c> no inicio, secoes e chaves com nomes
    /// ASCII e valores ASCII sem comentario no fim. Qualquer linha invalida recusa o overlay
    /// inteiro.
    /// </summary>
    private static List<(string Secao, string Chave, string Valor)>? LerOverlay(string texto, out string erro)
    {
        var mudancas = new List<(string Secao, string Chave, string Valor)>();
        string? secao = null;
        var num = 0;

        foreach (var cru in texto.Split('\n'))
        {
            num++;
            var l = cru.TrimEnd('\r').Trim();
            // A BOM can only appear at the start of the text, so it is removed only from the first
            // line.
            if (num == 1) l = l.TrimStart('\uFEFF');
            if (l.Length == 0 || l[0] is '#' or ';') continue;

            // The allowed characters are printable ASCII plus tab. Comment and blank lines are
            // skipped before this check, so they may hold any character.
            if (!l.All(c => c is >= ' ' and <= '~' or '\t'))
            {
                erro = $"linha {num} tem caractere fora do ASCII";
                return null;
            }

            if (l[0] == '[')
            {
                if (l.Length < 2 || l[^1] != ']' || !Nome.IsMatch(l[1..^1]))
                {
                    erro = $"linha {num} nao e' uma secao [Nome] valida";
                    return null;
                }
                secao = l[1..^1];
                continue;
            }

            var igual = l.IndexOf('=');
            // When there is no '=' (igual = -1) or the line starts with '=', the key is empty and
            // fails Nome. That guarantees igual > 0 for the slice below.
            var chave = igual > 0 ? l[..igual].Trim() : "";
            if (!Nome.IsMatch(chave))
            {
                erro = $"linha {num} nao e' chave=valor";
                return null;
            }
            var valor = l[(igual + 1)..].Trim();

            // "a;b" is accepted, but "a ;b", ";b" and anything containing '#' are refused. The
            // library could read these as comments, which would silently cut the value short.
            if (ComentarioNoFim.IsMatch(valor))
            {
                erro = $"linha {num} ({chave}) tem comentario no fim da linha ('#' ou ' ;'), que nao e' aceito";
                return null;
            }
            // Keys are checked before this test, so a malformed line outside a section reports a
            // format error rather than this one.
            if (secao is null)
            {
                erro = $"linha {num} ({chave}) esta' fora de uma secao";
                return null;
            }

            mudancas.Add((secao, chave, valor));
        }

        erro = "";
        return mudancas;
    }

    // ASCII estrito ([A-Za-z0-9_], sem \w do .NET que aceita unicode).
    private static readonly Regex Nome = new(@"^[A-Za-z0-9_]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Recusa valor com "#" em qualquer lugar ou ";" no inicio ou depois de espaco.
    /// </summary>
    private static readonly Regex ComentarioNoFim = new(@"#|(^|\s);", RegexOptions.CultureInvariant);

    private sealed class Secao(string nome, params (string Chave, string Valor)[] itens)
    {
        public string Nome { get; } = nome;
        public List<(string Chave, string Valor)> Itens { get; } = [.. itens];

        public void Definir(string chave, string valor)
        {
            var i = Itens.FindIndex(item => item.Chave.Equals(chave, StringComparison.OrdinalIgnoreCase));
            // The existing key keeps its spelling and position, and only the value changes. When
            // the overlay repeats a key, the last value wins.
            if (i >= 0) Itens[i] = (Itens[i].Chave, valor);
            else Itens.Add((chave, valor));
        }
    }
}
