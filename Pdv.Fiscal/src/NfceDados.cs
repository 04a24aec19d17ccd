/*
 * Holds the data of one NFC-e as plain classes, one per XML group; LeitorNfceXml fills them from
 * an XML document. NfceDados aggregates the groups. Items carry their taxes as generic NodoXml
 * trees, and totals keep the IBSCBSTot children the same way. Most properties are init-only and
 * many are required, so a complete object must be built in a single initializer. Supl and a few
 * item fields can still be set afterwards.
 */
using Pdv.Nucleo.Venda;

namespace Pdv.Fiscal;

/// <summary>Dados de uma NFC-e antes de virar XML.</summary>
public sealed class NfceDados
{
    public required IdeNfce Ide { get; init; }
    public required EmitNfce Emit { get; init; }
    public DestNfce? Dest { get; init; }
    public required IReadOnlyList<ItemNfce> Itens { get; init; }
    public required TotalNfce Total { get; init; }
    public required IReadOnlyList<PagamentoNfce> Pagamentos { get; init; }
    public decimal Troco { get; init; }
    public string? InfAdFisco { get; init; }
    public string? InfCpl { get; init; }
    /// <remarks>Mutável — pode ser preenchido depois da montagem.</remarks>
    public SuplNfce? Supl { get; set; }
    /// <summary>
    /// Defaults to the shared static RespTecNfce.Ixbemex instance. Its properties are init-only, so
    /// no document can alter it through this reference.
    /// </summary>
    public RespTecNfce RespTec { get; init; } = RespTecNfce.Ixbemex;

    /// <summary>PIS/COFINS por item; vazio por padrão.</summary>
    public IReadOnlyList<PisCofinsDoItem> PisCofinsDosItens { get; init; } = [];
}

public sealed class IdeNfce
{
    public required int CUf { get; init; }
    public required int CNf { get; init; }
    /// <summary>
    /// These defaults apply only when a caller omits the values; LeitorNfceXml always assigns
    /// NatOp, TpEmis and IndPres from the XML.
    /// </summary>
    public string NatOp { get; init; } = "VENDA";
    public required int Serie { get; init; }
    public required long NNf { get; init; }
    public required DateTimeOffset DhEmi { get; init; }
    public DateOnly? DPrevEntrega { get; init; }
    public required int CMunFg { get; init; }
    /// <summary><c>cMunFGIBS</c> — município do fato gerador do IBS</summary>
    public int? CMunFgIbs { get; init; }
    public int TpEmis { get; init; } = 1;
    public required int TpAmb { get; init; }
    public int IndPres { get; init; } = 1;
    public required string VerProc { get; init; }
    /// <summary>dhCont da contingência. null = transmissão normal.</summary>
    public DateTimeOffset? DhCont { get; init; }
    public string? XJust { get; init; }
}

public sealed class EmitNfce
{
    public required string Cnpj { get; init; }
    public required string XNome { get; init; }
    /// <summary>
    /// Optional address fields default to "" rather than null, which matches how the reader fills
    /// absent tags.
    /// </summary>
    public string XFant { get; init; } = "";
    public required string XLgr { get; init; }
    public required string Nro { get; init; }
    public string XCpl { get; init; } = "";
    public required string XBairro { get; init; }
    public required int CMun { get; init; }
    public required string XMun { get; init; }
    public required string Uf { get; init; }
    /// <summary>
    /// Stored as an int, so leading zeros in the text are lost: "01001000" becomes 1001000.
    /// </summary>
    public required int Cep { get; init; }
    public string Fone { get; init; } = "";
    public required string Ie { get; init; }
    /// <summary>Código de regime tributário (1=Simples Nacional)</summary>
    public required int Crt { get; init; }
}

public sealed class DestNfce
{
    /// <summary>CPF; CNPJ quando o cliente é empresa</summary>
    public required string CpfCnpj { get; init; }
    public string? XNome { get; init; }
}

public sealed class ItemNfce
{
    public required int NItem { get; init; }
    public required string CProd { get; init; }
    /// <summary>
    /// CEan, XProd, Ncm, Cest, Cfop and UCom have public setters, unlike the rest of the item, so
    /// they can be changed after construction.
    /// </summary>
    public required string CEan { get; set; }
    public required string XProd { get; set; }
    public required string Ncm { get; set; }
    /// <summary><c>tpCredPresIBSZFM</c>; null = campo não informado.</summary>
    public string? TpCredPresIbsZfm { get; init; }
    /// <summary>CEST (CONVENIO ICMS 142/18) — substituição tributária exige; opcional em item não-ST</summary>
    public string? Cest { get; set; }
    /// <summary>cBenef do prod — benefícios fiscais</summary>
    public string? CBenef { get; init; }
    public required string Cfop { get; set; }
    public required string UCom { get; set; }
    public required decimal QCom { get; init; }
    public required decimal VUnCom { get; init; }
    public required decimal VProd { get; init; }
    public decimal? VDesc { get; init; }
    public decimal? VOutro { get; init; }
    public int? CProdAnp { get; init; }
    public string? DescAnp { get; init; }
    public string? UfCons { get; init; }
    public decimal? VTotTrib { get; init; }
    /// <summary>
    /// The item's tax groups in XML order, stored as generic trees; vTotTrib is excluded from this
    /// list and held in VTotTrib.
    /// </summary>
    public required IReadOnlyList<NodoXml> Impostos { get; init; }
    public decimal? VItem { get; init; }
}

public sealed class TotalNfce
{
    public required decimal VBc { get; init; }
    public required decimal VIcms { get; init; }
    public required decimal VProd { get; init; }
    public required decimal VDesc { get; init; }
    public required decimal VPis { get; init; }
    public required decimal VCofins { get; init; }
    public required decimal VOutro { get; init; }
    public required decimal VNf { get; init; }
    public decimal? VTotTrib { get; init; }
    /// <summary>vIS do grupo <c>ISTot</c> (Imposto Seletivo)</summary>
    public decimal? VIs { get; init; }
    /// <summary>Filhos do grupo <c>IBSCBSTot</c></summary>
    public IReadOnlyList<NodoXml>? IbsCbs { get; init; }
    public decimal? VNfTot { get; init; }
}

public sealed class PagamentoNfce
{
    public required string TPag { get; init; }
    public string? XPag { get; init; }
    public required decimal VPag { get; init; }
    /// <summary>
    /// The card fields stay null unless the payment has a card group.
    /// </summary>
    public int? TpIntegra { get; init; }
    public string? CnpjCredenciadora { get; init; }
    public string? TBand { get; init; }
    public string? CAut { get; init; }
}

public sealed class RespTecNfce
{
    public required string Cnpj { get; init; }
    public required string XContato { get; init; }
    public required string Email { get; init; }
    public required string Fone { get; init; }
    /// <summary>
    /// The shared default for NfceDados.RespTec. It is readonly and init-only, so both the
    /// reference and its values stay fixed.
    /// </summary>
    public static readonly RespTecNfce Ixbemex = new()
    {
        Cnpj = "00000000000000", XContato = "Fulano de Tal",
        Email = "contato@responsavel.example", Fone = "00000000000"
    };
}

public sealed class SuplNfce
{
    public required string QrCode { get; init; }
    public required string UrlChave { get; init; }
}

/// <summary>Nó genérico do XML — impostos, tributos novos 2026, pagamentos.</summary>
public sealed class NodoXml
{
    /// <summary>
    /// A node is either a leaf with Valor, built by Tag, or a group with Filhos, built by Grupo;
    /// each factory sets only one of the two.
    /// </summary>
    public required string Nome { get; init; }
    public string? Valor { get; init; }
    public IReadOnlyList<NodoXml>? Filhos { get; init; }

    public static NodoXml Tag(string nome, string valor) => new() { Nome = nome, Valor = valor };
    /// <summary>
    /// The params array is stored as is, so passing an existing array makes the node share it with
    /// the caller.
    /// </summary>
    public static NodoXml Grupo(string nome, params NodoXml[] filhos) => new() { Nome = nome, Filhos = filhos };
}
