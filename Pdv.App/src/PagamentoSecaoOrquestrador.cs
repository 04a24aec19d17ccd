/*
 * Connects the payment section's events to handlers that change the sale's payment list
 * (_vm.Pagamentos). CarregarFormasAsync fills the available forms from the repository. The include
 * path validates the typed form, value, due date and installment count, and for some form types it
 * checks the customer's overdue titles and credit limit before adding the payment. Grid edits and
 * removals change the same list, and Repovoar rebuilds it from a quote. After each change,
 * Refrescar recomputes the section against the subtotal. Repovoar looks forms up in
 * FormasDisponiveis, so CarregarFormasAsync must run first or every quote payment is skipped.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>
/// Orquestrador da SecaoPagamento: carrega as formas, liga o ViewModel a secao e trata
/// inclusao, remocao, edicao e o repovoar do orcamento.
/// </summary>
public sealed class PagamentoSecaoOrquestrador
{
    /// <summary>
    /// pt-BR reads the comma as the decimal separator and the period as the group separator, which
    /// Dinheiro and LerData rely on.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    private readonly Window _dono;
    private readonly SecaoPagamento _secao;
    private readonly PagamentoSecaoViewModel _vm;
    private readonly FabricaConexao _fabrica;
    private readonly UsuarioLocal _usuario;
    private readonly ConfiguracaoVenda _config;
    private readonly Func<decimal> _subtotal;
    private readonly Func<ClienteAmigavel?> _cliente;
    private readonly ServicoCliente _servicoCliente;
    private readonly ConsultaLimiteCredito _limiteCredito;
    private readonly Pdv.Dados.Configuracao.PreferenciasLocais _prefs;
    /// <summary>
    /// Blocks a second include while the first is still awaiting dialogs or ERP calls. It is
    /// cleared in IncluirAsync's finally block.
    /// </summary>
    private bool _incluindo;

    /// <summary>As formas da venda (as formas de pagamento).</summary>
    private PagamentosVenda Pagamentos => _vm.Pagamentos;

    public PagamentoSecaoOrquestrador(
        Window dono, SecaoPagamento secao, PagamentoSecaoViewModel vm,
        FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario,
        ConfiguracaoVenda config,
        Func<decimal> subtotal, Func<ClienteAmigavel?> cliente,
        Func<Task<bool>> confirmarDocumento)
    {
        _dono = dono;
        _secao = secao;
        _vm = vm;
        _fabrica = fabrica;
        _usuario = usuario;
        _config = config;
        _subtotal = subtotal;
        _cliente = cliente;
        _servicoCliente = new ServicoCliente(api);
        _limiteCredito = ConsultaLimiteCredito.DoErp(api, _servicoCliente);
        // Preferences are read once here. The PropertyChanged handler below writes the rounding
        // flag back whenever the user toggles it.
        _prefs = Pdv.Dados.Configuracao.PreferenciasLocais.Ler();
        _vm.ArredondarParcelas = _prefs.ArredondarParcelas;

        _secao.PediuIncluir += IncluirAsync;
        _secao.PediuRemoverForma += Remover;
        _secao.FormaEditada += Editar;
        _secao.PediuConfirmar += async () => await confirmarDocumento();

        // Only two properties are handled. Choosing a form replaces any typed due date with that
        // form's suggested one, and clearing the selection to null leaves the date as it is.
        _vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(PagamentoSecaoViewModel.FormaSelecionada)
                && _vm.FormaSelecionada is { } escolhida)
            {
                // Trocar de forma traz o vencimento sugerido da forma.
                _vm.VencimentoTexto = PagamentosVenda.VencimentoPadrao(
                    escolhida.Forma.TpoForma, escolhida.Forma.QtdDiasVencer, DateTime.Today)
                    .ToString("dd/MM/yyyy");
            }
            else if (args.PropertyName == nameof(PagamentoSecaoViewModel.ArredondarParcelas))
            {
                // Saved right away, so the next orchestrator built starts with the same rounding
                // choice.
                _prefs.ArredondarParcelas = _vm.ArredondarParcelas;
                _prefs.Gravar();
            }
        };
    }

    /// <summary>Carrega as formas de pagamento da empresa e loja.</summary>
    public async Task CarregarFormasAsync()
    {
        // The repository is scoped to the logged user's company and store.
        var repo = new FormaPagamentoRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja);
        var formas = await repo.ListarAsync();
        // Clearing first keeps a repeated load from duplicating entries.
        _vm.FormasDisponiveis.Clear();
        foreach (var forma in formas)
        {
            _vm.FormasDisponiveis.Add(new FormaAmigavel(forma));
        }
        // Starts the due date at today; the per-form suggestion only replaces it when a form is
        // selected.
        _vm.VencimentoTexto = DateTime.Today.ToString("dd/MM/yyyy");
        Refrescar();
    }

    /// <summary>Deixa o espelho da secao em dia com o subtotal.</summary>
    public void Refrescar() => _vm.Refrescar(_subtotal(), false);

    public async Task IncluirAsync()
    {
        // A second request, such as a repeated key press during an await, or a request while the
        // section is disabled, returns with no notice.
        if (_incluindo || !_vm.Habilitado)
        {
            return;
        }
        _incluindo = true;
        // Mirrors the guard to the view model so the UI can reflect that an include is in
        // progress.
        _vm.Incluindo = true;
        try
        {
            await IncluirInternoAsync();
        }
        finally
        {
            _incluindo = false;
            _vm.Incluindo = false;
        }
    }

    private async Task IncluirInternoAsync()
    {
        // Each failed check shows a modal notice, focuses the offending field and returns without
        // touching the payment list.
        if (_vm.FormaSelecionada is not { } escolha)
        {
            await AvisarAsync("Deve-se escolher uma forma de pagamento", _secao.FocarForma);
            return;
        }

        var forma = escolha.Forma;
        if (forma.TpoForma == FinalizacaoOrquestrador.FormaTroca)
        {
            // Troca pede Voucher.
            await AvisarAsync(
                "Não permitido inserir Forma de Pagto tipo Troca sem um nº de Voucher.",
                _secao.FocarForma);
            return;
        }

        // Unparseable text becomes 0, so ValidarInclusao is the one that rejects it.
        var valor = Dinheiro(_vm.ValRecebidoTexto);
        // An empty or malformed date falls back to the form's suggested due date instead of
        // failing.
        var vencimento = LerData(_vm.VencimentoTexto)
            ?? PagamentosVenda.VencimentoPadrao(forma.TpoForma, forma.QtdDiasVencer, DateTime.Today);
        var checagem = PagamentosVenda.ValidarInclusao(valor, vencimento, DateTime.Today);
        if (checagem.Veredicto != VeredictoRegistro.Ok)
        {
            // The target field is chosen by message text: a message containing "encimento" focuses
            // the due date, and any other message focuses the value.
            await AvisarAsync(checagem.Mensagem,
                checagem.Mensagem.Contains("encimento", StringComparison.Ordinal)
                    ? _secao.FocarVencimento : _secao.FocarValor);
            return;
        }

        // Only a positive integer passes. "0", "-2" and "abc" are all rejected.
        if (!int.TryParse(_vm.QtdParcelasTexto.Trim(), out var qtdParcelas) || qtdParcelas <= 0)
        {
            await AvisarAsync("Campo Qtd Parcelas deve ser maior que 0.", _secao.FocarParcelas);
            return;
        }

        // Tipos 1 e 4 a 7: com cliente informado, checam titulos vencidos e limite de credito.
        if (forma.TpoForma is 1 or 4 or 5 or 6 or 7)
        {
            var cli = _cliente();
            if (cli != null)
            {
                if (_config.FlgBloqueiaClienteInadimplente)
                {
                    // Stays null when the ERP call throws, so the block below runs only on a
                    // definite true.
                    bool? vencido = null;
                    try
                    {
                        vencido = await _servicoCliente.TemTituloVencidoAsync(cli.Cliente.CodPessoa);
                    }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        // Sem ERP: segue sem o bloqueio.
                    }
                    if (vencido == true)
                    {
                        // Pergunta se libera com o Fiscal de Caixa.
                        var siga = await ConfirmacaoWindow.PerguntarAsync(
                            _dono, "CLIENTE COM TÍTULOS VENCIDOS",
                            "Cliente com títulos vencidos, favor entrar em contato com o "
                            + "Departamento Financeiro! Deseja liberar com Fiscal de Caixa?");
                        // Declining here, or cancelling the FiscalCaixaWindow prompt below, aborts
                        // the include without another notice.
                        if (!siga)
                        {
                            return;
                        }
                        var repo = new FiscalCaixaRepositorio(
                            _fabrica, _usuario.CodEmpresa, _usuario.CodLoja);
                        var fiscalVencidos = await FiscalCaixaWindow.PedirAsync(
                            _dono, repo, _config.FlgExigeCartaoFiscal,
                            FuncaoFiscal.LiberacaoDeCliente, 0m, null);
                        if (fiscalVencidos == null)
                        {
                            return;
                        }
                    }
                }
                // Runs even after an overdue-title release. LiberarInclusaoAsync gets the
                // customer, the value, a notice callback, the limit screen, and a callback that
                // reports whether a FiscalCaixaWindow prompt was authorized. A false result aborts
                // the include.
                if (_config.FlgValidarLimiteCredito
                    && !await _limiteCredito.LiberarInclusaoAsync(
                        cli.Cliente.CodPessoa, valor, frase => AvisarAsync(frase, _secao.FocarValor),
                        ConsultaLimiteCredito.TelaDeLimite(_dono),
                        async () => (await FiscalCaixaWindow.PedirAsync(
                            _dono, new FiscalCaixaRepositorio(
                                _fabrica, _usuario.CodEmpresa, _usuario.CodLoja),
                            _config.FlgExigeCartaoFiscal,
                            FuncaoFiscal.LiberacaoDeCliente, 0m, null))
                        != null,
                        null))
                {
                    return;
                }
            }
        }

        // Parcelado gera as parcelas; senao inclui a forma inteira.
        var forma_incluida = new FormaIncluida
        {
            CodForma = forma.CodForma,
            DesForma = forma.DesForma,
            TpoForma = forma.TpoForma,
            ValRecebido = valor,
            DtaVencimento = vencimento,
            QtdDias = (int)(vencimento.Date - DateTime.Today).TotalDays,
            FlgBloqueiaTroco = forma.FlgBloqueiaTroco,
            FlgObrigaInformarCliente = forma.FlgObrigaInformarCliente,
            ImprimeRecibo = forma.ImprimeRecibo,
        };
        // The record above holds the whole value, and its QtdDias counts days from today to the
        // due date, so a due date ten days ahead gives 10. With more than one installment,
        // IncluirParcelado takes it as a template along with the total, count, first due date, the
        // form's QtdDiasVencer and the rounding choice.
        if (qtdParcelas > 1)
        {
            Pagamentos.IncluirParcelado(forma_incluida, valor, qtdParcelas, vencimento,
                forma.QtdDiasVencer, _vm.ArredondarParcelas, DateTime.Today);
        }
        else
        {
            Pagamentos.Incluir(forma_incluida);
        }

        // Volta parcelas e vencimento para o padrao e limpa a forma.
        _vm.QtdParcelasTexto = "1";
        // Resets to today, not to a form's suggestion, because LimparForma clears the selection
        // that would supply one.
        _vm.VencimentoTexto = DateTime.Today.ToString("dd/MM/yyyy");
        Refrescar();
        _secao.LimparForma();
        _secao.FocarForma();
    }

    /// <summary>Remove a forma da grade e foca a Forma.</summary>
    public void Remover(FormaGradeItem item)
    {
        // Refrescar must follow so the section's totals drop the removed amount.
        Pagamentos.Remover(item.Forma);
        Refrescar();
        _secao.FocarForma();
    }

    /// <summary>Vencimento, dias e valor editaveis na grade.</summary>
    public void Editar(FormaGradeItem item)
    {
        var forma = item.Forma;
        // Unparseable text gives 0 and is rejected. Refrescar then redraws the row from the
        // unchanged model, discarding the typed values.
        var valor = Dinheiro(item.ValorTexto);
        if (valor <= 0)
        {
            // Volta a linha ao que era.
            _ = AvisarAsync("Valor nao pode ser negativo ou zerado", null);
            Refrescar();
            return;
        }
        // Unparseable days keep the stored count.
        if (!int.TryParse(item.DiasTexto.Trim(), out var dias))
        {
            dias = forma.QtdDias;
        }
        var vencimento = LerData(item.VencimentoTexto) ?? forma.DtaVencimento;
        // A change in days wins over the date. For example, stored 30 with 45 typed sets the due
        // date to today plus 45 and ignores any typed date. The date drives the days only when the
        // days are unchanged.
        if (dias != forma.QtdDias)
        {
            vencimento = DateTime.Today.AddDays(dias);
        }
        else if (vencimento.Date != forma.DtaVencimento.Date)
        {
            dias = (int)(vencimento.Date - DateTime.Today).TotalDays;
        }
        if (vencimento.Date < DateTime.Today)
        {
            // The notice is not awaited, so Refrescar restores the row while the notice is still
            // showing.
            _ = AvisarAsync("Vencimento nao pode ser menor que a data da venda", null);
            Refrescar();
            return;
        }
        // Fields are updated only after every check has passed, so a rejected edit leaves the form
        // untouched.
        forma.ValRecebido = valor;
        forma.QtdDias = dias;
        forma.DtaVencimento = vencimento.Date;
        Refrescar();
    }

    public void Repovoar(IEnumerable<PagamentoOrcamento> formas)
    {
        // Os itens do orcamento trazem as datas ja calculadas.
        Pagamentos.Esvaziar();
        // Zero or negative amounts are dropped, and the rest are added in due-date order.
        foreach (var pago in formas.Where(p => p.ValPagamento > 0).OrderBy(p => p.DtaVencimento))
        {
            // A code missing from FormasDisponiveis is skipped silently.
            var forma = _vm.FormasDisponiveis.FirstOrDefault(f => f.Forma.CodForma == pago.CodForma)?.Forma;
            if (forma == null)
            {
                continue;
            }
            // The quote's dates are kept as they are, so QtdDias goes negative for a past due
            // date. NumParcela and QtdMeses are raised to at least 1, so 0 becomes 1.
            Pagamentos.Incluir(new FormaIncluida
            {
                CodForma = forma.CodForma,
                DesForma = forma.DesForma,
                TpoForma = forma.TpoForma,
                ValRecebido = pago.ValPagamento,
                ValTroco = 0,
                DtaVencimento = pago.DtaVencimento.Date,
                QtdDias = (int)(pago.DtaVencimento.Date - DateTime.Today).TotalDays,
                NumParcela = Math.Max(1, pago.NumParcela),
                QtdMeses = Math.Max(1, pago.QtdMeses),
                FlgBloqueiaTroco = forma.FlgBloqueiaTroco,
                FlgObrigaInformarCliente = forma.FlgObrigaInformarCliente,
                ImprimeRecibo = forma.ImprimeRecibo,
            });
        }
        // The section is refreshed once, after all quote payments are added.
        Refrescar();
    }

    /// <summary>Aviso modal da forma de pagamento; depois foca o campo indicado.</summary>
    private async Task AvisarAsync(string mensagem, Action? foco)
    {
        // The notice is modal; the focus action runs only after it closes.
        await AvisoWindow.MostrarAsync(_dono, mensagem, "FORMA DE PAGAMENTO", true);
        foco?.Invoke();
    }

    /// <summary>
    /// "R$" and periods are stripped before pt-BR parsing, so "R$ 1.234,56" becomes "1234,56" and
    /// then 1234.56. Text that still fails to parse returns 0.
    /// </summary>
    private static decimal Dinheiro(string texto)
        => decimal.TryParse(texto.Trim().Replace("R$", "").Replace(".", "").Trim(),
            NumberStyles.Number, PtBr, out var valor) ? valor : 0;

    /// <summary>
    /// Accepts day and month with or without a leading zero and a four-digit year. Anything else
    /// returns null, so callers choose the fallback.
    /// </summary>
    private static DateTime? LerData(string texto)
        => DateTime.TryParseExact(texto.Trim(), ["dd/MM/yyyy", "d/M/yyyy"],
            PtBr, DateTimeStyles.None, out var data) ? data : null;
}
