/*
 * Defines immutable result types for the NF-e dialog, each built only through static factories
 * that validate the data that outcome needs. ResultadoTelaNfe records how the dialog closed, with
 * Desfecho naming the case and only the matching properties set. EmissaoTelaNfe records one
 * emission attempt: either it closes with a ResultadoTelaNfe, or it keeps the dialog open with
 * refusals, a rejection or a warning, plus the reserved number.
 */
using Pdv.App.ViewModels;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>
/// The private constructor leaves the static factories as the only way to build one, so each
/// Desfecho arrives with exactly the properties that factory sets; the rest stay null, false or
/// empty.
/// </summary>
public sealed record ResultadoTelaNfe
{
    private ResultadoTelaNfe(DesfechoTelaNfe desfecho) => Desfecho = desfecho;

    public DesfechoTelaNfe Desfecho { get; }
    /// <summary>
    /// Starts as an empty string rather than null, so callers can show it without a null check.
    /// </summary>
    public string Mensagem { get; private init; } = "";
    /// <summary>A NF-e devolvida pela SEFAZ; nula quando a saída não traz uma.</summary>
    public NfeResultado? Resultado { get; private init; }
    public VendaGravada? Gravada { get; private init; }
    public Exception? Erro { get; private init; }
    public bool NumeroAjustado { get; private init; }
    /// <summary>O cliente que a NF-e vai levar — só em <see cref="DesfechoTelaNfe.TrocouCliente"/>. Sempre com
    /// CodPessoa preenchido.</summary>
    public ClienteAmigavel? Cliente { get; private init; }
    /// <summary>As opções de emissão que acompanham a troca de cliente.</summary>
    public EscolhasNfe? Escolhas { get; private init; }

    /// <summary>
    /// A null warning becomes an empty Mensagem.
    /// </summary>
    public static ResultadoTelaNfe Voltou(string? aviso = null) => new(DesfechoTelaNfe.Voltou)
    {
        Mensagem = aviso ?? "",
    };

    public static ResultadoTelaNfe TrocouCliente(ClienteAmigavel cliente, EscolhasNfe? escolhas)
    {
        ArgumentNullException.ThrowIfNull(cliente);
        // Zero or negative codes are rejected, which is why Cliente always has CodPessoa filled.
        if (cliente.Cliente.CodPessoa <= 0)
            throw new ArgumentException("A NF-e precisa de um cliente cadastrado.", nameof(cliente));
        return new(DesfechoTelaNfe.TrocouCliente) { Cliente = cliente, Escolhas = escolhas };
    }

    /// <summary>
    /// Both the SEFAZ result and the saved sale are required; NumeroAjustado defaults to false.
    /// </summary>
    public static ResultadoTelaNfe Autorizada(NfeResultado resultado, VendaGravada gravada,
        bool numeroAjustado = false)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        ArgumentNullException.ThrowIfNull(gravada);
        return new(DesfechoTelaNfe.Autorizada)
        {
            Resultado = resultado,
            Gravada = gravada,
            NumeroAjustado = numeroAjustado,
        };
    }

    public static ResultadoTelaNfe Denegada(NfeResultado resultado, string mensagem)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        ArgumentException.ThrowIfNullOrWhiteSpace(mensagem);
        return new(DesfechoTelaNfe.Denegada) { Resultado = resultado, Mensagem = mensagem };
    }

    /// <summary>
    /// Unlike Denegada, the SEFAZ result is optional here, since the outcome may not be known.
    /// </summary>
    public static ResultadoTelaNfe Indeterminada(string mensagem, NfeResultado? resultado = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mensagem);
        return new(DesfechoTelaNfe.Indeterminada) { Resultado = resultado, Mensagem = mensagem };
    }

    /// <summary>
    /// Mensagem is copied from the exception's Message, and Gravada stays null.
    /// </summary>
    public static ResultadoTelaNfe AutorizadaSemGravacao(Exception erro, NfeResultado? resultado = null)
    {
        ArgumentNullException.ThrowIfNull(erro);
        return new(DesfechoTelaNfe.AutorizadaSemGravacao)
        {
            Resultado = resultado,
            Erro = erro,
            Mensagem = erro.Message,
        };
    }
}

/// <summary>
/// O desfecho de uma tentativa de emissão: fechar com um resultado, voltar com as recusas,
/// com a mensagem de rejeição ou com um aviso.
/// </summary>
public sealed record EmissaoTelaNfe
{
    /// <summary>
    /// Private, so every instance goes through one of the four factories below.
    /// </summary>
    private EmissaoTelaNfe() { }

    /// <summary>O resultado com que o diálogo fecha.</summary>
    public ResultadoTelaNfe? Fechamento { get; private init; }
    /// <summary>O nNF reservado na emissão.</summary>
    public NumeracaoNfe? NumeroReservado { get; private init; }
    /// <summary>
    /// Defaults to an empty list, so non-refusal outcomes expose an empty list rather than null.
    /// </summary>
    public IReadOnlyList<RecusaNfe> Recusas { get; private init; } = [];
    public string? Rejeicao { get; private init; }
    /// <summary>Mensagem de aviso para o usuário.</summary>
    public string? Aviso { get; private init; }
    public bool NumeroAjustado { get; private init; }
    public bool RecusadaPelaSefaz { get; private init; }

    /// <summary>
    /// True only for instances built by Fechar, since no other factory sets Fechamento.
    /// </summary>
    public bool Fecha => Fechamento is not null;

    public static EmissaoTelaNfe Fechar(ResultadoTelaNfe resultado)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        return new EmissaoTelaNfe { Fechamento = resultado };
    }

    public static EmissaoTelaNfe Recusada(IReadOnlyList<RecusaNfe> recusas, NumeracaoNfe? numeroReservado)
    {
        ArgumentNullException.ThrowIfNull(recusas);
        // A refusal outcome must carry at least one refusal; an empty list throws.
        if (recusas.Count == 0)
            throw new ArgumentException("Emissão recusada sem nenhuma recusa.", nameof(recusas));
        return new EmissaoTelaNfe { Recusas = recusas, NumeroReservado = numeroReservado };
    }

    public static EmissaoTelaNfe Rejeitada(string mensagem,
        NumeracaoNfe? numeroReservado, bool numeroAjustado = false, bool recusadaPelaSefaz = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mensagem);
        // A reserved number is required here; null throws even though the parameter type allows
        // it. recusadaPelaSefaz defaults to true.
        ArgumentNullException.ThrowIfNull(numeroReservado);
        return new EmissaoTelaNfe
        {
            Rejeicao = mensagem,
            NumeroReservado = numeroReservado,
            NumeroAjustado = numeroAjustado,
            RecusadaPelaSefaz = recusadaPelaSefaz,
        };
    }

    public static EmissaoTelaNfe Avisar(string aviso, NumeracaoNfe? numeroReservado)
    {
        // The reserved number may be null, for example when the warning comes before any number
        // was reserved.
        ArgumentException.ThrowIfNullOrWhiteSpace(aviso);
        return new EmissaoTelaNfe { Aviso = aviso, NumeroReservado = numeroReservado };
    }
}

/// <summary>Erro que já virou mensagem para o usuário — a tela mostra o texto.</summary>
public sealed class ErroTelaNfe(string mensagem, Exception? causa = null) : Exception(mensagem, causa);

/// <summary>
/// Positional record, so equality compares street, district and city together.
/// </summary>
public sealed record EnderecoCepNfe(string Logradouro, string Bairro, CidadeNfeAmigavel Cidade);
