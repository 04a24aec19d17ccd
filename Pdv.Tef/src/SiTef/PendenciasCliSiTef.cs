using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Pdv.Tef.SiTef;

/// <summary>
/// A rede de segurança do pagamento do SiTef (manual do desenvolvedor, p.83-84):
/// o que sobra pendente no documento é desfeito na hora, e o que sobra no terminal
/// é resolvido em Consulta Total das Pendências (130) antes de qualquer venda. Sem
/// isso, uma sobra transitória — timeout respondido fora de hora, queda no meio da
/// resposta, exceção de quem usa — vira pendência indefinida que a própria biblioteca
/// não cancela.
/// </summary>
/// <remarks>
/// Só enxerga o documento SiTef do PDV — pedido pelo cupom e pela data no formato do
/// provedor; fora dele é <see langword="false"/>, e o terminal tem os pagamentos de
/// qualquer outro aplicativo.
///
/// O vínculo com uma transação de pagamento aberta por aqui também é do documento
/// inteiro: um documento com venda aberta por esta máquina e cancelamento aberto por
/// outra é indistinguível por dado nenhum. O cenário só acontece quando outra máquina
/// compartilha o terminal.
/// </remarks>
public sealed class PendenciasCliSiTef
{
    private readonly LinhaCliSiTef _linha;
    private readonly ConfiguracaoCliSiTef _configuracao;
    private readonly LogTef _log;

    // Entre CHEGOU_NA_DLL e as sobras o mesmo 161 pode já ter recebido sua decisão
    // (Finaliza(1) do sucesso total, ou Finaliza(0) de um desfazimento anterior). Esta
    // tabela guarda, por (cupom, data, pagamento), se a DLL já recebeu a decisão e qual
    // foi. A chave que vale o documento inteiro usa o número do pagamento vazio.
    private static readonly ConditionalWeakTable<LinhaCliSiTef, ConcurrentDictionary<(string Cupom, string Data, string NumeroPagamento), bool>> FinalizadosPorLinha = [];

    // O Finaliza sem número de pagamento vale para o documento inteiro: ParamAdic vazio.
    private const string DocumentoInteiro = "";

    public PendenciasCliSiTef(LinhaCliSiTef linha, ConfiguracaoCliSiTef configuracao, LogTef log)
    {
        _linha = linha ?? throw new ArgumentNullException(nameof(linha));
        _configuracao = configuracao ?? throw new ArgumentNullException(nameof(configuracao));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    private ConcurrentDictionary<(string Cupom, string Data, string NumeroPagamento), bool> Finalizados =>
        FinalizadosPorLinha.GetValue(_linha, static _ => new());

    /// <summary>Texto que amarra uma operação a um lançamento do documento, para os dois lados da rede de segurança.</summary>
    public static string ParamAdicDoPagamento(string numeroPagamento) => $"{{NumeroPagamentoCupom={numeroPagamento}}}";

    /// <summary>ContaPendencias (manual, p.79): o retorno é a quantidade de pendências; -13 é a ausência declarada pelo manual.</summary>
    public static bool SemPendencia(int contagem) => contagem is 0 or (int)FuncaoCliSiTef.SemPendencias;

    public bool JaFinalizado(string cupom, string data, string numeroPagamento, out bool confirmado) =>
        Finalizados.TryGetValue((cupom, data, numeroPagamento), out confirmado);

    public bool JaFinalizadoPorDocumento(string cupom, string data, out bool confirmado) =>
        Finalizados.TryGetValue((cupom, data, DocumentoInteiro), out confirmado);

    /// <summary>A pendência é do documento deste PDV: mesmo cupom e mesma data no formato do provedor.</summary>
    public static bool NoFormatoDoPdv(PendenciaCliSiTef pendencia)
    {
        ArgumentNullException.ThrowIfNull(pendencia);
        var cupom = (pendencia.CupomFiscal ?? "").Trim();
        var data = (pendencia.DataFiscal ?? "").Trim();
        return cupom.Length == 19
            && cupom.All(char.IsAsciiDigit)
            && DateTime.TryParseExact(data, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>ContaPendencias sobre a transação guardada em estado Iniciada — o mesmo estado e a mesma sentinela do laço.</summary>
    public Task<ResultadoCliSiTef> ContarAsync(string cupom, string data, Guid? transacao, CancellationToken ct = default) =>
        _linha.ContarPendentesAsync(_configuracao, data, cupom, transacao, ct);

    /// <summary>
    /// Consulta Total das Pendências (131) para o documento da operação. Uma resposta
    /// com outro cupom ou outra data é descartada inteira.
    /// </summary>
    public async Task<ConsultaDocumentoCliSiTef> ConsultarDocumentoAsync(string cupom, string data, string hora, Guid? transacao, CancellationToken ct = default)
    {
        var (ciclo, falha) = await ExecutarConsultaAsync(FuncaoCliSiTef.PendenciasDoDocumento, cupom, data, hora, transacao, ct).ConfigureAwait(false);
        if (falha is not null)
        {
            return new ConsultaDocumentoCliSiTef([], falha);
        }

        var pendencias = ciclo!.Resposta.Pendencias();
        var estranho = pendencias.FirstOrDefault(p => (p.CupomFiscal is not null && p.CupomFiscal.Trim() != cupom) ||
                                                     (p.DataFiscal is not null && p.DataFiscal.Trim() != data));
        if (estranho is not null)
        {
            _log.Registrar(transacao, $"SITEF 131 cupom {cupom} data {data}: bloco com cupom '{estranho.CupomFiscal}' e data '{estranho.DataFiscal}' - consulta descartada");
            return new ConsultaDocumentoCliSiTef([], "A consulta das pendências do SiTef devolveu um documento diferente do pedido.");
        }

        var lista = pendencias.Select(p => p with { NumeroPagamento = string.IsNullOrWhiteSpace(p.NumeroPagamento) ? null : p.NumeroPagamento.Trim() }).ToList();
        _log.Registrar(transacao, $"SITEF 131 cupom {cupom} data {data}: {lista.Count} pendencia(s), 161 = [{string.Join(",", lista.Select(p => p.NumeroPagamento ?? "sem 161"))}]");
        return new ConsultaDocumentoCliSiTef(lista, null);
    }

    /// <summary>
    /// Consulta Total das Pendências do terminal inteiro (130). Devolve cada
    /// pendência com o documento que a gerou e a função original, para decidir
    /// por documento e conferir o cancelamento certo.
    /// </summary>
    public async Task<ConsultaDocumentoCliSiTef> ConsultarTerminalAsync(DocumentoFiscalSiTef documento, string hora, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(documento);
        var (ciclo, falha) = await ExecutarConsultaAsync(FuncaoCliSiTef.PendenciasDoTerminal, documento.CupomFiscal, documento.DataFiscal, hora, null, ct).ConfigureAwait(false);
        if (falha is not null)
        {
            return new ConsultaDocumentoCliSiTef([], falha);
        }

        var lista = ciclo!.Resposta.Pendencias().Select(p => p with
        {
            NumeroPagamento = string.IsNullOrWhiteSpace(p.NumeroPagamento) ? null : p.NumeroPagamento.Trim(),
            CupomFiscal = p.CupomFiscal?.Trim(),
            DataFiscal = p.DataFiscal?.Trim(),
        }).ToList();
        _log.Registrar(null, $"SITEF 130: {lista.Count} pendencia(s) no terminal = [{string.Join(",", lista.Select(p => $"{p.CupomFiscal}/{p.DataFiscal}/{p.NumeroPagamento ?? "sem 161"}/211={p.FuncaoOriginal}"))}]");
        return new ConsultaDocumentoCliSiTef(lista, null);
    }

    // O laço da 131/130 sem operador: as telas do laço recebem os retornos neutros de
    // TelaSemOperador. Com um token que pode cancelar, a espera cede ao tempo de quem
    // chamou, e o laço segue na linha.
    private async Task<(ResultadoCapturaCliSiTef? Ciclo, string? Falha)> ExecutarConsultaAsync(FuncaoCliSiTef funcao, string cupom, string data, string hora, Guid? transacao, CancellationToken ct)
    {
        var captura = new CapturaCliSiTef(new TelaSemOperador(ct), _log, transacao: transacao);
        var tarefa = captura.ExecutarAsync(_linha, _configuracao, new OperacaoCliSiTef
        {
            Funcao = funcao,
            CupomFiscal = cupom,
            DataFiscal = data,
            HoraFiscal = hora,
            ParamAdic = ParametrosCliSiTef.ParamAdic(funcao, 1, 0),
        });
        if (ct.CanBeCanceled)
        {
            var desistiu = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registro = ct.Register(() => desistiu.TrySetResult());
            if (await Task.WhenAny(tarefa, desistiu.Task).ConfigureAwait(false) != tarefa)
            {
                // A espera cedeu ao tempo de quem chamou. O ciclo segue na linha (a
                // captura segue drenando), e o registro em Iniciada vale.
                _log.Registrar(transacao, $"SITEF {(int)funcao} cupom {cupom} data {data}: a espera foi abandonada (tempo de quem chamou); o laco segue na linha");
                return (null, "O SiTef não respondeu no tempo desta conferência. A operação pode ter terminado no pinpad: a transação continua registrada e será conferida de novo.");
            }
        }
        var ciclo = await tarefa.ConfigureAwait(false);
        if (ciclo.RetornoDoInicia == -1 && !ciclo.LacoComecou)
        {
            await _linha.DesmarcarConfiguracaoAsync(transacao).ConfigureAwait(false);
        }

        if (ciclo.FalhaDaLinha is not null || ciclo.Classificacao != ClassificacaoCliSiTef.Aprovada)
        {
            return (null, ciclo.Mensagem.Length > 0 ? ciclo.Mensagem : "A consulta das pendências do SiTef não terminou.");
        }
        return (ciclo, null);
    }

    /// <summary>
    /// Acha o cartão certo numa consulta de pendências desta máquina: o casamento que o
    /// atendimento faz antes de fechar uma operação, pelo valor em centavos e pela
    /// função original. Pendência de outro registro aberto por esta máquina fica de fora
    /// (<paramref name="deOutros"/>). Único e com 161 é o achado; nenhum é nenhum; um
    /// sem o 161 ou mais de um é ambíguo.
    /// </summary>
    public static ResultadoCasamentoSiTef CasarPagamento(IReadOnlyList<PendenciaCliSiTef> pendencias, IReadOnlySet<string> deOutros, long valorCentavos, int funcao)
    {
        ArgumentNullException.ThrowIfNull(pendencias);
        ArgumentNullException.ThrowIfNull(deOutros);
        var candidatas = pendencias
            .Where(p => p.NumeroPagamento is null || !deOutros.Contains(p.NumeroPagamento))
            .Where(p => p.ValorEmCentavos == valorCentavos && MesmaFuncao(p.FuncaoOriginal, funcao))
            .ToList();
        return candidatas switch
        {
            [] => new(CasamentoPagamentoSiTef.Nenhum, null),
            [{ TemNumeroPagamento: true } unica] => new(CasamentoPagamentoSiTef.Unico, unica.NumeroPagamento),
            _ => new(CasamentoPagamentoSiTef.Ambiguo, null),
        };
    }

    public static bool MesmaFuncao(string? funcaoOriginal, int funcao) =>
        int.TryParse((funcaoOriginal ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var valor) && valor == funcao;

    /// <summary>
    /// A função original pertence ao conjunto dos cancelamentos — o resolvedor que
    /// fecha um pagamento por este casamento só aceita pendência desta lista.
    /// </summary>
    public static bool FuncaoDeCancelamento(string? funcaoOriginal) =>
        MesmaFuncao(funcaoOriginal, (int)FuncaoCliSiTef.Cancelamento) ||
        MesmaFuncao(funcaoOriginal, (int)FuncaoCliSiTef.CancelamentoCarteiraDigital) ||
        MesmaFuncao(funcaoOriginal, (int)FuncaoCliSiTef.CancelamentoCredito) ||
        MesmaFuncao(funcaoOriginal, (int)FuncaoCliSiTef.CancelamentoDebito);

    /// <summary>
    /// Finaliza direto pelo PDV — a rede de segurança do pagamento do SiTef
    /// (manual do desenvolvedor, p.83-84). <paramref name="confirma"/> verdadeiro
    /// confirma; falso desfaz. Com <paramref name="numeroPagamento"/> marca a pendência
    /// com a identificação que o laço do SiTef usa; nulo encerra o documento inteiro.
    /// </summary>
    public async Task<ResultadoCliSiTef> FinalizarAsync(bool confirma, string cupom, string data, string hora,
        string? numeroPagamento, TransacaoTef? registro, JornalTef? jornal, CancellationToken ct = default)
    {
        var paramAdic = numeroPagamento is null ? DocumentoInteiro : ParamAdicDoPagamento(numeroPagamento);
        var resultado = await _linha.FinalizarAsync(
            _configuracao, new FinalizacaoCliSiTef(confirma, cupom, data, hora, paramAdic), registro, jornal, ct).ConfigureAwait(false);
        // A partir de CHEGOU_NA_DLL o SiTef recebeu a decisão (manual, p.84: o
        // cancelamento de uma pendência é justamente o Finaliza(0)).
        if (resultado.ChegouNaDll)
        {
            Finalizados[(cupom, data, numeroPagamento ?? DocumentoInteiro)] = confirma;
        }
        return resultado;
    }

    /// <summary>
    /// Pós-checagem da rede de segurança, na ordem que o manual pede (manual, p.82-84):
    /// ContaPendencias decide quantas pendências o documento tem; a diferença
    /// para o esperado na journal (<see cref="RegistrosDoDocumentoSiTef.Esperadas"/>)
    /// mora em Consulta Total das Pendências (131); cada sobra fecha com
    /// Finaliza(0) + 161. Na dúvida a operação segue como veio e o registro fica
    /// pendente na journal; o retorno diz, para quem chamou, o desfecho e os 161 desfeitos.
    /// </summary>
    public async Task<ResultadoPosChecagem> PosChecarAsync(string cupom, string data, string hora,
        Func<Task<RegistrosDoDocumentoSiTef?>> outrosRegistros, TransacaoTef? registro = null, JornalTef? jornal = null)
    {
        ArgumentNullException.ThrowIfNull(outrosRegistros);

        var id = registro?.Id;
        var contada = await ContarAsync(cupom, data, id).ConfigureAwait(false);
        if (!contada.ChegouNaDll)
        {
            return Impossivel(id, $"a contagem nao chegou na DLL: {contada.Mensagem}");
        }

        var quantidade = contada.Retorno;
        if (SemPendencia(quantidade))
        {
            _log.Registrar(id, $"SITEF pos-checagem: o documento nao tem pendencia ({quantidade})");
            return new ResultadoPosChecagem(DesfechoPosChecagem.NadaPendente, [], "");
        }
        if (quantidade < 0)
        {
            // Retornos diferentes de -13 SEM pendencia significam erro na funcao; o
            // manual manda nao resolver nada nesse caso (manual, p.79).
            return Impossivel(id, $"a contagem devolveu {quantidade}");
        }

        // Só depois do ContaPendencias os registros de outras operações são lidos.
        var outros = await outrosRegistros().ConfigureAwait(false);
        if (outros is null)
        {
            return Impossivel(id, $"um registro do journal esta' ilegivel e o documento tem {quantidade} pendencia(s)");
        }

        var esperadas = outros.Esperadas;
        if (quantidade <= esperadas)
        {
            _log.Registrar(id, $"SITEF pos-checagem: {quantidade} pendente(s), {esperadas} esperada(s) - nada pendente alem do esperado");
            return new ResultadoPosChecagem(DesfechoPosChecagem.NadaPendente, [], "");
        }

        var consulta = await ConsultarDocumentoAsync(cupom, data, hora, id).ConfigureAwait(false);
        if (!consulta.Ok)
        {
            return Impossivel(id, $"a funcao 131 falhou: {consulta.Falha}");
        }

        var sobras = consulta.Pendencias.Where(p => p.NumeroPagamento is null || !outros.DeOutros.Contains(p.NumeroPagamento)).ToList();
        if (sobras.Any(p => !p.TemNumeroPagamento))
        {
            return Impossivel(id, "pendencia sem o 161 no documento");
        }
        if (sobras.Count == 0)
        {
            _log.Registrar(id, $"SITEF pos-checagem: {quantidade} pendente(s), {esperadas} esperada(s), mas todas sao de outros registros - nada a desfazer");
            return new ResultadoPosChecagem(DesfechoPosChecagem.NadaPendente, [], "");
        }
        if (sobras.Count > quantidade - esperadas)
        {
            // Mais sobras do que a diferença: um cartão aprovado do documento ficou
            // sem registro que o espere; nunca chuta o que sobrar.
            return Impossivel(id, $"{sobras.Count} sobra(s) para {quantidade} pendente(s) e {esperadas} esperada(s): um cartao aprovado do documento esta' sem o 161");
        }

        // Os números já finalizados nesta linha seguem listados mesmo já recebidos e
        // não são tratados de novo. O Finaliza(0) da sobra que é deste registro leva o
        // registro e a journal; as outras sobras vão sem eles.
        var idDoRegistro = registro is not null && registro.DadosProvedor.TryGetValue("SITEF_IDPAG", out var idpag) ? idpag : null;
        var desfeitos = new List<string>();
        foreach (var sobra in sobras)
        {
            var numero = sobra.NumeroPagamento!;
            if (JaFinalizado(cupom, data, numero, out var confirmou))
            {
                _log.Registrar(id, $"SITEF pos-checagem: o 161 {numero} ja' recebeu Finaliza({(confirmou ? 1 : 0)}) neste processo e segue listado (retido) - nao e' tratado de novo");
                continue;
            }
            var propria = string.Equals(numero, idDoRegistro, StringComparison.Ordinal);
            _log.Registrar(id, $"SITEF pos-checagem: sobrou o 161 {numero} - Finaliza(0) individual");
            var final = await FinalizarAsync(false, cupom, data, hora, numero,
                propria ? registro : null, propria ? jornal : null).ConfigureAwait(false);
            if (!final.ChegouNaDll)
            {
                return Impossivel(id, $"o Finaliza(0) do 161 {numero} nao chegou na DLL: {final.Mensagem}");
            }
            desfeitos.Add(numero);
        }
        return desfeitos.Count == 0
            ? new ResultadoPosChecagem(DesfechoPosChecagem.NadaPendente, [], "")
            : new ResultadoPosChecagem(DesfechoPosChecagem.DesfezSobra, desfeitos, "");
    }

    private ResultadoPosChecagem Impossivel(Guid? id, string motivo)
    {
        _log.Registrar(id, $"SITEF pos-checagem IMPOSSIVEL: {motivo}");
        return new ResultadoPosChecagem(DesfechoPosChecagem.Impossivel, [], motivo);
    }

    /// <summary>
    /// <see cref="ITelaTef"/> sem operador atrás: as telas recebem retornos neutros,
    /// as perguntas são respondidas com não, e o cancelamento segue o
    /// <see cref="CancellationToken"/> de quem chamou.
    /// </summary>
    private sealed class TelaSemOperador(CancellationToken teto) : ITelaTef
    {
        public Task AbrirAguardoAsync(string mensagem, bool permiteCancelar = true) => Task.CompletedTask;
        public Task AtualizarAguardoAsync(string mensagem) => Task.CompletedTask;
        public Task FecharAguardoAsync() => Task.CompletedTask;
        public bool CancelamentoPedido => teto.IsCancellationRequested;
        public void ZerarCancelamento() { }
        public Task AvisarAsync(string mensagem) => Task.CompletedTask;
        public Task<bool> PerguntarAsync(string mensagem) => Task.FromResult(false);
    }
}

/// <summary>
/// Uma transação pendente no terminal: o documento que a gerou, o número do
/// pagamento (161), a função original e o valor.
/// </summary>
public sealed record PendenciaCliSiTef(string? CupomFiscal, string? NumeroPagamento, string? DataFiscal, string? HoraFiscal, string? FuncaoOriginal, string? ValorOriginal)
{
    /// <summary>A pendência traz o número do pagamento (161).</summary>
    public bool TemNumeroPagamento => NumeroPagamento is not null;

    /// <summary>Valor do lançamento em centavos; nulo quando não há valor legível.</summary>
    public long? ValorEmCentavos => ValorSiTef.LerCentavos(ValorOriginal);
}
