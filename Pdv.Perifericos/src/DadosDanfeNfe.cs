namespace Pdv.Perifericos;

/// <summary>Dados para imprimir a DANFE de uma NF-e (modelo 55) — tirados do XML &quot;nfeProc&quot;.</summary>
/// <param name="Chave">Chave de acesso (44 dígitos).</param>
/// <param name="Protocolo">Protocolo de autorização (nProt), se houver.</param>
/// <param name="DhRecbto">Data-hora do recebimento pela SEFAZ.</param>
/// <param name="CStat">Código de status da NF-e (deve ser 100 para ser autorizada).</param>
/// <param name="Tarja">Situação para exibir na tarja.</param>
/// <param name="NatOp">Natureza da operação.</param>
/// <param name="Serie">Série da NF-e.</param>
/// <param name="NNf">Número da NF-e.</param>
/// <param name="TpNf">Tipo de operação (0 = Saída, 1 = Entrada).</param>
/// <param name="DhEmi">Data-hora de emissão.</param>
/// <param name="DhSaiEnt">Data-hora de saída/entrada, se houver.</param>
/// <param name="TpAmb">Tipo de ambiente (1 = Produção, 2 = Homologação).</param>
/// <param name="Emitente">Emitente.</param>
/// <param name="Contato">Contato e logomarca do emitente.</param>
/// <param name="Destinatario">Destinatário (null se for consumidor final sem identificação).</param>
/// <param name="IeDestinatario">Inscrição estadual do destinatário.</param>
/// <param name="Entrega">Local de entrega (null se igual ao destinatário).</param>
/// <param name="Duplicatas">Formas de pagamento (cobr.dup).</param>
/// <param name="Totais">Totais da NF-e.</param>
/// <param name="Transporte">Transporte (modalidade, transportadora, volumes).</param>
/// <param name="Itens">Itens, na ordem do XML.</param>
/// <param name="InfAdFisco">Informações adicionais do fisco (opcional).</param>
/// <param name="InfCpl">Informações complementares do contribuinte (opcional).</param>
public sealed record DadosDanfeNfe(
    string Chave,
    string? Protocolo,
    DateTime? DhRecbto,
    int CStat,
    TarjaDanfeNfe Tarja,
    string NatOp,
    int Serie,
    long NNf,
    int TpNf,
    DateTime DhEmi,
    DateTime? DhSaiEnt,
    int TpAmb,
    EmitenteDanfe Emitente,
    ContatoEmitenteDanfe Contato,
    PessoaDanfe? Destinatario,
    string? IeDestinatario,
    PessoaDanfe? Entrega,
    IReadOnlyList<DuplicataDanfe> Duplicatas,
    TotaisDanfe Totais,
    TransporteDanfe Transporte,
    IReadOnlyList<ItemDanfe> Itens,
    string? InfAdFisco,
    string? InfCpl);

/// <summary>Emitente da NF-e (nome, endereço, documentos).</summary>
public sealed record EmitenteDanfe(
    string Nome,
    string? Fantasia,
    string Documento,
    string? Ie,
    string? Iest,
    string Logradouro,
    string Numero,
    string? Complemento,
    string Bairro,
    string Municipio,
    string Uf,
    string? Cep);

/// <summary>Tarja atravessada no DANFE quando a nota não vale como uma autorizada em produção.</summary>
public enum TarjaDanfeNfe
{
    Nenhuma,
    Homologacao,
    Cancelada,
    Denegada,
}

/// <summary>Destinatário ou local de entrega.</summary>
public sealed record PessoaDanfe(
    string Nome,
    string Documento,
    string Logradouro,
    string Numero,
    string? Complemento,
    string Bairro,
    string Municipio,
    string Uf,
    string? Cep,
    string? Fone);

/// <summary>Uma duplicata da cobrança (cobr.dup).</summary>
public sealed record DuplicataDanfe(string Numero, DateTime? Vencimento, decimal Valor);

/// <summary>Totais do ICMSTot.</summary>
public sealed record TotaisDanfe(
    decimal VBc,
    decimal VIcms,
    decimal VBcSt,
    decimal VSt,
    decimal VProd,
    decimal VIcmsDeson,
    decimal VFrete,
    decimal VSeg,
    decimal VDesc,
    decimal VOutro,
    decimal VIpi,
    decimal VNf);
