using System.Globalization;
using Avalonia.Controls;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Financeiro;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>
/// RECEBIMENTO ANTIGO de cliente financeiro (Administração → Clientes →
/// Recebimento Antigo). Os títulos em aberto são buscados no
/// ERP pela web API e gravados no cache local; a quitação corta o valor informado
/// do mais antigo para o mais novo (CONTAS_A_RECEBER + lote em RECEBIMENTO).
/// Contas_a_receber.cs e Caixa_recebimento.cs do VB.
///
/// Regras que valem <b>fora do diálogo</b> e por isso vivem aqui:
/// <list type="bullet">
/// <item><description>Juros + multa por título aplicados na abertura, conferidos
/// contra o ERP depois da quitação.</description></item>
/// <item><description>Pendentes reenviados antes de tudo; se algum não subir, a busca
/// é barrada.</description></item>
/// </list>
/// </summary>
public sealed class RecebimentoAntigoOrquestrador
{
    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    private readonly int _numCaixa;
    private readonly ImpressaoDeCupom _impressao;
    private decimal _jurosMensal;
    private decimal _multa;

    public RecebimentoAntigoOrquestrador(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario, int numCaixa)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _numCaixa = numCaixa;
        _impressao = new ImpressaoDeCupom(fabrica, usuario, numCaixa);
    }

    /// <summary>
    /// A new repository is built on each access, so every call uses the current company, store and
    /// register data.
    /// </summary>
    private RecebimentoAntigoRepositorio Repo =>
        new(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa, _usuario.Id);
    private RecebimentoRepositorio Clientes =>
        new(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa, _usuario.Id);
    private ServicoRecebimentoAntigo Servico => new(_api);

    public async Task AbrirAsync(Window dono, FuncoesCaixaViewModel vmFuncoes)
    {
        // Rates are read once when the dialog opens and reused for every search and quitação in
        // this session. Failing to read them aborts the opening.
        try
        {
            (_jurosMensal, _multa) = await Repo.JurosMultaAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await vmFuncoes.AvisarErroAsync("Não foi possível ler juros e multa da loja: " + ex.Message);
            return;
        }

        var vm = new RecebimentoAntigoViewModel
        {
            // VB: lbl_VelravoTaxaJuros & "%", lbl_VelravoTaxaMulta — os números como
            // estão gravados, sem conversão.
            TaxasTexto = $"Taxa Juros: {_jurosMensal:N2}% mensal  ·  Taxa Multa: {_multa:N2}",
        };
        var janela = new RecebimentoAntigoWindow { DataContext = vm };

        // Busca de cliente: mesma consulta do Recebimento (clientes financeiros).
        janela.Buscador = async filtro =>
        {
            try
            {
                // A positive number in the filter also searches by code. For example, "123" gives
                // 123, while "0" or text gives null and searches by name only.
                long? cod = long.TryParse(filtro.Trim(), out var c) && c > 0 ? c : null;
                var lista = await Clientes.BuscarClientesAsync(cod, filtro);
                return lista.Select(x => (object)new ClienteAmigavel(x));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                vm.AvisarErro("Falha na busca de cliente: " + ex.Message);
                return Array.Empty<object>();
            }
        };

        vm.BuscaPedida += () => BuscarAsync(vm);
        vm.QuitacaoPedida += () => QuitarAsync(vm, janela);
        vm.ReimpressaoPedida += () => AbrirReimpressaoAsync(janela);
        vm.ExtratoPedido += () => ImprimirExtratoAsync(vm, janela);
        vm.ExtratoWhatsAppPedido += () => EnviarExtratoWhatsAppAsync(vm, janela);

        await DialogoModal.MostrarAsync(janela, dono);
    }

    // VB: btn_Velravo_Titulo_Antigo_Busca_Click — reenviar pendentes primeiro (se
    // algum não subir, barra a busca), buscar no ERP, gravar o cache, ler o aberto
    // com juros e multa e mostrar.
    private async Task BuscarAsync(RecebimentoAntigoViewModel vm)
    {
        if (vm.Cliente is null) { vm.AvisarErro("Selecione um cliente"); return; }
        vm.Ocupado = true;
        try
        {
            // A count above zero triggers one resend attempt. The search is blocked only if the
            // second count is still above zero.
            if (await Repo.QuitacoesNaoEnviadasAsync() > 0)
            {
                await ReenviarPendentesAsync();
                // VB: If Quitação_Salva_Lb_ > 0 Then ... — conta de novo depois do
                // reenvio: só barra se MESMO ASSIM a contagem não zerar.
                if (await Repo.QuitacoesNaoEnviadasAsync() > 0)
                {
                    vm.AvisarErro("Existem quitações não sincronizadas com o ERP, não é possível continuar sem essa sincronização.");
                    return;
                }
            }
            IReadOnlyList<TituloDoErpAntigo> titulos;
            try { titulos = await Servico.BaixarTitulosAsync(vm.Cliente.CodPessoa); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // VB: MCaixa_Sem_Acesso_a_Internet_ptb / catch — "Verifique se servidor está ligado".
                vm.AvisarErro("Sem acesso ao servidor — não foi possível importar os títulos. " + ex.Message);
                return;
            }
            // The local cache is replaced before the open titles are read, so the list always
            // comes from this download and never from older data.
            await Repo.SubstituirCacheAsync(titulos);

            var (de, ate) = vm.JanelaEntrada();
            var abertos = await Repo.TitulosAbertosAsync(vm.Cliente.CodPessoa, de, ate, vm.ApenasVencidos);
            // VB: aux_juros = qtd_dias * (ValParcela * (juros_velravo/30) / 100); * reajuste.
            vm.MostrarTitulos(abertos.Select(titulo => new TituloRecebimentoAntigoItem(
                titulo,
                CalculoRecebimento.Acrescimo(
                    titulo.ValParcela, titulo.DiasAtraso, _jurosMensal, _multa))));
            // VB Contas_a_receber.cs:247-249, avisando o operador do filtro invisível.
            int oculto = await Repo.OcultosPorFormaAsync(vm.Cliente.CodPessoa, de, ate, vm.ApenasVencidos);
            string aviso = abertos.Count == 0
                ? "O cliente não tem títulos em aberto."
                : $"{abertos.Count} título(s) em aberto.";
            if (oculto > 0)
                aviso += $"  {oculto} título(s) oculto(s): forma de pagamento não " +
                         "cadastrada nesta loja.";
            if (abertos.Count == 0) { vm.AvisarErro(aviso); return; }
            vm.AvisarSucesso(aviso);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro("Falha ao buscar títulos: " + ex.Message);
        }
        finally { vm.Ocupado = false; }
    }

    // VB: btn_Velravo_Titulo_ReImpressao_Click + Caixa_Fiscal_Consulta_Recebimento_Frm —
    // busca os lotes já recebidos, na janela e do cliente pedidos,
    // e reimprime o cupom de RECIBO (não-fiscal) de um lote recomposto a partir do banco.
    private async Task AbrirReimpressaoAsync(Window dono)
    {
        var vm = new RecebimentoAntigoReimpressaoViewModel();
        var janela = new RecebimentoAntigoReimpressaoWindow { DataContext = vm };
        janela.Buscador = async filtro =>
        {
            try
            {
                long? cod = long.TryParse(filtro.Trim(), out var c) && c > 0 ? c : null;
                var lista = await Clientes.BuscarClientesAsync(cod, filtro);
                return lista.Select(x => (object)new ClienteAmigavel(x));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                vm.AvisarErro("Falha na busca de cliente: " + ex.Message);
                return Array.Empty<object>();
            }
        };
        vm.BuscaPedida += () => BuscarLotesAsync(vm);
        vm.ReimpressaoPedida += () => ReimprimirLoteAsync(vm, janela);
        await DialogoModal.MostrarAsync(janela, dono);
    }

    private async Task BuscarLotesAsync(RecebimentoAntigoReimpressaoViewModel vm)
    {
        vm.Ocupado = true;
        try
        {
            var (inicio, fim) = vm.Janela();
            // With no client chosen, code 0 is sent to the lot search.
            var lotes = await Repo.LotesRecebidosAsync(vm.Cliente?.CodPessoa ?? 0, inicio, fim);
            vm.MostrarLotes(lotes);
            if (lotes.Count == 0) vm.AvisarErro("Nenhum registro encontrado");
            else vm.AvisarSucesso($"{lotes.Count} recebimento(s) encontrado(s).");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro("Falha ao buscar recebimentos: " + ex.Message);
        }
        finally { vm.Ocupado = false; }
    }

    // VB: tm_Velravo_Recuperar_Cupom_Click — recompõe o lote a partir do banco e
    // reimprime o recibo de recebimento.
    private async Task ReimprimirLoteAsync(RecebimentoAntigoReimpressaoViewModel vm, Window janela)
    {
        var escolhido = vm.Selecionado;
        if (escolhido is null)
        {
            vm.AvisarErro("Nenhum registro selecionado para impressão");
            return;
        }
        vm.Ocupado = true;
        try
        {
            IReadOnlyList<ItemDoLoteAntigo> itens;
            try
            {
                itens = await Repo.ItensDoLoteAsync(escolhido.NumLotePdv);
                if (itens.Count == 0)
                {
                    // VB: "Nenhum registro selecionado para impressão" — o registro
                    // sumiu entre a lista e o clique.
                    vm.AvisarErro("Nenhum registro selecionado para impressão");
                    return;
                }
                // O VALOR RESTANTE gravado em des_obs_pagamento recompõe o total do recibo.
                // Sem o marcador: não inventa restante nenhum no papel e avisa
                // no log — o cupom sai com os valores gravados (val_titulo), só a
                // linha do total restante fica de fora.
                var recomposto = CalculoRecebimentoAntigo.RecomporLote(
                    itens.Select(i => new CalculoRecebimentoAntigo.LinhaDoLote(
                        i.ValTitulo, i.ValAcrescimo, i.DtaVencimento,
                        i.DtaCadastro, i.DesObsPagamento)).ToList());
                if (!recomposto.Recomposto)
                    LogCarga.Gravar(new[]
                    {
                        $"Reimpressao do lote {escolhido.NumLotePdv}: sem o VALOR RESTANTE no " +
                        "des_obs_pagamento; recibo com os valores gravados (val_titulo), sem o total restante.",
                    }, "Recebimento");

                // Index n pairs each item with the value rebuilt for the same position, so both
                // lists must keep the order from ItensDoLoteAsync.
                var doRecibo = itens.Select((i, n) => new TituloDoReciboAntigo(
                    i.CodTitulo, i.DesNome, recomposto.ValorDoTitulo[n])).ToList();
                decimal totalTitulos = recomposto.TotalTitulos;
                decimal? totalRestante = recomposto.TotalRestante;
                decimal totalPago = escolhido.Dados.ValTotalPago, totalTroco = escolhido.Dados.ValTotalTroco;
                // The first non-empty payment form among the items is used; with none found, the
                // text is empty.
                string desForma = itens.Select(i => i.DesForma).FirstOrDefault(f => f.Length > 0) ?? "";
                // The receipt time is the earliest DtaCadastro in the lot. The list is known to be
                // non-empty here because of the earlier return.
                DateTime quitacao = itens.Min(i => i.DtaCadastro);
                // The lot's own name is used when it has text; otherwise the first item with a
                // non-blank name is used.
                string nomeCliente = escolhido.Dados.DesNome.Trim().Length > 0
                    ? escolhido.Dados.DesNome
                    : itens.Select(i => i.DesNome).FirstOrDefault(n => n.Trim().Length > 0) ?? "";
                // The reprint shows the register that recorded the lot, not the current one.
                int numCaixa = (int)escolhido.Dados.NumCaixa;

                await _impressao.ImprimirAsync(janela,
                    rotina: "RECEBIMENTO", tituloPreview: "RECIBO DE RECEBIMENTO",
                    avisarErro: vm.AvisarErro,
                    montarAsync: (loja, comCabecalhoTexto) => Task.FromResult<IReadOnlyList<LinhaCupom>>(
                        ReciboRecebimentoAntigo.MontarReimpressao(doRecibo, desForma, totalTitulos,
                            totalPago, totalTroco, totalRestante, numCaixa, loja, quitacao, comCabecalhoTexto)),
                    montarFolha: (loja, formato, logo) => ReciboRecebimentoAntigo.MontarFolhaReimpressao(
                        doRecibo, nomeCliente, desForma, totalTitulos,
                        totalPago, totalTroco, totalRestante, numCaixa, loja,
                        quitacao, formato, logo, 300f), false, true);
                vm.LimparPesquisa();
                vm.AvisarSucesso($"Recibo do lote {escolhido.NumLotePdv} reimpresso.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                vm.AvisarErro("Falha ao reimprimir: " + ex.Message);
            }
        }
        finally { vm.Ocupado = false; }
    }

    // VB: Imprime_Extrato_Antigo.
    private ExtratoRecebimento Extrato => new(_fabrica, _api, _usuario, _numCaixa, _impressao);

    private async Task ImprimirExtratoAsync(RecebimentoAntigoViewModel vm, Window janela)
    {
        // Ocupado blocks a second request while one is still running.
        if (vm.Ocupado) return;
        var itensExtrato = ExtratoRecebimento.DeGradeAntiga(vm.Titulos);
        if (itensExtrato.Count == 0 || vm.Cliente is not { } cli)
        { vm.AvisarErro("Nenhum registro encontrado para impressão"); return; }
        vm.Ocupado = true;
        try { await Extrato.ImprimirAsync(janela, cli, itensExtrato, false, vm.AvisarErro); }
        finally { vm.Ocupado = false; }
    }

    private async Task EnviarExtratoWhatsAppAsync(RecebimentoAntigoViewModel vm, Window janela)
    {
        if (vm.Ocupado) return;
        var itensExtrato = ExtratoRecebimento.DeGradeAntiga(vm.Titulos);
        if (itensExtrato.Count == 0 || vm.Cliente is not { } cli)
        { vm.AvisarErro("Nenhum registro encontrado para impressão"); return; }
        vm.Ocupado = true;
        try { await Extrato.EnviarWhatsAppAsync(janela, cli, itensExtrato, false, vm.AvisarErro, vm.AvisarSucesso); }
        finally { vm.Ocupado = false; }
    }

    /// <summary>VB: PendentesNaoSincronizados_Enviar. Devolve quantos subiram.</summary>
    private async Task<int> ReenviarPendentesAsync()
    {
        int enviados = 0;
        foreach (var p in await Repo.PendentesDeEnvioAsync())
        {
            try
            {
                // A pending record with no NumLotePdv is created as a title in the ERP; one with a
                // lot is sent as a quitação.
                bool ok = p.NumLotePdv is null
                    ? await Servico.CriarTituloAsync(p, _usuario.CodEmpresa, _usuario.CodLoja)
                    : await Servico.QuitarAsync(p, _usuario.CodEmpresa, _usuario.CodLoja);
                // A refusal skips only this record; the loop goes on with the rest.
                if (!ok) continue;          // não aceito — fica para a próxima
                await Repo.MarcarEnviadoAsync(p.Id);
                enviados++;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // An exception stops the whole loop, and what is left is tried again on the next
                // search. The return value counts only records marked as sent.
                break;                      // servidor caiu no meio — ficam para a próxima
            }
        }
        return enviados;
    }

    private async Task QuitarAsync(RecebimentoAntigoViewModel vm, Window janela)
    {
        if (vm.Ocupado) return;
        vm.Ocupado = true;
        try { await ExecutarQuitacaoAsync(vm, janela); }
        finally { vm.Ocupado = false; }
    }

    private async Task ExecutarQuitacaoAsync(RecebimentoAntigoViewModel vm, Window janela)
    {  
        // VB: sondagem de Internet no início do Receber_Click.
        if (!await _api.SondarAsync(DateTime.Now))
        {
            vm.AvisarErro("Computador sem acesso à Internet, não será possível fazer o Recebimento");
            return;
        }
        // The selection is taken before the checks, so the list and the validations see the same
        // state.
        var selecionados = vm.Titulos.Where(t => t.Selecionado).ToList();
        if (vm.Cliente is null || vm.Titulos.Count == 0)
        {
            vm.AvisarErro("Selecione um cliente que tem títulos em aberto");
            return;
        }
        if (selecionados.Count == 0 || vm.TotalSelecionado <= 0)
        {
            vm.AvisarErro("Selecione um ou mais títulos para quitar");
            return;
        }

        // VB: Caixa_Recebimento_Frm — formas de pagamento da loja,
        // valor pré-preenchido com o total.
        decimal totalTitulo = vm.TotalSelecionado;
        var confirmaVm = new ConfirmaTituloAntigoViewModel(totalTitulo);
        await confirmaVm.CarregarFormasAsync(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja);
        // VB: flag_tem_haver — achou Saldo > 0, abate do total antes do diálogo abrir.
        decimal saldoHaver = await SaldoHaverAsync(vm.Cliente.CodPessoa);
        var confirma = new ConfirmaTituloAntigoWindow { DataContext = confirmaVm };
        bool confirmado = false;
        // This is assigned only inside Confirmou, and confirmado guards its use.
        FormaRecebimentoAntigo forma = null!;
        decimal totalPago = 0, troco = 0;
        bool usouHaver = false;
        confirmaVm.Confirmou += (f, pago, t, comHaver) =>
        { confirmado = true; forma = f; totalPago = pago; troco = t; usouHaver = comHaver; confirma.Close(); };
        confirmaVm.Cancelou += confirma.Close;
        // Haver is offered only when the saldo covers the whole selected total and is positive. A
        // partial saldo is never offered here.
        if (saldoHaver >= totalTitulo && saldoHaver > 0
            && await ConfirmacaoWindow.PerguntarAsync(janela, "SALDO EM HAVER",
                "Cliente tem valor em Haver, deseja utilizá-lo?"))
            confirmaVm.AplicarHaver();    // VB: ValLiquido = total - aux_haver
        await DialogoModal.MostrarAsync(confirma, janela);
        if (!confirmado || forma is null) return;

        // VB Caixa_Recebimento_Frm: pagamento Pix → QR com o valor já preenchido,
        // só grava depois da leitura.
        if (forma.PedePix && !await MostrarPixAsync(janela, forma, totalPago - troco)) return;

        // This marks the point after which the lot exists in the cache. The catch uses it to tell
        // the operator the receipt was recorded and to clear the screen.
        bool gravou = false;
        try
        {
            var quando = DateTime.Now;
            // VB: aux_Num_Lote = MovPDV.NUM_MOVIMENTO
            var lote = await Repo.ProximoLoteAsync();

            // VB: Localiza_Title — corte no mais antigo.
            var corte = CalculoRecebimentoAntigo.Cortar(
                selecionados.Select(t => new CalculoRecebimentoAntigo.TituloParaCorte(
                    t.Dados.CodTitulo, t.Liquido, t.Dados.ValParcela)),
                totalPago);

            // VB: .View.QUITACAO = fld_quitacao.Text — o valor informado no diálogo,
            // que vale para TODOS os títulos da escolha.
            decimal faltaDoDialogo = totalTitulo - totalPago;
            // ToDictionary throws on a duplicate CodTitulo, so each selected title must have a
            // distinct code.
            var porCodigo = selecionados.ToDictionary(t => t.Dados.CodTitulo);
            var quitados = corte.Quitados.Select(q =>
            {
                var t = porCodigo[q.CodTitulo];
                // VB: View.ValAcrescimo = Txt_ValAcrescimo e View.ValDesconto =
                // Txt_ValDesconto (Contas_a_receber.cs:1163-1164).
                var titulo = t.Dados with
                {
                    ValAcrescimo = t.Acrescimo,
                    ValDesconto = t.Desconto,
                };
                // VB: OBS_TITULO do título cortado = OBSERVACAO + aviso do corte;
                // do título pago integral fica o que veio do ERP.
                string obs = q.Cortado
                    ? CalculoRecebimentoAntigo.ObservacaoDoCorte(titulo.ObsTitulo, q.ValTituloOriginal)
                    : titulo.ObsTitulo;
                return new Pdv.Dados.Repositorios.QuitadoAntigo(
                    titulo, q.ValTitulo, q.ValParcela, q.ValRecebido, obs,
                    CalculoRecebimentoAntigo.ObservacaoDoPagamento(
                        lote, totalPago, troco, q.Cortado ? corte.Falta : faltaDoDialogo, forma.CodForma));
            }).ToList();

            // VB: Restante_Encerrar_Titulo_Selecionado — só quando sobrou de algum.
            Pdv.Dados.Repositorios.ResidualAntigo? residual =
                corte.Falta > 0 && porCodigo.TryGetValue(corte.CodTituloDoCorte, out var corteT)
                    ? new Pdv.Dados.Repositorios.ResidualAntigo(
                        corteT.Dados, corte.Falta,
                        CalculoRecebimentoAntigo.ObservacaoDoResidual(corteT.Dados.ObsTitulo))
                    : null;

            // When haver was used, the full selected total goes to the haver record, not the
            // amount paid.
            var gravada = await Repo.GravarQuitacaoAsync(new Pdv.Dados.Repositorios.QuitacaoAntiga(
                lote, quando, forma.CodForma, totalPago, troco, quitados, residual,
                Haver: usouHaver
                    ? new Pdv.Dados.Repositorios.HaverDoRecebimento(vm.Cliente.CodPessoa, totalTitulo)
                    : null));
            gravou = true;

            // A quitação já está no cache; o que não subir ao ERP
            // reenvia na próxima busca.
            string sincronia = await SincronizarAsync(gravada, lote, totalPago - troco, forma.CodForma);

            var doRecibo = corte.Quitados.Select(q =>
            {
                var t = porCodigo[q.CodTitulo];
                // The new receipt lists each title's original value, while the reprint uses the
                // values rebuilt from the lot.
                return new TituloDoReciboAntigo(q.CodTitulo, t.Dados.DesNome, t.Dados.ValOriginal);
            }).ToList();
            string desForma = forma.Descricao;
            string nomeCliente = vm.Cliente.Nome;
            DateTime horaQuitacao = gravada.DtaCadastro;
            await _impressao.ImprimirAsync(janela,
                rotina: "RECEBIMENTO", tituloPreview: "RECIBO DE RECEBIMENTO",
                avisarErro: vm.AvisarErro,
                montarAsync: (loja, comCabecalhoTexto) => Task.FromResult<IReadOnlyList<LinhaCupom>>(
                    ReciboRecebimentoAntigo.Montar(doRecibo, desForma, totalTitulo, totalPago,
                        _numCaixa, loja, horaQuitacao, comCabecalhoTexto)),
                montarFolha: (loja, formato, logo) => ReciboRecebimentoAntigo.MontarFolha(
                    doRecibo, nomeCliente, desForma, totalTitulo, totalPago, _numCaixa, loja,
                    horaQuitacao, formato, logo, 300f));
            vm.LimparPesquisa();
            // VB: "Recebimento realizado com sucesso." + o LIQUIDO.
            vm.AvisarSucesso(string.Format(PtBr,
                "Recebimento de R$ {0:N2} registrado no lote {1}. {2}", totalPago - troco, lote, sincronia));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // VB: "FAVOR ENTRAR EM CONTATO COM O SUPORTE." quando o erro é depois da
            // gravação — o lote JÁ está gravado.
            if (gravou)
            {
                vm.LimparPesquisa();
                vm.AvisarErro("O recebimento FOI registrado, mas algo depois dele falhou: " + ex.Message);
            }
            else vm.AvisarErro("Falha ao quitar: " + ex.Message);
        }
    }

    // VB: flag_tem_haver — só lê o saldo, nunca credita nem abate aqui.
    private async Task<decimal> SaldoHaverAsync(long codPessoa)
    {
        // Any failure reads as zero saldo, which means haver is simply not offered instead of the
        // quitação being blocked.
        try { return (await new ServicoCliente(_api).SaldoCompletoAsync(codPessoa)).Item2; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return 0; }
    }

    // VB Caixa_Recebimento_Frm: Pix — payload estático com o próximo número de cupom
    // como identificador; o QR é mostrado antes de gravar.
    private async Task<bool> MostrarPixAsync(Window janela, FormaRecebimentoAntigo forma, decimal valor)
    {
        try
        {
            string cidade = await new FormaPagamentoRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja).NomeCidadeAsync(forma.CodCidadePix);
            string beneficiario = forma.NomeBeneficiario.Trim();
            // The Pix beneficiary name is cut to 25 characters after trimming.
            if (beneficiario.Length > 25)
                beneficiario = beneficiario.Substring(0, 25);
            // The coupon number is only read to identify the Pix charge. It is not reserved here.
            long cupom = await new VendaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa, _usuario.Id).ProximoCupomAsync();
            string txid = cupom.ToString(PtBr);
            // The txid is the next coupon number, cut to 15 characters.
            if (txid.Length > 15)
                txid = txid.Substring(0, 15);
            string payload = PixEstatico.Payload(forma.ChavePix.Trim(), beneficiario, cidade, txid, valor);
            return await PixQrWindow.MostrarAsync(janela, payload, beneficiario, valor);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
    }

    /// <summary>
    /// Tenta sincronizar a quitação agora: título criado/atualizado + MOVIMENTO_CAIXA
    /// + conferência do lote gravado com o ERP. O que falhar fica pendente
    /// e sobe na próxima busca (<see cref="ReenviarPendentesAsync"/>).
    /// </summary>
    private async Task<string> SincronizarAsync(
        Pdv.Dados.Repositorios.QuitacaoAntigaGravada gravada, long lote, decimal valorLiquido, int codForma)
    {
        try
        {
            // Older pending records go up first, so the ERP receives them before this lot's cash
            // movement.
            await ReenviarPendentesAsync();
            await new ServicoMovimentoCaixa(_api, _fabrica).EnviarAsync(gravada.IdMovimentoCaixa,
                "RECEBIMENTO", "RECEBIMENTO", valorLiquido, _numCaixa,
                _usuario.CodEmpresa, _usuario.CodLoja, _usuario.Id, codForma);
            // The lot is checked against the ERP before the pending count is read. An unmarked
            // title therefore shows up in the count below.
            bool conferido = await ConferirLoteAsync(lote);
            // O residual pendurado também conta como não sincronizado.
            return await Repo.QuitacoesNaoEnviadasAsync() > 0
                ? "Pendente de sincronização com o ERP (inclusive o título residual) — sobe na próxima busca."
                : conferido
                    ? "Sincronizado com o ERP."
                    : "Pendente de sincronização com o ERP — sobe na próxima busca.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return "Pendente de sincronização com o ERP (" + ex.Message + ").";
        }
    }

    // Confere a soma de VAL_TITULO do lote local com a do ERP. Diferença = a base
    // do ERP voltou sem a quitação (ou com outro valor) → o que o app mandou fica
    // pendente e reenvia.
    private async Task<bool> ConferirLoteAsync(long lote)
    {
        var local = await Repo.TitulosDoLoteAsync(lote);
        // An empty local lot counts as conferred, so the ERP is never queried for it.
        if (local.Count == 0) return true;
        var noErp = await Servico.TitulosDoLoteAsync(_numCaixa, lote);
        // An empty ERP answer is treated as agreement, not as the quitação having vanished.
        if (noErp.Count == 0) return true;     // base antiga sem a rota — só confere se vier
        // Sums are rounded to two places before comparing, so differences below a cent never count
        // as a mismatch. For example, 150.004 locally and 150.00 in the ERP are equal.
        if (Math.Round(local.Sum(t => t.ValTitulo), 2) == Math.Round(noErp.Sum(t => t.ValTitulo), 2)) return true;
        // Only local titles whose code is missing from the ERP's IdTitulo set are unmarked. Titles
        // the ERP already has stay marked as sent even if their values differ.
        var aquiNoErp = noErp.Select(t => t.IdTitulo).ToHashSet();
        foreach (var t in local.Where(t => !aquiNoErp.Contains(t.CodTitulo)))
            await Repo.DesmarcarEnviadoAsync(t.Id);   // a base do ERP voltou — reenvia
        // The resend runs right away, but this method returns false even if it succeeds, so the
        // caller shows "pending".
        await ReenviarPendentesAsync();
        return false;
    }

    /// <summary>
    /// Fixed pt-BR formatting keeps the decimal comma and thousands point in messages and in the
    /// txid, whatever the machine's culture.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
}
