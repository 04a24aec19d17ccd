using System.Globalization;
using System.Text;

namespace Pdv.Perifericos;

// Older copies of DadosDanfe, ItemCupom and FormaCupom, out of the build: the ones built are in
// DadosDanfe.cs and ImpressaoCupom.cs.
#if COPIA_ANTIGA_DANFE
/// <summary>
/// Entrada tipada do DANFE do NFC-e.
/// </summary>
public sealed class DadosDanfe
{
    // Loja
    public string Loja { get; init; } = "";
    public string InscricaoEstadual { get; init; } = "";
    // NFC-e
    public int NNf { get; init; }
    public int Serie { get; init; } = 1;
    public DateTime DhEmi { get; init; }
    public string Protocolo { get; init; } = "";
    public bool Homologacao { get; init; }
    public bool Contingencia { get; init; }
    public string Chave { get; init; } = "";
    public string QrCode { get; init; } = "";
    public string UrlChave { get; init; } = "";
    // Destinatario
    public string Cpf { get; init; } = "";
    // Valores
    public decimal ValorTotal { get; init; }
    public decimal Desconto { get; init; }
    public decimal Acrescimo { get; init; }
    public decimal ValorAPagar { get; init; }
    // Itens e formas
    public IReadOnlyList<ItemCupom> Itens { get; init; } = Array.Empty<ItemCupom>();
    public IReadOnlyList<FormaCupom> Formas { get; init; } = Array.Empty<FormaCupom>();
    public decimal Troco { get; init; }
    // Tributos / rodapé
    public decimal VTotTrib { get; init; }
    /// <summary>cStat;xMotivo da SEFAZ. Quebra por ';' em linhas.</summary>
    public string MensagemFiscal { get; init; } = "";

    /// <summary>
    /// Sum of the item totals, kept separate from ValorTotal, which is printed as given.
    /// </summary>
    public decimal Vendido => Itens.Sum(i => i.ValTotal);
}

public sealed record ItemCupom(string CodInterno, string Descricao, decimal Qtd, string Unidade, decimal ValUnitario, decimal ValTotal, decimal DescontoImpresso = 0m);

public sealed record FormaCupom(string DesForma, decimal ValRecebido);
#endif

/// <summary>
/// Monta o espelho textual do DANFE do NFC-e (papel 80mm, 46 colunas): bytes ESC/POS
/// (PC850) e versão de tela. Protocolo só sai se houver.
/// <para>O QR vai no fluxo, centralizado, depois do corpo e antes do rodapé de tributos.</para>
/// </summary>
public static class DanfeNfce
{
    private const int Largura = 46;
    /// <summary>Marcador do QR na preview de tela.</summary>
    public const string MarcaQr = "[ QR CODE ]";
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>ESC/POS completo: ESC @ + PC850, logo opcional, cabeçalho, corpo, QR, rodapé, corte.</summary>
    public static byte[] GerarBytes(DadosDanfe d, byte[]? logoRaster)
    {
        var pc850 = Encoding.GetEncoding(850);
        var bytes = new List<byte>();
        // ESC @ resets the printer first so styles left by a previous job do not leak in; ESC t 2
        // then selects the code page matching the PC850 encoding used for the text.
        bytes.AddRange(new byte[] { 0x1B, 0x40 });
        bytes.AddRange(new byte[] { 0x1B, 0x74, 0x02 });
        if (logoRaster is { Length: > 0 })
        {
            bytes.AddRange(new byte[] { 0x1B, 0x61, 0x01 });
            bytes.AddRange(logoRaster);
            bytes.AddRange(new byte[] { 0x1B, 0x61, 0x00 });
            bytes.Add(0x0A);
        }
        // With a logo the emitter header band is dropped, since the logo stands in for it; the
        // fiscal notice lines are still printed.
        Renderizar(bytes, pc850, MontarCabecalho(d, incluirCabecalho: logoRaster is not { Length: > 0 }));
        Renderizar(bytes, pc850, MontarCorpo(d));
        // QR em raster; sem raster, cai no comando de QR da própria impressora.
        bytes.AddRange(new byte[] { 0x1B, 0x61, 0x01 });
        // The raster is tried first; when it returns null, the printer's own QR command is emitted
        // instead, with the same centring around it.
        bytes.AddRange(QrEscPos.Raster(d.QrCode, 300) ?? ComandoQr(d.QrCode));
        bytes.AddRange(new byte[] { 0x1B, 0x61, 0x00 });
        bytes.Add(0x0A);
        Renderizar(bytes, pc850, MontarRodape(d));
        // Every style is reset before feeding and cutting so the next job starts from normal
        // alignment, weight and size.
        bytes.AddRange(new byte[] { 0x1B, 0x61, 0x00, 0x1B, 0x45, 0x00, 0x1D, 0x21, 0x00 });
        bytes.AddRange(new byte[] { 0x1B, 0x64, 0x05 });
        bytes.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 });
        return bytes.ToArray();
    }

    /// <summary>Texto do cupom para a preview (com marcador no lugar do QR).</summary>
    public static IReadOnlyList<LinhaCupom> MontarPreview(DadosDanfe d, bool incluirCabecalho = true)
    {
        var linhas = new List<LinhaCupom>();
        linhas.AddRange(MontarCabecalho(d, incluirCabecalho));
        linhas.AddRange(MontarCorpo(d));
        // só aparece na tela; na impressão o QR real ocupa este lugar
        linhas.Add(new LinhaCupom(MarcaQr, false, false, true));
        linhas.AddRange(MontarRodape(d));
        return linhas;
    }

    /// <summary>Faixa do emitente + aviso fiscal do topo (logo dispensa a faixa).</summary>
    private static List<LinhaCupom> MontarCabecalho(DadosDanfe d, bool incluirCabecalho)
    {
        var l = new List<LinhaCupom>();
        if (incluirCabecalho)
        {
            var emit = ComprovanteCaixa.CabecalhoComIe(d.Loja, d.InscricaoEstadual);
            l.Add(new LinhaCupom(emit[0], true, false, true));
            foreach (var adicional in emit.Skip(1))
                l.Add(new LinhaCupom(adicional, false, false, true));
        }
        l.Add(new LinhaCupom(Tracos(), false, false, false));
        l.Add(new LinhaCupom("DANFE NFC-e", true, true, true));
        l.Add(new LinhaCupom("Documento Auxiliar da Nota Fiscal de", false, false, true));
        l.Add(new LinhaCupom("Consumidor Eletronica", false, false, true));
        if (d.Homologacao)
        {
            l.Add(new LinhaCupom("EMITIDA EM AMBIENTE DE HOMOLOGACAO", true, false, true));
            l.Add(new LinhaCupom("SEM VALOR FISCAL", true, false, true));
        }
        if (d.Contingencia)
        {
            l.Add(new LinhaCupom("EMITIDA EM CONTINGENCIA", true, false, true));
            l.Add(new LinhaCupom("Pendente de autorizacao", false, false, true));
        }
        return l;
    }

    /// <summary>Itens + totais + pagamento + consulta + consumidor + autorização + mensagem fiscal. Sem o QR.</summary>
    private static List<LinhaCupom> MontarCorpo(DadosDanfe d)
    {
        var l = new List<LinhaCupom> { new(Tracos(), false, false, false) };
        l.Add(new LinhaCupom(
            Coluna("ITEM", 41) + "TOTAL", true, false, false));
        l.Add(new LinhaCupom(Tracos(), false, false, false));
        foreach (var it in d.Itens)
        {
            // The code takes at least 4 columns, with two trailing spaces, and the description
            // wraps in the remaining width; continuation lines indent by four to line up under it.
            var cod = (it.CodInterno.Trim() + "  ").PadRight(4);
            var linhasDesc = Quebrar(it.Descricao, Largura - cod.Length).ToList();
            l.Add(new LinhaCupom(cod + (linhasDesc.Count > 0 ? linhasDesc[0] : ""), false, false, false));
            foreach (var refa in linhasDesc.Skip(1))
                l.Add(new LinhaCupom("    " + refa, false, false, false));
            // Whole quantities print without decimals (3 as "3"); fractional ones always with
            // three (1.5 as "1,500").
            var qtd = it.Qtd == decimal.Truncate(it.Qtd)
                ? ((long)it.Qtd).ToString(PtBr) : it.Qtd.ToString("0.000", PtBr);
            var esq = "    " + qtd + " " + it.Unidade.Trim() + " x " + it.ValUnitario.ToString("#,##0.00", PtBr);
            var dir = it.ValTotal.ToString("#,##0.00", PtBr);
            // If both sides fit in under 46 columns the total is right-aligned; otherwise it just
            // follows after one space and the line may run past the width.
            l.Add(new LinhaCupom(esq.Length + dir.Length
                < Largura ? esq + dir.PadLeft(Largura - esq.Length) : esq + " " + dir, false, false, false));
            if (it.DescontoImpresso > 0)
            {
                var rot = "    desconto item";
                var valorDesconto = "-" + it.DescontoImpresso.ToString("#,##0.00", PtBr);
                l.Add(new LinhaCupom(rot + valorDesconto.PadLeft(Largura - rot.Length), false, false, false));
            }
        }
        l.Add(new LinhaCupom(Tracos(), false, false, false));
        l.Add(Par("Qtd. Total de Itens", d.Itens.Count.ToString(PtBr)));
        l.Add(Par("Valor Total", "R$ " + d.ValorTotal.ToString("#,##0.00", PtBr)));
        if (d.Desconto > 0)
            l.Add(Par("DESCONTO", "-" + d.Desconto.ToString("#,##0.00", PtBr)));
        if (d.Acrescimo > 0)
            l.Add(Par("ACRESCIMO", "+" + d.Acrescimo.ToString("#,##0.00", PtBr)));
        // The label goes in RotuloNegrito so that only it prints in bold while the amount uses
        // double size.
        l.Add(new LinhaCupom("R$ " + d.ValorAPagar.ToString("#,##0.00", PtBr), true, true, false, "Valor a Pagar  "));
        l.Add(new LinhaCupom("FORMA / VALOR PAGO", true, false, false));
        foreach (var f in d.Formas)
            l.Add(Par(f.DesForma.Trim(), f.ValRecebido.ToString("#,##0.00", PtBr)));
        if (d.Troco > 0)
            l.Add(Par("Troco R$", d.Troco.ToString("#,##0.00", PtBr)));
        l.Add(new LinhaCupom(Tracos(), false, false, false));
        l.Add(new LinhaCupom("Consulte pela Chave de Acesso em", false, false, true));
        foreach (var url in Quebrar(d.UrlChave, Largura))
            l.Add(new LinhaCupom(url, false, false, true));
        foreach (var parteChave in QuebrarChave(d.Chave))
            l.Add(new LinhaCupom(parteChave, false, false, true));
        l.Add(new LinhaCupom(Tracos(), false, false, false));
        l.Add(new LinhaCupom(d.Cpf.Trim().Length > 0 ? "CONSUMIDOR - CPF/CNPJ: " + d.Cpf.Trim() : "CONSUMIDOR NAO IDENTIFICADO", true, false, true));
        l.Add(new LinhaCupom(Tracos(), false, false, false));
        l.Add(new LinhaCupom($"NFC-e nº {d.NNf} Série {d.Serie} {d.DhEmi:dd/MM/yyyy HH:mm:ss}", false, false, true));
        if (d.Protocolo.Trim().Length > 0)
        {
            l.Add(new LinhaCupom("Protocolo de autorização", false, false, true));
            l.Add(new LinhaCupom(d.Protocolo.Trim(), false, false, true));
        }
        // Each ';' segment starts a new line; an empty message still yields one empty segment, but
        // word wrapping returns nothing for it, so no line is added.
        foreach (var trecho in d.MensagemFiscal.Split(';', StringSplitOptions.None))
            foreach (var linhaMsg in QuebrarEmPalavras(trecho, Largura))
                l.Add(new LinhaCupom(linhaMsg, false, false, true));
        return l;
    }

    /// <summary>Rodapé: tributos totais incidentes.</summary>
    private static List<LinhaCupom> MontarRodape(DadosDanfe d)
    {
        var trib = new List<LinhaCupom>
        {
            new("Tributos Totais Incidentes (Lei 12.741)", false, false, true),
            new("R$ " + d.VTotTrib.ToString("#,##0.00", PtBr), false, false, true),
        };
        return trib;
    }

    /// <summary>QR Code no ESC/POS: modelo 2, tamanho 4, correção L, depois imprimir.</summary>
    private static byte[] ComandoQr(string conteudo)
    {
        var dados = Encoding.ASCII.GetBytes(conteudo);
        // The store-data command length counts the 3 bytes 0x31 0x50 0x30 plus the data,
        // little-endian: 300 bytes of content give pL = 47, pH = 1.
        var pL = (dados.Length + 3) % 256;
        var pH = (dados.Length + 3) / 256;
        var r = new List<byte>();
        r.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 }); // modelo
        r.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x04 });         // tamanho do módulo
        r.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x30 });         // nível de correção: L
        r.AddRange(new byte[] { 0x1D, 0x28, 0x6B, (byte)pL, (byte)pH, 0x31, 0x50, 0x30 });
        r.AddRange(dados);
        r.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });         // imprimir
        return r.ToArray();
    }

    private static void Renderizar(List<byte> bytes, Encoding pc850, IReadOnlyList<LinhaCupom> linhas)
    {
        bool negrito = false, dupla = false, centro = false;
        foreach (var linha in linhas)
        {
            // Style commands are sent only when a line differs from the current state, which keeps
            // the byte stream short; the state starts as all-off, matching the reset emitted at
            // the end of each block.
            if (linha.Centrada != centro) { bytes.AddRange([0x1B, 0x61, (byte)(linha.Centrada ? 1 : 0)]); centro = linha.Centrada; }
            if (linha.Negrito != negrito) { bytes.AddRange([0x1B, 0x45, (byte)(linha.Negrito ? 1 : 0)]); negrito = linha.Negrito; }
            if (linha.Dupla != dupla) { bytes.AddRange([0x1D, 0x21, (byte)(linha.Dupla ? 1 : 0)]); dupla = linha.Dupla; }
            // rótulo em negrito (Valor a pagar), valor em fonte normal
            if (linha.RotuloNegrito is { } rot)
            {
                // The label is forced bold and bold is then switched off, so the value after it
                // prints in normal weight; negrito is cleared so the next line re-sends bold if it needs
                // it.
                if (!negrito) bytes.AddRange([0x1B, 0x45, 0x01]);
                bytes.AddRange(pc850.GetBytes(rot));
                bytes.AddRange([0x1B, 0x45, 0x00]);
                negrito = false;
            }
            bytes.AddRange(pc850.GetBytes(linha.Texto));
            bytes.Add(0x0A);
        }
        // Each block ends back at normal style because the tracked state is local to this call and
        // the next block starts assuming all-off.
        bytes.AddRange(new byte[] { 0x1B, 0x61, 0x00, 0x1B, 0x45, 0x00, 0x1D, 0x21, 0x00 });
    }

    private static IEnumerable<string> QuebrarChave(string chave)
    {
        chave = ChaveSoDigitos(chave);
        // A key that is not exactly 44 digits after filtering is printed as one unformatted line;
        // 44 digits split 24 + 20 so each half fits the 46 columns once grouped in fours (24
        // digits give 29 chars).
        if (chave.Length != 44) { yield return chave; yield break; }
        yield return FormatarChave(chave[..24]);
        yield return FormatarChave(chave[24..]);
    }

    private static string ChaveSoDigitos(string chave)
        => new(chave.Where(char.IsAsciiDigit).ToArray());

    private static string FormatarChave(string chave)
        => string.Join(' ', Enumerable.Range(0, chave.Length / 4).Select(i => chave.Substring(i * 4, 4)));

    /// <summary>
    /// The value is right-aligned in the space left by the label, at least 1 column, so a label of
    /// 46 chars or more still leaves the value on the same line, past the paper width.
    /// </summary>
    private static LinhaCupom Par(string rotulo, string valor)
        => new(valor.PadLeft(Math.Max(1, Largura - rotulo.Length)), false, false, false, rotulo);

    private static string Tracos() => new('-', Largura);

    private static string Coluna(string texto, int largura)
        => texto.Length >= largura ? texto[..largura] : texto.PadRight(largura);

    private static IEnumerable<string> Quebrar(string texto, int largura)
    {
        texto = texto.Trim();
        // Hard cut every largura characters with no regard for words; an empty or blank text
        // yields no lines.
        for (var i = 0; i < texto.Length; i += largura)
            yield return texto.Substring(i, Math.Min(largura, texto.Length - i));
    }

    /// <summary>Parte em palavras para texto de rodapé (mensagem SEFAZ); só corta palavra maior que a largura.</summary>
    internal static IEnumerable<string> QuebrarEmPalavras(string texto, int largura)
    {
        var linha = "";
        foreach (var palavra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word joins the current line only if it fits with its separating space; otherwise
            // the line is flushed and the word starts a new one.
            if (linha.Length > 0 && linha.Length + 1 + palavra.Length <= largura)
                linha += " " + palavra;
            else
            {
                if (linha.Length > 0) yield return linha;
                linha = palavra;
                // A single word longer than the width is sliced into full-width pieces, and the
                // remainder stays as the start of the next line.
                while (linha.Length > largura) { yield return linha[..largura]; linha = linha[largura..]; }
            }
        }
        if (linha.Length > 0) yield return linha;
    }
}
