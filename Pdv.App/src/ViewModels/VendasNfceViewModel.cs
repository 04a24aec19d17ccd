/*
 * Defines immutable records that shape NFC-e sale data for display: pending items built from
 * refusals, warnings or screen checks, plus nature, option, city, carrier and payment entries. The
 * ToString overrides supply each entry's display text. Pending items get their on-screen target
 * from CamposNfeTela.AlvoDe, using the code, field and item number.
 */
using System.Linq;
using Pdv.Fiscal.Nfe;

namespace Pdv.App.ViewModels;

public sealed record PendenciaTela(TipoPendencia Tipo, string Codigo, string Texto, AlvoPendencia Alvo)
{
    public bool Bloqueia { get; init; }
    /// <summary>
    /// True for blocking items, and also for code TELA_REJEITADA even when it does not block.
    /// </summary>
    public bool Erro => Bloqueia || Codigo == "TELA_REJEITADA";
    public bool TemAlvo => Alvo is not null;

    /// <summary>
    /// Refusals always block, while warnings below leave Bloqueia false.
    /// </summary>
    public static PendenciaTela DaRecusa(RecusaNfe recusa) => new(
        TipoPendencia.Recusa,
        recusa.Codigo,
        recusa.Mensagem,
        CamposNfeTela.AlvoDe(recusa.Codigo, recusa.Campo, recusa.NItem)) { Bloqueia = true };

    public static PendenciaTela DoAviso(AvisoNfe aviso) => new(
        TipoPendencia.Aviso,
        aviso.Codigo,
        aviso.Mensagem,
        CamposNfeTela.AlvoDe(aviso.Codigo, aviso.Campo, aviso.NItem));

    /// <summary>
    /// Screen items have no target unless one is passed, and do not block by default.
    /// </summary>
    public static PendenciaTela DaTela(string codigo, string texto, AlvoPendencia? alvo = null, bool bloqueia = false) => new(
        TipoPendencia.Tela,
        codigo,
        texto,
        alvo)
    { Bloqueia = bloqueia };
}

public sealed record NaturezaTela(long CodNatureza, string DesNatureza)
{
    public override string ToString() => DesNatureza;
}

public sealed record OpcaoNfeTela(string Codigo, string Texto)
{
    public override string ToString() => Texto;
}

public sealed record CidadeNfeAmigavel(long CodCidade, string Nome, string Uf, int? CodIbge)
{
    public override string ToString()
        => string.IsNullOrWhiteSpace(Uf) ? (Nome ?? "").Trim() : $"{(Nome ?? "").Trim()}/{Uf.Trim()}";
}

public sealed record TransportadoraAmigavel(
    long CodPessoa,
    string Nome,
    string CpfCnpj,
    string Ie,
    string Endereco,
    long? CodCidade,
    string Cidade,
    string Uf)
{
    /// <summary>
    /// Joins the document and the place with " · ", dropping empty parts. For example, an empty
    /// CpfCnpj with Cidade "Lages" and Uf "SC" gives "Lages/SC".
    /// </summary>
    public string Detalhe => string.Join(" · ",
        new[] { (CpfCnpj ?? "").Trim(), string.IsNullOrWhiteSpace(Uf) || string.IsNullOrWhiteSpace(Cidade) ? (Cidade ?? "").Trim() : $"{Cidade.Trim()}/{Uf.Trim()}" }
        .Where(p => p.Length > 0));

    public override string ToString() => (Nome ?? "").Trim();
}

public sealed record PagamentoNfeTela(string DesForma, string ValorTexto, string DetalheTexto)
{
    /// <summary>
    /// DetalheTexto must not be null here.
    /// </summary>
    public bool TemDetalhe => DetalheTexto.Length > 0;
}
