using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Pdv.Tef.SiTef;

/// <summary>
/// O mapeamento configuração Fiserv → CliSiTef, testável e puro.
///
/// ParmsClient (item 3.41 do guia Ixbemex, já fixados pela Fiserv): “1=CNPJ da
/// LOJA” — em homologação entra um CNPJ de teste obtido no portal SiTef
/// (a CliSiTef afirma que o CNPJ é inválido em produção se não for o do
/// estabelecimento); “2=29.496.911/0001-33”; “4=18.760.540/0001-39”.
/// </summary>
public static class ParametrosCliSiTef
{
    /// <summary>
    /// ParmsClient 2 always carries this value, and a store tax ID equal to it is refused, or
    /// swapped for the local one when the server is this machine.
    /// </summary>
    public const string CnpjSoftwareHouse = "29496911000133";
    public const string CnpjFacilitador = "18760540000139";
    /// <summary>
    /// Sent as ParmsClient 1 only when the store tax ID is this one and every server address is
    /// local.
    /// </summary>
    public const string CnpjSiTefLocal = "00000000000000";
    public const string VersaoAutomacaoCielo = "IXBEMEX SOF10";
    public const string ComunicacaoTls = "TLSGWP";

    /// <summary>O terminal da integração Fiserv: prefixo SE + número do código de caixa.</summary>
    public const string PrefixoTerminal = "SE";
    /// <summary>
    /// Cash-register numbers in this range are refused before the general 1 to MaiorCaixa check, so
    /// 950 gets the reserved-range message.
    /// </summary>
    public const int PrimeiroTerminalReservado = 900;
    public const int UltimoTerminalReservado = 999;
    public const int MaiorCaixa = 999999;

    /// <summary>Código de loja Fiserv: 8 caracteres alfanuméricos (guia, seção 2.2.3).</summary>
    public const int TamanhoLoja = 8;

    public const string OndeCorrigirEndereco =
        "Frente de Caixa → Parâmetros Gerais → Endereço do SiTef";
    public const string OndeCorrigirLoja =
        "Frente de Caixa → Parâmetros Gerais → Código da loja SiTef";
    public const string OndeCorrigirToken =
        "Frente de Caixa → PDV → Token SiTef";

    public const string SemEndereco =
        "O endereço do SiTef não está configurado para esta loja. Preencha no ERP, em " +
        "Frente de Caixa → Parâmetros Gerais → Endereço do SiTef.";

    public const string SemLoja =
        "O código da loja SiTef não está configurado. Preencha no ERP, em Frente de Caixa → " +
        "Parâmetros Gerais → Código da loja SiTef.";

    /// <summary>
    /// These characters delimit groups and key=value pairs in the parameter string, so a token
    /// containing them would split or end its group early.
    /// </summary>
    private static readonly char[] ProibidosNoToken = { '[', ']', ';', '=' };

    /// <summary>
    /// Monta os [Parametros] da ENTRADA do CliSiTef. <see cref="MontagemCliSiTef.Motivo"/>
    /// explica por que não foi possível montar (endereço ou loja ausentes
    /// na configuração).
    /// </summary>
    public static MontagemCliSiTef Montar(ConfiguracaoTef configuracao)
    {
        ArgumentNullException.ThrowIfNull(configuracao);

        // A null address is treated as empty, so null and blank both return SemEndereco.
        var endereco = (configuracao.IpServidorTef ?? "").Trim();
        if (endereco.Length == 0) return Recusada(SemEndereco);

        var recusaDaLoja = RecusaDaLoja(configuracao.NumeroLojaTef, out var loja);
        if (recusaDaLoja is not null) return Recusada(recusaDaLoja);

        // Terminal yields null exactly when it sets a refusal, so recusaTerminal is never null
        // here.
        var terminal = Terminal(configuracao.NumCaixa, out var recusaTerminal);
        if (terminal is null) return Recusada(recusaTerminal);

        // The tax ID may be replaced before validation; the warning is only set when that swap
        // happens and travels out in Aviso.
        var cnpjSiTef = CnpjParaOSiTef(configuracao.CnpjEstabelecimento, endereco, out var aviso);
        var parametrosAdicionais = ParametrosAdicionais(cnpjSiTef,
            configuracao.PontoCaptura, out var recusaToken);
        if (parametrosAdicionais is null) return Recusada(recusaToken);

        var cfg = new ConfiguracaoCliSiTef(endereco, loja, terminal, parametrosAdicionais)
        {
            PortaPinPad = configuracao.PortaTef ?? "",
            MensagemPinPad = configuracao.MensagemPinpadTef ?? "",
            Aviso = aviso
        };

        // Rede de segurança: o que sair daqui para baixo é bug deste mapeamento.
        var anomalia = cfg.Recusa();
        return anomalia is null ? new MontagemCliSiTef(cfg, null) : Recusada(anomalia);
    }

    private static MontagemCliSiTef Recusada(string motivo) => new(null, motivo);

    /// <summary>
    /// Contra o descasamento que travou o demo uma manhã inteira: o ERP
    /// guarda o CNPJ da LOJA (config.cnpj), mas a CliSiTef valida o do
    /// estabelecimento no ParmsClient 1 — e (já mostrado) recusa o CNPJ da
    /// software house (29…). Em SiTef local, a produção é 00000000000000
    /// (Monitor Local do guia): se a loja está cadastrada com o CNPJ da Ixbemex,
    /// usa-se o da máquina local. O motivo viaja no log — desconfigurar um
    /// guichê com CNPJ de cliente é o risco, e tem que ser visível.
    /// </summary>
    private static string CnpjParaOSiTef(string cnpjLoja, string ip, out string aviso)
    {
        aviso = null;
        var digitos = new string((cnpjLoja ?? "").Where(char.IsAsciiDigit).ToArray());
        // The stored value is returned unchanged, separators included; ParametrosAdicionais strips
        // them later.
        if (digitos != CnpjSoftwareHouse || !EnderecoLocal(ip)) return cnpjLoja;
        aviso = $"ParmsClient 1={CnpjSiTefLocal} no lugar do CNPJ da loja, que e' o da Ixbemex "
              + $"(software house): o SiTef e' local ({ip}), o SiTef Demo da maquina de teste";
        return CnpjSiTefLocal;
    }

    /// <summary>Endereço da própria máquina — onde um SiTef Demo de testes pode rodar.</summary>
    public static bool EnderecoLocal(string ip) =>
        (ip ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Length > 0
        && (ip ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(Local);

    private static bool Local(string endereco) // "host" ou "host:porta"
    {
        // The last ':' separates the port; an IPv6 literal would be cut wrongly and ends up not
        // local.
        var i = endereco.LastIndexOf(':'); // IPv4/hostname, sem IPv6
        if (i >= 0)
        {
            var porta = endereco[(i + 1)..];
            // "localhost:" or "localhost:abc" are not local, because the port must be digits.
            if (porta.Length == 0 || !porta.All(char.IsAsciiDigit)) return false;
            endereco = endereco[..i];
        }
        return endereco.Equals("localhost", StringComparison.OrdinalIgnoreCase) || endereco == "127.0.0.1";
    }

    private static string RecusaDaLoja(string numeroLojaTef, out string loja)
    {
        loja = (numeroLojaTef ?? "").Trim();
        if (loja.Length == 0) return SemLoja;
        // Whitespace is trimmed first, so " AB12CD34 " passes while "AB-12CD3" fails.
        if (loja.Length != TamanhoLoja || !loja.All(char.IsAsciiLetterOrDigit))
            return $"O código da loja SiTef precisa ter {TamanhoLoja} letras ou dígitos: {loja}. "
                 + "Corrija no ERP, em Frente de Caixa → Parâmetros Gerais → Código da loja SiTef.";
        return null;
    }

    public static string Terminal(int numCaixa, out string recusa)
    {
        if (numCaixa is >= PrimeiroTerminalReservado and <= UltimoTerminalReservado)
        {
            recusa = $"O caixa {numCaixa.ToString(CultureInfo.InvariantCulture)} não pode usar o SiTef: os " +
                     $"terminais {PrimeiroTerminalReservado} a {UltimoTerminalReservado} são reservados pela Fiserv.";
            return null;
        }
        if (numCaixa is <= 0 or > MaiorCaixa)
        {
            recusa = $"Terminal SiTef inválido para este caixa: o número do caixa " +
                     $"({numCaixa.ToString(CultureInfo.InvariantCulture)}) precisa estar entre 1 e {MaiorCaixa}.";
            return null;
        }
        recusa = null;
        // Padded to six digits: cash register 7 becomes "SE000007" and 123456 becomes "SE123456".
        return PrefixoTerminal + numCaixa.ToString("D6", CultureInfo.InvariantCulture);
    }

    public static string ParametrosAdicionais(string cnpjLoja, string token, out string recusa)
    {
        // Punctuation is dropped, so "12.345.678/0001-90" becomes 14 digits and passes.
        var cnpj = new string((cnpjLoja ?? "").Where(char.IsAsciiDigit).ToArray());
        if (cnpj.Length != 14)
        {
            recusa = "O CNPJ da loja precisa ter 14 dígitos para o SiTef (ParmsClient): confira o cadastro da loja.";
            return null;
        }
        // Still refused here, because the local swap in CnpjParaOSiTef returns all zeros, which no
        // longer matches this value.
        if (cnpj == CnpjSoftwareHouse)
        {
            recusa = $"O CNPJ da loja é o mesmo da software house ({CnpjSoftwareHouse}): o SiTef exige o CNPJ do " +
                     "estabelecimento no ParmsClient. Confira o cadastro da loja.";
            return null;
        }
        var tokenRegistro = (token ?? "").Trim();
        if (tokenRegistro.IndexOfAny(ProibidosNoToken) >= 0)
        {
            recusa = "O token SiTef deste caixa tem caracteres que a CliSiTef não aceita ([, ], ; ou =). " +
                     "Corrija no ERP, em Frente de Caixa → PDV → Token SiTef.";
            return null;
        }
        if (!ConfiguracaoCliSiTef.SoAscii(tokenRegistro))
        {
            recusa = "O token SiTef deste caixa tem caracteres que a CliSiTef não aceita (só ASCII, sem acento). " +
                     "Corrija no ERP, em Frente de Caixa → PDV → Token SiTef.";
            return null;
        }

        var grupos = new List<string> { $"[VersaoAutomacaoCielo={VersaoAutomacaoCielo}]" };
        // With an empty token the whole TLS group is left out, not sent with an empty value.
        if (tokenRegistro.Length > 0)
            grupos.Add($"[TipoComunicacaoExterna={ComunicacaoTls};TokenRegistro={tokenRegistro}]");
        grupos.Add($"[ParmsClient=1={cnpj};2={CnpjSoftwareHouse};4={CnpjFacilitador}]");
        recusa = null;
        // Example with token "abc":
        // [VersaoAutomacaoCielo=...];[TipoComunicacaoExterna=TLSGWP;TokenRegistro=abc];[ParmsClient=1=...;2=...;4=...].
        return string.Join(";", grupos);
    }

    /// <summary>
    /// Os ParametrosAdicionais (DECIFRADOS, que é como saem do despacho) com o
    /// TokenRegistro mascarado — único jeito de registrar no log SEM expor o
    /// token real (Princípio 7: log é só diagnóstico).
    /// </summary>
    public static string MascararToken(string parametrosAdicionais)
    {
        if (string.IsNullOrEmpty(parametrosAdicionais)) return "";
        try
        {
            return TokenNoTexto.Replace(parametrosAdicionais, m =>
            {
                var valor = m.Groups[2].Value;
                // Only the last four characters stay visible, and only for tokens longer than
                // four; "abcdefgh" becomes "****efgh", "abcd" becomes "****".
                var fim = valor.Length > 4 ? valor[^4..] : "";
                return m.Groups[1].Value + new string('*', valor.Length - fim.Length) + fim;
            });
        }
        catch (RegexMatchTimeoutException)
        {
            // Expressão trivial de capturar; se estourar o prazo, omite — nunca vaza.
            return "(parametros omitidos do log)";
        }
    }

    private static readonly Regex TokenNoTexto = new(
        @"(TokenRegistro=)([^;\]]*)",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    /// <summary>Diagnóstico do caso em que o SiTef recusa o TLS.</summary>
    public static string DiagnosticoTls(string parametrosAdicionais)
    {
        if (string.IsNullOrEmpty(parametrosAdicionais)) return null;
        try
        {
            var match = GrupoTls.Match(parametrosAdicionais);
            // The matched group is masked too, so the diagnostic never shows the full token.
            return match.Success ? MascararToken(match.Value) : null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    private static readonly Regex GrupoTls = new(
        @"\[TipoComunicacaoExterna=[^\]]*\]",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// A função da CliSiTef para a cobrança — as do COMPONENTE DE PAGAMENTO
    /// (SiTefInterativo_Client.txt): “Efetua uma transação de Crédito/Débito”,
    /// “Efetua um pagamento com Carteira Digital” (PIX) e “Efetua um
    /// pagamento de voucher”. Sem Débito=2: é o ECF (Sat-Fiscal SITEF
    /// 2.9.0b3, a venda em produção), de mais de ano.
    /// </summary>
    public static FuncaoCliSiTef FuncaoDaCobranca(TipoCobrancaTef tipo) => tipo switch
    {
        TipoCobrancaTef.Credito => FuncaoCliSiTef.Credito,
        TipoCobrancaTef.Debito => FuncaoCliSiTef.Debito,
        TipoCobrancaTef.Pix => FuncaoCliSiTef.VendaCarteiraDigital,
        TipoCobrancaTef.Voucher => FuncaoCliSiTef.Pagamento,
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Não é cobrança SiTef.")
    };

    /// <summary>
    /// [ParametrosAdicionais] DENTRO de cada função, como o ECF monta:
    /// {TransacoesHabilitadas=N} (códigos do GER_PARAMETROS_APLICACAO:
    /// CREDITO=26, DEBITO=16, PIX=T_CARTEIRA_DIGITAL=55) e
    /// [NumeroParcelas=1;...;NCARTOES;]; no PIX, DevolveStringQRCode=1
    /// encaminhada ao AutorizadorDigitalInterface. Sem isso valem os defaults
    /// do operador na CliSiTef (débito às vezes desliga) e nada de parcelado.
    /// </summary>
    public static string ParamAdic(FuncaoCliSiTef funcao, int parcelas = 1, int exibicaoQrCode = 0) => funcao switch
    {
        FuncaoCliSiTef.Credito => parcelas > 1
            ? Restricao(ConstantesCliSiTef.RestricaoCreditoParcelado)
            : TransacoesHabilitadas(26),
        FuncaoCliSiTef.Debito => TransacoesHabilitadas(16),
        FuncaoCliSiTef.VendaCarteiraDigital =>
            exibicaoQrCode == 3
                ? "{DevolveStringQRCode=1}" : "",
        FuncaoCliSiTef.Pagamento => Restricao(ConstantesCliSiTef.RestricaoVoucher),
        _ => ""
    };

    /// <summary>
    /// The invariant culture keeps the code free of culture-specific digits or separators.
    /// </summary>
    private static string TransacoesHabilitadas(int codigo) =>
        "{TransacoesHabilitadas=" + codigo.ToString(CultureInfo.InvariantCulture) + "}";

    /// <summary>[Codigo;Codigo;Codigo;] entre os colchetes, com o ';' final como o ECF monta.</summary>
    public static string Restricao(IEnumerable<int> codigos)
        => "[" + string.Concat(codigos.Select(c => c.ToString(CultureInfo.InvariantCulture) + ";")) + "];";
}
