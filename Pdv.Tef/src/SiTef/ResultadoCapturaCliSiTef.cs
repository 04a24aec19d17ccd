using Pdv.Tef.PayGo;

namespace Pdv.Tef.SiTef;

/// <summary>
/// O que o loop da CliSiTef terminou: o retorno, a resposta para classificar, os cupons e a
/// classificação do pagamento.
/// </summary>
public sealed record ResultadoCapturaCliSiTef
{
    /// <summary>
    /// Null when INICIA was never called, kept apart from the loop's last code.
    /// </summary>
    public int? RetornoDoInicia { get; init; }

    /// <summary>Último código do loop, <c>null</c> quando a CliSiTef não devolveu nenhum ou não rodou.</summary>
    public int? Retorno { get; init; }

    public bool LacoComecou { get; init; }

    public RespostaCliSiTef Resposta { get; init; } = new();

    /// <summary>
    /// Both receipt copies start empty, so a result with no receipts never holds null.
    /// </summary>
    public ViasSiTef.Vias Vias { get; init; } = new("", "");

    public bool Drenou { get; init; }

    public ClassificacaoCliSiTef Classificacao { get; init; }

    public bool PedePosChecagem { get; init; }

    public string Mensagem { get; init; } = "";

    public string UltimaMensagemCliSiTef { get; init; } = "";

    public IReadOnlyList<string> Anomalias { get; init; } = Array.Empty<string>();

    public ResultadoCliSiTef? FalhaDaLinha { get; init; }

    /// <summary>
    /// O pagamento que a CliSiTef não pôde tentar, com a falha que chega de fora. Quando o
    /// <c>INICIA</c> já foi chamado e a DLL deu exceção, o resultado pede pós-checagem.
    /// </summary>
    public static ResultadoCapturaCliSiTef SemDll(ResultadoCliSiTef falha, bool iniciaChamado = false)
    {
        ArgumentNullException.ThrowIfNull(falha);
        // Only a DLL exception after INICIA counts as paused, since the transaction may already be
        // open in the DLL; it is classed as not approved and sent to post-check.
        var pausado = iniciaChamado && falha.Falha == FalhaCliSiTef.Excecao;
        return new ResultadoCapturaCliSiTef
        {
            Retorno = falha.ChegouNaDll ? falha.Retorno : null,
            Classificacao = ClassificacaoCliSiTef.Negada,
            PedePosChecagem = pausado,
            Mensagem = falha.Mensagem,
            FalhaDaLinha = falha,
        };
    }
}
