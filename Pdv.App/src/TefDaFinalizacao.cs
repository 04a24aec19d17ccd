using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Pdv.Nucleo.Venda;
using Pdv.Tef;
using Pdv.Tef.SiTef;

namespace Pdv.App;

/// <summary>
/// O TEF de uma abertura da finalização: cobra cada forma de cartão ou PIX no provedor do caixa,
/// guarda as transações no jornal do TEF, confirma depois da venda gravada, desfaz o que sai da
/// grade e confere as que ficaram abertas em vendas anteriores.
/// </summary>
public sealed class TefDaFinalizacao
{
    private readonly ConfiguracaoTef _config;
    private readonly ITefProvider? _provedor;
    private readonly JornalTef _jornal;
    private readonly ITelaTef _tela;
    private readonly IBuscaVendaTef _repositorio;
    private readonly LogTef _log;
    private readonly int _codEmpresa, _codLoja, _numCaixa, _codUsuario;

    // As transações cobradas nesta abertura, pelo id que a grade guarda em TefTransacao.
    private readonly Dictionary<Guid, TransacaoTef> _transacoes = new();
    // Canceladas desde a última retirada dos comprovantes de cancelamento.
    private readonly List<TransacaoTef> _canceladas = new();
    // Pendências que o SiTef conferiu sem nada pendente no cupom (o descarte não mexe no SiTef).
    private readonly HashSet<Guid> _conferidasNoSiTef = new();
    // Registros SiTef de outro terminal ou loja, já avisados na conferência.
    private readonly HashSet<Guid> _deOutroTerminal = new();
    private IReadOnlySet<Guid> _protegidas = new HashSet<Guid>();
    private IReadOnlyList<string> _ilegiveis = [];

    public TefDaFinalizacao(
        ConfiguracaoTef config, ITefProvider? provedor, JornalTef jornal, ITelaTef executor,
        IBuscaVendaTef repositorio, LogTef log, int codEmpresa, int codLoja, int numCaixa, int codUsuario)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _provedor = provedor;
        _jornal = jornal ?? throw new ArgumentNullException(nameof(jornal));
        _tela = executor ?? throw new ArgumentNullException(nameof(executor));
        _repositorio = repositorio ?? throw new ArgumentNullException(nameof(repositorio));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
        _codUsuario = codUsuario;
    }

    /// <summary>A configuração do banco, com o caixa e o operador desta sessão.</summary>
    public static ConfiguracaoTef Converter(DadosConfiguracaoTef dados, int numCaixa, string operador)
    {
        ArgumentNullException.ThrowIfNull(dados);
        return new ConfiguracaoTef
        {
            ModeloTef = dados.ModeloTef,
            TpoTef = dados.TpoTef,
            SmartTokenLoja = dados.SmartTokenLoja,
            SuperTefClienteChave = dados.SuperTefClienteChave,
            MercadoPagoTokenLoja = dados.MercadoPagoTokenLoja,
            VotiTefTokenLoja = dados.VotiTefTokenLoja,
            UtilizaPixTef = dados.UtilizaPixTef,
            MultiplosCartoes = dados.MultiplosCartoes,
            NumeroMaximoCartoes = dados.NumeroMaximoCartoes,
            TrocoMaximo = dados.TrocoMaximo,
            ExibicaoQrCode = dados.ExibicaoQrCode,
            ImprimirViaClienteReduzida = dados.ImprimirViaClienteReduzida,
            SuportaViasDiferenciadas = dados.SuportaViasDiferenciadas,
            VisualizaImpressaoTef = dados.VisualizaImpressaoTef,
            ArqLog = dados.ArqLog,
            IpServidorTef = dados.IpServidorTef,
            NumeroLogicoTef = dados.NumeroLogicoTef,
            NumeroLojaTef = dados.NumeroLojaTef,
            ParametrosTef = dados.ParametrosTef,
            MensagemPinpadTef = dados.MensagemPinpadTef,
            PontoCaptura = dados.PontoCaptura,
            PortaTef = dados.PortaTef,
            CnpjEstabelecimento = dados.CnpjEstabelecimento,
            NumCaixa = numCaixa,
            Operador = operador ?? "",
        };
    }

    /// <summary>O aviso do TEF ADM num caixa com TEF na nuvem.</summary>
    public static string FraseAdmNaNuvem(ProvedorTef provedor)
        => $"O {provedor.Nome()} não tem TEF ADM no PDV: as operações administrativas são feitas no portal do {provedor.Nome()}.";

    /// <summary>Há TEF configurado e o provedor subiu.</summary>
    public bool Ativo => _config.PossuiTef && _provedor is not null;

    /// <summary>O TEF está configurado, mas o provedor não pôde ser montado.</summary>
    public bool LigadoSemProvedor => _config.PossuiTef && _provedor is null;

    /// <summary>Cobrança ou estorno em curso.</summary>
    public bool EmOperacao { get; private set; }

    /// <summary>O provedor é uma maquininha na nuvem (a venda coberta finaliza sozinha).</summary>
    public bool EhNuvem => _provedor?.Provedor.EhNuvem() == true;

    public string AvisoSemProvedor()
    {
        var recusa = _config.Provedor == ProvedorTef.SiTef ? ParametrosCliSiTef.Montar(_config).Recusa : null;
        return $"O TEF {_config.Provedor.Nome()} deste caixa está ligado, mas não pôde ser iniciado"
               + (string.IsNullOrWhiteSpace(recusa) ? "" : ": " + recusa.Trim())
               + ". Os cartões não passam pelo TEF.";
    }

    /// <summary>Como a forma é cobrada no TEF; sem provedor, nenhuma forma passa por ele.</summary>
    public TipoCobrancaTef TipoDaForma(int tpoForma)
        => _provedor is null ? TipoCobrancaTef.Nenhum : _config.TipoCobranca(tpoForma);

    public static bool TemTransacaoNaGrade(IEnumerable<FormaIncluida> formas)
        => formas.Any(f => f.TefTransacao is not null);

    /// <summary>O que falta pagar, com o desconto/acréscimo da forma que ainda não entrou no subtotal.</summary>
    public static decimal RestanteParaCobrar(decimal subtotal, decimal recebido, decimal descontoForma, decimal acrescimoForma)
        => Math.Max(RoundAbnt.Arredondar(subtotal - descontoForma + acrescimoForma - recebido, 2), 0m);

    /// <summary>As parcelas da grade: as que o crédito aprovou; débito, PIX e voucher são à vista.</summary>
    public static int ParcelasNaGrade(TipoCobrancaTef tipo, int qtdParcelas, int parcelasAprovadas)
        => tipo != TipoCobrancaTef.Credito ? 1 : parcelasAprovadas > 0 ? parcelasAprovadas : Math.Max(qtdParcelas, 1);

    /// <summary>A transação aprovada vai para a linha da grade.</summary>
    public static void PreencherForma(TransacaoTef transacao, FormaIncluida forma)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(forma);
        forma.TefTransacao = transacao.Id;
        forma.NumTransacao = transacao.NumTransacao;
        forma.CnpjAdministradora = transacao.CnpjCredenciadora;
        forma.TefPaymentId = transacao.PaymentId;
        forma.BandeiraTef = transacao.Bandeira;
        if (forma.CodAutorizacaoCartao.Trim().Length == 0)
            forma.CodAutorizacaoCartao = transacao.CodigoAutorizacao;
    }

    /// <summary>Maiúsculas, sem acento e sem espaços sobrando, para casar o nome do TEF com o da casa.</summary>
    public static string NormalizarBandeira(string? bandeira)
    {
        var sem = new StringBuilder();
        foreach (var c in (bandeira ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sem.Append(char.ToUpperInvariant(c));
        }
        return string.Join(' ', sem.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>A taxa escolhida contradiz a aprovação: outra quantidade de parcelas ou outra bandeira.</summary>
    public static bool TaxaDivergeDoTef(int parcelasDaTaxa, string bandeiraDaTaxa, int parcelasDoTef, string bandeiraDoTef)
    {
        if (Math.Max(parcelasDaTaxa, 1) != Math.Max(parcelasDoTef, 1)) return true;
        var daTaxa = NormalizarBandeira(bandeiraDaTaxa);
        var doTef = NormalizarBandeira(bandeiraDoTef);
        // Sem bandeira de um dos lados (TEF automático) não há o que comparar.
        return daTaxa.Length > 0 && doTef.Length > 0
               && !daTaxa.Contains(doTef, StringComparison.Ordinal) && !doTef.Contains(daTaxa, StringComparison.Ordinal);
    }

    /// <summary>O tipo de transação da taxa que casa com o que o TEF cobrou; senão o anterior ou o primeiro.</summary>
    public static string? TipoDaTaxaParaOTef(IReadOnlyList<string> tipos, TipoCobrancaTef tipoDoTef, int parcelas, string tipoAnterior)
    {
        ArgumentNullException.ThrowIfNull(tipos);
        var procurado = tipoDoTef switch
        {
            TipoCobrancaTef.Debito => "DEBITO",
            TipoCobrancaTef.Credito => "CREDITO",
            TipoCobrancaTef.Pix => "PIX",
            TipoCobrancaTef.Voucher => "VOUCHER",
            _ => null,
        };
        var candidatos = procurado is null ? [] : tipos.Where(t => NormalizarBandeira(t).Contains(procurado, StringComparison.Ordinal)).ToList();
        // No crédito parcelado, o tipo que fala em parcela vence o à vista.
        if (candidatos.Count > 1 && tipoDoTef == TipoCobrancaTef.Credito)
            return candidatos.FirstOrDefault(t => NormalizarBandeira(t).Contains("PARC", StringComparison.Ordinal) == parcelas > 1)
                   ?? candidatos[0];
        return candidatos.FirstOrDefault()
               ?? tipos.FirstOrDefault(t => t == tipoAnterior)
               ?? tipos.FirstOrDefault();
    }

    /// <summary>
    /// Com a transação TEF saindo da grade, o que fazer com o desconto/acréscimo da forma que já entrou no
    /// subtotal: fica enquanto outra transação da grade o sustenta; sem nenhuma, é desfeito.
    /// </summary>
    public static DestinoRateioDaForma DestinoDoRateio(IReadOnlyList<FormaIncluida> formas, IReadOnlySet<Guid> saindo, bool rateioAplicado)
    {
        if (!rateioAplicado) return DestinoRateioDaForma.Nada;
        var comRateio = formas.Where(f => f.ValDescontoForma > 0 || f.ValAcrescimoForma > 0).ToList();
        if (!comRateio.Any(f => f.TefTransacao is { } id && saindo.Contains(id))) return DestinoRateioDaForma.Nada;
        return formas.Any(f => f.TefTransacao is { } outra && !saindo.Contains(outra))
            ? DestinoRateioDaForma.Manter
            : DestinoRateioDaForma.Desfazer;
    }

    /// <summary>As transações desta abertura que a grade usa.</summary>
    public IReadOnlyList<TransacaoTef> TransacoesDaGrade(IEnumerable<FormaIncluida> grade)
        => grade.Where(f => f.TefTransacao is not null).Select(f => f.TefTransacao!.Value).Distinct()
            .Where(_transacoes.ContainsKey).Select(id => _transacoes[id]).ToList();

    /// <summary>
    /// Cobra a forma no TEF. A transação vai ao jornal antes da cobrança; negada, sai dele; sem desfecho,
    /// fica para a conferência da próxima abertura.
    /// </summary>
    public async Task<CobrancaTefNaFinalizacao> CobrarAsync(
        int tpoForma, long codForma, decimal valor, int parcelas, decimal restante, IReadOnlyList<FormaIncluida> grade)
    {
        var tipo = TipoDaForma(tpoForma);
        if (_provedor is null || tipo == TipoCobrancaTef.Nenhum)
            return CobrancaTefNaFinalizacao.Recusada(LigadoSemProvedor ? AvisoSemProvedor() : "Esta forma de pagamento não passa pelo TEF.");
        if (RoundAbnt.Arredondar(valor, 2) <= 0)
            return CobrancaTefNaFinalizacao.Recusada("Campo Valor Recebido deve ser maior que 0.");
        if (RoundAbnt.Arredondar(valor, 2) > RoundAbnt.Arredondar(restante + _config.TrocoMaximo, 2))
            return CobrancaTefNaFinalizacao.Recusada(
                $"O valor do TEF não pode passar do que falta pagar (R$ {restante.ToString("#,##0.00", PtBr)}).");
        var cartoes = TransacoesDaGrade(grade).Count;
        if (cartoes > 0 && !_config.MultiplosCartoes)
            return CobrancaTefNaFinalizacao.Recusada("Este caixa não aceita mais de um pagamento TEF na mesma venda.");
        if (_config.NumeroMaximoCartoes > 0 && cartoes >= _config.NumeroMaximoCartoes)
            return CobrancaTefNaFinalizacao.Recusada($"Este caixa aceita no máximo {_config.NumeroMaximoCartoes} pagamentos TEF na mesma venda.");

        var agora = DateTimeOffset.Now;
        var transacao = new TransacaoTef
        {
            Id = Guid.NewGuid(),
            Provedor = _provedor.Provedor,
            CodEmpresa = _codEmpresa,
            CodLoja = _codLoja,
            NumCaixa = _numCaixa,
            CodUsuario = _codUsuario,
            CriadaEm = agora,
            AtualizadaEm = agora,
            Estado = EstadoTransacaoTef.Solicitada,
            Tipo = tipo,
            TpoForma = tpoForma,
            CodForma = codForma,
            Valor = RoundAbnt.Arredondar(valor, 2),
            ParcelasSolicitadas = Math.Max(parcelas, 1),
        };
        EmOperacao = true;
        try
        {
            try { await _jornal.GravarAsync(transacao); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return CobrancaTefNaFinalizacao.Recusada("Não foi possível registrar a transação TEF no disco; nada foi cobrado. Detalhe: " + ex.Message);
            }
            _log.Registrar(transacao.Id, $"FINALIZACAO cobrar {tipo} forma {codForma} valor {transacao.Valor:0.00} parcelas {transacao.ParcelasSolicitadas}");

            ResultadoCobrancaTef resultado;
            try { resultado = await _provedor.CobrarAsync(transacao, _jornal, _tela, CancellationToken.None); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log.Registrar(transacao.Id, "FINALIZACAO cobranca falhou: " + ex.Message);
                return CobrancaTefNaFinalizacao.SemDesfecho("O TEF falhou durante a cobrança (" + ex.Message
                    + "): a transação ficou registrada e será conferida na próxima abertura da finalização. CONFIRA A MAQUININHA.");
            }

            if (resultado.Situacao == SituacaoTef.Aprovada)
            {
                _transacoes[transacao.Id] = transacao;
                var registrado = transacao.ValorAprovado > 0 ? transacao.ValorAprovado : transacao.Valor;
                return new CobrancaTefNaFinalizacao(true, resultado.Mensagem, transacao, registrado);
            }

            if (resultado.Situacao == SituacaoTef.Indeterminada)
                return CobrancaTefNaFinalizacao.SemDesfecho(Juntar(resultado.Mensagem,
                    "A transação ficou registrada e será conferida na próxima abertura da finalização. CONFIRA A MAQUININHA antes de cobrar de novo."));

            var erro = await _jornal.ConcluirAsync(transacao, DesfechoTef.Negada);
            if (erro is not null) _log.Registrar(transacao.Id, "FINALIZACAO negada nao saiu do jornal: " + erro);
            var mensagem = resultado.Mensagem.Trim().Length > 0 ? resultado.Mensagem.Trim() : "Transação TEF negada.";
            // Uma confirmação que ficou pendente no host é resolvida agora, com o operador.
            if (resultado.PendenciaHost is { } pendencia)
                mensagem = Juntar(mensagem, await ResolverPendenciaDoHostAsync(pendencia));
            return CobrancaTefNaFinalizacao.Recusada(mensagem);
        }
        finally
        {
            EmOperacao = false;
        }
    }

    private async Task<string> ResolverPendenciaDoHostAsync(PendenciaHostTef pendencia)
    {
        bool confirmar;
        try
        {
            confirmar = await _tela.PerguntarAsync("Há uma transação TEF anterior pendente no host (" + pendencia.Descricao()
                + "). CONFIRMAR essa transação? Não a desfaz.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { confirmar = false; }
        var resolvida = await _provedor!.ResolverPendenciaDoHostAsync(pendencia, confirmar, null, CancellationToken.None);
        return resolvida.Ok
            ? $"A transação pendente no host foi {(confirmar ? "confirmada" : "desfeita")}: cobre de novo."
            : "A transação pendente no host não foi resolvida: " + resolvida.Mensagem;
    }

    /// <summary>O aviso à operadora quando <see cref="DesfazerOuEstornarAsync"/> só pediu o cancelamento
    /// (EmAndamento ou Pendente): a transação saiu da venda, mas a cobrança fica até a conferência.</summary>
    public const string AvisoCancelamentoPedido = "O cancelamento desta transação foi pedido ao TEF e ainda não terminou: ele será conferido na próxima abertura da finalização. CONFIRA A MAQUININHA antes de cobrar de novo.";

    /// <summary>
    /// Tira a transação da venda: desfaz a que ainda não foi confirmada, estorna a confirmada. Desfeita, ela
    /// sai do jornal e o comprovante de cancelamento fica para <see cref="RetirarComprovantesDeCancelamento"/>.
    /// </summary>
    public async Task<ResultadoOperacaoTef> DesfazerOuEstornarAsync(Guid id)
    {
        if (_provedor is null) return new ResultadoOperacaoTef(false, AvisoSemProvedor());
        if (!_transacoes.TryGetValue(id, out var transacao))
            return new ResultadoOperacaoTef(false, "A transação TEF não é desta venda.");
        EmOperacao = true;
        try
        {
            var confirmada = transacao.Estado == EstadoTransacaoTef.Confirmada;
            ResultadoOperacaoTef resultado;
            try
            {
                resultado = !confirmada ? await _provedor.DesfazerAsync(transacao, _tela, CancellationToken.None)
                    : EhNuvem ? await _provedor.EstornarPorIdAsync(transacao, _tela, CancellationToken.None)
                    : await _provedor.CancelarConfirmadaAsync(transacao, _jornal, _tela, CancellationToken.None);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                resultado = new ResultadoOperacaoTef(false, ex.Message);
            }
            _log.Registrar(id, $"FINALIZACAO {(confirmada ? "estorno" : "desfazimento")}: {(resultado.Ok ? resultado.EmAndamento ? "solicitado" : "ok" : resultado.Mensagem)}");
            if (!resultado.Ok) return resultado;
            _transacoes.Remove(id);
            if (resultado.EmAndamento || resultado.Pendente)
            {
                // Pedido aceito mas sem desfecho: a conferência da próxima abertura termina.
                transacao.EstornoSolicitado = true;
                try { await _jornal.GravarAsync(transacao); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { _log.Registrar(id, "FINALIZACAO estorno solicitado nao gravado: " + ex.Message); }
                return resultado;
            }
            await ConcluirCanceladaAsync(transacao, confirmada ? DesfechoTef.Estornada : DesfechoTef.Desfeita);
            return resultado;
        }
        finally
        {
            EmOperacao = false;
        }
    }

    private async Task ConcluirCanceladaAsync(TransacaoTef transacao, DesfechoTef desfecho)
    {
        var erro = await _jornal.ConcluirAsync(transacao, desfecho);
        if (erro is not null) _log.Registrar(transacao.Id, $"{desfecho} nao saiu do jornal: {erro}");
        _canceladas.Add(transacao);
    }

    /// <summary>As transações canceladas desde a última chamada; cada uma é entregue uma vez só.</summary>
    public IReadOnlyList<TransacaoTef> RetirarComprovantesDeCancelamento()
    {
        var canceladas = _canceladas.ToList();
        _canceladas.Clear();
        return canceladas;
    }

    /// <summary>A venda gravada (chave da NFC-e, código e cupom) vai para as transações da grade no jornal.</summary>
    public async Task RegistrarVendaAsync(IEnumerable<FormaIncluida> grade, string chaveNfce, long codVenda, long numCupom)
    {
        foreach (var transacao in TransacoesDaGrade(grade))
        {
            transacao.ChaveNfce = (chaveNfce ?? "").Trim();
            transacao.CodVenda = codVenda;
            transacao.NumCupom = numCupom;
            transacao.DtaVenda ??= DateTime.Today;
            try { await _jornal.GravarAsync(transacao); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log.Registrar(transacao.Id, "FINALIZACAO venda nao gravada no jornal: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Confirma no provedor as transações da venda gravada e as tira do jornal. Devolve os avisos das que
    /// não confirmaram: essas ficam no jornal para a conferência da próxima abertura.
    /// </summary>
    public async Task<IReadOnlyList<string>> ConfirmarTodasAsync(IEnumerable<FormaIncluida> grade)
    {
        var avisos = new List<string>();
        if (_provedor is null) return avisos;
        foreach (var transacao in TransacoesDaGrade(grade))
        {
            ResultadoOperacaoTef confirmacao;
            try { confirmacao = await _provedor.ConfirmarAsync(transacao, CancellationToken.None); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { confirmacao = new ResultadoOperacaoTef(false, ex.Message); }
            _log.Registrar(transacao.Id, "FINALIZACAO confirmacao: " + (confirmacao.Ok ? "ok" : confirmacao.Mensagem));
            if (!confirmacao.Ok)
            {
                avisos.Add("A transação TEF " + transacao.Descricao() + " não foi confirmada (" + confirmacao.Mensagem.Trim()
                    + "): ela será conferida na próxima abertura da finalização.");
                continue;
            }
            transacao.Estado = EstadoTransacaoTef.Confirmada;
            var erro = await _jornal.ConcluirAsync(transacao, DesfechoTef.VinculadaVenda);
            if (erro is not null) _log.Registrar(transacao.Id, "FINALIZACAO vinculada nao saiu do jornal: " + erro);
            _transacoes.Remove(transacao.Id);
        }
        return avisos;
    }

    /// <summary>Há transação deste caixa aberta no jornal.</summary>
    public bool TemPendenciasNoDisco() => _jornal.ExisteAbertaDoCaixa(_codEmpresa, _codLoja, _numCaixa);

    /// <summary>As transações PayGo abertas neste caixa e os avisos da leitura do jornal.</summary>
    public async Task<(IReadOnlyList<TransacaoTef> Abertas, IReadOnlyList<string> Avisos)> PayGoAbertasComAvisosAsync()
    {
        var leitura = await _jornal.ListarAbertasAsync(_codEmpresa, _codLoja);
        return (leitura.Transacoes.Where(t => t.NumCaixa == _numCaixa && t.Provedor == ProvedorTef.PayGo).ToList(), leitura.Avisos);
    }

    /// <summary>As transações que o jornal fiscal protege e os arquivos dele ilegíveis, para o ADM.</summary>
    public void DefinirProtecaoFiscal(IReadOnlySet<Guid> protegidas, IReadOnlyList<string> ilegiveis)
    {
        _protegidas = protegidas ?? new HashSet<Guid>();
        _ilegiveis = ilegiveis ?? [];
    }

    /// <summary>
    /// O TEF ADM fora da venda. No SiTef, as pendências do terminal são tratadas antes (as que o jornal
    /// fiscal protege ficam), e os avisos delas entram no aviso do ADM.
    /// </summary>
    public async Task<AdministrativoTefNoPdv> AdministrativoAsync()
    {
        var agora = DateTimeOffset.Now;
        var transacao = new TransacaoTef
        {
            Id = Guid.NewGuid(),
            Provedor = _provedor?.Provedor ?? _config.Provedor,
            CodEmpresa = _codEmpresa,
            CodLoja = _codLoja,
            NumCaixa = _numCaixa,
            CodUsuario = _codUsuario,
            CriadaEm = agora,
            AtualizadaEm = agora,
            Tipo = TipoCobrancaTef.Administrativa,
        };
        if (_provedor is null) return new AdministrativoTefNoPdv(false, AvisoSemProvedor(), transacao, false);

        var avisos = new List<string>();
        if (_provedor is SiTefProvider sitef && _ilegiveis.Count == 0)
            avisos.AddRange(await sitef.TratarPendenciasDoTerminalAsync(_jornal, _codEmpresa, _codLoja, _numCaixa, _protegidas, CancellationToken.None));

        EmOperacao = true;
        ResultadoCobrancaTef resultado;
        try { resultado = await _provedor.AdministrativoAsync(transacao, _jornal, _tela, CancellationToken.None); }
        finally { EmOperacao = false; }
        avisos.Add(resultado.Mensagem);

        // Sem registro no jornal (o provedor recusou antes de gravar) não há o que concluir.
        var noJornal = (await _jornal.ListarAbertasAsync(_codEmpresa, _codLoja)).Transacoes.Any(t => t.Id == transacao.Id);
        var aprovada = resultado.Situacao == SituacaoTef.Aprovada;
        if (noJornal && (resultado.Situacao == SituacaoTef.Negada || transacao.Estado == EstadoTransacaoTef.Confirmada))
        {
            var erro = await _jornal.ConcluirAsync(transacao, aprovada ? DesfechoTef.AdministrativaConcluida : DesfechoTef.Negada);
            if (erro is not null) _log.Registrar(transacao.Id, "ADM nao saiu do jornal: " + erro);
        }
        return new AdministrativoTefNoPdv(aprovada, string.Join("\n\n", avisos.Where(a => a.Trim().Length > 0)), transacao,
            aprovada && _provedor.ImprimeComprovanteNoPdv);
    }

    /// <summary>A conferência da abertura do caixa: a das transações abertas e, no SiTef, a das pendências do terminal.</summary>
    public async Task<RecuperacaoTef> ConferirNoBootAsync(IReadOnlySet<Guid> protegidas, IReadOnlyList<string> ilegiveis, bool semInternet)
    {
        var recuperacao = await ResolverPendenciasAsync(protegidas, ilegiveis, semInternet);
        if (_provedor is not SiTefProvider sitef || ilegiveis.Count > 0) return recuperacao;
        var doTerminal = await sitef.TratarPendenciasDoTerminalAsync(_jornal, _codEmpresa, _codLoja, _numCaixa, protegidas, CancellationToken.None);
        return recuperacao with { Avisos = recuperacao.Avisos.Concat(doTerminal).ToList() };
    }

    /// <summary>
    /// Confere no provedor cada transação aberta deste caixa que o jornal fiscal não protege: a aprovada de
    /// venda gravada é confirmada, a de venda que não gravou é desfeita, a negada sai do jornal; a que não
    /// dá para conferir agora volta em <see cref="RecuperacaoTef.SemDesfecho"/>.
    /// </summary>
    public async Task<RecuperacaoTef> ResolverPendenciasAsync(IReadOnlySet<Guid> protegidas, IReadOnlyList<string> ilegiveis, bool semInternet)
    {
        ArgumentNullException.ThrowIfNull(protegidas);
        ArgumentNullException.ThrowIfNull(ilegiveis);
        var leitura = await _jornal.ListarAbertasAsync(_codEmpresa, _codLoja);
        var avisos = leitura.Avisos.ToList();
        var semDesfecho = new List<PendenciaTef>();
        var canceladas = new List<TransacaoTef>();
        var resolvidas = 0;
        var abertas = leitura.Transacoes.Where(t => t.NumCaixa == _numCaixa && !_transacoes.ContainsKey(t.Id)).ToList();
        // Com registro fiscal ilegível não se sabe quais vendas estão por gravar: nada é desfeito.
        if (ilegiveis.Count > 0)
        {
            if (abertas.Count > 0)
                avisos.Add("Registros fiscais ilegíveis (" + string.Join(", ", ilegiveis)
                    + "): as transações TEF pendentes só serão conferidas depois da recuperação fiscal.");
            return new RecuperacaoTef(0, avisos, semDesfecho, canceladas);
        }
        var sitef = ParametrosCliSiTef.Montar(_config).Configuracao;
        foreach (var transacao in abertas.Where(t => !protegidas.Contains(t.Id)))
        {
            if (transacao.Provedor != (_provedor?.Provedor ?? ProvedorTef.Nenhum))
            {
                semDesfecho.Add(new PendenciaTef(transacao, $"A transação é do {transacao.Provedor.Nome()}, que não é o TEF atual deste caixa."));
                continue;
            }
            if (transacao.Provedor == ProvedorTef.SiTef && sitef is not null && DeOutroTerminal(transacao, sitef) is { } dono)
            {
                _deOutroTerminal.Add(transacao.Id);
                avisos.Add($"A transação TEF {transacao.Descricao()} foi registrada com o {dono}: ela não é tratada com a configuração atual.");
                continue;
            }
            if (semInternet && transacao.Provedor.EhNuvem())
            {
                semDesfecho.Add(new PendenciaTef(transacao, PendenciasTefDoCaixa.MotivoSemConferencia));
                continue;
            }
            var motivo = await ResolverAsync(transacao, canceladas);
            if (motivo is null) resolvidas++;
            else semDesfecho.Add(new PendenciaTef(transacao, motivo));
        }
        _canceladas.AddRange(canceladas);
        return new RecuperacaoTef(resolvidas, avisos, semDesfecho, canceladas);
    }

    /// <summary>Resolve uma transação aberta; devolve o motivo quando ela continua sem desfecho.</summary>
    private async Task<string?> ResolverAsync(TransacaoTef transacao, List<TransacaoTef> canceladas)
    {
        var provedor = _provedor!;
        transacao.EmRecuperacao = true;
        var semAviso = new TelaSemAviso(_tela);
        try
        {
            var situacao = transacao.Estado == EstadoTransacaoTef.Confirmada
                ? SituacaoTef.Aprovada
                : await provedor.ConsultarAsync(transacao, _jornal, CancellationToken.None);
            if (situacao == SituacaoTef.Indeterminada)
                return (provedor as SiTefProvider)?.MotivoDaConsulta(transacao.Id) ?? PendenciasTefDoCaixa.MotivoSemConferencia;
            if (situacao == SituacaoTef.Negada)
            {
                await ConcluirAsync(transacao, transacao.EstornoSolicitado ? DesfechoTef.Estornada : DesfechoTef.Negada);
                if (transacao.EstornoSolicitado) canceladas.Add(transacao);
                return null;
            }
            if (transacao.Tipo == TipoCobrancaTef.Administrativa)
            {
                var adm = transacao.Estado == EstadoTransacaoTef.Confirmada
                    ? ResultadoOperacaoTef.Sucesso : await provedor.ConfirmarAsync(transacao, CancellationToken.None);
                if (!adm.Ok) return adm.Mensagem;
                await ConcluirAsync(transacao, DesfechoTef.AdministrativaConcluida);
                return null;
            }
            if (!transacao.EstornoSolicitado && await VendaGravadaAsync(transacao))
            {
                // A venda gravou: só falta confirmar o pagamento.
                var confirmacao = transacao.Estado == EstadoTransacaoTef.Confirmada
                    ? ResultadoOperacaoTef.Sucesso : await provedor.ConfirmarAsync(transacao, CancellationToken.None);
                if (!confirmacao.Ok) return Juntar(PendenciasTefDoCaixa.MotivoFaltaConfirmar(transacao), confirmacao.Mensagem);
                transacao.Estado = EstadoTransacaoTef.Confirmada;
                await ConcluirAsync(transacao, DesfechoTef.VinculadaVenda);
                return null;
            }
            // Venda que não gravou (ou estorno pedido): o pagamento volta ao cliente.
            var confirmada = transacao.Estado == EstadoTransacaoTef.Confirmada;
            var desfeita = !confirmada ? await provedor.DesfazerAsync(transacao, semAviso, CancellationToken.None)
                : provedor.Provedor.EhNuvem() ? await provedor.EstornarPorIdAsync(transacao, semAviso, CancellationToken.None)
                : await provedor.CancelarConfirmadaAsync(transacao, _jornal, semAviso, CancellationToken.None);
            if (!desfeita.Ok) return Juntar("A venda desta transação não foi gravada e o TEF não a desfez.", desfeita.Mensagem);
            if (desfeita.EmAndamento || desfeita.Pendente)
            {
                transacao.EstornoSolicitado = true;
                await _jornal.GravarAsync(transacao);
                return "O cancelamento desta transação foi pedido ao TEF e ainda não terminou.";
            }
            await ConcluirAsync(transacao, confirmada ? DesfechoTef.Estornada : DesfechoTef.Desfeita);
            canceladas.Add(transacao);
            return null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, "RECUPERACAO falhou: " + ex.Message);
            return PendenciasTefDoCaixa.MotivoSemConferencia + " " + ex.Message;
        }
        finally
        {
            transacao.EmRecuperacao = false;
        }
    }

    /// <summary>A venda da transação foi gravada: pelo vínculo guardado ou, sem ele, achada no banco.</summary>
    private async Task<bool> VendaGravadaAsync(TransacaoTef transacao)
    {
        if (SiTefProvider.ComVenda(transacao)) return true;
        var codVenda = await _repositorio.AcharVendaAsync(new ReferenciaVendaTef(
            transacao.CodVenda, transacao.ChaveNfce, transacao.PaymentId, transacao.NumTransacao, transacao.NumCaixa,
            transacao.DtaVenda ?? transacao.CriadaEm.LocalDateTime,
            transacao.ValorAprovado > 0 ? transacao.ValorAprovado : transacao.Valor, transacao.TpoForma));
        if (codVenda is not > 0) return false;
        transacao.CodVenda = codVenda.Value;
        return true;
    }

    private async Task ConcluirAsync(TransacaoTef transacao, DesfechoTef desfecho)
    {
        var erro = await _jornal.ConcluirAsync(transacao, desfecho);
        if (erro is not null) throw new IOException(erro);
        _log.Registrar(transacao.Id, "RECUPERACAO " + desfecho);
    }

    private static string? DeOutroTerminal(TransacaoTef transacao, ConfiguracaoCliSiTef sitef)
    {
        var terminal = transacao.DadosProvedor.GetValueOrDefault(SiTefProvider.ChaveTerminal, "").Trim();
        var loja = transacao.DadosProvedor.GetValueOrDefault(SiTefProvider.ChaveLoja, "").Trim();
        return (terminal.Length == 0 || terminal == sitef.IdTerminal) && (loja.Length == 0 || loja == sitef.IdLoja)
            ? null
            : $"terminal {terminal} e a loja SiTef {loja}";
    }

    /// <summary>A transação é de outro terminal SiTef, e a conferência já avisou.</summary>
    public bool AvisadaPorOutroTerminalSiTef(Guid id) => _deOutroTerminal.Contains(id);

    /// <summary>
    /// O descarte pode ser oferecido: fora do SiTef sempre; no SiTef, só se o cupom não tem pendência viva
    /// nele (o descarte não desfaz nada ali).
    /// </summary>
    public async Task<bool> PodeOferecerDescarteAsync(TransacaoTef transacao)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        if (transacao.Provedor != ProvedorTef.SiTef) return true;
        if (_provedor is not SiTefProvider sitef) return false;
        var recusa = await sitef.LiberarDescarteAsync(transacao, false, CancellationToken.None);
        if (recusa is not null) return false;
        _conferidasNoSiTef.Add(transacao.Id);
        return true;
    }

    /// <summary>O SiTef conferiu que o cupom desta pendência não tem nada pendente.</summary>
    public bool DescarteConferidoNoSiTef(TransacaoTef transacao) => _conferidasNoSiTef.Contains(transacao.Id);

    /// <summary>Tira do jornal a transação sem desfecho, com o fiscal que autorizou; devolve o erro, se houver.</summary>
    public async Task<string?> DescartarManualAsync(Guid id, long codFiscal)
    {
        var transacao = (await _jornal.ListarAbertasAsync(_codEmpresa, _codLoja)).Transacoes.FirstOrDefault(t => t.Id == id);
        if (transacao is null) return null; // já saiu do jornal
        if (transacao.Provedor == ProvedorTef.SiTef && !_conferidasNoSiTef.Contains(id))
        {
            if (_provedor is not SiTefProvider sitef) return "O SiTef deste caixa não está disponível para conferir o cupom.";
            if (await sitef.LiberarDescarteAsync(transacao, false, CancellationToken.None) is { } recusa) return recusa;
        }
        transacao.CodFiscalDescarte = codFiscal;
        _log.Registrar(id, $"DESCARTE manual pelo fiscal {codFiscal}: {transacao.Descricao()}");
        return await _jornal.ConcluirAsync(transacao, DesfechoTef.DescartadaManual);
    }

    private static string Juntar(string mensagem, string complemento)
        => string.IsNullOrWhiteSpace(mensagem) ? complemento : mensagem.Trim() + "\n" + complemento;

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// Repassa o aguardo e o cancelamento, mas não mostra avisos e
    /// responde "não" a qualquer pergunta.
    private sealed class TelaSemAviso : ITelaTef
    {
        /// <summary>
        /// Every call except the notice and the question goes to this inner screen, so waiting text
        /// and cancellation still reach the operator.
        /// </summary>
        private readonly ITelaTef _interna;

        public TelaSemAviso(ITelaTef interna)
        {
            _interna = interna;
        }

        public Task AbrirAguardoAsync(string mensagem, bool permiteCancelar = true)
            => _interna.AbrirAguardoAsync(mensagem, permiteCancelar);

        public Task AtualizarAguardoAsync(string mensagem)
            => _interna.AtualizarAguardoAsync(mensagem);

        public Task FecharAguardoAsync()
            => _interna.FecharAguardoAsync();

        public bool CancelamentoPedido => _interna.CancelamentoPedido;

        public void ZerarCancelamento()
            => _interna.ZerarCancelamento();

        /// <summary>
        /// Notices are dropped and complete at once, so a caller awaiting them never blocks.
        /// </summary>
        public Task AvisarAsync(string mensagem)
            => Task.CompletedTask;

        /// <summary>
        /// Any question counts as declined, so a flow asking for confirmation takes its "no" branch
        /// with no prompt shown.
        /// </summary>
        public Task<bool> PerguntarAsync(string mensagem)
            => Task.FromResult(false);
    }
}
