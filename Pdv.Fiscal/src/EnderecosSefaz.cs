/*
 * Works out the address of a SEFAZ web service from the fiscal model, the UF, the environment and
 * the service. Each UF maps to an Autorizador, which holds a production base, a homologação base
 * and a path array with five entries. Several UFs share one instance, such as SvrsNfe, SvrsNfce or
 * Go. Servico normalises the UF and picks the table for the model. It then returns either the
 * local substitute or the chosen base joined to the path at the service's enum position. The only
 * mutable state is the static EnderecoLocal. Every call reads it, so setting it changes every
 * later call on any thread.
 */
namespace Pdv.Fiscal;

/// <summary>Os serviços web da SEFAZ que o PDV chama (layout 4.00), pelo nome do WSDL.</summary>
public enum ServicoSefaz
{
    /// <summary>
    /// The order of these members matters. Servico indexes each Caminhos array with (int)servico,
    /// and CaminhosPlanos comes from these names in this order. Adding or moving a member means
    /// every path array must be changed to match.
    /// </summary>
    NFeAutorizacao4,
    NFeRetAutorizacao4,
    NFeConsultaProtocolo4,
    NFeStatusServico4,
    NFeRecepcaoEvento4
}

/// <summary>
/// Endereços públicos dos serviços web da SEFAZ por modelo, UF e ambiente (tpAmb 1 produção,
/// 2 homologação). <see cref="EnderecoLocal"/>, quando preenchido, manda toda chamada (e as URLs do
/// QR Code e da consulta) para o substituto local: <c>{EnderecoLocal}/{nfe|nfce}/{serviço}</c>.
/// </summary>
public static class EnderecosSefaz
{
    /// <summary>Endereço do substituto da SEFAZ (appsettings <c>Enderecos:Sefaz</c>); null usa os endereços públicos.</summary>
    public static string? EnderecoLocal { get; set; }

    /// <summary>
    /// Producao and Homologacao end in a slash because Servico appends the path straight after them
    /// with no separator.
    /// </summary>
    private sealed record Autorizador(string Producao, string Homologacao, string[] Caminhos);

    /// <summary>
    /// Five paths in ServicoSefaz order. For example, index 3, the status service, gives
    /// "NfeStatusServico/NfeStatusServico4.asmx".
    /// </summary>
    private static readonly string[] CaminhosSvrs =
    [
        "NfeAutorizacao/NFeAutorizacao4.asmx", "NfeRetAutorizacao/NFeRetAutorizacao4.asmx",
        "NfeConsulta/NfeConsulta4.asmx", "NfeStatusServico/NfeStatusServico4.asmx", "recepcaoevento/recepcaoevento4.asmx"
    ];
    private static readonly string[] CaminhosAsmxEmPasta =
    [
        "NFeAutorizacao4/NFeAutorizacao4.asmx", "NFeRetAutorizacao4/NFeRetAutorizacao4.asmx",
        "NFeConsultaProtocolo4/NFeConsultaProtocolo4.asmx", "NFeStatusServico4/NFeStatusServico4.asmx",
        "NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx"
    ];
    /// <summary>
    /// The enum names themselves, such as "NFeStatusServico4", so UFs that use this array get the
    /// base followed by the bare name.
    /// </summary>
    private static readonly string[] CaminhosPlanos = Enum.GetNames<ServicoSefaz>();
    /// <summary>
    /// The same five names for AM and MT, but with "NfeConsulta4" and "RecepcaoEvento4" at indexes
    /// 2 and 4 instead of the enum names.
    /// </summary>
    private static readonly string[] CaminhosAmMt =
        ["NfeAutorizacao4", "NfeRetAutorizacao4", "NfeConsulta4", "NfeStatusServico4", "RecepcaoEvento4"];

    /// <summary>
    /// Shared instances. SvrsNfe serves many NF-e UFs, SvrsNfce serves many NFC-e UFs, and Go
    /// appears in both tables.
    /// </summary>
    private static readonly Autorizador SvrsNfe = new("https://nfe.svrs.rs.gov.br/ws/", "https://nfe-homologacao.svrs.rs.gov.br/ws/", CaminhosSvrs);
    private static readonly Autorizador SvrsNfce = new("https://nfce.svrs.rs.gov.br/ws/", "https://nfce-homologacao.svrs.rs.gov.br/ws/", CaminhosSvrs);
    private static readonly Autorizador Ba = new("https://nfe.sefaz.ba.gov.br/webservices/", "https://hnfe.sefaz.ba.gov.br/webservices/", CaminhosAsmxEmPasta);
    private static readonly Autorizador Go = new("https://nfe.sefaz.go.gov.br/nfe/services/", "https://homolog.sefaz.go.gov.br/nfe/services/", CaminhosPlanos);

    /// <summary>
    /// Keys are upper-case two-letter UFs compared ordinally, which is why Servico upper-cases its
    /// input first. The two tables differ: BA, MA and PE have their own entries here but use
    /// SvrsNfce in the NFC-e table.
    /// </summary>
    private static readonly Dictionary<string, Autorizador> Nfe = new(StringComparer.Ordinal)
    {
        ["SP"] = new("https://nfe.fazenda.sp.gov.br/ws/", "https://homologacao.nfe.fazenda.sp.gov.br/ws/",
            ["nfeautorizacao4.asmx", "nferetautorizacao4.asmx", "nfeconsultaprotocolo4.asmx", "nfestatusservico4.asmx", "nferecepcaoevento4.asmx"]),
        ["BA"] = Ba,
        ["GO"] = Go,
        ["RS"] = new("https://nfe.sefazrs.rs.gov.br/ws/", "https://nfe-homologacao.sefazrs.rs.gov.br/ws/", CaminhosSvrs),
        ["PR"] = new("https://nfe.sefa.pr.gov.br/nfe/", "https://homologacao.nfe.sefa.pr.gov.br/nfe/", CaminhosPlanos),
        ["MG"] = new("https://nfe.fazenda.mg.gov.br/nfe2/services/", "https://hnfe.fazenda.mg.gov.br/nfe2/services/", CaminhosPlanos),
        ["MA"] = new("https://www.sefazvirtual.fazenda.gov.br/", "https://hom.sefazvirtual.fazenda.gov.br/", CaminhosAsmxEmPasta),
        ["AM"] = new("https://nfe.sefaz.am.gov.br/services2/services/", "https://homnfe.sefaz.am.gov.br/services2/services/", CaminhosAmMt),
        ["MT"] = new("https://nfe.sefaz.mt.gov.br/nfews/v2/services/", "https://homologacao.sefaz.mt.gov.br/nfews/v2/services/", CaminhosAmMt),
        ["MS"] = new("https://nfe.sefaz.ms.gov.br/ws/", "https://hom.nfe.sefaz.ms.gov.br/ws/", CaminhosPlanos),
        ["PE"] = new("https://nfe.sefaz.pe.gov.br/nfe-service/services/", "https://nfehomolog.sefaz.pe.gov.br/nfe-service/services/", CaminhosPlanos),
        ["AC"] = SvrsNfe, ["AL"] = SvrsNfe, ["AP"] = SvrsNfe, ["DF"] = SvrsNfe, ["ES"] = SvrsNfe, ["PA"] = SvrsNfe,
        ["PB"] = SvrsNfe, ["PI"] = SvrsNfe, ["RJ"] = SvrsNfe, ["RN"] = SvrsNfe, ["RO"] = SvrsNfe, ["RR"] = SvrsNfe,
        ["SC"] = SvrsNfe, ["SE"] = SvrsNfe, ["TO"] = SvrsNfe, ["CE"] = SvrsNfe,
    };

    /// <summary>
    /// SP's NFC-e paths are the enum names with ".asmx" added, such as "NFeAutorizacao4.asmx", in
    /// the same order as the enum.
    /// </summary>
    private static readonly Dictionary<string, Autorizador> Nfce = new(StringComparer.Ordinal)
    {
        ["SP"] = new("https://nfce.fazenda.sp.gov.br/ws/", "https://homologacao.nfce.fazenda.sp.gov.br/ws/",
            [.. CaminhosPlanos.Select(s => s + ".asmx")]),
        ["GO"] = Go,
        ["RS"] = new("https://nfce.sefazrs.rs.gov.br/ws/", "https://nfce-homologacao.sefazrs.rs.gov.br/ws/", CaminhosSvrs),
        ["PR"] = new("https://nfce.sefa.pr.gov.br/nfce/", "https://homologacao.nfce.sefa.pr.gov.br/nfce/", CaminhosPlanos),
        ["MG"] = new("https://nfce.fazenda.mg.gov.br/nfce/services/", "https://hnfce.fazenda.mg.gov.br/nfce/services/", CaminhosPlanos),
        ["AM"] = new("https://nfce.sefaz.am.gov.br/nfce-services/services/", "https://homnfce.sefaz.am.gov.br/nfce-services-nac/services/", CaminhosAmMt),
        ["MT"] = new("https://nfce.sefaz.mt.gov.br/nfcews/services/", "https://homologacao.sefaz.mt.gov.br/nfcews/services/", CaminhosAmMt),
        ["MS"] = new("https://nfce.sefaz.ms.gov.br/ws/", "https://hom.nfce.sefaz.ms.gov.br/ws/", CaminhosPlanos),
        ["AC"] = SvrsNfce, ["AL"] = SvrsNfce, ["AP"] = SvrsNfce, ["DF"] = SvrsNfce, ["ES"] = SvrsNfce, ["MA"] = SvrsNfce,
        ["PA"] = SvrsNfce, ["PB"] = SvrsNfce, ["PI"] = SvrsNfce, ["RJ"] = SvrsNfce, ["RN"] = SvrsNfce, ["RO"] = SvrsNfce,
        ["RR"] = SvrsNfce, ["SC"] = SvrsNfce, ["SE"] = SvrsNfce, ["TO"] = SvrsNfce,
        ["BA"] = SvrsNfce, ["CE"] = SvrsNfce, ["PE"] = SvrsNfce,
    };

    /// <summary>O endereço do serviço; InvalidOperationException para uma UF sem autorizador conhecido.</summary>
    public static string Servico(ModeloFiscal modelo, string uf, int tpAmb, ServicoSefaz servico)
    {
        // " sp " becomes "SP". A null UF becomes "", which is never a key, so the lookup below
        // throws. The message quotes the UF as it was passed in.
        var sigla = (uf ?? "").Trim().ToUpperInvariant();
        var tabela = modelo == ModeloFiscal.Nfe ? Nfe : Nfce;
        // The lookup runs before the local substitute is checked. An unknown UF therefore throws
        // even when EnderecoLocal is set.
        if (!tabela.TryGetValue(sigla, out var autorizador))
            throw new InvalidOperationException($"Sem endereço da SEFAZ para a {(modelo == ModeloFiscal.Nfe ? "NF-e" : "NFC-e")} da UF '{uf}'.");
        // The substitute path uses the enum name, not the UF's path, and ignores tpAmb. For
        // example, NFC-e with NFeAutorizacao4 gives "{EnderecoLocal}/nfce/NFeAutorizacao4".
        if (Local(modelo, servico.ToString()) is { } local) return local;
        // A tpAmb of 1 picks production; any other value, including 0 or 3, picks homologação. For
        // SP NFC-e with tpAmb 2 and NFeStatusServico4, the result is the homologação base plus
        // "NFeStatusServico4.asmx".
        return (tpAmb == 1 ? autorizador.Producao : autorizador.Homologacao) + autorizador.Caminhos[(int)servico];
    }

    /// <summary><c>{EnderecoLocal}/{nfe|nfce}/{caminho}</c> quando o substituto está configurado; senão null.</summary>
    internal static string? Local(ModeloFiscal modelo, string caminho) =>
        string.IsNullOrWhiteSpace(EnderecoLocal)
            ? null
            : EnderecoLocal.TrimEnd('/') + (modelo == ModeloFiscal.Nfe ? "/nfe/" : "/nfce/") + caminho;
}
