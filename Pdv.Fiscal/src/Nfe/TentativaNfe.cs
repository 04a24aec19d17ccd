namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Uma transmissão da NF-e: a chave, a numeração e o XML assinado que foi (ou vai ser) enviado.
/// Gravada no journal da venda antes do envio; as datas vão como texto, do jeito que saíram no XML.
/// </summary>
public sealed record TentativaNfe(
    string Chave,
    long NumNF,
    int Serie,
    int CNf,
    string DhEmi,
    string? DhSaiEnt,
    int TpAmb,
    string UfEmitente,
    long IdLote,
    string DigestValue,
    string CaminhoXmlAssinado,
    string XmlAssinado,
    DateTimeOffset CriadaEm)
{
    public EstadoTentativaNfe Estado { get; init; } = EstadoTentativaNfe.Enviando;

    /// <summary>Recibo do lote assíncrono (infRec/nRec); vazio sem recibo.</summary>
    public string NRec { get; init; } = "";

    /// <summary>Null enquanto a tentativa vale; o texto diz por que o número foi largado.</summary>
    public string? Descarte { get; init; }
}

/// <summary>O desfecho de uma emissão ou conciliação da NF-e.</summary>
public sealed record NfeResultado(
    DesfechoNfe Desfecho,
    TentativaNfe Tentativa,
    int CStat,
    string Motivo,
    string Protocolo,
    string? NfeProc,
    string? Caminho,
    string Mensagem)
{
    /// <summary>Chave de outra tentativa que ocupa o número, quando a SEFAZ a citou.</summary>
    public string? ChaveCitada { get; init; }

    /// <summary>O número não pode voltar a ser usado: a nota existe (ou pode existir) na SEFAZ, ou ele já foi ocupado.</summary>
    public bool NumeroConsumido => Desfecho is DesfechoNfe.Autorizada or DesfechoNfe.Denegada or DesfechoNfe.Indeterminada
        or DesfechoNfe.NumeroJaUsado or DesfechoNfe.NumeroInutilizado;
}

/// <summary>O que a aplicação pede ao emissor: o rascunho, o número reservado e as tentativas anteriores da venda.</summary>
public sealed record PedidoEmissaoNfe(
    NfeRascunho Rascunho,
    NumeracaoNfe Numeracao,
    int TpAmb,
    string VerProc,
    IReadOnlyList<TentativaNfe>? TentativasAnteriores);

/// <summary>O emitente como vai no grupo emit da NF-e.</summary>
public sealed record EmitenteNfe
{
    public string Cnpj { get; init; } = "";
    public string Ie { get; init; } = "";
    public string RazaoSocial { get; init; } = "";
    public string Fantasia { get; init; } = "";
    public string Endereco { get; init; } = "";
    public string Numero { get; init; } = "";
    public string Complemento { get; init; } = "";
    public string Bairro { get; init; } = "";
    public int CodIbge { get; init; }
    public string Cidade { get; init; } = "";
    public string Uf { get; init; } = "";
    public string Cep { get; init; } = "";
    public string Fone { get; init; } = "";
    public int Crt { get; init; }
    public int TpoRegime { get; init; }
    public bool FlgReformaTributaria { get; init; }
}

/// <summary>A loja do banco local (tb_loja): nome, endereço e telefone do emitente.</summary>
public sealed record EmitenteLocalNfe
{
    public string Cnpj { get; init; } = "";
    public string RazaoSocial { get; init; } = "";
    public string Fantasia { get; init; } = "";
    public string Endereco { get; init; } = "";
    public string Numero { get; init; } = "";
    public string Complemento { get; init; } = "";
    public string Bairro { get; init; } = "";
    public long CodCidade { get; init; }
    public int CodIbge { get; init; }
    public string Cidade { get; init; } = "";
    public string Uf { get; init; } = "";
    public string Cep { get; init; } = "";
    public string Fone { get; init; } = "";
}

/// <summary>As formas de pagamento do PDV (tpo_forma), na numeração da tabela de formas.</summary>
public enum FormaPagamentoNfe
{
    Dinheiro = 0,
    Cheque = 1,
    Credito = 2,
    Debito = 3,
    TransferenciaConta = 4,
    Convenio = 5,
    Credev = 8,
    Pix = 10,
    Ticket = 11,
    Voucher = 12,
    Fidelidade = 13,
    MoedasPorCompras = 14,
    CarteiraDigital = 15,
    CreditoSemParcelamento = 16,
}
