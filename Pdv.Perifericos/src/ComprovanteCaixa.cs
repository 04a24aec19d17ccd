namespace Pdv.Perifericos;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using System.Linq;

// Comprovante de caixa: abertura, reforco ou sangria - ficha de 46 colunas com logo
// opcional + cabecalho da loja + titulo "COMPROVANTE ..." em destaque +
// nº caixa/data/usuario/forma + valor em destaque + motivo + linha de assinatura.
public static class ComprovanteCaixa
{
    private static readonly CultureInfo PtBr = new("pt-BR");
    public const int Largura = 46;

    static ComprovanteCaixa()
    {
        // Code page 850 is not built into .NET (Core); without registering this provider,
        // Encoding.GetEncoding(850) in GerarBytes throws. The static constructor runs once, before
        // the first member of the class is used.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    // Reaproveita CabecalhoLoja sem mudar sua assinatura: adiciona so a linha extra "IE:".
    public static IReadOnlyList<string> CabecalhoComIe(CabecalhoLoja loja, string ie)
    {
        var linhas = Cabecalho(loja).ToList();
        if (ie.Trim().Length == 0)
        {
            return linhas;
        }
        int iCnpj = linhas.FindIndex(l => l.StartsWith("CNPJ:", StringComparison.Ordinal));
        // The IE line goes right below the CNPJ line; if no line starts with "CNPJ:", it is
        // appended at the end. An IE that is empty or only spaces leaves the header as it is.
        linhas.Insert(iCnpj < 0 ? linhas.Count : iCnpj + 1, "IE:" + ie.Trim());
        return linhas;
    }

    // Linhas do cabecalho da loja (sem quebra por largura).
    public static IReadOnlyList<string> Cabecalho(CabecalhoLoja loja)
    {
        var linhas = new List<string>();
        if (loja.Fantasia.Trim().Length > 0)
        {
            linhas.Add(loja.Fantasia.Trim());
        }
        linhas.Add(loja.RazaoSocial);
        linhas.Add("CNPJ:" + loja.Cnpj);
        linhas.Add(loja.Endereco + "," + loja.Numero);
        if (loja.Complemento.Trim().Length > 0)
        {
            linhas.Add(loja.Complemento);
        }
        linhas.Add("Bairro:" + loja.Bairro);
        linhas.Add($"{loja.Cep}  {loja.Cidade}/{loja.Uf}");
        if (loja.Telefone.Trim().Length > 0 || loja.Celular.Trim().Length > 0)
        {
            // With only the cell phone filled in, the outer Trim removes the leading space,
            // leaving "Tel:    Cel: 999..."; with only the phone, it removes the trailing spaces
            // after "Cel:".
            linhas.Add(("Tel: " + loja.Telefone.Trim() + "   Cel: " + loja.Celular.Trim()).Trim());
        }
        return linhas;
    }

    // tipo: ABERTURA | REFORCO | SANGRIA.
    public static IReadOnlyList<LinhaCupom> Montar(
        string tipo, decimal valor, string motivo, string usuario, string formaPagamento,
        int numCaixa, CabecalhoLoja loja, DateTime agora, bool comCabecalhoTexto = true)
    {
        var linhas = new List<LinhaCupom>();

        if (comCabecalhoTexto)
        {
            var cab = Cabecalho(loja);
            // cab[0] is the trade name when it exists, otherwise the company name; Cabecalho
            // always returns at least six lines, so the index is valid.
            linhas.Add(new LinhaCupom(cab[0], Negrito: true, Centrada: true));
            foreach (var l in cab.Skip(1))
            {
                linhas.Add(new LinhaCupom(l, Centrada: true));
            }
            linhas.Add(new LinhaCupom(""));
        }

        linhas.Add(new LinhaCupom(new string('-', Largura)));
        linhas.Add(new LinhaCupom(("COMPROVANTE " + tipo).ToUpperInvariant(), Negrito: true, Dupla: true, Centrada: true));
        linhas.Add(new LinhaCupom(new string('-', Largura)));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(Par("nº Caixa:", numCaixa.ToString()));
        linhas.Add(Par("Data:", agora.ToString("dd/MM/yyyy HH:mm", PtBr)));
        linhas.Add(Par("Usuario:", usuario));
        // The comparison is exact and case-sensitive: "abertura" in lowercase is treated as
        // top-up/withdrawal and prints "Forma Pagto".
        if (tipo != "ABERTURA")
        {
            linhas.Add(Par("Forma Pagto:", formaPagamento));
        }
        linhas.Add(new LinhaCupom(""));
        // pt-BR format: 1234.5 becomes "Valor: R$ 1.234,50".
        linhas.Add(new LinhaCupom(string.Format(PtBr, "Valor: R$ {0:N2}", valor), Negrito: true, Dupla: true));
        linhas.Add(new LinhaCupom(""));
        // Motivo: "Motivo:" em negrito + texto ao lado.
        if (motivo.Trim().Length > 0)
        {
            linhas.Add(Par("Motivo:", motivo.Trim()));
        }
        if (tipo == "ABERTURA")
        {
            // On ABERTURA a second "Motivo:" is added with the type itself, even if a motivo was
            // given.
            linhas.Add(Par("Motivo:", tipo));
        }
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(new string('_', 30), Centrada: true));
        linhas.Add(new LinhaCupom("Assinatura", Centrada: true));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(new string('-', Largura)));

        return linhas;
    }

    // Par "chave: valor": rotulo em negrito alinhado em 14 colunas + valor ao lado.
    private static LinhaCupom Par(string rotulo, string valor) =>
        new(valor, RotuloNegrito: rotulo.PadRight(14));

    /// <summary>
    /// Monta o fluxo de bytes ESC/POS do comprovante (o mesmo enviado por <see cref="Imprimir"/>).
    /// </summary>
    public static byte[] GerarBytes(IReadOnlyList<LinhaCupom> linhas, byte[]? logoRaster)
    {
        // CP850 para acentuacao.
        Encoding cp850 = Encoding.GetEncoding(850);
        using var ms = new MemoryStream();

        // ESC @: reinicia o estado da impressora, para que o comprovante nao herde
        // alinhamento/negrito/tamanho de um cupom anterior.
        ms.Write([0x1B, 0x40]);

        // ESC t n: seleciona a pagina de codigo (2 = CP850) antes de imprimir o texto.
        ms.Write([0x1B, 0x74, 0x02]);

        if (logoRaster is { Length: > 0 } raster)
        {
            // ESC a 1 centres the logo; the raster already comes in printer commands and is
            // written without conversion. Next it returns to the left, and the loop below starts
            // from centrada = false, in sync with that state.
            ms.Write([0x1B, 0x61, 0x01]);
            ms.Write(raster);
            ms.Write([0x1B, 0x61, 0x00]);
            ms.WriteByte(0x0A);
        }

        // Mirror of the current printer state: each mode is only sent when the line changes it, so
        // the stream does not repeat redundant commands.
        bool negrito = false, dupla = false, centrada = false;
        foreach (var l in linhas)
        {
            if (l.Centrada != centrada)
            {
                ms.Write([0x1B, 0x61, (byte)(l.Centrada ? 1 : 0)]);
                centrada = l.Centrada;
            }
            if (l.Negrito != negrito)
            {
                ms.Write([0x1B, 0x45, (byte)(l.Negrito ? 1 : 0)]);
                negrito = l.Negrito;
            }
            if (l.Dupla != dupla)
            {
                ms.Write([0x1D, 0x21, (byte)(l.Dupla ? 1 : 0)]);
                dupla = l.Dupla;
            }
            // RotuloNegrito: "chave: valor" com o rotulo em negrito.
            if (l.RotuloNegrito is { } rotulo)
            {
                // A line with a label always exits with bold off, even if Negrito was true; the
                // mirror is set to false so that the next line turns it back on if needed.
                if (!negrito)
                {
                    ms.Write([0x1B, 0x45, 0x01]);
                }

                ms.Write(cp850.GetBytes(rotulo));
                ms.Write([0x1B, 0x45, 0x00]);
                negrito = false;
            }

            // Characters outside CP850 become the encoder's replacement character instead of an
            // error.
            ms.Write(cp850.GetBytes(l.Texto));
            ms.WriteByte(0x0A);
        }

        // Volta ao alinhamento a esquerda, sem negrito e tamanho normal, para que a
        // proxima ficha nao herde esses modos; depois avanca 5 linhas e corta o papel.
        ms.Write([0x1B, 0x61, 0x00, 0x1B, 0x45, 0x00, 0x1D, 0x21, 0x00]);
        // ESC d 5 feeds 5 lines so the last content clears the cutter; GS V 66 0 then makes the
        // cut.
        ms.Write([0x1B, 0x64, 0x05]);
        ms.Write([0x1D, 0x56, 0x42, 0x00]);

        return ms.ToArray();
    }

    public static string Imprimir(string impressora, IReadOnlyList<LinhaCupom> linhas, byte[]? logoRaster) =>
        ImpressoraRaw.Enviar(impressora, GerarBytes(linhas, logoRaster), "Comprovante de caixa");
}
