using System.Globalization;
using Avalonia.Controls;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Financeiro;
using Pdv.Nucleo.Login;
using Pdv.Perifericos;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>
/// Recebimento de título(s) do financeiro novo. Valida o módulo da loja e a
/// permissão do perfil, busca os títulos em aberto do cliente, soma os juros e
/// a multa projetados para hoje e lista; quita na forma escolhida, rateando o
/// total pago pelos títulos marcados, em lote próprio do caixa, e imprime o recibo.
/// </summary>
public sealed class RecebimentoOrquestrador
{
    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    private readonly int _numCaixa;
    private readonly ImpressaoDeCupom _impressao;
    private decimal _jurosMensal;
    private decimal _multa;
    /// <summary>
    /// The customer the current grid came from. Settlement and statements compare it with the
    /// customer selected on screen, and the statement is issued to this customer.
    /// </summary>
    private ClienteFinanceiro? _clienteDosTitulos;

    // O cliente selecionado pode trocar depois que a grade foi montada; a grade
    // guarda de quem ela veio, e a quitação e o extrato só seguem com o mesmo cliente.
    /// <summary>Aviso da quitação barrada: a grade não é do cliente da tela.</summary>
    public const string AvisoGradeDeOutroCliente =
        "Os títulos na tela não são do cliente selecionado. Busque os títulos dele antes de continuar.";

    /// <returns>
    /// Se a grade de títulos expostos na tela é a do cliente selecionado.
    /// Teste puro sobre a identidade — <c>CodPessoa</c> —, sem a instância.
    /// </returns>
    /// <param name="daTela">O cliente selecionado na caixa.</param>
    /// <param name="donoDosTitulos">O cliente de quem veio a grade exibida.</param>
    public static bool GradeEhDoCliente(ClienteFinanceiro? daTela, ClienteFinanceiro? donoDosTitulos)
        => daTela is not null && donoDosTitulos is not null && daTela.CodPessoa == donoDosTitulos.CodPessoa;

    /// <summary>Aviso da quitação barrada: os juros exibidos são de outro dia.</summary>
    public const string AvisoEncargosDeOutroDia =
        "Os juros na tela foram calculados em outro dia. Busque os títulos de novo antes de quitar.";

    /// <summary>
    /// The day the grid's interest was projected for. It is null when no grid has loaded since the
    /// last settlement, and then EncargosValemAgora is false.
    /// </summary>
    private DateTime? _diaDosEncargos;

    /// <returns>
    /// Se os juros já projetados cabem em uma quitação agora. A projeção de
    /// <c>EncargosFinanceiroNovo</c> anda com a data: o título que estava sem
    /// encargo volta com eles no dia seguinte.
    /// </returns>
    /// <param name="diaDosEncargos">O dia de referência da grade; nulo, nenhuma grade veio.</param>
    /// <param name="agora">Dia e hora do envio.</param>
    public static bool EncargosValemAgora(DateTime? diaDosEncargos, DateTime agora)
        => diaDosEncargos?.Date == agora.Date;

    /// <summary>
    /// Monta a tela do módulo. <paramref name="usuario"/> e
    /// <paramref name="numCaixa"/> viram o lote da quitação e a assinatura do
    /// recibo.
    /// </summary>
    /// <param name="fabrica">Fábrica do banco da loja.</param>
    /// <param name="api">Cliente HTTP do pdv-api — as quitações saem por ela.</param>
    /// <param name="usuario">Usuário logado no módulo gerencial.</param>
    /// <param name="numCaixa">Número do caixa físico.</param>
    public RecebimentoOrquestrador(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario, int numCaixa)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _numCaixa = numCaixa;
        _impressao = new ImpressaoDeCupom(fabrica, usuario, numCaixa);
    }

    /// <summary>
    /// Each access builds a new repository. The id values are read at that moment, and calls do not
    /// share any repository state.
    /// </summary>
    private RecebimentoRepositorio Repo => new(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa, _usuario.Id);

    /// <summary>
    /// Valida módulo financeiro novo + permissão do perfil e abre o recebimento.
    /// Na falta de qualquer um dos dois, só o aviso.
    /// </summary>
    public async Task AbrirAsync(Window dono, FuncoesCaixaViewModel vmFuncoes)
    {
        var (habilita, flag) = await Repo.ModuloFinanceiroAsync();
        if (!habilita)
        {
            vmFuncoes.AvisarErro("Loja não tem o módulo financeiro habilitado!");
            return;
        }
        // Only the new financial module is served here. A flag of "NOVO" or "AMBOS" passes, and
        // any other value, including null, is refused.
        if (flag is not ("NOVO" or "AMBOS"))
        {
            vmFuncoes.AvisarErro("Esta loja usa o financeiro antigo; o recebimento aqui atende o financeiro novo.");
            return;
        }
        if (!await Repo.PerfilPermiteAsync(_usuario.CodPerfilUsuario))
        {
            vmFuncoes.AvisarErro("Usuário sem permissão para fazer recebimento!");
            return;
        }

        (_jurosMensal, _multa) = await Repo.JurosMultaAsync();

        var vm = new RecebimentoViewModel
        {
            TaxasTexto = $"Taxa Juros: {_jurosMensal:N2}% mensal  ·  Taxa Multa: {_multa:N2}",
        };
        var janela = new RecebimentoWindow { DataContext = vm };

        // Busca por código numérico ou por nome.
        janela.Buscador = async filtro =>
        {
            try
            {
                // A positive number is also tried as a customer code. The raw filter is always
                // passed as well, for the name search. Zero, negative numbers and text give a null
                // code.
                long? codigo = long.TryParse(filtro.Trim(), out var numero) && numero > 0 ? numero : null;
                var encontrados = await Repo.BuscarClientesAsync(codigo, filtro);
                return encontrados.Select(c => (object)new ClienteAmigavel(c));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                vm.AvisarErro($"Falha na busca de cliente: {ex.Message}");
                return [];
            }
        };

        vm.BuscaTitulosPedida += () => BuscarTitulosAsync(vm);
        vm.QuitacaoPedida += () => QuitarAsync(vm, janela);
        vm.ExtratoPedido += () => ImprimirExtratoAsync(vm, janela);
        vm.ExtratoWhatsAppPedido += () => EnviarExtratoWhatsAppAsync(vm, janela);

        await DialogoModal.MostrarAsync(janela, dono);
    }

    /// <summary>
    /// Títulos em aberto do cliente escolhido. Antes, reenvia as quitações do
    /// caixa ainda não enviadas; se alguma continuar pendente, não segue. Depois
    /// importa os títulos do servidor, substitui o espelho local e lista os
    /// títulos da janela de emissão com os encargos de hoje.
    /// </summary>
    private async Task BuscarTitulosAsync(RecebimentoViewModel vm)
    {
        // This guard keeps a second click from starting another search while one is running. The
        // flag is cleared in finally, including after an early return.
        if (vm.Ocupado) return;
        if (vm.Cliente is null)
        {
            vm.AvisarErro("Selecione um cliente");
            return;
        }
        var cliente = vm.Cliente;

        vm.Ocupado = true;
        try
        {
            // Titles are only fetched when nothing from this register is waiting to be sent.
            // Counting twice lets one resend attempt clear the backlog, and anything still pending
            // blocks the search.
            if (await Repo.QuitacoesNaoEnviadasAsync() > 0)
            {
                // This stops at the first send error. Whatever it leaves unsent is caught by the
                // second count.
                await ReenviarPendentesAsync();

                if (await Repo.QuitacoesNaoEnviadasAsync() > 0)
                {
                    vm.AvisarErro("Existem quitações não sincronizadas com o ERP, não é possível continuar sem essa sincronização.");
                    return;
                }
            }

            IReadOnlyList<TituloImportado> importados;
            try
            {
                importados = await new ServicoRecebimento(_api).BaixarTitulosAsync(cliente.CodPessoa);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                vm.AvisarErro($"Sem acesso ao servidor — não foi possível importar os títulos. {ex.Message}");
                return;
            }
            // The local mirror is replaced before the open titles are read, so the grid only shows
            // what the server returned. If the download failed, the method returned above and the
            // mirror was left untouched.
            await Repo.SubstituirSnapshotAsync(importados);

            var (de, ate) = vm.JanelaEmissao();
            var titulos = await Repo.TitulosAbertosAsync(de, ate, vm.ApenasVencidos);

            // The date is taken once, so every row's charges and _diaDosEncargos refer to the same
            // day even if the loop crosses midnight.
            var hoje = DateTime.Today;
            vm.MostrarTitulos(titulos.Select(titulo =>
            {
                var encargos = CalculoRecebimento.EncargosFinanceiroNovo(
                    titulo.ValParcela, titulo.ValRestante, titulo.ValJurosTotal,
                    titulo.DtaVencimento, titulo.DtaUltimoPagamento, hoje, _jurosMensal, _multa);
                return new TituloRecebimentoItem(titulo, encargos);
            }));

            // The owner and the day are recorded only after the grid is filled. A failed search
            // leaves the previous values as they were.
            _clienteDosTitulos = cliente;
            _diaDosEncargos = hoje;
            vm.AvisarSucesso(titulos.Count == 0
                ? "O cliente não tem títulos em aberto."
                : $"{titulos.Count} título(s) em aberto.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro($"Falha ao buscar títulos: {ex.Message}");
        }
        finally
        {
            vm.Ocupado = false;
        }
    }

    /// <summary>
    /// Reenvia ao servidor as quitações do caixa ainda não enviadas e marca as
    /// aceitas. Para no primeiro erro.
    /// </summary>
    private async Task ReenviarPendentesAsync()
    {
        var servico = new ServicoRecebimento(_api);
        var repo = Repo;
        foreach (var p in await repo.PendentesDeEnvioAsync())
        {
            try
            {
                var enviado = await servico.EnviarQuitacaoAsync(new QuitacaoParaEnvio(
                    p.Id, p.CodFinanceiroTituloItem, p.CodFinanceiroTituloCapa, p.NumParcela,
                    p.ValRecebido, p.ValJuros, p.ValDesconto, p.DtaPagamento, p.CodFormaPagamento,
                    p.DesObservacao, p.FlgRecebimentoEstornado, p.DtaCadastro,
                    _usuario.CodEmpresa, _usuario.CodLoja, p.CodUsuarioCadastro, p.CodUsuarioAlteracao));
                // A send that returns false but does not throw leaves the row pending, and the
                // loop moves on to the next one.
                if (enviado) await repo.MarcarQuitacaoEnviadaAsync(p.Id);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Stopping here leaves the rest of the queue unsent for the next call. Those rows
                // stay pending in the local database, so the next title search will block on them.
                return;
            }
        }
    }

    /// <summary>
    /// Quita os títulos marcados: confirma a forma de pagamento, rateia o total
    /// pago pelos títulos, grava o lote e imprime o recibo.
    /// </summary>
    private async Task QuitarAsync(RecebimentoViewModel vm, Window janela)
    {
        // Ocupado is set here, not in ExecutarQuitacaoAsync, so every early return in that method
        // still releases it through finally.
        if (vm.Ocupado) return;
        vm.Ocupado = true;
        try
        {
            await ExecutarQuitacaoAsync(vm, janela);
        }
        finally
        {
            vm.Ocupado = false;
        }
    }

    private async Task ExecutarQuitacaoAsync(RecebimentoViewModel vm, Window janela)
    {
        var selecionados = vm.Titulos.Where(t => t.Selecionado).ToList();
        // Both the selection and the emptiness check read the grid as it is now. A grid that does
        // not belong to the selected customer is refused next.
        if (vm.Cliente is null || vm.Titulos.Count == 0)
        {
            vm.AvisarErro("Selecione um cliente que tem títulos em aberto");
            return;
        }
        if (!GradeEhDoCliente(vm.Cliente, _clienteDosTitulos))
        {
            vm.AvisarErro(AvisoGradeDeOutroCliente);
            return;
        }
        // Ticked titles whose selected total is zero or negative are treated as nothing selected.
        if (selecionados.Count == 0 || vm.TotalSelecionado <= 0)
        {
            vm.AvisarErro("Selecione um ou mais títulos para quitar");
            return;
        }
        // This first check stops a stale grid before the payment dialog opens. The check after the
        // dialog is still needed.
        if (!EncargosValemAgora(_diaDosEncargos, DateTime.Now))
        {
            vm.AvisarErro(AvisoEncargosDeOutroDia);
            return;
        }

        var confirmaVm = new ConfirmaTituloViewModel(vm.TotalSelecionado);
        await confirmaVm.CarregarFormasAsync(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja);
        var confirma = new ConfirmaTituloWindow { DataContext = confirmaVm };
        var confirmado = false;
        FormaPagamentoItem? forma = null;
        var totalPago = 0m;
        var troco = 0m;
        confirmaVm.Confirmou += (f, pago, t) =>
        {
            confirmado = true;
            forma = f;
            totalPago = pago;
            troco = t;
            confirma.Close();
        };
        confirmaVm.Cancelou += confirma.Close;
        await DialogoModal.MostrarAsync(confirma, janela);
        if (!confirmado || forma is null) return;

        // The confirmation dialog can stay open past midnight, so the day is checked again here.
        // Otherwise the total the customer confirmed would carry the interest and fine projected
        // for the previous day.
        var agora = DateTime.Now;
        // A confirmação abre um diálogo: a data da projeção pode ter passado
        // por aqui sozinha, e o total que o cliente confirmou não é desse dia.
        if (!EncargosValemAgora(_diaDosEncargos, agora))
        {
            vm.AvisarErro(AvisoEncargosDeOutroDia);
            return;
        }
        try
        {
            // The batch number is taken only after the dialog is confirmed, so a cancelled payment
            // never uses one.
            var lote = await Repo.ProximoLoteAsync();

            // The amount paid is split across the ticked titles using each title's balance. Each
            // part comes back tagged with its title id.
            var partes = CalculoRecebimento.Ratear(
                selecionados.Select(t => new CalculoRecebimento.TituloParaRateio(t.Dados.Id, t.Saldo)),
                totalPago);
            // ToDictionary throws if two selected rows share an id. The outer catch then reports
            // it as a settlement failure, before anything is saved.
            var porId = selecionados.ToDictionary(t => t.Dados.Id);
            var quitacao = partes.Select(r =>
            {
                var item = porId[r.IdTituloItem];
                return new ParteQuitada(item.Dados.Id, item.Dados.IdTituloCapa, item.Dados.NumParcela,
                    item.Dados.DtaVencimento, r.ValRecebido, item.Acrescimo, item.Desconto,
                    item.Saldo, item.Dados.ValRestante);
            }).ToList();

            var gravada = await Repo.GravarQuitacaoAsync(new QuitacaoCaixa(lote, agora,
                forma.CodForma, forma.Descricao, totalPago, troco,
                vm.Cliente.CodPessoa, vm.Cliente.Nome, quitacao));

            // Envia ao servidor a quitação recém-gravada.
            await ReenviarPendentesAsync();

            // The receipt data is copied into locals before printing, because the grid and the
            // selection are cleared right after.
            var doRecibo = selecionados
                .Select(t => new TituloDoRecibo(t.Dados.Id, t.Dados.ValRestante))
                .ToList();
            var nomeCliente = vm.Cliente.Nome;
            var desForma = forma.Descricao;
            var totalTitulos = vm.TotalSelecionado;
            // The receipt time is the time stored in the saved row, not the local agora.
            var horaQuitacao = gravada.DtaCadastro;

            await _impressao.ImprimirAsync(
                janela,
                rotina: "RECEBIMENTO",
                tituloPreview: "RECIBO DE RECEBIMENTO",
                avisarErro: vm.AvisarErro,
                montarAsync: (loja, comCabecalhoTexto) => Task.FromResult<IReadOnlyList<LinhaCupom>>(
                    ReciboRecebimento.Montar(
                        doRecibo, nomeCliente, desForma, totalTitulos, totalPago, _numCaixa, loja, horaQuitacao,
                        comCabecalhoTexto)),
                montarFolha: (loja, formato, logo) => ReciboRecebimento.MontarFolha(
                    doRecibo, nomeCliente, desForma, totalTitulos, totalPago, _numCaixa, loja, horaQuitacao,
                    formato, logo, 300f));

            // Clearing the grid, its owner and its day forces a new search before the next
            // settlement. This keeps the same titles from being settled twice using old balances.
            vm.MostrarTitulos([]);
            _clienteDosTitulos = null;
            _diaDosEncargos = null;
            // The message shows the amount kept after change. For example, 100.00 paid with 20.00
            // change shows R$ 80,00.
            vm.AvisarSucesso(string.Format(CultureInfo.GetCultureInfo("pt-BR"),
                "Recebimento de R$ {0:N2} registrado.", totalPago - troco));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro($"Falha ao quitar: {ex.Message}");
        }
    }

    private ExtratoRecebimento Extrato => new(_fabrica, _api, _usuario, _numCaixa, _impressao);

    /// <summary>
    /// Imprime o extrato dos títulos da grade, na ordem em que a tela os mostra;
    /// o cliente é o dono deles.
    /// </summary>
    private async Task ImprimirExtratoAsync(RecebimentoViewModel vm, Window janela)
    {
        if (vm.Ocupado) return;
        // The statement uses the grid rows in their on-screen order. An empty grid, or no recorded
        // owner, stops here before any busy flag is set.
        var titulos = ExtratoRecebimento.DeGradeNova(vm.Titulos);
        // The statement is issued to the customer the grid came from. The check below also
        // requires that customer to be the one selected on screen.
        if (titulos.Count == 0 || _clienteDosTitulos is not { } cliente)
        {
            vm.AvisarErro("Nenhum registro encontrado para impressão");
            return;
        }
        if (!GradeEhDoCliente(vm.Cliente, _clienteDosTitulos))
        {
            vm.AvisarErro(AvisoGradeDeOutroCliente);
            return;
        }
        vm.Ocupado = true;
        try
        {
            await Extrato.ImprimirAsync(janela, cliente, titulos, financeiroNovo: true,
                avisarErro: vm.AvisarErro);
        }
        finally
        {
            vm.Ocupado = false;
        }
    }

    /// <summary>
    /// O mesmo extrato, enviado pelo WhatsApp.
    /// </summary>
    private async Task EnviarExtratoWhatsAppAsync(RecebimentoViewModel vm, Window janela)
    {
        if (vm.Ocupado) return;
        var titulos = ExtratoRecebimento.DeGradeNova(vm.Titulos);
        // The same checks as the printed statement apply, because the message carries the same
        // grid.
        if (titulos.Count == 0 || _clienteDosTitulos is not { } cliente)
        {
            vm.AvisarErro("Nenhum registro encontrado para impressão");
            return;
        }
        if (!GradeEhDoCliente(vm.Cliente, _clienteDosTitulos))
        {
            vm.AvisarErro(AvisoGradeDeOutroCliente);
            return;
        }
        vm.Ocupado = true;
        try
        {
            await Extrato.EnviarWhatsAppAsync(janela, cliente, titulos, financeiroNovo: true,
                avisarErro: vm.AvisarErro, avisarSucesso: vm.AvisarSucesso);
        }
        finally
        {
            vm.Ocupado = false;
        }
    }
}
