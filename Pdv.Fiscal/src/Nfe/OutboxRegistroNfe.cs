using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Outbox dos registros da NF-e (modelo 55): <b>1 arquivo JSON por NF</b> na pasta
/// <see cref="PastasNfe.RegistroPendente"/> (e os números reservados em
/// <see cref="PastasNfe.AInutilizar"/>), gravado no instante em que a SEFAZ autoriza ou
/// denega a NF — ou em que o número é reservado sem uso.
/// </summary>
/// <remarks>
/// <para>
/// O arquivo nasce no disco <b>antes</b> de qualquer tentativa de enviar ao ERP, e o texto nasce
/// com o <see cref="MontadorRegistroNfe"/>: a autorização na SEFAZ já aconteceu, e o registro não
/// pode se perder quando a internet cai.
/// </para>
/// <para>
/// <b>O nome do arquivo é a identificação da NF</b>: a chave NF-e de 44 posições
/// (<c>&lt;chave&gt;.json</c>) ou <c>&lt;série 3&gt;-&lt;número 9&gt;.json</c>. Quem lista as
/// pendências tira série e número do nome; quem precisa do conteúdo lê o arquivo só da NF que pediu.
/// </para>
/// <para>
/// A pendência mostrada é medida pela emissão do XML (<see cref="RegistroNfeSaida.DhEmi"/>), que é
/// o que o prazo de cancelamento mede; a reconciliação automática da venda deixa de buscar o código
/// depois de <see cref="DiasDaReconciliacao"/> dias da mesma data.
/// </para>
/// </remarks>
public static class OutboxRegistroNfe
{
    /// <summary>Começo da idade da NF pendente que aparece no caixa como atenção.</summary>
    public static readonly TimeSpan LimiteAtencao = TimeSpan.FromHours(2);

    /// <summary>Começo do nível crítico da NF pendente (aviso, não bloqueio).</summary>
    public static readonly TimeSpan LimiteCritico = TimeSpan.FromHours(20);

    /// <summary>Prazo de cancelamento de NF-e na SEFAZ — fixo em 24 h.</summary>
    public static readonly TimeSpan PrazoCancelamento = TimeSpan.FromHours(24);

    /// <summary>Versão gravada no JSON.</summary>
    public const int VersaoAtual = 1;

    /// <summary>Dias, contados da emissão, após os quais a reconciliação automática da venda terminou.</summary>
    public const int DiasDaReconciliacao = 29;

    private const string Extensao = ".json";

    /// <summary>
    /// Grava a NF-e <b>autorizada</b> em <see cref="PastasNfe.RegistroPendente"/>, no instante
    /// em que a SEFAZ a autoriza — antes de qualquer envio ao ERP.
    /// </summary>
    /// <remarks>
    /// Rejeita o registro incompleto (sem protocolo ou sem <c>nfeProc</c>): só serve à NF-e
    /// autorizada. O instante da emissão sai do próprio XML; sem ele, do registro.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="pastas"/> ou <paramref name="registro"/> é nulo.</exception>
    /// <exception cref="ArgumentException">O registro não tem protocolo ou XML, ou a identificação da NF não confere.</exception>
    /// <exception cref="PersistenciaXmlFiscalException">Não foi possível gravar o arquivo de forma segura.</exception>
    public static async Task<ItemOutboxNfe> GravarAutorizadaAsync(
        PastasNfe pastas,
        int codEmpresa,
        int codLoja,
        int numCaixa,
        RegistroNfeSaida registro,
        DateTimeOffset agora,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        ArgumentNullException.ThrowIfNull(registro);

        var problema = ProblemaDaIdentificacao(registro.Chave, registro.NumNF, registro.NumSerie);
        if (problema is not null)
        {
            throw new ArgumentException("Registro da NF-e inválido para o outbox: " + problema, nameof(registro));
        }
        if (string.IsNullOrWhiteSpace(registro.Protocolo) || string.IsNullOrWhiteSpace(registro.Xml))
        {
            throw new ArgumentException(
                "O outbox só guarda a NF-e autorizada completa: o registro veio sem protocolo ou sem o " +
                "nfeProc (MontadorRegistroNfe.Completar).", nameof(registro));
        }

        var novo = new ItemOutboxNfe(
            VersaoAtual,
            TipoOutboxNfe.Autorizada,
            codEmpresa,
            codLoja,
            numCaixa,
            registro.Chave,
            registro.NumNF,
            (int)registro.NumSerie,
            DhEmiDoXml(registro.Xml) ?? registro.DhEmi ?? "",
            agora,
            registro,
            Denegacao: null);

        var item = ComHistorico(pastas, novo);
        await GravarDuravelAsync(pastas.CaminhoRegistroPendente(item.Chave), item, ct).ConfigureAwait(false);
        return item;
    }

    /// <summary>
    /// Grava a NF-e <b>denegada</b> em <see cref="PastasNfe.RegistroPendente"/>; o envio ao ERP
    /// é o do ciclo normal.
    /// </summary>
    /// <remarks>
    /// A denegação passa pela MESMA pasta e pelo MESMO envio da autorização
    /// (<see cref="DenegacaoNfeSaida"/>, que carrega protocolo e <c>nfeProc</c>).
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="pastas"/> ou <paramref name="denegacao"/> é nulo.</exception>
    /// <exception cref="ArgumentException">A denegação não tem protocolo ou XML, ou a identificação da NF não confere.</exception>
    /// <exception cref="PersistenciaXmlFiscalException">Não foi possível gravar o arquivo de forma segura.</exception>
    public static async Task<ItemOutboxNfe> GravarDenegadaAsync(
        PastasNfe pastas,
        int codEmpresa,
        int codLoja,
        int numCaixa,
        DenegacaoNfeSaida denegacao,
        DateTimeOffset agora,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        ArgumentNullException.ThrowIfNull(denegacao);

        var problema = ProblemaDaIdentificacao(denegacao.Chave, denegacao.NumNF, denegacao.NumSerie);
        if (problema is not null)
        {
            throw new ArgumentException("Denegação da NF-e inválida para o outbox: " + problema, nameof(denegacao));
        }
        if (string.IsNullOrWhiteSpace(denegacao.Protocolo) || string.IsNullOrWhiteSpace(denegacao.Xml))
        {
            throw new ArgumentException(
                "O outbox só guarda a denegação completa: veio sem protocolo ou sem o nfeProc " +
                "(MontadorRegistroNfe.MontarDenegada).", nameof(denegacao));
        }

        var novo = new ItemOutboxNfe(
            VersaoAtual,
            TipoOutboxNfe.Denegada,
            codEmpresa,
            codLoja,
            numCaixa,
            denegacao.Chave,
            denegacao.NumNF,
            (int)denegacao.NumSerie,
            DhEmiDoXml(denegacao.Xml) ?? denegacao.DhEmi ?? "",
            agora,
            Registro: null,
            denegacao);

        var item = ComHistorico(pastas, novo);
        await GravarDuravelAsync(pastas.CaminhoRegistroPendente(item.Chave), item, ct).ConfigureAwait(false);
        return item;
    }

    /// <summary>Regrava a NF pendente com o histórico das tentativas já feitas.</summary>
    /// <exception cref="InvalidOperationException">O registro pendente está ilegível (intervenção).</exception>
    /// <exception cref="ArgumentException"><paramref name="item"/> não tem o registro que o seu tipo pede.</exception>
    /// <exception cref="PersistenciaXmlFiscalException">Não foi possível gravar o arquivo de forma segura.</exception>
    public static Task AtualizarAsync(PastasNfe pastas, ItemOutboxNfe item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        ArgumentNullException.ThrowIfNull(item);

        if (item.Tipo == TipoOutboxNfe.Ilegivel)
        {
            throw new InvalidOperationException(
                "Um registro pendente ilegível não é regravado: o arquivo fica como está para o suporte.");
        }

        var problema = ProblemaDoItem(item, item.Chave);
        if (problema is not null)
        {
            throw new ArgumentException("Item do outbox da NF-e inválido: " + problema, nameof(item));
        }

        return GravarDuravelAsync(pastas.CaminhoRegistroPendente(item.Chave), item with { Versao = VersaoAtual }, ct);
    }

    /// <summary>
    /// Apaga o registro pendente da NF-e (já registrada no ERP, ou denegada no reenvio).
    /// </summary>
    /// <returns><c>true</c> se o arquivo foi apagado (ou já não existia); <c>false</c> se o sistema recusou apagar — o próximo ciclo tenta de novo.</returns>
    /// <exception cref="ArgumentException">A chave não é um nome de arquivo seguro.</exception>
    public static bool Apagar(PastasNfe pastas, string chave)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        if (!NomeSeguro(chave))
        {
            throw new ArgumentException("A chave do registro pendente não é um nome de arquivo válido.", nameof(chave));
        }

        var caminho = pastas.CaminhoRegistroPendente(chave);
        try
        {
            if (File.Exists(caminho))
            {
                File.Delete(caminho);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        return !File.Exists(caminho);
    }

    /// <summary>Se existe o arquivo pendente desta NF.</summary>
    public static bool Existe(PastasNfe pastas, string chave)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        return NomeSeguro(chave) && File.Exists(pastas.CaminhoRegistroPendente(chave));
    }

    /// <summary>
    /// Grava a reserva de um número da NF-e que não foi usado, para ser inutilizado.
    /// </summary>
    /// <remarks>
    /// Se a reserva já existe e é da mesma empresa/loja, mantém a data em que foi criada.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="pastas"/> ou <paramref name="numeracao"/> é nulo.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Número ou série da NF-e fora da faixa.</exception>
    /// <exception cref="PersistenciaXmlFiscalException">Não foi possível gravar o arquivo de forma segura.</exception>
    public static async Task<ItemAInutilizarNfe> GravarAInutilizarAsync(
        PastasNfe pastas,
        int codEmpresa,
        int codLoja,
        int numCaixa,
        NumeracaoNfe numeracao,
        string motivo,
        DateTimeOffset agora,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        ArgumentNullException.ThrowIfNull(numeracao);

        if (numeracao.NumNF < 1 || numeracao.NumNF > 999999999)
        {
            throw new ArgumentOutOfRangeException(nameof(numeracao), numeracao.NumNF, "Número da NF-e fora de 1 a 999.999.999.");
        }
        if (numeracao.Serie is < 0 or > 999)
        {
            throw new ArgumentOutOfRangeException(nameof(numeracao), numeracao.Serie, "Série da NF-e fora de 0 a 999.");
        }

        var caminho = pastas.CaminhoAInutilizar(numeracao.Serie, numeracao.NumNF);
        var criadoEm = File.Exists(caminho) && LerAInutilizar(caminho) is { } existente && !existente.Ilegivel
                       && existente.CodEmpresa == codEmpresa && existente.CodLoja == codLoja
            ? existente.CriadoEm
            : agora;

        var novo = new ItemAInutilizarNfe(
            VersaoAtual,
            codEmpresa,
            codLoja,
            numCaixa,
            numeracao.Serie,
            numeracao.NumNF,
            numeracao.CodCertificado,
            (motivo ?? "").Trim(),
            criadoEm);

        await GravarDuravelAsync(caminho, novo, ct).ConfigureAwait(false);
        return novo;
    }

    /// <summary>
    /// Lista as NF-e pendentes desta empresa/loja em disco, mais as ilegíveis.
    /// </summary>
    /// <remarks>
    /// Ordena pela emissão (ou pela gravação, sem ela) e depois pela chave.
    /// <para>Sem pasta: lista vazia.</para>
    /// </remarks>
    public static IReadOnlyList<ItemOutboxNfe> Listar(PastasNfe pastas, int codEmpresa, int codLoja)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        var itens = new List<ItemOutboxNfe>();
        foreach (var caminho in Arquivos(pastas.RegistroPendente))
        {
            var item = LerItem(caminho);
            if (item.Tipo == TipoOutboxNfe.Ilegivel || (item.CodEmpresa == codEmpresa && item.CodLoja == codLoja))
            {
                itens.Add(item);
            }
        }
        return [.. itens.OrderBy(Base).ThenBy(i => i.Chave, StringComparer.Ordinal)];
    }

    /// <summary>Lista numerações reservadas para inutilização desta empresa/loja, mais as ilegíveis.</summary>
    public static IReadOnlyList<ItemAInutilizarNfe> ListarAInutilizar(PastasNfe pastas, int codEmpresa, int codLoja)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        var itens = new List<ItemAInutilizarNfe>();
        foreach (var caminho in Arquivos(pastas.AInutilizar))
        {
            var item = LerAInutilizar(caminho);
            if (item.Ilegivel || (item.CodEmpresa == codEmpresa && item.CodLoja == codLoja))
            {
                itens.Add(item);
            }
        }
        return [.. itens.OrderBy(i => i.Serie).ThenBy(i => i.NumNF)];
    }

    /// <summary>
    /// Se existe qualquer registro pendente da NF-e em disco — só olha a pasta, sem abrir os arquivos.
    /// </summary>
    public static bool ExistePendente(PastasNfe pastas)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        return Arquivos(pastas.RegistroPendente).Any();
    }

    /// <summary>Resumo das pendências da loja, para o caixa.</summary>
    /// <remarks>
    /// Lê os itens (<see cref="Listar"/>) e delega ao cálculo puro: <see cref="Resumo(IReadOnlyList{ItemOutboxNfe},IReadOnlyList{ItemAInutilizarNfe},DateTimeOffset)"/>.
    /// </remarks>
    public static ResumoOutboxNfe Resumo(PastasNfe pastas, int codEmpresa, int codLoja, DateTimeOffset agora) =>
        Resumo(Listar(pastas, codEmpresa, codLoja), ListarAInutilizar(pastas, codEmpresa, codLoja), agora);

    /// <summary>
    /// Resumo das pendências — cálculo puro: a pendência mais velha, a mais grave e a mensagem do caixa.
    /// </summary>
    /// <remarks>
    /// Só com pendências informativas, a mensagem conta as NF-e e dá a idade da mais velha; senão,
    /// é o texto da mais grave, com quantas pendências há além dela.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="itens"/> ou <paramref name="aInutilizar"/> é nulo.</exception>
    public static ResumoOutboxNfe Resumo(
        IReadOnlyList<ItemOutboxNfe> itens,
        IReadOnlyList<ItemAInutilizarNfe> aInutilizar,
        DateTimeOffset agora)
    {
        ArgumentNullException.ThrowIfNull(itens);
        ArgumentNullException.ThrowIfNull(aInutilizar);

        var pendencias = new List<PendenciaOutboxNfe>();
        foreach (var item in itens)
        {
            var s = Situacao(item, agora);
            pendencias.Add(new PendenciaOutboxNfe(item.Chave, item.Serie, item.NumNF, AInutilizar: false, s.Nivel, s.Idade, s.Texto));
        }

        foreach (var item in aInutilizar)
        {
            var s = Situacao(item, agora);
            pendencias.Add(new PendenciaOutboxNfe("", item.Serie, item.NumNF, AInutilizar: true, s.Nivel, s.Idade, s.Texto));
        }

        if (pendencias.Count == 0)
        {
            return ResumoOutboxNfe.SemPendencia;
        }

        var maisVelha = pendencias.OrderByDescending(p => p.Idade).ThenBy(p => p.Serie).ThenBy(p => p.NumNF).First();
        var maisGrave = pendencias
            .OrderByDescending(p => Gravidade(p.Nivel))
            .ThenByDescending(p => p.Idade)
            .ThenBy(p => p.Serie)
            .ThenBy(p => p.NumNF)
            .First();

        string mensagem;
        if (maisGrave.Nivel == NivelRegistroNfe.Informativo)
        {
            mensagem = pendencias.Count.ToString(Inv) + " NF-e aguardando registro no ERP (há " + TextoIdade(maisVelha.Idade) + ").";
        }
        else
        {
            var a_mais = (pendencias.Count - 1) switch
            {
                0 => maisGrave.Texto,
                1 => maisGrave.Texto + " Há mais 1 pendência de NF-e.",
                var número => maisGrave.Texto + " Há mais " + número.ToString(Inv) + " pendências de NF-e.",
            };
            mensagem = a_mais;
        }

        return new ResumoOutboxNfe(pendencias.Count, maisVelha, maisGrave.Nivel, mensagem, pendencias);
    }

    /// <summary>A indicação de nível da pendência — cálculo puro, testável sem arquivo nem relógio.</summary>
    public static SituacaoOutboxNfe Situacao(ItemOutboxNfe item, DateTimeOffset agora)
    {
        ArgumentNullException.ThrowIfNull(item);
        var idade = Idade(item, agora);
        var numeroNf = item.NumNF.ToString(Inv);

        if (item.Tipo == TipoOutboxNfe.Ilegivel)
        {
            var partes = Frase(item.UltimoTexto);
            return new SituacaoOutboxNfe(
                NivelRegistroNfe.Intervencao,
                idade,
                "O registro pendente da NF-e " + item.Chave + " está ilegível neste computador" +
                (partes.Length > 0 ? " (" + partes + ")" : "") + ". Chame o suporte.");
        }

        if (item.ExigeIntervencao)
        {
            var codigo = string.IsNullOrWhiteSpace(item.UltimoCodigo) ? "" : " (" + item.UltimoCodigo.Trim() + ")";
            var partes = Frase(item.UltimoTexto);
            return new SituacaoOutboxNfe(
                NivelRegistroNfe.Intervencao,
                idade,
                "NF-e nº " + numeroNf + " recusada pelo ERP" + codigo +
                (partes.Length > 0 ? ": " + partes : "") + ". Chame o suporte.");
        }

        if (item.Tipo == TipoOutboxNfe.Denegada)
        {
            return new SituacaoOutboxNfe(
                NivelRegistroNfe.Denegada,
                idade,
                "NF-e nº " + numeroNf + " denegada aguardando envio ao ERP (contador).");
        }

        var nivel = NivelPelaIdade(idade);
        var complemento = "";

        // Venda sem o código do ERP: vale o nível mais grave entre o da idade e o da venda;
        // quando a idade já pesa mais, o aviso da venda vai como complemento.
        if (item.VendaSemId)
        {
            var reconciliacaoTerminou = ReconciliacaoTerminou(item, agora);
            var numOutroNivel = reconciliacaoTerminou ? NivelRegistroNfe.VendaSemIdEsgotada : NivelRegistroNfe.VendaSemId;
            if (Gravidade(numOutroNivel) >= Gravidade(nivel))
            {
                nivel = numOutroNivel;
            }
            else
            {
                complemento = " A venda foi enviada, mas o ERP não devolveu o código dela.";
            }
        }

        var texto = nivel switch
        {
            NivelRegistroNfe.Informativo => "NF-e nº " + numeroNf + " aguardando registro no ERP (há " + TextoIdade(idade) + ").",
            NivelRegistroNfe.Atencao => "NF-e nº " + numeroNf + " aguardando registro no ERP há " + TextoIdade(idade) + ". " +
                                        "Confira a internet e use Reenviar pendentes.",
            NivelRegistroNfe.Critico => "NF-e nº " + numeroNf + " sem registro no ERP há " + TextoIdade(idade) +
                                        ": o prazo de cancelamento termina em " + TextoIdade(PrazoCancelamento - idade) + ". Chame o suporte.",
            NivelRegistroNfe.VendaSemId => "A venda da NF-e nº " + numeroNf +
                                           " foi enviada, mas o ERP não devolveu o código dela; a NF-e só é registrada depois disso.",
            NivelRegistroNfe.VendaSemIdEsgotada => "A venda da NF-e nº " + numeroNf +
                                                   " foi enviada, mas o ERP não devolveu o código dela e a reconciliação automática terminou; chame o suporte.",
            _ => "NF-e nº " + numeroNf + " sem registro no ERP há " + TextoIdade(idade) +
                 ": o prazo de cancelamento terminou. " + "Chame o suporte.",
        };

        return new SituacaoOutboxNfe(nivel, idade, texto + complemento);
    }

    /// <summary>A indicação de nível da numeração reservada para inutilização — cálculo puro.</summary>
    /// <remarks>A idade conta da criação da reserva.</remarks>
    public static SituacaoOutboxNfe Situacao(ItemAInutilizarNfe item, DateTimeOffset agora)
    {
        ArgumentNullException.ThrowIfNull(item);
        var idade = agora > item.CriadoEm ? agora - item.CriadoEm : TimeSpan.Zero;

        var texto = "Número " + item.NumNF.ToString(Inv) + " da série " + item.Serie.ToString(Inv) + " foi reservado e não usado: " +
                    "inutilize no ERP.";
        return new SituacaoOutboxNfe(NivelRegistroNfe.AInutilizar, idade, texto);
    }

    /// <summary>
    /// Idade da NF pendente: a partir da emissão do XML — a data que o cancelamento mede.
    /// Sem ela, da gravação do arquivo. Nunca negativa.
    /// </summary>
    public static TimeSpan Idade(ItemOutboxNfe item, DateTimeOffset agora)
    {
        ArgumentNullException.ThrowIfNull(item);
        var baseTempo = Base(item);
        return agora > baseTempo ? agora - baseTempo : TimeSpan.Zero;
    }

    /// <summary>Se o nível deve ser mostrado no estilo de erro (vermelho).</summary>
    public static bool EstiloErro(NivelRegistroNfe nivel) =>
        nivel is NivelRegistroNfe.Critico or NivelRegistroNfe.Vencido or NivelRegistroNfe.Intervencao
            or NivelRegistroNfe.VendaSemIdEsgotada;

    /// <summary>Gravidade do nível, para escolher a pendência mais visível.</summary>
    public static int Gravidade(NivelRegistroNfe nivel) => nivel switch
    {
        NivelRegistroNfe.Nenhum => 0,
        NivelRegistroNfe.Informativo => 1,
        NivelRegistroNfe.Denegada => 2,
        NivelRegistroNfe.AInutilizar => 3,
        NivelRegistroNfe.Atencao => 4,
        NivelRegistroNfe.VendaSemId => 5,
        NivelRegistroNfe.Critico => 6,
        NivelRegistroNfe.Vencido => 7,
        NivelRegistroNfe.VendaSemIdEsgotada => 8,
        NivelRegistroNfe.Intervencao => 9,
        _ => 0,
    };

    /// <summary>Texto curto da idade para a mensagem ("47 min", "3 h", "2 dias").</summary>
    public static string TextoIdade(TimeSpan idade)
    {
        if (idade < TimeSpan.FromMinutes(1))
        {
            return "menos de 1 min";
        }

        if (idade < TimeSpan.FromHours(1))
        {
            return ((int)idade.TotalMinutes).ToString(Inv) + " min";
        }

        if (idade < TimeSpan.FromHours(48))
        {
            return ((int)idade.TotalHours).ToString(Inv) + " h";
        }

        return ((int)idade.TotalDays).ToString(Inv) + " dias";
    }

    private static NivelRegistroNfe NivelPelaIdade(TimeSpan idade)
    {
        if (idade < LimiteAtencao)
        {
            return NivelRegistroNfe.Informativo;
        }

        if (idade < LimiteCritico)
        {
            return NivelRegistroNfe.Atencao;
        }

        return idade < PrazoCancelamento ? NivelRegistroNfe.Critico : NivelRegistroNfe.Vencido;
    }

    /// <summary>
    /// Se a reconciliação automática da venda já terminou para esta NF: a data da base
    /// (<see cref="Base"/>) está a <see cref="DiasDaReconciliacao"/> dias ou mais de hoje.
    /// </summary>
    private static bool ReconciliacaoTerminou(ItemOutboxNfe item, DateTimeOffset agora)
    {
        var datadHA = DateOnly.FromDateTime(Base(item).DateTime);
        var limite = DateOnly.FromDateTime(agora.DateTime).AddDays(-DiasDaReconciliacao);
        return datadHA <= limite;
    }

    /// <summary>Instante de referência da NF: o dhEmi, ou, sem ele, o CriadoEm.</summary>
    private static DateTimeOffset Base(ItemOutboxNfe item) =>
        InstanteDoDhEmi(item.DhEmi) ?? item.CriadoEm;

    /// <summary>
    /// Instante (<see cref="System.DateTimeOffset"/>) do dhEmi; <c>null</c> se vazio, curto ou inválido.
    /// </summary>
    private static DateTimeOffset? InstanteDoDhEmi(string? dhEmi)
    {
        var texto = (dhEmi ?? "").Trim();
        return texto.Length >= 19 && DateTimeOffset.TryParse(texto, Inv, DateTimeStyles.AssumeLocal, out var data)
            ? data
            : null;
    }

    /// <summary>Texto sem espaços nas pontas e sem ponto final, para entrar numa frase.</summary>
    private static string Frase(string? texto) => (texto ?? "").Trim().TrimEnd('.').Trim();

    /// <summary>
    /// Se o nome serve de nome de arquivo na pasta: não vazio, sem espaços nas pontas, não
    /// "." nem "..", sem caracteres inválidos nem separadores de caminho.
    /// </summary>
    private static bool NomeSeguro(string? nome) =>
        !string.IsNullOrWhiteSpace(nome)
        && nome == nome.Trim()
        && nome is not ("." or "..")
        && nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && nome.IndexOfAny(SeparadoresDeCaminho) < 0;

    /// <summary>
    /// Série e número tirados do nome do arquivo pela <see cref="ChaveAcesso"/>; (0, 0) se o nome não é uma chave.
    /// </summary>
    private static (int Serie, long NumNF) IdentificacaoDoNome(string nome)
    {
        if (nome.Length == 44 && nome.Substring(22, 12).All(char.IsAsciiDigit))
        {
            return (ChaveAcesso.ExtrairSerie(nome), ChaveAcesso.ExtrairNumero(nome));
        }
        return (0, 0);
    }

    /// <summary>Problema na identificação da NF-e (chave, número e série) — <c>null</c> é bom.</summary>
    private static string? ProblemaDaIdentificacao(string? chave, long numNF, long serie)
    {
        if (chave is null || chave.Length != 44 || !chave.All(char.IsAsciiLetterOrDigit))
        {
            return "chave de acesso fora de 44 posições";
        }
        if (!chave[..6].All(char.IsAsciiDigit) || !chave[20..].All(char.IsAsciiDigit))
        {
            return "chave de acesso fora do formato (UF, AAMM, modelo, série, número e código numéricos)";
        }
        if (ChaveAcesso.ExtrairModelo(chave) != 55)
        {
            return "a chave não é de NF-e modelo 55";
        }
        if (numNF is < 1 or > 999999999)
        {
            return "número da NF-e fora de 1 a 999.999.999";
        }
        if (serie is < 0 or > 999)
        {
            return "série da NF-e fora de 0 a 999";
        }
        if (ChaveAcesso.ExtrairNumero(chave) != numNF || ChaveAcesso.ExtrairSerie(chave) != serie)
        {
            return "série ou número diferente do da chave";
        }
        return null;
    }

    /// <summary>Problema no item com a chave do arquivo — <c>null</c> é bom.</summary>
    private static string? ProblemaDoItem(ItemOutboxNfe item, string nomeDoArquivo)
    {
        if (item.Versao < 1)
        {
            return "versão do formato ausente";
        }
        if (!string.Equals(item.Chave, nomeDoArquivo, StringComparison.Ordinal))
        {
            return "a chave do conteúdo não é a do nome do arquivo";
        }
        var problemaIdentificacao = ProblemaDaIdentificacao(item.Chave, item.NumNF, item.Serie);
        if (problemaIdentificacao is not null)
        {
            return problemaIdentificacao;
        }
        switch (item.Tipo)
        {
            case TipoOutboxNfe.Autorizada:
                var registro = item.Registro;
                if (registro is null)
                {
                    return "autorizada sem o registro";
                }
                if (!string.Equals(registro.Chave, item.Chave, StringComparison.Ordinal))
                {
                    return "a chave do registro não é a do item";
                }
                return string.IsNullOrWhiteSpace(registro.Protocolo) || string.IsNullOrWhiteSpace(registro.Xml)
                    ? "registro sem protocolo ou sem nfeProc"
                    : null;
            case TipoOutboxNfe.Denegada:
                var denegacao = item.Denegacao;
                if (denegacao is null)
                {
                    return "denegada sem o pedido";
                }
                if (!string.Equals(denegacao.Chave, item.Chave, StringComparison.Ordinal))
                {
                    return "a chave da denegação não é a do item";
                }
                return string.IsNullOrWhiteSpace(denegacao.Protocolo) || string.IsNullOrWhiteSpace(denegacao.Xml)
                    ? "denegação sem protocolo ou sem nfeProc"
                    : null;
            default:
                return "tipo desconhecido";
        }
    }

    /// <summary>Arquivos JSON da pasta, em ordem ordinal do caminho; sem pasta, nenhum.</summary>
    private static IEnumerable<string> Arquivos(string pasta)
    {
        if (!Directory.Exists(pasta))
        {
            return [];
        }

        try
        {
            return [.. Directory.EnumerateFiles(pasta, "*" + Extensao)
                .Where(a => Path.GetExtension(a).Equals(Extensao, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a, StringComparer.Ordinal)];
        }
        catch (DirectoryNotFoundException)
        {
            // A pasta sumiu entre as duas chamadas.
            return [];
        }
    }

    /// <summary>Lê um registro pendente — nunca lança: arquivo ilegível vira <see cref="TipoOutboxNfe.Ilegivel"/>.</summary>
    private static ItemOutboxNfe LerItem(string caminho)
    {
        var nomeDoArquivo = Path.GetFileNameWithoutExtension(caminho);
        try
        {
            var item = JsonSerializer.Deserialize<ItemOutboxNfe>(File.ReadAllText(caminho, Encoding.UTF8), Json);
            if (item is null)
            {
                return Ilegivel(caminho, nomeDoArquivo, "arquivo vazio");
            }
            var problema = ProblemaDoItem(item, nomeDoArquivo);
            if (problema is not null)
            {
                return Ilegivel(caminho, nomeDoArquivo, problema);
            }

            item = item with { DhEmi = item.DhEmi ?? "" };
            return item;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException
                                   or ArgumentException or InvalidOperationException)
        {
            return Ilegivel(caminho, nomeDoArquivo, e is JsonException ? "JSON inválido" : "não foi possível ler o arquivo");
        }
    }

    /// <summary>Item ilegível: só o nome e a data do arquivo.</summary>
    private static ItemOutboxNfe Ilegivel(string caminho, string nome, string motivo)
    {
        var (serie, numNF) = IdentificacaoDoNome(nome);
        return new ItemOutboxNfe(0, TipoOutboxNfe.Ilegivel, 0, 0, 0, nome, numNF, serie, "",
                                 DataDoArquivo(caminho), null, null)
        {
            ExigeIntervencao = true,
            UltimoTexto = motivo,
        };
    }

    /// <summary>Lê a numeração reservada para inutilização — se o conteúdo não lê, vale o nome do arquivo.</summary>
    private static ItemAInutilizarNfe LerAInutilizar(string caminho)
    {
        var nomeDoArquivo = Path.GetFileNameWithoutExtension(caminho);
        try
        {
            var item = JsonSerializer.Deserialize<ItemAInutilizarNfe>(File.ReadAllText(caminho, Encoding.UTF8), Json);
            if (item is not null
                && item.Versao >= 1
                && string.Equals(PastasNfe.NomeAInutilizar(item.Serie, item.NumNF), nomeDoArquivo + Extensao,
                                 StringComparison.OrdinalIgnoreCase))
            {
                return item with { Motivo = item.Motivo ?? "" };
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException
                                   or ArgumentException or InvalidOperationException)
        {
            // Cai no nome do arquivo.
        }

        var casou = PadraoAInutilizar.Match(nomeDoArquivo);
        var serie = casou.Success ? int.Parse(casou.Groups[1].Value, Inv) : 0;
        var numNF = casou.Success ? long.Parse(casou.Groups[2].Value, Inv) : 0;
        return new ItemAInutilizarNfe(0, 0, 0, 0, serie, numNF, 0, "arquivo ilegível", DataDoArquivo(caminho)) { Ilegivel = true };
    }

    /// <summary>Data de escrita do arquivo em UTC — nunca lança; sem ela, <see cref="DateTimeOffset.MinValue"/>.</summary>
    private static DateTimeOffset DataDoArquivo(string caminho)
    {
        try
        {
            return new DateTimeOffset(File.GetLastWriteTimeUtc(caminho), TimeSpan.Zero);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return DateTimeOffset.MinValue;
        }
    }

    /// <summary>Mantém o histórico das tentativas do arquivo anterior da mesma NF, tipo, empresa e loja.</summary>
    private static ItemOutboxNfe ComHistorico(PastasNfe pastas, ItemOutboxNfe novo)
    {
        var caminho = pastas.CaminhoRegistroPendente(novo.Chave);
        if (!File.Exists(caminho))
        {
            return novo;
        }

        var antigo = LerItem(caminho);
        if (antigo.Tipo != novo.Tipo || antigo.CodEmpresa != novo.CodEmpresa || antigo.CodLoja != novo.CodLoja)
        {
            return novo;
        }
        return novo with
        {
            CriadoEm = antigo.CriadoEm,
            Tentativas = antigo.Tentativas,
            UltimaTentativa = antigo.UltimaTentativa,
            UltimoCodigo = antigo.UltimoCodigo,
            UltimoTexto = antigo.UltimoTexto,
            ExigeIntervencao = antigo.ExigeIntervencao,
            VendaSemId = antigo.VendaSemId,
        };
    }

    /// <summary>Escreve de forma durável: arquivo temporário gravado em disco e substituição do definitivo.</summary>
    /// <remarks>
    /// Em qualquer falha, apaga o temporário. <see cref="OperationCanceledException"/> segue como está;
    /// as demais falhas viram <see cref="PersistenciaXmlFiscalException"/>.
    /// </remarks>
    private static async Task GravarDuravelAsync<T>(string caminho, T conteudo, CancellationToken ct)
    {
        var pasta = Path.GetDirectoryName(caminho) ?? ".";

        string? temporario = null;
        try
        {
            Directory.CreateDirectory(pasta);
            temporario = caminho + ".tmp-" + Guid.NewGuid().ToString("N");

            await using (var arquivo = new FileStream(
                temporario, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16384,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(arquivo, conteudo, Json, ct).ConfigureAwait(false);
                await arquivo.FlushAsync(ct).ConfigureAwait(false);
#if NET6_0_OR_GREATER
                arquivo.Flush(flushToDisk: true);
#endif
            }

            File.Move(temporario, caminho, overwrite: true);
            temporario = null;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (temporario is not null)
            {
                try { File.Delete(temporario); } catch (Exception x) when (x is not OutOfMemoryException) { }
            }

            if (e is OperationCanceledException)
            {
                throw;
            }

            throw new PersistenciaXmlFiscalException(
                "Não foi possível gravar o registro pendente da NF-e de forma segura em '" + pasta + "'.", e);
        }
    }

    /// <summary>Separadores de caminho proibidos no nome do arquivo.</summary>
    private static readonly char[] SeparadoresDeCaminho = ['/', '\\', ':'];

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Formato do JSON: nomes sem diferença de maiúsculas na leitura, indentado na escrita.</summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// O dhEmi dentro do XML da NF-e (de 19 a 40 caracteres, sem espaços nas pontas).
    /// </summary>
    private static readonly Regex DhEmiDoNfeProc = new("<dhEmi>\\s*([^<\\s]{19,40})\\s*</dhEmi>", RegexOptions.CultureInvariant);

    /// <summary>Nome do arquivo da numeração reservada: <c>&lt;série 3&gt;-&lt;número 9&gt;</c>.</summary>
    private static readonly Regex PadraoAInutilizar = new("^(\\d{3})-(\\d{9})$", RegexOptions.CultureInvariant);

    private static string? DhEmiDoXml(string? xml)
    {
        if (string.IsNullOrEmpty(xml))
        {
            return null;
        }
        var casou = DhEmiDoNfeProc.Match(xml);
        return casou.Success ? casou.Groups[1].Value : null;
    }
}
