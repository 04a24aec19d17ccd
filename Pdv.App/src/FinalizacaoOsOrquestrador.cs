using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Pdv.App.ViewModels;
using Pdv.Dados.Conexao;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Fiscal;
using Pdv.Perifericos;
using Pdv.Sync.Api;
using Pdv.Tef;
using Pdv.Tef.SiTef;

namespace Pdv.App;

/// <summary>
/// Finalização da venda de uma ordem de serviço: abre sobre o caixa, guiada pelo config,
/// cobra o TEF e registra a venda.
/// </summary>
public static class FinalizacaoOsOrquestrador
{
    public const string Titulo = "FINALIZAÇÃO DA OS";

    /// <summary>
    /// A frase da tarja quando o caixa é não fiscal: venda não se faz aqui e o botão
    /// PARA NFC-E não é exibido. Mesma frase do Delphi.
    /// </summary>
    public const string FraseNaoFiscalDesativada = "Este caixa não faz venda sem NFC-e. Use TRANSMITIR (F9) para finalizar.";

    /// <summary>Dias entre parcelas quando a forma exige parcelar e a tela não informou outro prazo.</summary>
    public const int DiasEntreParcelas = 30;

    private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

    /// <returns>Se registrou a venda. O tamanho da janela e onde ela abre são decididos aqui, como um todo.</returns>
    public static async Task<bool> AbrirAsync(
        Window dono,
        FabricaConexao fabrica,
        ClienteApi api,
        UsuarioLocal usuario,
        int numCaixa,
        CarrinhoVenda carrinho,
        ConfiguracaoVenda config,
        ImpressaoDeCupom impressao,
        VendaRepositorio? vendas,
        Action<string>? bloquearVenda,
        OrigemOrdemServico? origem,
        VendaDuplicada? duplicada = null)
    {
        ArgumentNullException.ThrowIfNull(carrinho);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(origem);

        // A venda da OS separa os itens — o produto segue para o ERP, reposto pela NFC-e,
        // e os serviços vão embutidos na observação da venda (o ERP não aceita misturar).
        bool temProduto = SeparacaoOrdemServico.TemProduto(carrinho.Itens);

        // Equivale ao `btnTransmitir.Enabled := true;` do Delphi (Form1.pas:16337-16338).
        // O efeito nem é condicionado ao fiscal: num caixa NÃO fiscal o F9 cai em PARA NFC-E, e no
        // TEF monta a venda e cobra (FormFinalizacao.pas:522).
        // E SÓ se esta finalização transmite de fato: com um serviço no bolo a venda vai sem
        // produtos na NFC-e (SeparacaoOrdemServico.VendaDoTransmitir) e não pode sair NFC-e alguma.
        bool transmite = TravaDoTransmitir.Recusa(config) is null
            && SeparacaoOrdemServico.TemProdutoComValor(carrinho.Itens);

        var vm = new FinalizacaoViewModel
        {
            // Vendedor obrigatório também na finalização (FormFinalizacao.pas:1472-1473).
            VendedorObrigatorio = config.FlgObrigarVendedor,
            PermiteVendaNaoFiscal = !config.FlgDesativarNaoFiscal || !transmite,
            // MostraDescontoETroca=false esconde os chips de desconto/troco no rodapé.
            Titulo = Titulo,
            MostraDescontoETroca = false,
        };
        var janela = new Views.FinalizacaoWindow { DataContext = vm };

        var pagamentos = new PagamentosVenda();
        var fiscais = new FiscalCaixaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        var servicoCliente = new ServicoCliente(api);
        var limiteCredito = ConsultaLimiteCredito.DoErp(api, servicoCliente);
        // O fiscal que liberou a venda acima do limite de crédito — grava em tb_EquivFiscalXVen.
        long codFiscalVenda = 0;
        bool finalizada = false;
        bool fiscalBloqueada = false;

        // TEF is built and pending transactions resolved before the lists load and the window
        // opens, so recovery prompts appear over the till rather than over an unfinished sale.
        var (tef, telaTef) = await CriarTefAsync(dono, fabrica, usuario, numCaixa);
        vm.TefAtivo = tef.Ativo;
        if (tef.LigadoSemProvedor)
        {
            try
            {
                await Views.AvisoWindow.MostrarAsync(dono, tef.AvisoSemProvedor(), "TEF");
            }
            catch (Exception e) when (e is not OutOfMemoryException) { }
        }
        await ResolverPendenciasTefAsync(dono, tef, fiscais, config);
        // Por último: depois da recuperação das pendências, as cartas de cancelamento
        // que ela deixou saem antes de a tela abrir.
        await ImprimirCancelamentosTefAsync(dono, tef, fabrica, usuario, numCaixa);
        // Dono da janela de comando ao vivo do SiTef: herda também o tema da finalização.
        telaTef.Dono = janela;
        var prefs = PreferenciasLocais.Ler();
        // Opção local "Arredondar parcelas ao valor inteiro" — no TEF não arredonda.
        vm.ArredondarParcelas = !tef.Ativo && prefs.ArredondarParcelas;
        vm.IndicadorPresencaSelecionado = IndicadorPresenca.DoCodigo(prefs.IndicadorPresenca);
        decimal saldoCredito = 0;
        // O saldo só vale como decisão de venda quando veio do ERP. Um caixa que chegou
        // sem o Painel ligado não pode ser tratado como sem dívida; a falha fica registrada na
        // venda para a administração saber que o limite de crédito não foi consultado.
        bool saldoCreditoConhecido = false;
        bool saldoCreditoPorFalha = false;

        // A lista já vem aberta: sem escolher o vendedor não se finaliza a venda.
        // Vem em seguida do TEF para subir sobre o PINpad no modo sem janelas.
        if (config.FlgObrigarVendedor)
        {
            janela.Opened += (_, _) => janela.FocarVendedor();
        }

        foreach (var v in await new ClienteRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja).VendedoresAsync())
        {
            vm.Vendedores.Add(new VendedorAmigavel(v));
        }
        foreach (var f in await new FormaPagamentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja).ListarAsync())
        {
            vm.FormasDisponiveis.Add(new FormaAmigavel(f));
        }
        // Every comparison in this method uses the cart total rounded to 2 places, the same figure
        // shown as the subtotal.
        vm.SubtotalTexto = RoundAbnt.Arredondar(carrinho.TotalCupom, 2).ToString("#,##0.00", PtBr);
        // A forma que de fato pagou: nasce igual ao subtotal.
        vm.ValRecebidoTexto = vm.SubtotalTexto;
        vm.VencimentoTexto = DateTime.Today.ToString("dd/MM/yyyy");
        (vm.RotuloDescAcrescimo, vm.DescAcrescimoTexto) = RodapeDescontoAcrescimo(
            carrinho.TotalDescontoVenda, carrinho.TotalAcrescimoVenda);

        var clientes = new RecebimentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
        janela.BuscadorClientes = async texto =>
        {
            try
            {
                // Código puro acha código da tb_cad_pessoa; se o texto não for número, o
                // repositório busca pela razão social (LIKE), como o Painel faz.
                long? codigo = long.TryParse(texto.Trim(), out var c) && c > 0 ? c : null;
                return (await clientes.BuscarClientesAsync(codigo, texto)).Select(cf => new ClienteAmigavel(cf));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                vm.AvisarErro($"Falha na busca de cliente: {e.Message}");
                return [];
            }
        };
        // Venda de OS: o cliente de dentro da ordem de serviço.
        ClienteAmigavel? clienteDaOs = null;

        janela.EscolheuCliente += async cliente =>
        {
            // Cliente vindo da OS chega a cada abertura da finalização (digitar outra venda usa o
            // MESMO carrinho, e o carrinho não guarda QUAL tela devolveu o cliente). A consulta de
            // saldo abaixo é o passo mais longo daqui: sem este guarda, o evento do cliente antigo,
            // terminando atrasado, GRAVAVA POR CIMA do cliente que o operador acabou de escolher.
            // Cliente digitado de propósito pelo operador (busca/tecla C) não é o da OS e passa direto.
            bool pelaOs = ReferenceEquals(cliente, clienteDaOs);

            vm.Cliente = cliente;
            saldoCreditoConhecido = false;
            saldoCreditoPorFalha = false;
            // CPF vem do cadastro — só limpa se o cliente não tiver.
            vm.CpfCnpj = cliente.Cliente.Cpf.Trim();

            bool porFalha = false;
            decimal saldo;
            DateTime? nascimento;
            try
            {
                (saldo, _, nascimento) = await servicoCliente.SaldoCompletoAsync(
                    cliente.Cliente.CodPessoa, CancellationToken.None);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Sem a consulta o crédito ficaria errado. Só quando o limite é validado
                // e o caixa tem internet a venda segue sem a consulta, marcada como falha.
                if (!config.FlgValidarLimiteCredito || e is SessaoDoErpRecusadaException ||
                    !await limiteCredito.TemInternetAsync())
                {
                    // Returning here leaves saldoCreditoConhecido false. The sale then carries no
                    // known balance instead of being treated as debt-free. This happens when the
                    // limit is not validated, when the ERP session was refused, or when there is no
                    // internet.
                    return;
                }
                saldo = 0;
                nascimento = null;
                porFalha = true;
            }

            // The balance query above can take a while. If the operator picked another customer
            // meanwhile, this late result belongs to the old one and is dropped, so it never
            // overwrites the current customer's credit state.
            if (!ReferenceEquals(vm.Cliente, cliente)) return;
            saldoCredito = saldo;
            saldoCreditoConhecido = true;
            saldoCreditoPorFalha = porFalha;

            // Aniversariante no caixa: até três dias antes ou depois do DTANASC do
            // cliente a tela dá os parabéns. Cliente vindo da OS não recebe o aviso.
            if (!pelaOs && nascimento is {} dtCliente)
            {
                if (DiasAteOAniversario(dtCliente, DateTime.Today) is { } dias)
                {
                    var nome = cliente.Cliente.Nome.ToUpperInvariant();
                    if (dias == 0)
                    {
                        await Views.AvisoWindow.MostrarAsync(janela,
                            $"PARABENS, FELIZ ANIVERSÁRIO!!! {nome}", "ANIVERSÁRIO");
                    }
                    else if (dias is >= -3 and < 0)
                    {
                        await Views.AvisoWindow.MostrarAsync(janela,
                            $"PARABENS PELO SEU ANIVERSARIO QUE FOI DIA {dtCliente:dd/MM}!!! {nome}",
                            "ANIVERSÁRIO");
                    }
                    else if (dias is > 0 and <= 3)
                    {
                        await Views.AvisoWindow.MostrarAsync(janela,
                            $"PARABENS PELO SEU ANIVERSARIO QUE SERÁ DIA {dtCliente:dd/MM}!!! {nome}",
                            "ANIVERSÁRIO");
                    }
                }
            }
        };

        vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(FinalizacaoViewModel.FormaSelecionada))
            {
                // Só forma tipo 0 (Dinheiro) digita o valor direto: as do TEF cobram
                // pelo PinPad mesmo quando a NFC-e está desativada (Form1.pas:2062-2084).
                vm.FormaSelecionadaVaiAoTef = vm.FormaSelecionada is { } sel && tef.TipoDaForma(sel.Forma.TpoForma) != TipoCobrancaTef.Nenhum;
            }
            if (args.PropertyName == nameof(FinalizacaoViewModel.ValRecebidoTexto))
            {
                // O troco é o que o Valor digitado, somado ao que a grade já recebeu, passa do subtotal.
                var valor = Dinheiro(vm.ValRecebidoTexto);
                // Change is what the typed amount plus the grade total exceeds the rounded
                // subtotal by. Example: subtotal 100.00, grade 60.00, typed 50.00 gives 10.00. A
                // shortfall shows 0,00, never a negative value.
                decimal bruto = valor + pagamentos.TotalRecebido - RoundAbnt.Arredondar(carrinho.TotalCupom, 2);
                vm.TrocoTexto = (bruto > 0 ? bruto : 0m).ToString("#,##0.00", PtBr);
            }
            // Vencimento acompanha a forma escolhida, a cada escolha.
            else if (args.PropertyName == nameof(FinalizacaoViewModel.FormaSelecionada) &&
                     vm.FormaSelecionada is { } formaEscolhida)
            {
                vm.VencimentoTexto = VencimentoDaForma(formaEscolhida.Forma.TpoForma, DateTime.Today).ToString("dd/MM/yyyy");
            }
            // Indicador de presença é configuração LOCAL desta máquina (decisão 5.2.2): grava na
            // hora em que muda, sem depender de a finalização vingar nem de haver outra escolha.
            else if (args.PropertyName == nameof(FinalizacaoViewModel.IndicadorPresencaSelecionado))
            {
                // The handler assumes the selection is never cleared back to null once set. Saving
                // happens on every change, independent of the sale being completed.
                prefs.IndicadorPresenca = vm.IndicadorPresencaSelecionado!.Codigo;
                prefs.Gravar();
            }
        };

        void Atualizar()
        {
            vm.Formas.Clear();
            foreach (var f in pagamentos.Formas) vm.Formas.Add(new FormaGradeItem(f));
            vm.TemTransacaoTef = TefDaFinalizacao.TemTransacaoNaGrade(pagamentos.Formas);
            vm.TemCartaoOuPixNaGrade = pagamentos.Formas.Any(f => IndicadorPresenca.EhCartaoOuPix(f.TpoForma));

            decimal recebido = pagamentos.TotalRecebido;
            decimal subtotal = RoundAbnt.Arredondar(carrinho.TotalCupom, 2);
            // A tela nunca poderia começar mostrando prestação ou troco negativo.
            vm.TotalPagoTexto = recebido.ToString("#,##0.00", PtBr);
            // Troco e restante na casa de baixo nunca se somam — se somassem num único
            // indicador, um pagamento a mais apagaria o que ainda falta cobrar.
            vm.TrocoTexto = pagamentos.TrocoPara(subtotal).ToString("#,##0.00", PtBr);
            // O restante vive no Valor: é o que a próxima forma precisa cobrir para a venda fechar.
            vm.ValRecebidoTexto = pagamentos.RestantePara(subtotal) > 0
                ? pagamentos.RestantePara(subtotal).ToString("#,##0.00", PtBr)
                : "0,00";
        }

        // Venda duplicada: a observação do cupom original preenche a da venda nova.
        if (duplicada is not null)
        {
            // Only a non-blank original observation replaces what the screen has.
            var obsDup = duplicada.Observacao.Trim();
            if (obsDup.Length > 0)
            {
                vm.Observacao = obsDup;
            }
        }

        if (duplicada is not null)
        {
            // CodCliente>0 .. cliente .. o caixa (Conserto.pas grava 0 quando nulo).
            janela.Opened += async (_, _) =>
            {
                try
                {
                    if (duplicada.CodVendedor > 0)
                    {
                        // A lista carregada do banco É a fonte do vendedor.
                        vm.VendedorSelecionado = vm.Vendedores.FirstOrDefault(v => v.Vendedor.CodVendedor == duplicada.CodVendedor) ?? vm.VendedorSelecionado;
                    }
                    if (duplicada.CodCliente > 0 && await clientes.BuscarClientePorCodigoAsync(duplicada.CodCliente) is { } cf)
                    {
                        clienteDaOs = new ClienteAmigavel(cf);
                        try
                        {
                            await janela.DefinirClienteAsync(clienteDaOs);
                        }
                        finally
                        {
                            // Reset in finally, so only this one programmatic pick counts as "from
                            // the OS". A later pick of any customer, even the same person, gets
                            // the birthday notice and the normal flow.
                            clienteDaOs = null;
                        }
                    }
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    vm.AvisarErro($"Falha ao carregar os dados da ordem de serviço: {e.Message}");
                }
            };
        }

        janela.PediuIncluir += async () =>
        {
            if (vm.FormaSelecionada is not { } escolhida)
            {
                vm.AvisarErro("Deve-se escolher uma forma de pagamento");
                janela.FocarAposAviso(janela.FocarForma);
                return;
            }

            var forma = escolhida.Forma;
            // Type 8 is refused outright because this screen has no voucher number to attach.
            if (forma.TpoForma == FinalizacaoOrquestrador.FormaTroca)
            {
                // Troca precisa do nº de voucher, que este passo ainda não coleta
                // (FormFinalizacao.pas:941-946).
                vm.AvisarErro("Não permitido inserir Forma de Pagto tipo Troca sem um nº de Voucher.");
                janela.FocarAposAviso(janela.FocarForma);
                return;
            }
            var valor = Dinheiro(vm.ValRecebidoTexto);

            // Vencimento ausente ou em formato que não se leia cai no vencimento padrão da
            // forma; valor precisa ser positivo (mensagem do PDV).
            var vencimento = LerData(vm.VencimentoTexto) ?? VencimentoDaForma(forma.TpoForma, DateTime.Today);
            var recusa = PagamentosVenda.ValidarInclusao(valor, vencimento, DateTime.Today);
            if (recusa.Veredicto != VeredictoRegistro.Ok)
            {
                vm.AvisarErro(recusa.Mensagem);
                // "encimento" matches both "Vencimento" and "vencimento" in the refusal text. Any
                // other refusal sends focus to the amount.
                janela.FocarAposAviso(
                    recusa.Mensagem.Contains("encimento", StringComparison.Ordinal) ? janela.FocarVencimento : janela.FocarValor);
                return;
            }
            int quantidadeParcelas;
            // Zero, negative or unreadable installment counts stop here, before any
            // overdue-customer or credit-limit check and before the terminal.
            if (!int.TryParse(vm.QtdParcelasTexto.Trim(), out quantidadeParcelas) || quantidadeParcelas <= 0)
            {
                // Campo Parcelas zero travava a inclusão antes de chegar no TEF
                // (Form1.pas:13449-13454). Os dois motivos são checados ANTES do bloqueio de
                // inadimplente e do limite de crédito.
                vm.AvisarErro("Campo Qtd Parcelas deve ser maior que 0.");
                janela.FocarAposAviso(janela.FocarParcelas);
                return;
            }

            // Overdue and credit-limit checks only apply to method types 1 and 4 to 7, and only
            // when a customer is chosen. Without a customer they are skipped entirely.
            if (forma.TpoForma is 1 or >= 4 and <= 7 && vm.Cliente is { } cli)
            {
                // Bloqueia cliente inadimplente antes do TEF.
                if (config.FlgBloqueiaClienteInadimplente)
                {
                    bool? temVencido = null;
                    try
                    {
                        temVencido = await servicoCliente.TemTituloVencidoAsync(cli.Cliente.CodPessoa);
                    }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        // Sem a consulta o bloqueio não se aplica.
                    }
                    // A failed query leaves temVencido null, which does not block. Only a
                    // confirmed overdue title asks for release.
                    if (temVencido == true)
                    {
                        if (!await Views.ConfirmacaoWindow.PerguntarAsync(janela, "CLIENTE COM TÍTULOS VENCIDOS", "Cliente com títulos vencidos, favor entrar em contato com o Departamento Financeiro! Deseja liberar com Fiscal de Caixa?"))
                        {
                            return;
                        }
                        var clivenc = await Views.FiscalCaixaWindow.PedirAsync(janela, fiscais, config.FlgExigeCartaoFiscal, FuncaoFiscal.LiberacaoDeCliente);
                        if (clivenc is not { } codLib) { return; }
                        // The supervisor who released the sale is kept in codFiscalVenda. A later
                        // credit-limit release in the same session replaces it.
                        codFiscalVenda = codLib;
                    }
                }
                // Valida limite de crédito.
                if (config.FlgValidarLimiteCredito && !await limiteCredito.LiberarInclusaoAsync(
                    cli.Cliente.CodPessoa,
                    valor,
                    frase =>
                    {
                        vm.AvisarErro(frase);
                        return Task.CompletedTask;
                    },
                    ConsultaLimiteCredito.TelaDeLimite(janela),
                    async () =>
                    {
                        var fs = await Views.FiscalCaixaWindow.PedirAsync(janela, fiscais, config.FlgExigeCartaoFiscal, FuncaoFiscal.LiberacaoDeCliente);
                        if (fs is not { } codFs)
                        {
                            return false;
                        }
                        codFiscalVenda = codFs;
                        return true;
                    },
                    consulta =>
                    {
                        // Same guard as in EscolheuCliente: a limit check that finishes after the
                        // customer changed must not store its balance on the new customer.
                        if (!ReferenceEquals(vm.Cliente, cli)) return;
                        saldoCredito = consulta.Saldo;
                        saldoCreditoConhecido = true;
                        saldoCreditoPorFalha = consulta.PorFalha;
                    }))
                {
                    return;
                }
            }

            var tipoTef = tef.TipoDaForma(forma.TpoForma);
            // While the NFC-e state of this sale is unresolved, no method that reaches the
            // terminal may be charged. Cash and other non-TEF methods still go through.
            if (fiscalBloqueada && tipoTef != TipoCobrancaTef.Nenhum)
            {
                vm.AvisarErro("A situação da NFC-e desta venda precisa ser conferida antes de mexer no TEF. Feche o PDV e abra novamente para executar a recuperação fiscal.");
                return;
            }

            // Cartão abre a tela de taxa; o percentual precede o PinPad.
            Views.TaxaCartaoEscolhida? taxaCartao = null;
            if (forma.FlgObrigaInformarTaxaCartao)
            {
                taxaCartao = await Views.TaxaCartaoWindow.PedirAsync(
                    janela, new TaxaCartaoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja), tipoTef != TipoCobrancaTef.Nenhum);
                if (taxaCartao is null)
                {
                    return;
                }
                // Only a card fee for more than one installment overrides the typed count. A
                // single-installment fee leaves the field as it was.
                if (taxaCartao.QtdParcela > 1)
                {
                    quantidadeParcelas = taxaCartao.QtdParcela;
                    vm.QtdParcelasTexto = quantidadeParcelas.ToString(PtBr);
                }
            }

            TransacaoTef? transacaoTef = null;
            bool ocupadoPelaCobranca = false;
            bool incluiu = false;
            try
            {
                if (tipoTef != TipoCobrancaTef.Nenhum)
                {
                    // O que falta cobrar considera o que a grade já recebeu.
                    decimal falta = TefDaFinalizacao.RestanteParaCobrar(RoundAbnt.Arredondar(carrinho.TotalCupom, 2), pagamentos.TotalRecebido, 0m, 0m);
                    vm.Ocupado = true;
                    ocupadoPelaCobranca = true;
                    var cobranca = await tef.CobrarAsync(forma.TpoForma, forma.CodForma, valor, quantidadeParcelas, falta, pagamentos.Formas);
                    // Anything but an approved result carrying a transaction is a refusal.
                    // Transactions the terminal cancelled along the way still have to leave the
                    // grade.
                    if (cobranca is not { Aprovada: true, Transacao: not null })
                    {
                        // Transações canceladas durante a cobrança saem da grade e têm a carta impressa.
                        if (cobranca.Canceladas is { Count: > 0 } canceladas)
                        {
                            await DesfazerTransacoesAsync(canceladas);
                        }
                        vm.AvisarErro(cobranca.Mensagem);
                        // On an indeterminate result focus goes back to the payment method rather
                        // than the amount, so the same value is not simply resubmitted.
                        janela.FocarAposAviso(cobranca.Indeterminada ? janela.FocarForma : janela.FocarValor);
                        return;
                    }

                    transacaoTef = cobranca.Transacao;
                    // From here on the amount is what the terminal registered, not what was typed.
                    // Installments and the grade line use the approved value.
                    valor = cobranca.ValorRegistrado;
                    // A aprovação guarda qtd e bandeira da mesma transação antes da tela
                    // avaliar a taxa.
                    quantidadeParcelas = TefDaFinalizacao.ParcelasNaGrade(tipoTef, quantidadeParcelas, transacaoTef.ParcelasAprovadas);
                    // A taxa escolhida antes do PinPad é conferida com a aprovação do SiTef.
                    if (taxaCartao is not null && TefDaFinalizacao.TaxaDivergeDoTef(
                            taxaCartao.QtdParcela, taxaCartao.DesBandeira, quantidadeParcelas, transacaoTef.Bandeira))
                    {
                        try
                        {
                            taxaCartao = await Views.TaxaCartaoWindow.ConciliarAsync(
                                janela,
                                new TaxaCartaoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja),
                                taxaCartao, quantidadeParcelas, transacaoTef.Bandeira, transacaoTef.NumTransacao, tipoTef);
                        }
                        catch (Exception e) when (e is not OutOfMemoryException)
                        {
                            // Mesmo fallback do Delphi: o PDV não consegue baixar/gravar a
                            // tabela agora, mas não reabre a escolha já confirmada pelo cliente.
                            vm.AvisarErro($"Não foi possível conferir a taxa de cartão com o TEF ({e.Message}). A taxa escolhida antes foi mantida.");
                        }
                    }
                    // A própria transação é o pagamento executado: vencimento no passado vira hoje.
                    if (vencimento.Date < DateTime.Today)
                    {
                        vencimento = DateTime.Today;
                    }
                }

                var item = new FormaIncluida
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
                    CodCidadePix = forma.CodCidadePix,
                    ChavePix = forma.ChavePix,
                    NomeBeneficiario = forma.NomeBeneficiario,
                    CodTaxaCartaoItem = taxaCartao?.CodTaxaCartaoItem ?? 0,
                    QtdParcelaTaxaCartao = taxaCartao?.QtdParcela ?? 0,
                    PerTaxaCartao = taxaCartao?.PerTaxa ?? 0m,
                    CodAutorizacaoCartao = taxaCartao?.CodAutorizacao ?? "",
                    DtaVencimentoCartao = taxaCartao is null
                        ? null
                        : DateTime.Today.AddDays(taxaCartao.QtdDiasParaReceber)
                };
                if (transacaoTef is not null)
                {
                    TefDaFinalizacao.PreencherForma(transacaoTef, item);
                }
                if (quantidadeParcelas > 1)
                {
                    pagamentos.IncluirParcelado(item, valor, quantidadeParcelas, vencimento, DiasEntreParcelas,
                                                vm.ArredondarParcelas && transacaoTef is null, DateTime.Today);
                }
                else
                {
                    pagamentos.IncluirLinhaNova(item);
                }

                vm.Aviso = "";
                vm.QtdParcelasTexto = "1";
                vm.VencimentoTexto = DateTime.Today.ToString("dd/MM/yyyy");
                Atualizar();
                // A operação TEF já está aprovada: falha local posterior não abandona
                // o pagamento na grade.
                incluiu = true;
            }
            catch (Exception e) when (transacaoTef is not null && e is not OutOfMemoryException)
            {
                // This handler only runs once the terminal has approved a charge. If the grade
                // already holds lines of that transaction, the payment was incorporated and only
                // the screen refresh failed, so the card is neither charged again nor reversed.
                var restauradas = pagamentos.Formas.Any(f => f.TefTransacao == transacaoTef.Id);
                if (restauradas)
                {
                    // O pagamento segue incorporado e retentável; a tela que explicou a falha
                    // pode ser atualizada de novo sem cobrar outra operação.
                    try { Atualizar(); }
                    catch (Exception atualizacao) when (atualizacao is not OutOfMemoryException) { }
                    vm.AvisarErro($"O pagamento TEF foi incluído, mas a tela falhou ao atualizar: {e.Message}");
                }
                else
                {
                    // The grade lacks the approved transaction, so it is undone or reversed right
                    // away. If that does not complete, the message tells the operator the record
                    // stays for the next opening's recovery.
                    var cancelamento = await tef.DesfazerOuEstornarAsync(transacaoTef.Id);
                    vm.AvisarErro($"Falha ao incluir o pagamento TEF na venda: {e.Message}\n\n" +
                                  (cancelamento.Ok && !cancelamento.EmAndamento
                                      ? "A transação TEF foi cancelada; refaça o pagamento."
                                      : $"A transação TEF NÃO foi cancelada ({cancelamento.Mensagem}): ela " +
                                        "ficou registrada e será conferida na próxima abertura da finalização. " +
                                        "CONFIRA A MAQUININHA antes de cobrar de novo."));
                }
                // Cleared so the cloud auto-finalize check below does not fire for a transaction
                // that failed to land in the grade.
                transacaoTef = null;
            }
            finally
            {
                // Ocupado is cleared only if this handler set it, so the flag of another running
                // operation is never dropped.
                if (ocupadoPelaCobranca) vm.Ocupado = false;
            }

            if (incluiu)
            {
                janela.LimparForma();
                janela.FocarForma();
            }

            // Cloud TEF closes the sale by itself once the approved charge brings the received
            // total up to the rounded subtotal. Both sides are rounded to 2 places, so 99.995
            // against 100.00 compares as equal.
            if (transacaoTef is not null && tef.EhNuvem &&
                RoundAbnt.Arredondar(pagamentos.TotalRecebido, 2) >= RoundAbnt.Arredondar(carrinho.TotalCupom, 2))
            {
                await FinalizarAsync(transmite);
            }
        };
        // Transações canceladas pelo TEF saem da grade, e a carta de cancelamento é impressa.
        async Task DesfazerTransacoesAsync(IReadOnlyList<TransacaoTef> canceladas)
        {
            var ids = canceladas.Select(t => t.Id).ToHashSet();
            // Copied with ToList for the same reason: removal mutates the grade being filtered.
            foreach (var f in pagamentos.Formas.Where(f => f.TefTransacao is { } id && ids.Contains(id)).ToList())
            {
                pagamentos.Remover(f);
            }
            Atualizar();
            await ImprimirCancelamentosTefAsync(janela, tef, fabrica, usuario, numCaixa);
        }

        // Grava a venda da OS (com a NFC-e dos produtos quando transmite), confirma o TEF, imprime e fecha a tela.
        async Task FinalizarAsync(bool emitirNfce)
        {
            if (vm.Ocupado || finalizada) return;
            if (fiscalBloqueada)
            {
                vm.SaidaLiberadaComTef = true;
                vm.AvisarErro("A situação da NFC-e desta venda precisa ser conferida antes de uma nova tentativa. Feche o PDV e abra novamente para executar a recuperação fiscal.");
                return;
            }
            if (emitirNfce && TravaDoTransmitir.Recusa(config) is { } trava)
            {
                vm.AvisarErro(trava);
                return;
            }
            // Sem produto com valor o transmitir grava a venda sem NFC-e.
            bool emitir = emitirNfce && transmite;
            if (!emitir && !vm.PermiteVendaNaoFiscal)
            {
                vm.AvisarErro(FraseNaoFiscalDesativada);
                return;
            }
            decimal subtotal = RoundAbnt.Arredondar(carrinho.TotalCupom, 2);
            if (ConferirRecebimento(vm, janela, pagamentos, subtotal) is not { } troco)
            {
                return;
            }

            vm.Ocupado = true;
            try
            {
                var venda = VendaDaOs(origem, vm.Observacao, vm.CpfCnpj, vm.Cliente?.Cliente.CodPessoa,
                    vm.VendedorSelecionado?.Vendedor.CodVendedor, carrinho.Itens.ToList(), pagamentos.Formas.ToList(), troco, emitir) with
                {
                    IndPres = IndicadorPresenca.DaVenda(pagamentos.Formas.Select(f => f.TpoForma), vm.IndicadorPresencaSelecionado.Codigo),
                };
                var repositorio = vendas ?? new VendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
                var (gravada, emissao, recusa, bloqueia) = await FinalizacaoOrquestrador.GravarVendaAsync(
                    fabrica, usuario, numCaixa, repositorio, venda, emitir, MontarInfoComplementar(vm, config));
                if (gravada is null)
                {
                    if (bloqueia)
                    {
                        fiscalBloqueada = true;
                        vm.SaidaLiberadaComTef = true;
                        bloquearVenda?.Invoke(recusa);
                    }
                    vm.AvisarErro(recusa);
                    return;
                }

                finalizada = true;
                vm.SaidaLiberadaComTef = true;
                var avisos = new List<string>();
                var transacoesTef = tef.TransacoesDaGrade(pagamentos.Formas);
                try { avisos.AddRange(await VincularTefAsync(tef, pagamentos.Formas, emissao?.Chave ?? "", gravada)); }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    avisos.Add($"O TEF não foi confirmado ({e.Message}): as transações serão conferidas na próxima abertura da finalização.");
                }
                if (codFiscalVenda > 0)
                {
                    try
                    {
                        await repositorio.RegistrarAuditoriaAsync("LIBERAÇÃO DE CIENTE BLOQUEADO", "CIENTE LIBERADO COM SUCESSO",
                            venda.ValTotal, gravada.NumCupom, (int)codFiscalVenda);
                    }
                    catch (Exception e) when (e is not OutOfMemoryException) { }
                }
                if (emissao is not null)
                {
                    await ImprimirDanfeAsync(janela, impressao, venda.Itens, venda.Formas, vm, troco, emissao, avisos.Add);
                }
                else
                {
                    await ImprimirCupomAsync(janela, impressao, carrinho.Itens, pagamentos.Formas, troco, vm, gravada.NumCupom,
                        config, usuario, numCaixa, avisos.Add);
                }
                // PayGo e SiTef imprimem as vias no PDV; a maquininha na nuvem imprime as dela.
                if (transacoesTef.Where(t => t.Provedor.EhDedicado()).ToList() is { Count: > 0 } vias)
                {
                    await ImpressaoComprovanteTef.ImprimirAsync(janela, fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, vias, avisos.Add);
                }
                if (avisos.Count > 0)
                {
                    await Views.AvisoWindow.MostrarAsync(janela, "A venda foi concluída. Ficaram pendências:\n\n" + string.Join("\n\n", avisos), Titulo);
                }
                janela.Close(true);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                vm.AvisarErro($"Não foi possível finalizar a venda: {e.Message}");
            }
            finally
            {
                vm.Ocupado = false;
            }
        }

        janela.PediuRemoverForma += async item =>
        {
            var forma = item.Forma;
            if (forma.TefTransacao is { } idTef)
            {
                // Um estorno por vez: enquanto o SiTef responde as linhas da operação
                // ficam bloqueadas.
                if (vm.Ocupado) return;
                // Operação bloqueada: o estorno é o mesmo tipo de mexida no TEF que a
                // recuperação fiscal protege.
                if (fiscalBloqueada)
                {
                    vm.AvisarErro("A situação da NFC-e desta venda precisa ser conferida antes de mexer no TEF. Feche o PDV e abra novamente para executar a recuperação fiscal.");
                    return;
                }
                if (!await Views.ConfirmacaoWindow.PerguntarAsync(janela, "TEF", "Estornar a transação TEF desta forma de pagamento?")) return;
                vm.Ocupado = true;
                ResultadoOperacaoTef desfeito;
                try
                {
                    desfeito = await tef.DesfazerOuEstornarAsync(idTef);
                }
                finally
                {
                    vm.Ocupado = false;
                }
                if (!desfeito.Ok)
                {
                    if (!desfeito.JaAvisado) vm.AvisarErro(desfeito.Mensagem);
                    return;
                }
                // Todas as linhas da mesma transação saem da grade juntas.
                foreach (var f in pagamentos.Formas.Where(f => f.TefTransacao == idTef).ToList())
                {
                    pagamentos.Remover(f);
                }
                Atualizar();
                // Estorno só pedido: saiu da venda, mas a cobrança fica até a conferência da próxima abertura.
                if (desfeito.EmAndamento || desfeito.Pendente)
                    vm.AvisarErro(TefDaFinalizacao.AvisoCancelamentoPedido);
                await ImprimirCancelamentosTefAsync(janela, tef, fabrica, usuario, numCaixa);
                return;
            }
            pagamentos.Remover(forma);
            Atualizar();
        };

        janela.FormaEditada += item =>
        {
            var forma = item.Forma;
            decimal valor = Dinheiro(item.ValorTexto);

            // Transação TEF tem valor fixo: o desconto/altera do cliente refaz a venda
            // (estorno + nova cobrança).
            if (forma.TefTransacao is not null &&
                RoundAbnt.Arredondar(valor, 2) != RoundAbnt.Arredondar(forma.ValRecebido, 2))
            {
                vm.AvisarErro("Valor nao pode ser alterado quando for TEF");
                Atualizar();
                return;
            }
            if (valor <= 0)
            {
                vm.AvisarErro("Valor nao pode ser negativo ou zerado");
                Atualizar();
                return;
            }
            // The days field wins over the date field. Example: changing days from 0 to 10 sets
            // the due date to today+10 whatever date was typed. Only when days is unchanged does
            // an edited date recompute the days. Unreadable days keep the stored count.
            int dias = int.TryParse(item.DiasTexto.Trim(), out var d) ? d : forma.QtdDias;
            var vencimento = LerData(item.VencimentoTexto) ?? forma.DtaVencimento;
            if (dias != forma.QtdDias)
            {
                vencimento = DateTime.Today.AddDays(dias);
            }
            else if (vencimento.Date != forma.DtaVencimento.Date)
            {
                dias = (int)(vencimento.Date - DateTime.Today).TotalDays;
            }
            // The check runs after both fields are reconciled, so negative days are refused too.
            if (vencimento.Date < DateTime.Today)
            {
                vm.AvisarErro("Vencimento nao pode ser menor que a data da venda");
                Atualizar();
                return;
            }

            forma.ValRecebido = valor;
            forma.QtdDias = dias;
            forma.DtaVencimento = vencimento.Date;
            vm.Aviso = "";
            Atualizar();
        };

        janela.PediuCadastrarCliente += async () =>
            await new ClientesOrquestrador(fabrica, api, usuario, numCaixa).AbrirListaClientesAsync(janela);

        janela.PediuFinalizar += async () =>
        {
            // O F6 segue como NÃO FISCAL (Delphi: F6 com btnTransmitir.Enabled=false
            // gravava não fiscal — Form1.pas:15207-15222).
            await FinalizarAsync(emitirNfce: false);
        };

        janela.PediuTransmitir += async () =>
        {
            await FinalizarAsync(emitirNfce: true);
        };

        // Dono no fluxo normal: a finalização nasce ao lado do caixa, sobre a mesma tela, e é
        // daí que o modal do TEF na mesma thread segura o operador.
        bool vendeu = await DialogoModal.MostrarAsync<bool>(janela, dono);
        // The dialog result may be false even after the sale was recorded, e.g. by the cloud
        // auto-finalize, so finalizada is checked as well.
        return vendeu || finalizada;
    }

    /// <summary>O vencimento padrão que uma forma pede.</summary>
    public static DateTime VencimentoDaForma(int tpoForma, DateTime hoje)
        => PagamentosVenda.VencimentoPadrao(tpoForma, -1, hoje);

    /// <summary>
    /// Confere o recebido antes de gravar (cobre o total, vendedor, cliente exigido pela forma,
    /// forma que não aceita troco), avisando e focando o campo da falha; aceito, distribui o troco
    /// pela grade e o devolve. Nulo quando a venda não pode seguir.
    /// </summary>
    internal static decimal? ConferirRecebimento(FinalizacaoViewModel vm, Views.FinalizacaoWindow janela,
        PagamentosVenda pagamentos, decimal subtotal)
    {
        decimal? Recusar(string erro, Action foco)
        {
            vm.AvisarErro(erro);
            janela.FocarAposAviso(foco);
            return null;
        }
        if (RoundAbnt.Arredondar(pagamentos.TotalRecebido, 2) < subtotal)
            return Recusar("O valor recebido não cobre o total da venda: inclua as formas de pagamento que faltam.", janela.FocarForma);
        if (vm.VendedorObrigatorio && vm.VendedorSelecionado is null)
            return Recusar("Informe o vendedor da venda.", janela.FocarVendedor);
        if (vm.Cliente is null && pagamentos.Formas.Any(f => f.FlgObrigaInformarCliente))
            return Recusar("A forma de pagamento escolhida exige o cliente.", janela.FocarCliente);
        decimal troco = pagamentos.TrocoPara(subtotal);
        if (troco > 0 && pagamentos.Formas.Any(f => f.FlgBloqueiaTroco))
            return Recusar("A forma de pagamento escolhida não permite troco.", janela.FocarForma);
        AlocarTrocoNaGrade(pagamentos.Formas, troco);
        return troco;
    }

    /// <summary>
    /// Distribui o troco pela grade, da última linha para a primeira: primeiro pelas formas em
    /// dinheiro (tipo 0), depois pelas demais, nunca acima do que cada linha recebeu.
    /// </summary>
    public static void AlocarTrocoNaGrade(IReadOnlyList<FormaIncluida> grade, decimal troco)
    {
        ArgumentNullException.ThrowIfNull(grade);

        foreach (var forma in grade)
        {
            forma.ValTroco = 0m;
        }
        decimal restante = troco;
        for (int i = grade.Count - 1; i >= 0 && restante > 0; i--)
        {
            if (grade[i].TpoForma == 0 && grade[i].ValRecebido > 0)
            {
                decimal parte = Math.Min(restante, grade[i].ValRecebido);
                grade[i].ValTroco = parte;
                restante -= parte;
            }
        }
        for (int i = grade.Count - 1; i >= 0 && restante > 0; i--)
        {
            if (grade[i].TpoForma != 0 && grade[i].ValRecebido > 0)
            {
                decimal parte = Math.Min(restante, grade[i].ValRecebido);
                grade[i].ValTroco = parte;
                restante -= parte;
            }
        }
    }

    /// <summary>Rótulo e valor do rodapé: acréscimo quando houver, senão desconto.</summary>
    public static (string, string) RodapeDescontoAcrescimo(decimal desconto, decimal acrescimo)
    {
        // Surcharge takes precedence. With both a discount and a surcharge, only the surcharge is
        // shown.
        if (acrescimo > 0)
        {
            return ("ACRÉSCIMO", acrescimo.ToString("#,##0.00", PtBr));
        }
        if (desconto > 0)
        {
            return ("DESCONTO", desconto.ToString("#,##0.00", PtBr));
        }
        return ("DESCONTO", "0,00");
    }

    [SuppressMessage("Performance", "CA1863:Usar o 'CompositeFormat'", Justification = "Formatação trivial; não há hot-path a aproveitar CompositeFormat.")]
    private static string MontarInfoComplementar(FinalizacaoViewModel vm, ConfiguracaoVenda config)
    {
        var info = new StringBuilder(vm.Observacao.Trim());
        var cliente = vm.Cliente;
        if (cliente is not null)
        {
            info.Append("| Cliente: ").Append(cliente.Cliente.Nome.Trim());
            if (vm.CpfCnpj.Trim().Length > 0)
            {
                info.Append("| CPF/CNPJ: ").Append(vm.CpfCnpj.Trim());
            }
            if (config.FlgImprimeEnderecoClienteVenda)
            {
                info.Append("|Endereco: ").Append(cliente.Cliente.Endereco.Trim())
                    .Append("|Bairro: ").Append(cliente.Cliente.Bairro.Trim())
                    .Append("|CEP: ").Append(cliente.Cliente.Cep.Trim())
                    .Append("|Cidade/UF: ").Append(cliente.Cliente.Cidade.Trim()).Append('/').Append(cliente.Cliente.Uf.Trim())
                    .Append("||Telefone: ").Append(cliente.Cliente.Telefone.Trim())
                    .Append("|Celular: ").Append(cliente.Cliente.Celular.Trim());
            }
        }
        var vendedor = vm.VendedorSelecionado;
        if (vendedor is not null)
        {
            info.Append("| Vendedor: ").Append(vendedor.Vendedor.Nome.Trim());
        }
        return info.Append(" |").Append(config.ObsCupom.Trim()).ToString();
    }

    private static async Task ImprimirDanfeAsync(
        Window janela, ImpressaoDeCupom impressao, IReadOnlyList<ItemVenda> itens,
        IReadOnlyList<FormaIncluida> formas, FinalizacaoViewModel vm, decimal troco,
        ResultadoEmissao emissao, Action<string>? avisarErro)
    {
        string qrCode = TextoDaTag(emissao.Xml, "qrCode");
        string urlChave = TextoDaTag(emissao.Xml, "urlChave");
        // When dhEmi is missing or unreadable, the print falls back to the local clock.
        var dhEmi = DateTime.TryParse(TextoDaTag(emissao.Xml, "dhEmi"), out var dt) ? dt : DateTime.Now;
        // In the NFC-e layout tpAmb 2 is the homologation environment, which the DANFE flags.
        bool homologacao = TextoDaTag(emissao.Xml, "tpAmb") == "2";
        // The pattern only matches a vTotTrib directly followed by the closing ICMSTot tag, so the
        // invoice total is taken and item-level values are ignored. When it is missing the total
        // is 0.
        var totTrib = Regex.Match(emissao.Xml, @"<vTotTrib>([^<]*)</vTotTrib></ICMSTot>");
        decimal vTotTrib = totTrib.Success &&
                           decimal.TryParse(totTrib.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var tt)
            ? tt
            : 0m;
        decimal totalCupom = itens.Sum(i => i.ValTotalItem);
        decimal totalDesconto = itens.Sum(i => ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda));
        decimal totalAcrescimo = itens.Sum(i => i.ValAcrescimoVenda);
        await impressao.ImprimirDanfeAsync(janela, avisarErro, loja =>
        {
            var itensCupom = new List<ItemCupom>();
            // The DANFE prints only lines with positive quantity. The non-fiscal receipt below
            // prints every line.
            itensCupom.AddRange(itens.Where(i => i.Qtd > 0).Select(i => new ItemCupom(
                i.CodInterno, i.Descricao, i.Qtd, i.Unidade,
                i.ValVendaBruto, i.ValDescontoItem, i.ValTotalItem, 0m,
                i.ValDescontoVenda, ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda))));
            IReadOnlyList<ItemCupom> itensRecibo = itensCupom;
            var formasCupom = new List<FormaCupom>();
            formasCupom.AddRange(formas.Select(f => new FormaCupom(f.DesForma, f.ValRecebido, f.DtaVencimento)));
            IReadOnlyList<FormaCupom> formasRecibo = formasCupom;
            return new DadosDanfe(
                loja,
                TextoDaTag(emissao.Xml, "IE"),
                itensRecibo,
                formasRecibo,
                RoundAbnt.Arredondar(totalCupom + totalDesconto - totalAcrescimo, 2),
                RoundAbnt.Arredondar(totalDesconto, 2),
                RoundAbnt.Arredondar(totalAcrescimo, 2),
                RoundAbnt.Arredondar(totalCupom, 2),
                troco,
                emissao.Chave,
                urlChave,
                qrCode,
                emissao.NNf,
                emissao.Serie,
                dhEmi,
                emissao.Protocolo,
                vm.CpfCnpj.Trim(),
                vTotTrib,
                homologacao,
                emissao.Contingencia)
            {
                MensagemFiscal = WebUtility.HtmlDecode(TextoDaTag(emissao.Xml, "infAdFisco")),
            };
        });
    }

    /// <summary>
    /// Returns the text of the first matching tag, or an empty string when the tag is absent, so
    /// callers get "" instead of an exception.
    /// </summary>
    internal static string TextoDaTag(string xml, string nome) => Regex.Match(xml, $"<{nome}>([^<]*)</{nome}>").Groups[1].Value;

    /// <summary>Endereço do cliente para a DANFE; null sem cliente vinculado.</summary>
    private static EnderecoClienteCupom? EnderecoDoCliente(FinalizacaoViewModel vm) => vm.Cliente is { } c
        ? new EnderecoClienteCupom(c.Cliente.Fantasia, c.Cliente.Endereco, "", c.Cliente.Complemento,
                                   c.Cliente.Bairro, c.Cliente.Cep, c.Cliente.Cidade, c.Cliente.Uf,
                                   c.Cliente.Telefone, c.Cliente.Celular)
        : null;

    // Cupom não fiscal da venda, em bobina ou no formato A4.
    private static async Task ImprimirCupomAsync(
        Window janela, ImpressaoDeCupom impressao, IReadOnlyList<ItemVenda> itens,
        IReadOnlyList<FormaIncluida> formas, decimal troco, FinalizacaoViewModel vm,
        long numCupom, ConfiguracaoVenda config, UsuarioLocal usuario, int numCaixa,
        Action<string>? avisarErro)
    {
        decimal totalCupom = itens.Sum(i => i.ValTotalItem);
        decimal totalDesconto = itens.Sum(i => ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda));
        decimal totalAcrescimo = itens.Sum(i => i.ValAcrescimoVenda);

        var itensCupom = new List<ItemCupom>();
        itensCupom.AddRange(itens.Select(i => new ItemCupom(
                i.CodInterno, i.Descricao, i.Qtd, i.Unidade,
                i.ValVendaBruto, i.ValDescontoItem, i.ValTotalItem,
                i.ValVendaPromocao > 0 && i.ValVenda1 > i.ValVendaPromocao
                    ? RoundAbnt.Arredondar((i.ValVenda1 - i.ValVendaPromocao) * i.Qtd, 2)
                    : 0,
                i.ValDescontoVenda, ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda))));
        IReadOnlyList<ItemCupom> gridItens = itensCupom;

        var formasCupom = new List<FormaCupom>();
        formasCupom.AddRange(formas.Select(f => new FormaCupom(f.DesForma, f.ValRecebido, f.DtaVencimento)));
        IReadOnlyList<FormaCupom> gridFormas = formasCupom;

        var dados = new DadosCupomNaoFiscal(
            gridItens, gridFormas,
            RoundAbnt.Arredondar(totalCupom + totalDesconto - totalAcrescimo, 2),
            RoundAbnt.Arredondar(totalDesconto, 2),
            RoundAbnt.Arredondar(totalAcrescimo, 2),
            RoundAbnt.Arredondar(totalCupom, 2),
            formas.Sum(f => f.ValRecebido),
            troco,
            vm.Observacao.Trim(),
            config.ObsCupom,
            numCupom,
            DateTime.Now,
            vm.VendedorSelecionado?.Vendedor.Nome ?? "",
            usuario.Email,
            vm.Cliente?.Cliente.Nome ?? "",
            vm.CpfCnpj.Trim(),
            numCaixa,
            config.FlgImprimeEnderecoClienteVenda ? EnderecoDoCliente(vm) : null);
        await impressao.ImprimirAsync(janela, "VENDA", "CUPOM NÃO FISCAL", avisarErro,
            (loja, comCabecalhoTexto) => Task.FromResult(CupomNaoFiscal.Montar(dados, loja, comCabecalhoTexto)),
            // A mesma impressão no formato A4.
            (loja, formato, logo) => CupomA4.Montar(dados, loja, null, formato, logo, 300f));
    }

    private static decimal Dinheiro(string texto)
        => decimal.TryParse(texto.Trim().Replace("R$", "").Replace(".", "").Trim(), NumberStyles.Number, PtBr, out var v) ? v : 0m;

    /// <summary>Data do padrão brasileiro ou <c>null</c> — onde o chamador cai no vencimento padrão da forma.</summary>
    private static DateTime? LerData(string texto)
        => DateTime.TryParseExact(texto.Trim(), ["dd/MM/yyyy", "d/M/yyyy"], PtBr, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Dias entre o aniversário da cliente e hoje — <c>0</c> no dia, negativo nos dias
    /// já passados, positivo nos próximos. 29/02 num ano sem 29/02 não tem aniversário.
    /// </summary>
    public static int? DiasAteOAniversario(DateTime nascimento, DateTime hoje)
    {
        // A 29/02 birth in a non-leap year would make the DateTime constructor throw, so it
        // returns null and no notice is shown.
        if (nascimento is { Month: 2, Day: 29 } && !DateTime.IsLeapYear(hoje.Year)) return null;
        // The birthday is placed in today's year. Example: birth 12/05, today 10/05 gives 2, and
        // today 14/05 gives -2.
        return (new DateTime(hoje.Year, nascimento.Month, nascimento.Day) - hoje.Date).Days;
    }

    /// <summary>
    /// Venda da ordem de serviço: a observação leva o número da OS e a venda carrega o
    /// vínculo com a OS. Quando emite NFC-e, o corte do transmitir repõe só os produtos.
    /// </summary>
    public static VendaParaGravar VendaDaOs(
        OrigemOrdemServico origem, string observacao, string cpfCnpj, long? codCliente, long? codVendedor,
        IReadOnlyList<ItemVenda> itens, IReadOnlyList<FormaIncluida> formas, decimal troco, bool emitirNfce)
    {
        ArgumentNullException.ThrowIfNull(origem);
        ArgumentNullException.ThrowIfNull(itens);
        ArgumentNullException.ThrowIfNull(formas);

        var venda = new VendaParaGravar(
            Observacao: SeparacaoOrdemServico.Observacao(origem.NumOs, (observacao ?? "").Trim()),
            NumCpf: (cpfCnpj ?? "").Trim(),
            ValDesconto: itens.Sum(i => i.ValDescontoVenda),
            ValAcrescimo: itens.Sum(i => i.ValAcrescimoVenda),
            ValTotal: itens.Sum(i => i.ValTotalItem),
            CodCliente: codCliente,
            CodVendedor: codVendedor,
            ValTotalPagamento: formas.Sum(f => f.ValRecebido),
            ValTroco: troco,
            Itens: itens,
            Formas: formas,
            ValCashback: 0m,
            Fiscal: null,
            Vouchers: null,
            OrdemServico: new VinculoOrdemServico(origem.CodOsLocal));

        // Only the invoice path cuts the sale down to what the NFC-e can carry. The plain sale
        // keeps every item.
        return !emitirNfce
            ? venda
            : SeparacaoOrdemServico.VendaDoTransmitir(venda);
    }

    /// <summary>
    /// Registra a venda gravada nas transações TEF da grade e confirma todas; sem transação TEF
    /// na grade não há o que vincular.
    /// </summary>
    public static async Task<IReadOnlyList<string>> VincularTefAsync(
        TefDaFinalizacao tef,
        IReadOnlyList<FormaIncluida> grade,
        string chaveNfce,
        VendaGravada gravada)
    {
        ArgumentNullException.ThrowIfNull(tef);
        ArgumentNullException.ThrowIfNull(grade);
        ArgumentNullException.ThrowIfNull(gravada);

        // Without TEF lines in the grade nothing is registered or confirmed, and the result is an
        // empty list.
        if (tef.TransacoesDaGrade(grade).Count == 0)
        {
            return [];
        }

        // The sale must be registered on the transactions before they are confirmed. A missing
        // NFC-e key is passed as an empty string.
        await tef.RegistrarVendaAsync(grade, chaveNfce ?? "", gravada.CodVenda, gravada.NumCupom);
        return await tef.ConfirmarTodasAsync(grade);
    }

    /// <summary>
    /// Monta o TEF da finalização a partir da configuração TEF do caixa; sem ela (ou com falha
    /// ao carregá-la) o TEF fica desligado.
    /// </summary>
    private static async Task<(TefDaFinalizacao Tef, TelaTef Tela)> CriarTefAsync(
        Window dono, FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa)
    {
        ConfiguracaoTef caixa;
        try
        {
            caixa = TefDaFinalizacao.Converter(
                await new Pdv.Nucleo.Venda.ConfiguracaoTefRepositorio(
                    fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa).CarregarAsync(),
                numCaixa, usuario.Email);
            // Runs only after conversion succeeded. Any failure in loading, converting or marking
            // falls back to the disabled configuration.
            GatilhoCanalCliSiTef.MarcarSeSiTef(caixa, null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A disabled TEF still yields a working service object, so the rest of the flow only
            // checks tef.Ativo.
            caixa = ConfiguracaoTef.Desligado;
        }

        var tela = new TelaTef(dono)
        {
            // Cabeçalho do SiTef para diagnóstico da finalização (janela sem cabeçalho visível).
            Contexto = Pdv.App.ContextoTelaTef.DoCaixa(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa),
        };
        var servico = new TefDaFinalizacao(
            caixa,
            FabricaTef.Criar(caixa),
            jornal: new JornalTef(),
            executor: tela,
            repositorio: new TefVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja),
            log: new LogTef(),
            codEmpresa: usuario.CodEmpresa,
            codLoja: usuario.CodLoja,
            numCaixa: numCaixa,
            codUsuario: usuario.Id);
        return (servico, tela);
    }

    /// <summary>
    /// Imprime as cartas de cancelamento TEF pendentes. Pode rodar mais de uma vez:
    /// <c>RetirarComprovantesDeCancelamento</c> entrega cada carta uma única vez. As falhas de
    /// impressão aparecem num aviso sobre a janela dona.
    /// </summary>
    private static async Task ImprimirCancelamentosTefAsync(
        Window dona, TefDaFinalizacao tef, FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa)
    {
        try
        {
            // Each cancellation letter is handed out once, so calling this after every reversal
            // never prints the same letter twice.
            var transacoes = tef.RetirarComprovantesDeCancelamento();
            if (transacoes.Count == 0)
            {
                return;
            }

            var avisos = new List<string>();
            await ImpressaoComprovanteTef.ImprimirCancelamentosAsync(
                dona, fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, transacoes,
                avisos.Add);
            if (avisos.Count > 0)
            {
                await Views.AvisoWindow.MostrarAsync(dona, string.Join("\n\n", avisos), "TEF");
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Recuperação das transações TEF pendentes antes de a tela abrir: o que fica sem desfecho é
    /// perguntado ao operador, e o descarte exige o fiscal de caixa. Falha aqui não bloqueia a venda.
    /// </summary>
    private static async Task ResolverPendenciasTefAsync(
        Window dono, TefDaFinalizacao tef, FiscalCaixaRepositorio fiscais, ConfiguracaoVenda config)
    {
        try
        {
            // Without pending records on disk, the journal and the network are never touched.
            if (!tef.TemPendenciasNoDisco()) return;

            var (naFolha, avisos) = await JornalVendaFiscal.TransacoesTefPendentesAsync(null);

            // Network availability is only a local interface check, passed so recovery can tell
            // missing connectivity apart from a terminal answer.
            var recuperacao = await tef.ResolverPendenciasAsync(naFolha, avisos, semInternet: !NetworkInterface.GetIsNetworkAvailable());

            var todosAvisos = recuperacao.Avisos.ToList();

            foreach (var pendencia in recuperacao.SemDesfecho)
            {
                // Discarding needs both the shown prompt and, after that, a supervisor with the
                // pin-pad receipt function. Declining either one keeps the record tracked.
                if (await PendenciasTefDoCaixa.PodePerguntarDescarteAsync(tef, pendencia, todosAvisos) &&
                    await Views.ConfirmacaoWindow.PerguntarAsync(dono, "TEF PENDENTE",
                        "Transação TEF sem desfecho: " + pendencia.Transacao.Descricao() + "." +
                        "\n" + pendencia.Motivo + "\n\n" +
                        (tef.DescarteConferidoNoSiTef(pendencia.Transacao)
                            ? "O SiTef não tem nenhuma transação pendente deste cupom: o descarte não confirma nem desfaz nada no SiTef.\n\n"
                            : PendenciasTefDoCaixa.FaltaConfirmarPagamentoDaVenda(pendencia.Transacao)
                                  ? PendenciasTefDoCaixa.AvisoDescarteDesfazPagamento(pendencia.Transacao.Provedor) + "\n\n"
                                  : "") +
                        "Confira na maquininha ou no portal. Descartar este registro? O PDV deixará " +
                        "de acompanhar esta transação (exige o fiscal de caixa)."))
                {
                    if (await Views.FiscalCaixaWindow.PedirAsync(
                            dono, fiscais, config.FlgExigeCartaoFiscal,
                            default(FuncaoFiscal)) is { } codigoFiscal)
                    {
                        var descarte = await tef.DescartarManualAsync(pendencia.Transacao.Id, codigoFiscal);
                        // A non-null result is the reason the discard failed. It joins the final
                        // notice instead of stopping the loop.
                        if (descarte is not null)
                        {
                            todosAvisos.Add("O registro TEF não pôde ser descartado: " + descarte);
                        }
                    }
                }
            }

            if (todosAvisos.Count > 0)
            {
                await Views.AvisoWindow.MostrarAsync(dono, string.Join("\n\n", todosAvisos), "TEF PENDENTE");
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A failure here only informs the operator. The sale screen still opens, and an error
            // showing the notice is swallowed too.
            try
            {
                await Views.AvisoWindow.MostrarAsync(dono,
                    "Não foi possível conferir as transações TEF pendentes: " + e.Message, "TEF");
            }
            catch (Exception falhaAviso) when (falhaAviso is not OutOfMemoryException) { }
        }
    }
}
