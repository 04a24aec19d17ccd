using System;

namespace Pdv.Perifericos;

/// <summary>
/// Converte a resposta bruta de uma balança serial no peso em kg. Fora do domínio, devolve
/// um valor negativo que sinaliza o erro: <list type="bullet">
/// <item><c>−1</c> instável</item> <item><c>−2</c> peso negativo</item> <item><c>−9</c> sem resposta</item>
/// <item><c>−10</c> sobrecarga</item> <item><c>−11</c> captura de zero</item> <item><c>−12</c> erro de calibração</item>
/// </list>
/// </summary>
public static class InterpretacaoPeso
{
    public const decimal Instavel = -1m, Negativo = -2m, SemResposta = -9m,
                         Sobrecarga = -10m, CapturaDeZero = -11m, ErroDeCalibracao = -12m;

    private const char Soh = '\u0001';    // 1
    private const char Stx = '\u0002';    // 2
    private const char Etx = '\u0003';    // 3
    private const char Tab = '\t';
    private const char Cr = '\r';

    /// <param name="resposta">A linha acumulada, como chega do backend.</param>
    public static decimal Interpretar(ModeloBalancaCaixa modelo, string resposta)
    {
        resposta ??= "";
        return modelo switch
        {
            ModeloBalancaCaixa.Filizola    => Filizola(resposta),
            ModeloBalancaCaixa.Toledo      => Toledo(resposta),
            ModeloBalancaCaixa.Urano       => Urano(resposta),
            ModeloBalancaCaixa.Toledo2090  => Toledo2090(resposta),
            ModeloBalancaCaixa.Toledo2180  => Toledo2180(resposta),
            ModeloBalancaCaixa.Toledo9091  => Toledo9091(resposta),
            ModeloBalancaCaixa.LucasTec    => LucasTec(resposta),
            ModeloBalancaCaixa.Magna       => Magna(resposta),
            ModeloBalancaCaixa.Digitron    => Digitron(resposta),
            ModeloBalancaCaixa.Magellan    => Magellan(resposta),
            ModeloBalancaCaixa.UranoPop    => UranoPop(resposta),
            ModeloBalancaCaixa.Lider       => Lider(resposta),
            ModeloBalancaCaixa.Rinnert     => RinnertOuMuller(resposta, muller: false),
            ModeloBalancaCaixa.Muller      => RinnertOuMuller(resposta, muller: true),
            ModeloBalancaCaixa.Saturno     => Saturno(resposta),
            ModeloBalancaCaixa.Afts        => Afts(resposta),
            ModeloBalancaCaixa.Libratek    => Libratek(resposta),
            ModeloBalancaCaixa.Micheletti  => Micheletti(resposta),
            ModeloBalancaCaixa.Alfa        => Alfa(resposta),
            _ => 0m
        };
    }

    // ------------------------------------------------------------------
    // Os dezenove backends. Strings 1-indexadas como no Delphi pelos auxiliares próprios.
    // ------------------------------------------------------------------

    /// <summary>Peso entre STX e o fim (ETX, CR ou o tamanho).</summary>
    private static decimal Filizola(string resposta)
    {
        int p1 = Pos(Stx, resposta);
        int p2 = PosEx(Etx, resposta, p1 + 1);
        if (p2 == 0) p2 = PosEx(Cr, resposta, p1 + 1);
        if (p2 == 0) p2 = resposta.Length + 1;

        // When no STX exists p1 is 0, so the copy starts at position 1 and the whole reply up to
        // the terminator is read.
        string peso = TrimDelphi(Copiar(resposta, p1 + 1, p2 - p1 - 1));

        if (peso.Length == 0) return 0m;

        peso = TrocarSeparador(peso);

        // Longer than 10 characters means a frame with trailing data; only the first six
        // characters count, read as grams.
        decimal? valor =
            peso.Length > 10 ? ParaFloat(Copiar(peso, 1, 6)) / 1000m :
            peso.Contains(',') ? ParaFloat(peso) :
            ParaInteiro(peso) is { } inteiro ? inteiro / 1000m : null;

        // A field that is not a number is a status frame; its first letter after trimming picks
        // the error code.
        return valor ?? LetraDeStatus(peso) switch { 'I' => Instavel, 'N' => Negativo, 'S' => Sobrecarga, _ => 0m };
    }

    /// <summary>
    /// Procura o peso depois do último STX, em vários formatos de quadro. A divisão é por 1000,
    /// ou por 100 quando o bit 3 do byte de status está ligado.
    /// </summary>
    private static decimal Toledo(string resposta)
    {
        if (resposta.Length == 0) return 0m;

        // The last STX is used so that a reply holding several accumulated frames yields the
        // newest reading.
        int iPeso = PosLast(Stx, resposta);
        int divisao = 1000;

        string peso;
        // A frame starting "02" after STX with ETX 59 characters later carries the weight at
        // offsets 6 to 11 after STX.
        if (Copiar(resposta, iPeso + 1, 2) == "02" && Copiar(resposta, iPeso + 60, 1) == Etx.ToString())
            peso = TrimDelphi(Copiar(resposta, iPeso + 6, 6));
        else if (Copiar(resposta, iPeso + 21, 1) == Cr.ToString())
        {
            // The status byte is read at absolute position 9, not relative to the STX; with bit 3
            // set the weight has two decimals, e.g. "001234" reads 12.34 kg instead of 1.234 kg.
            if (Bit3(Em(resposta, 9))) divisao = 100;
            peso = TrimDelphi(Copiar(resposta, iPeso + 2, 6));
        }
        else if (PosEx(Etx, resposta, iPeso + 1) > 0)
        {
            int fim = PosEx(Etx, resposta, iPeso + 1);
            peso = TrimDelphi(Copiar(resposta, iPeso + 1, fim - iPeso - 1));
        }
        else if (ToledoP03(resposta))
        {
            int inicio = Pos(Stx, resposta);
            int fim = PosEx(Cr, resposta, inicio + 1);
            if (fim == 0) fim = resposta.Length;
            // The message keeps the STX as its first character, so the status sits at 2 and the
            // weight at 5.
            string mensagem = Copiar(resposta, inicio, fim - inicio + 1);
            if (Bit3(Em(mensagem, 2))) divisao = 100;
            peso = Copiar(mensagem, 5, 6);
        }
        else
        {
            int fim = PosEx(Cr, resposta, iPeso + 1);
            if (fim == 0) fim = resposta.Length + 1;
            peso = TrimDelphi(Copiar(resposta, iPeso + 1, fim - iPeso - 1)).Replace("kg", "", StringComparison.Ordinal);
        }

        // Trimmed again because the P03 branch copies the weight without trimming.
        peso = TrimDelphi(peso);

        // Status patterns are collapsed to a single leading letter before the signs are removed;
        // removing signs first would turn "-III,III" into an instability code.
        if (peso.Length > 0)
            peso = peso.Replace("+III,III", "IIIII", StringComparison.Ordinal)
                       .Replace("-III,III", "NNNNN", StringComparison.Ordinal)
                       .Replace("+SSS,SSS", "SSSSS", StringComparison.Ordinal)
                       .Replace("+", "", StringComparison.Ordinal)
                       .Replace("-", "", StringComparison.Ordinal);

        if (peso.Length == 0) return 0m;

        peso = TrocarSeparador(peso);

        decimal? valor =
            peso.Contains(',') ? ParaFloat(peso) :
            ParaInteiro(peso) is { } inteiro ? inteiro / (decimal)divisao : null;

        return valor ?? LetraDeStatus(peso) switch
        {
            'I' => Instavel,
            'N' => Negativo,
            'S' => Sobrecarga,
            'C' => CapturaDeZero,
            'E' => ErroDeCalibracao,
            _ => 0m
        };
    }

    /// <summary>Quadro P03: STX no início e CR na posição 17, ou 16 caracteres entre STX e CR.</summary>
    private static bool ToledoP03(string resposta)
    {
        if (resposta.Length == 0) return false;

        // Em returns '\0' out of range, so a reply shorter than 17 characters never matches this
        // first test.
        if (Em(resposta, 1) == 2 && Em(resposta, 17) == Cr)
            return true;

        int inicio = Pos(Stx, resposta);
        int fim = PosEx(Cr, resposta, inicio + 1);
        if (fim == 0) fim = resposta.Length + 1;

        // With no STX, inicio is 0, so a reply of exactly 15 characters without CR also counts as
        // P03.
        return (fim - inicio) == 16;
    }

    /// <summary>
    /// Usa a segunda linha da resposta: quadro de 16 ou 17 caracteres com STX na posição 1 ou 2.
    /// Divisor 1000 para 16 caracteres e 100 para 17; letra no terceiro caractere: 'S' sobrecarga,
    /// 'R' peso negativo.
    /// </summary>
    private static decimal Toledo2090(string resposta)
    {
        if (resposta.Length == 0) return SemResposta;

        var linhas = LinhasDelphi(resposta);
        // The first line is the echoed request; the weight frame is always the second line.
        if (linhas.Count < 2) return SemResposta;

        string quadro = linhas[1];
        if ((Copiar(quadro, 2, 1) != Stx.ToString() && Copiar(quadro, 1, 1) != Stx.ToString()) ||
            (quadro.Length != 17 && quadro.Length != 16))
            return SemResposta;

        // 16 characters means three decimals, 17 means two, e.g. "1234567" reads 1234.567 or
        // 12345.67.
        decimal divisao = quadro.Length == 16 ? 1000m : 100m;
        string peso = Copiar(quadro, 5, 7);
        if (peso.Length == 0) return SemResposta;

        peso = TrocarSeparador(peso);
        decimal? valor = peso.Contains(',')
            ? ParaFloat(peso)
            : ParaInteiro(peso) is { } inteiro ? inteiro / divisao : null;

        if (valor is null) return SemResposta;

        string letra = Copiar(quadro, 3, 1);
        // 'R' returns the weight negated rather than the Negativo code.
        if (letra.Equals("r", StringComparison.OrdinalIgnoreCase)) return -valor.Value;
        if (letra.Equals("s", StringComparison.OrdinalIgnoreCase)) return Sobrecarga;
        return valor.Value;
    }

    /// <summary>O peso são os seis caracteres depois de «`».</summary>
    private static decimal Toledo2180(string linha)
    {
        if (linha.Length == 0) return 0m;

        int inicio = Pos('`', linha);
        // Without the mark the field becomes "I", which ParaFloat rejects, so the result is 0.
        string campo = inicio > 0 ? Copiar(Copiar(linha, inicio + 1, linha.Length), 1, 6) : "I";

        return ParaFloat(TrocarSeparador(campo)).GetValueOrDefault();
    }

    private static decimal Toledo9091(string resposta)
    {
        if (resposta.Length == 0 || Pos(Stx, resposta) == 0) return SemResposta;

        // A space at position 4 shifts the six-character field one place to the right.
        string peso = Copiar(resposta, 4, 1) == " "       // Delphi 1-indexado: Copy(peso, 4, 1)
            ? Copiar(resposta, 5, 6)
            : Copiar(resposta, 4, 6);

        // The digits are returned as is, with no division into kilograms.
        return ParaInteiro(peso).GetValueOrDefault();
    }

    private static decimal Urano(string resposta)
    {
        string str = resposta;
        int lPesoF = Pos(':', str);
        if (lPesoF == 0) lPesoF = Pos("N0", str);
        // When "PESO" is absent or sits before position 3, the test is skipped, since Copiar would
        // clamp the position to the start and read the first character.
        if (Pos("PESO", str) > 2 && Copiar(str, (Pos("PESO", str) - 2), 1) == " ") str = "I";
        else if (Copiar(str, (lPesoF + 1), 1) == "-") str = "N";
        else if (str.Length > 1)
        {
            // Length runs from two past the separator to two before the 'g' of the unit, dropping
            // the space and the 'k'.
            int m = Pos('g', str) - 2 - (lPesoF + 1);
            str = Copiar(str, (lPesoF + 2), m);
        }

        if (str.Length == 0) return 0m;

        str = TrocarSeparador(str);

        decimal? valor = str.Contains(',')
            ? ParaFloat(str)
            : ParaInteiro(str) is { } inteiro ? inteiro / 1000m : null;

        return valor ?? LetraDeStatus(str) switch { 'I' => Instavel, 'N' => Negativo, _ => 0m };
    }

    /// <summary>Depois de STX: exige a marca «kg B »; lê os pesos antes de «kg L», «kg T» e «kg B».</summary>
    private static decimal LucasTec(string linha)
    {
        if (linha.Length == 0) return 0m;

        string str = Copiar(linha, Pos(Stx, linha) + 1, linha.Length);
        // Without the "kg B " mark the reply is treated as incomplete and yields 0.
        if (Pos("kg B ", str) == 0) str = "I";

        if (str.Length <= 1) return 0m;

        decimal g = PesoAntesDe("kg L", str),
                l = PesoAntesDe("kg T", str),
                b = PesoAntesDe("kg B", str);

        // A weight before "kg T" larger than the one before "kg B" is reported as a negative
        // weight.
        if (l > b) return Negativo;
        return g > 0 ? g : b;
    }

    /// <summary>Primeira ocorrência de <paramref name="marca"/>; o peso é o último campo antes dela.</summary>
    private static decimal PesoAntesDe(string marca, string texto)
    {
        // The search ignores case, so "KG L" also matches; +1 turns the index into a 1-based
        // position with 0 for absent.
        int pos = texto.IndexOf(marca, StringComparison.OrdinalIgnoreCase) + 1;
        if (pos == 0) return 0m;

        string ant = TrimDelphi(Copiar(texto, 1, pos - 1));
        int sp = ant.LastIndexOf(' ');
        if (sp < 0) return 0m;

        // The slice starts at the space itself; the parsers accept leading spaces.
        string peso = TrocarSeparador(ant.Substring(sp));

        decimal? valor = peso.Contains(',')
            ? ParaFloat(peso)
            : ParaInteiro(peso) is { } inteiro ? inteiro / 1000m : null;

        return valor.GetValueOrDefault();
    }

    private static decimal Magna(string resposta)
    {
        // The count runs up to the last CR minus one from the last Tab, so the copy may reach past
        // the CR; the later cut at 'k' bounds the weight.
        string peso = Copiar(resposta, PosLast(Tab, resposta), PosLast(Cr, resposta) - 1);

        int iniPeso = Pos(' ', peso);
        int fimPeso = Pos('k', peso);
        if (fimPeso == 0) fimPeso = peso.Length;

        // The slice starts at the space, which the number parsers skip.
        peso = Copiar(peso, iniPeso, fimPeso - iniPeso);

        if (peso.Length == 0) return 0m;

        peso = TrocarSeparador(peso);

        decimal? valor =
            peso.Length > 10 ? ParaFloat(Copiar(peso, 1, 6)) / 1000m :
            peso.Contains(',') ? ParaFloat(peso) :
            ParaInteiro(peso) is { } inteiro ? inteiro / 1000m : null;

        return valor ?? (LetraDeStatus(peso) == 'N' ? Negativo : 0m);
    }

    /// <summary>
    /// Até 10 caracteres, sem o STX inicial e cortados no ETX. Divisor 100; 'S' mapeia a
    /// sobrecarga e um status desconhecido vale como sem resposta.
    /// </summary>
    private static decimal Digitron(string resposta)
    {
        if (resposta.Length == 0) return SemResposta;

        // Only the first 10 characters are examined; anything after them is ignored.
        string peso = Copiar(resposta, 1, 10);
        if (Copiar(peso, 1, 1) == Stx.ToString())
            peso = Copiar(peso, 2, peso.Length);

        int pos = Pos(Etx, peso);
        if (pos > 0) peso = Copiar(peso, 1, pos - 1);

        if (peso.Length == 0) return SemResposta;

        peso = TrocarSeparador(peso);

        decimal? valor = peso.Contains(',')
            ? ParaFloat(peso)
            : ParaInteiro(peso) is { } inteiro ? inteiro / 100m : null;

        return valor ?? LetraDeStatus(peso) switch
        {
            'I' => Instavel,
            'N' => Negativo,
            'S' => Sobrecarga,
            _ => SemResposta
        };
    }

    /// <summary>
    /// Frame longo (mais de 20 caracteres) com divisor escolhido pelo bit 3 do byte de status;
    /// senão o peso fica entre STX e ETX, ou entre STX e CR. Divisor 1000, ou 100 pelo status.
    /// </summary>
    private static decimal Magellan(string resposta)
    {
        decimal fator = 1000m;

        string peso;
        if (resposta.Length > 20)
        {
            // As in the Toledo frame, status bit 3 at absolute position 9 selects a divisor of
            // 100.
            if (Bit3(Em(resposta, 9))) fator = 100m;
            peso = TrimDelphi(Copiar(resposta, 3, 6));
        }
        else if (Pos(Etx, resposta) > 0)
        {
            int p1 = Pos(Stx, resposta), p2 = Pos(Etx, resposta);
            peso = TrimDelphi(Copiar(resposta, p1 + 1, p2 - p1 - 1));
        }
        else
        {
            int p1 = Pos(Stx, resposta), p2 = Pos(Cr, resposta);
            if (p2 == 0) p2 = resposta.Length + 1;
            peso = TrimDelphi(Copiar(resposta, p1 + 1, p2 - p1 - 1));
        }

        if (peso.Length == 0) return 0m;

        peso = TrocarSeparador(peso);

        decimal? valor = peso.Contains(',')
            ? ParaFloat(peso)
            : ParaInteiro(peso) is { } inteiro ? inteiro / fator : null;

        return valor ?? LetraDeStatus(peso) switch
        {
            'I' => Instavel,
            'N' => Negativo,
            'S' => Sobrecarga,
            _ => 0m
        };
    }

    /// <summary>
    /// O peso vem depois de «PESO L:» ou nos seis caracteres antes de «kg»; uma resposta com
    /// «TARA:» não traz peso.
    /// </summary>
    private static decimal UranoPop(string resposta)
    {
        string str = resposta;
        int pos = Pos("PESO L:", str);

        if (pos > 0)
        {
            // 16 characters from "PESO L:" are enough to hold the separator, the weight and the
            // "kg" unit.
            str = Copiar(str, pos, 16);
            pos = Pos(':', str);
            if (str.Length > 1)
            {
                int m = Pos('g', str) - 2 - (pos + 1);
                str = Copiar(str, (pos + 2), m);
            }
        }
        else if (Pos("TARA:", str) > 0)
        {
            str = "";
        }
        else
        {
            pos = Pos("kg", str);
            // The six characters end one before "kg", skipping the separating space; a "kg" in the
            // first six positions gives a short or empty slice.
            str = pos > 0 ? Copiar(str, (pos - 7), 6) : "";
        }

        if (str.Length == 0) return 0m;

        str = TrocarSeparador(str);

        decimal? valor = str.Contains(',')
            ? ParaFloat(str)
            : ParaInteiro(str) is { } inteiro ? inteiro / 1000m : null;

        return valor ?? LetraDeStatus(str) switch { 'I' => Instavel, 'N' => Negativo, _ => 0m };
    }

    /// <summary>Recorta o último quadro entre SOH e «E»/«I» + STX; a letra final é o status: 'E' estável, 'I' instável.</summary>
    private static decimal Lider(string resposta)
    {
        if (resposta.Length == 0) return 0m;

        string str = resposta;

        // The search ignores case, so a lowercase 'e' or 'i' before STX also marks a frame end;
        // stable frames are preferred over unstable ones.
        int pos = PosDaDireita("E" + Stx, str);
        if (pos == 0) pos = PosDaDireita("I" + Stx, str);
        if (pos > 0)
        {
            // The copy keeps the status letter and the STX; the SOH search then finds the start of
            // that same frame.
            str = Copiar(str, 1, pos + 1);
            pos = PosDaDireita(Soh.ToString(), str);
            if (pos > 0) str = Copiar(str, pos, str.Length);
        }
        if (Copiar(str, 1, 1) == Soh.ToString()) str = Copiar(str, 2, str.Length);
        if (Copiar(str, str.Length, 1) == Stx.ToString()) str = Copiar(str, 1, str.Length - 1);

        // Spaces become zeros so that padded digits still parse, e.g. " 1,250" reads 01,250.
        str = TrocarSeparador(str.Replace(' ', '0'));

        char status = str.Length >= 1 ? str[^1] : ' ';
        bool marcado = status == 'E' || status == 'I';
        if (marcado) str = str[..^1];

        // Without a status letter the reading is 0, even if the digits are valid.
        return status switch { 'E' => ParaFloat(str).GetValueOrDefault(), 'I' => Instavel, _ => 0m };
    }

    /// <summary>
    /// Rinnert/Muller: sete caracteres depois do primeiro '+'; um ETX no fim é descartado.
    /// No Muller, sem ETX no fim, ficam só os algarismos.
    /// </summary>
    private static decimal RinnertOuMuller(string resposta, bool muller)
    {
        string str = resposta;
        int pos = Pos('+', str);
        // Without a '+' the whole reply is used.
        if (pos > 0) str = Copiar(str, pos + 1, 7);

        if (Copiar(str, str.Length, 1) == Etx.ToString())
            str = Copiar(str, 1, str.Length - 1);
        else if (muller)
            str = SoDigitos(str);

        if (str.Length == 0) return 0m;

        str = TrocarSeparador(str);

        decimal? valor = ParaFloat(str);
        if (valor is not null) return valor.Value;

        char c = LetraDeStatus(str);
        return c switch { 'I' => Instavel, 'N' => Negativo, 'S' => Sobrecarga, _ => 0m };
    }

    /// <summary>Caracteres de «°» a «¹» viram algarismos, CR/LF retirados e recorte até E ou O; até 9 chars se não houver.</summary>
    private static decimal Saturno(string resposta)
    {
        string str = TrimDelphi(resposta);
        if (str.Length > 0)
        {
            // These characters are the digits with their high bit set, so '°' is '0' + 128 up to
            // '¹' for '9'.
            str = str.Replace('°', '0').Replace('±', '1').Replace('²', '2').Replace('³', '3')
                     .Replace('´', '4').Replace('µ', '5').Replace('¶', '6').Replace('·', '7')
                     .Replace('¸', '8').Replace('¹', '9')
                     .Replace("\r", "", StringComparison.Ordinal)
                     .Replace("\n", "", StringComparison.Ordinal)
                     .Replace("[CR]", "", StringComparison.Ordinal)
                     .Replace("[LF]", "", StringComparison.Ordinal);
        }
        if (TrimDelphi(str).Length == 0) return 0m;

        str = MaiusculasAscii(str);
        int pE = Pos('E', str);
        int pO = Pos('O', str);
        // Index 0 is clamped to the start by Copiar, so this copies everything before the first
        // 'E' or, failing that, the first 'O'.
        str = (pE > 0 || pO > 0) ? Copiar(str, 0, (pE > 0 ? pE : pO) - 1) : Copiar(str, 1, 9);

        if (str.Length == 0) return 0m;

        decimal? valor = ParaFloat(str);
        if (valor is not null) return valor.Value;

        char c = LetraDeStatus(str);
        return c switch { 'I' => Instavel, 'N' => Negativo, 'S' => Sobrecarga, _ => 0m };
    }

    /// <summary>Inverte os caracteres 2 a 8 do quadro antes de converter.</summary>
    private static decimal Afts(string resposta)
    {
        if (resposta.Length == 0) return 0m;

        // Characters 2 to 8 of the first 10 are taken; the scale sends them least significant
        // first.
        string str = TrimDelphi(Copiar(Copiar(resposta, 1, 10), 2, 7));

        var inv = new System.Text.StringBuilder(str.Length);
        for (int i = str.Length - 1; i >= 0; i--) inv.Append(str[i]);

        str = TrocarSeparador(inv.ToString());

        decimal? valor = ParaFloat(str);
        if (valor is not null) return valor.Value;

        char c = LetraDeStatus(str);
        return c switch { 'I' => Instavel, 'N' => Negativo, 'S' => Sobrecarga, _ => 0m };
    }

    /// <summary>"ST" sem resposta; "OL" sobrecarga, ou peso negativo com '-' no sétimo caractere; "US" instável; o resto zero.</summary>
    private static decimal Libratek(string resposta)
    {
        // Pascal Copy trata índices fora do domínio como vazio, sem explodir (IndexOutOfRange).
        switch (Copiar(resposta, 1, 2))
        {
            case "ST": return SemResposta;
            // An OL frame with '-' at position 7 is an underload, so it is reported as a negative
            // weight.
            case "OL": return Em(resposta, 7) == '-' ? Negativo : Sobrecarga;
            case "US": return Instavel;
            default:   return 0m;
        }
    }

    private static decimal Micheletti(string resposta)
    {
        if (resposta.Length == 0) return 0m;

        // Characters 4 to 10 of the reply form the weight field.
        string str = TrimDelphi(Copiar(Copiar(resposta, 1, 10), 4, 7));
        str = TrocarSeparador(str);

        return ParaFloat(str).GetValueOrDefault();
    }

    private static decimal Alfa(string resposta)
    {
        if (resposta.Length == 0) return 0m;

        string str = Copiar(Copiar(resposta, 1, 10), 5, 6);

        if (str.Length == 0) return 0m;

        str = TrocarSeparador(str);

        decimal? valor = str.Contains(',')
            ? ParaFloat(str)
            : ParaInteiro(SoDigitos(str)) is { } inteiro ? inteiro / 100m : null;     // sem vírgula: algarismos / 100

        if (valor is not null) return valor.Value;

        // The status letter is taken from the whole reply, not from the weight field.
        char c = LetraDeStatus(resposta);
        return c switch { 'I' => Instavel, 'N' => Negativo, 'S' => Sobrecarga, _ => 0m };
    }

    // ------------------------------------------------------------------
    // Auxiliares equivalentes. Pascal é 1-indexado; .NET é 0-indexado: o código entende 1-indexado.
    // ------------------------------------------------------------------

    /// <summary>Copy do Pascal: índices inválidos retornam vazio em vez de estourar (sem exceção).</summary>
    internal static string Copiar(string s, int indice, int qtd)
    {
        // Index below 1 starts at the beginning; index past the end yields an empty string, so
        // callers may pass computed positions without checking.
        int i = indice < 1 ? 0 : Math.Min(indice - 1, s.Length);
        // Negative or oversized counts are clamped to what remains, e.g. Copiar("12345", 4, 10)
        // gives "45" and Copiar("12345", 2, -3) gives "".
        int n = qtd < 0 ? 0 : Math.Min(s.Length - i, qtd);
        return s.Substring(i, n);
    }

    /// <summary>Pos do Pascal: 1-indexada, 0 se ausente.</summary>
    private static int Pos(char c, string s) => s.IndexOf(c) + 1;
    private static int Pos(string sub, string s) => s.IndexOf(sub, StringComparison.Ordinal) + 1;

    /// <summary>PosEx do Pascal: busca a partir do índice (1-indexado, inclusivo); 0 se ausente.</summary>
    private static int PosEx(char c, string s, int deslocamento) =>
        deslocamento < 1 || deslocamento > s.Length ? 0 : s.IndexOf(c, deslocamento - 1) + 1;

    private static int PosLast(char c, string s) => s.LastIndexOf(c) + 1;

    /// <summary>Pos a partir da direita no sentido Delphi (última ocorrência), 1-indexada; 0 se ausente.</summary>
    private static int PosDaDireita(string sub, string s) =>
        s.LastIndexOf(sub, StringComparison.OrdinalIgnoreCase) + 1;

    /// <summary>Caractere na posição 1-indexada; fora da faixa devolve '\0'.</summary>
    private static char Em(string s, int indice) => indice < 1 || indice > s.Length ? (char)0 : s[indice - 1];

    /// <summary>
    /// Tests bit 3 (value 8) of the status character.
    /// </summary>
    private static bool Bit3(char c) => (c & 8) != 0;

    /// <summary>
    /// Trim estilo Delphi (<c>SysUtils.Trim</c>): retira nas pontas todo caractere ≤ #32 (espaço,
    /// tabs, CR, LF, caracteres de controle).
    /// </summary>
    internal static string TrimDelphi(string s)
    {
        int i = 0, f = s.Length - 1;
        while (i <= f && s[i] <= ' ') i++;
        while (f >= i && s[f] <= ' ') f--;
        // When every character is trimmed, f ends at i - 1 and the result is empty.
        return s.Substring(i, f - i + 1);
    }

    /// <summary>Primeiro caractere depois do TrimDelphi; espaço se não sobrar nada.</summary>
    private static char LetraDeStatus(string s)
    {
        string t = TrimDelphi(s);
        return t.Length > 0 ? t[0] : ' ';
    }

    /// <summary>Troca o ponto decimal pela vírgula.</summary>
    private static string TrocarSeparador(string s) => s.Replace('.', ',');

    private static string SoDigitos(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
            if (c is >= '0' and <= '9') sb.Append(c);
        return sb.ToString();
    }

    private static string MaiusculasAscii(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
            sb.Append(c is >= 'a' and <= 'z' ? (char)(c - 32) : c);
        return sb.ToString();
    }

    /// <summary>TStringList.LoadFromString: separa por CR, LF ou CRLF (um terminador final não gera linha vazia).</summary>
    private static System.Collections.Generic.List<string> LinhasDelphi(string texto)
    {
        var linhas = new System.Collections.Generic.List<string>();
        int i = 0;
        while (i < texto.Length)
        {
            int inicio = i;
            while (i < texto.Length && texto[i] != '\r' && texto[i] != '\n') i++;
            linhas.Add(texto.Substring(inicio, i - inicio));
            // CR, LF and CRLF each end one line; a lone LF right after CR is consumed as part of
            // the same terminator.
            if (i < texto.Length && texto[i] == '\r') i++;
            if (i < texto.Length && texto[i] == '\n') i++;
        }
        return linhas;
    }

    /// <summary>C-string do Delphi <c>string[n]</c>: os bytes vão até o primeiro NUL, se houver.</summary>
    private static string AteNulo(string s)
    {
        int nul = s.IndexOf('\0');
        return nul >= 0 ? s.Substring(0, nul) : s;
    }

    /// <summary>
    /// Converte um número com vírgula decimal, sinal opcional e expoente de até 3 algarismos;
    /// espaços antes e depois são aceitos e o texto termina no primeiro NUL. Devolve null quando
    /// o texto não é um número ou não cabe em decimal.
    /// </summary>
    internal static decimal? ParaFloat(string texto)
    {
        string s = AteNulo(texto);

        int i = 0;
        while (i < s.Length && s[i] == ' ') i++;

        bool negativo = false;
        if (i < s.Length && (s[i] == '+' || s[i] == '-'))
        {
            negativo = s[i] == '-';
            i++;
        }

        int iniInt = i;
        while (i < s.Length && s[i] is >= '0' and <= '9') i++;
        string inteiro = s[iniInt..i];

        string frac = "";
        if (i < s.Length && s[i] == ',')
        {
            i++;
            int iniFrac = i;
            while (i < s.Length && s[i] is >= '0' and <= '9') i++;
            frac = s[iniFrac..i];
        }

        int expoente = 0;
        if (i < s.Length && (s[i] == 'E' || s[i] == 'e'))
        {
            i++;
            bool expNeg = false;
            if (i < s.Length && (s[i] == '+' || s[i] == '-'))
            {
                expNeg = s[i] == '-';
                i++;
            }
            int iniDig = i;
            while (i < s.Length && s[i] is >= '0' and <= '9') i++;
            // The exponent has at most three digits; anything else makes the whole text invalid.
            if (i == iniDig || i - iniDig > 3)    // sem algarismos ou mais de 3
                return null;
            expoente = int.Parse(s[iniDig..i], System.Globalization.CultureInfo.InvariantCulture) * (expNeg ? -1 : 1);
        }

        // A sign or exponent alone is not a number.
        if (inteiro.Length == 0 && frac.Length == 0)
            return null;
        while (i < s.Length && s[i] == ' ') i++;
        if (i != s.Length)
            return null;                                       // lixo depois do fim da mantissa

        try
        {
            var valor = decimal.Parse(
                (inteiro.Length > 0 ? inteiro : "0") + (frac.Length > 0 ? "." + frac : ""),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture);
            // Scaling by repeated multiply or divide keeps exact decimal digits; a large exponent
            // raises OverflowException, which becomes null.
            for (int n = 0; n < Math.Abs(expoente); n++)
                valor = expoente > 0 ? valor * 10m : valor / 10m;

            return negativo ? -valor : valor;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Converte um inteiro com sinal opcional e espaços à esquerda; o texto termina no primeiro
    /// NUL. Devolve null sem algarismos, com lixo depois deles ou acima de <see cref="int.MaxValue"/>.
    /// </summary>
    internal static long? ParaInteiro(string texto)
    {
        string s = AteNulo(texto);

        int i = 0;
        while (i < s.Length && s[i] == ' ') i++;

        bool negativo = false;
        if (i < s.Length && (s[i] == '+' || s[i] == '-'))
        {
            negativo = s[i] == '-';
            i++;
        }

        int iniDig = i;
        long valor = 0;
        while (i < s.Length && s[i] is >= '0' and <= '9')
        {
            valor = valor * 10 + (s[i] - '0');
            // The check runs after every digit, so the long accumulator cannot itself overflow
            // before rejection.
            if (valor > int.MaxValue)
                return null;                                   // estoura o inteiro de 32 bits
            i++;
        }

        if (i == iniDig || i != s.Length)
            return null;                                       // sem algarismos ou lixo depois do final
        // Negative values are allowed down to -int.MaxValue.
        return negativo ? -valor : valor;
    }
}
