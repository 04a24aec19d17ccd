/*
 * Runs the customer dialogs of the point of sale: balance lookup with a printed receipt, the
 * customer list, creating and editing customers, and issuing gift vouchers. Each public Abrir
 * method builds a view model and a window, hooks callbacks and events to the private handlers,
 * then awaits the modal dialog. Searches, the list and edit prefill read the local database, while
 * balance, document check and saving go to the ERP through the API. A save confirmed by the server
 * is followed by a forced reload of customers into the local database. Receipts go through one
 * shared printing helper.
 */
using Avalonia.Controls;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Perifericos;
using Pdv.Sync.Api;
using Pdv.Sync.Carga;
using System.Globalization;
using System.Text.Json;

namespace Pdv.App;

/// <summary>
/// Apart from the objects passed to the constructor, the class keeps no state, so every dialog
/// keeps its own state in its view model and window.
/// </summary>
public sealed class ClientesOrquestrador
{
    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly Nucleo.Login.UsuarioLocal _usuario;
    private readonly int _numCaixa;
    private readonly ImpressaoDeCupom _impressao;

    public ClientesOrquestrador(FabricaConexao fabrica, ClienteApi api, Nucleo.Login.UsuarioLocal usuario, int numCaixa)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _numCaixa = numCaixa;
        // The printing helper gets the same connection factory, user and register number as this
        // class, so receipts and voucher records refer to the same store and register.
        _impressao = new ImpressaoDeCupom(fabrica, usuario, numCaixa);
    }

    /// <summary>
    /// A new repository is built on every read of this property, scoped to the logged user's
    /// company and store.
    /// </summary>
    private ClienteRepositorio Repo => new ClienteRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja);

    /// <summary>Consulta saldo em haver de um cliente, com opção de imprimir o comprovante.</summary>
    public async Task AbrirConsultaSaldoAsync(Window dono)
    {
        var vm = new ConsultaSaldoViewModel();
        var janela = new ConsultaSaldoWindow { DataContext = vm };
        // A failed search becomes a warning in the dialog and an empty result, so the window gets
        // no exception to handle.
        janela.Buscador = async filtro =>
        {
            try { return (await Repo.BuscarPessoasAsync(filtro)).Select(p => new PessoaAmigavel(p)); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { vm.AvisarErro($"Falha na busca: {ex.Message}"); return []; }
        };
        // Choosing a person starts the ERP balance query, and a print request prints whatever the
        // view model shows at that moment.
        janela.PessoaEscolhida = () => ConsultarSaldoAsync(vm);
        vm.ImpressaoPedida += () => ImprimirSaldoAsync(vm, janela);
        await DialogoModal.MostrarAsync(janela, dono);
    }

    private async Task ConsultarSaldoAsync(ConsultaSaldoViewModel vm)
    {
        if (vm.Pessoa is null) return;
        // Ocupado stays true while the ERP is queried and is reset in finally, so a failure cannot
        // leave the dialog marked as busy.
        vm.Ocupado = true;
        try
        {
            var (liberado, haver) = await new ServicoCliente(_api).SaldoAsync(vm.Pessoa.CodPessoa);
            vm.MostrarSaldo(liberado, haver);
            // Clears any earlier warning once a balance has arrived.
            vm.Aviso = "";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro($"Não foi possível consultar o saldo no ERP: {ex.Message}");
        }
        finally { vm.Ocupado = false; }
    }

    private Task ImprimirSaldoAsync(ConsultaSaldoViewModel vm, Window janela)
    {
        if (vm.Pessoa is null) return Task.CompletedTask;
        // Name, balances and time are copied before printing, so the receipt shows the values from
        // the moment of the click even if the view model changes during printing.
        string nome = vm.Pessoa.Nome;
        string liberado = vm.SaldoLiberadoTexto;
        string haver = vm.HaverTexto;
        DateTime agora = DateTime.Now;
        // The builder receives the store and a flag; only when the flag is true is the store
        // header added as text lines at the top.
        return _impressao.ImprimirAsync(janela, "CONSULTA SALDO", "CONSULTA DE SALDO", vm.AvisarErro,
            (loja, comCabecalhoTexto) =>
            {
                var linhas = new List<LinhaCupom>();
                if (comCabecalhoTexto)
                {
                    IReadOnlyList<string> cab = ComprovanteCaixa.Cabecalho(loja);
                    // The first header line is bold and the rest are plain, all centred; Cabecalho
                    // must return at least one line, because index 0 is read directly.
                    linhas.Add(new LinhaCupom(cab[0], Negrito: true, Centrada: true));
                    foreach (string extra in cab.Skip(1)) linhas.Add(new LinhaCupom(extra, Centrada: true));
                    linhas.Add(new LinhaCupom(""));
                }
                // Forty-six dashes is the separator width used throughout this receipt.
                linhas.Add(new LinhaCupom(new string('-', 46)));
                linhas.Add(new LinhaCupom("CONSULTA DE SALDO", Negrito: true, Dupla: true, Centrada: true));
                linhas.Add(new LinhaCupom(new string('-', 46)));
                linhas.Add(new LinhaCupom(""));
                // Labels are padded to 16 characters so the values line up: "Cliente:" gains 8
                // spaces, "Saldo liberado:" gains one, and "Haver em aberto:" already has 16.
                linhas.Add(new LinhaCupom(nome, RotuloNegrito: "Cliente:".PadRight(16)));
                linhas.Add(new LinhaCupom(agora.ToString("dd/MM/yyyy HH:mm"), RotuloNegrito: "Data:".PadRight(16)));
                linhas.Add(new LinhaCupom(""));
                linhas.Add(new LinhaCupom($"R$ {liberado}", RotuloNegrito: "Saldo liberado:".PadRight(16)));
                linhas.Add(new LinhaCupom($"R$ {haver}", RotuloNegrito: "Haver em aberto:".PadRight(16)));
                linhas.Add(new LinhaCupom(""));
                linhas.Add(new LinhaCupom($"Nº Caixa: {_numCaixa}", Centrada: true));
                linhas.Add(new LinhaCupom(""));
                linhas.Add(new LinhaCupom(new string('-', 46)));
                // The lines are built synchronously and returned as a completed task.
                return Task.FromResult<IReadOnlyList<LinhaCupom>>(linhas);
            });
    }

    // ---------------------------------------------------------------- clientes

    /// <summary>Abre a lista de clientes, com atalhos para novo cadastro e edição.</summary>
    public async Task AbrirListaClientesAsync(Window dono)
    {
        var vm = new ListaClientesViewModel();
        var janela = new ListaClientesWindow { DataContext = vm };
        // Unlike the balance search, this search catches no exceptions, so errors reach the
        // window.
        janela.Buscador = async filtro =>
        {
            var repo = Repo; // a lista é local: não depende do ERP
            var linhas = await repo.BuscarPessoasAsync(filtro);
            return linhas.Select(p => new ClienteGradeItem(p)).ToList();
        };
        // The list is reloaded only after the registration dialog closes, so a new or edited
        // customer shows up in the grid.
        janela.PediuNovo += async () => { await AbrirCadastroAsync(janela); await janela.RecarregarAsync(); };
        janela.PediuEditar += async item =>
        {
            await AbrirCadastroAsync(janela, item.Pessoa.CodPessoa);
            await janela.RecarregarAsync();
        };
        // The first load is started without awaiting, so the dialog opens while it is still
        // running.
        janela.RecarregarAsync();
        await DialogoModal.MostrarAsync(janela, dono);
    }

    /// <summary>Abre o cadastro de clientes, novo ou em edição:
    /// <paramref name="cadastrado"/> recebe o código do cliente recém-criado.</summary>
    public async Task AbrirCadastroAsync(Window dono, long? codPessoaEditar = null, Action<long>? cadastrado = null)
    {
        var vm = new CadClienteViewModel();
        var janela = new CadClienteWindow { DataContext = vm };

        // Pré-carrega vendedores ativos
        var vendedores = await Repo.VendedoresAsync();
        foreach (var v in vendedores)
            vm.Vendedores.Add(new VendedorAmigavel(v));

        // ------- CEP: preenche endereco + bairro + tenta encaixar a cidade
        vm.BuscaCepPedida += async () =>
        {
            // BuscandoCep blocks a second lookup while one is running and is reset in finally even
            // when the lookup fails.
            if (vm.BuscandoCep) return;
            vm.BuscandoCep = true;
            try { await BuscarCepAsync(vm, janela); }
            finally { vm.BuscandoCep = false; }
        };

        // ------- Busca de cidades
        janela.BuscadorCidades = async texto =>
        {
            // A failed city search becomes a warning and an empty list, so the picker stays
            // usable.
            try
            {
                var linhas = await Repo.BuscarCidadesAsync(texto);
                return linhas.Select(c => new CidadeAmigavel(c));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                vm.AvisarErro($"Falha na busca de cidades: {ex.Message}");
                return Array.Empty<CidadeAmigavel>();
            }
        };

        // ------- Confirma cadastro (POST ou PUT -> carga de clientes -> fecha)
        vm.ConfirmacaoPedida += () => ConfirmarCadastroAsync(vm, janela, cadastrado);

        // Em modo edição, pré-preenche o formulário com os dados do cliente
        if (codPessoaEditar is not null && codPessoaEditar.Value > 0)
            await CarregarParaEdicaoAsync(vm, codPessoaEditar.Value);

        // The dialog opens only after the sellers and, in edit mode, the customer's data have
        // loaded, so the form appears already filled.
        await DialogoModal.MostrarAsync(janela, dono);
    }

    // -------------------------------------------------------- edição

    private async Task CarregarParaEdicaoAsync(CadClienteViewModel vm, long codPessoa)
    {
        try
        {
            // The record comes from the local database; if none is found, the form stays in
            // new-customer mode.
            var p = await Repo.BuscarPessoaCompletaAsync(codPessoa);
            if (p is null)
            {
                vm.AvisarErro("Cadastro não encontrado no banco local.");
                return;
            }

            // A non-zero CodPessoaEdicao is what ConfirmarCadastroAsync uses to choose an update
            // instead of a create and to skip the duplicate-document check.
            vm.CodPessoaEdicao = p.CodPessoa;
            vm.CodInternoEdicao = p.CodInterno;
            vm.EmEdicao = true;
            vm.EdicaoRotulo = $"EDITANDO — CÓD {p.CodInterno}";

            vm.Nome = p.Nome;
            vm.Fantasia = p.Fantasia;
            vm.CpfCnpj = p.Cpf;
            vm.RgIe = p.Rg;
            // Any type other than "J", after trimming and ignoring case, is shown as an
            // individual; for example "f" or "X" both give PessoaFisica true.
            vm.PessoaFisica = !string.Equals(p.TpoPessoa.Trim(), "J", StringComparison.OrdinalIgnoreCase);
            vm.Cep = p.Cep;
            vm.Endereco = p.Endereco;
            vm.NumeroEndereco = p.NumeroEndereco;
            vm.Complemento = p.Complemento;
            vm.Bairro = p.Bairro;
            // A city code of zero or below leaves no city selected.
            vm.CidadeSelecionada = p.CodCidade > 0
                ? new CidadeAmigavel(new CidadeLinha(p.CodCidade, p.CidadeNome, p.CidadeUf))
                : null;
            vm.Email = p.Email;
            vm.Contato = p.Contato;
            vm.Telefone = p.Telefone;
            vm.Celular = p.Celular;
            // A missing date, or one in 1900 or earlier, shows as empty; for example 01/01/1900
            // gives "", while 02/03/1985 gives "02/03/1985".
            vm.DataNascimento = p.Nascimento is { Year: > 1900 } d ? d.ToString("dd/MM/yyyy") : "";
            vm.Observacao = p.Observacao;
            vm.Aviso = "";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro($"Falha ao carregar o cadastro: {ex.Message}");
        }
    }

    private async Task BuscarCepAsync(CadClienteViewModel vm, CadClienteWindow janela)
    {
        EnderecoCep? e;
        try
        {
            // A failed request and an unknown CEP give different warnings, and in both cases the
            // address fields are left as they are.
            e = await new ServicoCep().BuscarAsync(vm.Cep);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro("Não foi possível consultar o CEP — preencha o endereço manualmente.");
            return;
        }

        if (e is null)
        {
            vm.AvisarErro("CEP não encontrado — preencha o endereço manualmente.");
            return;
        }

        // Only street and neighbourhood are overwritten; number and complement keep what the
        // operator typed.
        vm.Endereco = e.Logradouro;
        vm.Bairro = e.Bairro;
        vm.Aviso = "";

        // Tenta achar a cidade no banco local pelo nome, priorizando o mesmo UF
        try
        {
            // The suggestion list is replaced by cities matching the CEP's city name, and the
            // first with the same UF is chosen, otherwise the first of all; for a name found in
            // two states, the one in the CEP's state wins, and with no matches nothing is
            // selected.
            var sugestoes = await Repo.BuscarCidadesAsync(e.Cidade);
            vm.Cidades.Clear();
            foreach (var c in sugestoes) vm.Cidades.Add(new CidadeAmigavel(c));
            vm.CidadeSelecionada = vm.Cidades.FirstOrDefault(c =>
                string.Equals(c.Cidade.Uf, e.Uf, StringComparison.OrdinalIgnoreCase))
                ?? vm.Cidades.FirstOrDefault();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro($"Endereço preenchido, mas a busca de cidades falhou: {ex.Message}");
        }

        // Focus moves to the number even when the city search failed, but not when the CEP lookup
        // itself failed, because those paths return earlier.
        janela.FocarNumero();
    }

    private async Task ConfirmarCadastroAsync(CadClienteViewModel vm, Window janela, Action<long>? cadastrado = null)
    {
        // Validação mínima antes de chamar a API
        if (string.IsNullOrWhiteSpace(vm.Nome))
        {
            // Name is the only field checked before the ERP is called.
            vm.AvisarErro("Campo nome é obrigatório");
            return;
        }

        vm.Ocupado = true;
        try
        {
            var servico = new ServicoCliente(_api);

            // Em novo cadastro, recusa documento já existente no ERP.
            if (!string.IsNullOrWhiteSpace(vm.CpfCnpj) && vm.CodPessoaEdicao == 0)
            {
                bool existe;
                // Any exception here counts as no internet and stops the save; the return still
                // passes through finally, which clears Ocupado.
                try { existe = await servico.ExisteDocumentoAsync(vm.CpfCnpj); }
                catch (Exception) { vm.AvisarErro("É necessário ter acesso à internet para salvar o cliente."); return; }
                if (existe)
                {
                    vm.AvisarErro("Cliente já cadastrado com esse número de CPF/CNPJ");
                    return;
                }
            }

            // The same timestamp is sent as the creation and change dates, formatted with dashes,
            // for example "05-03-2024 14:30".
            string agoraTexto = DateTime.Now.ToString("dd-MM-yyyy HH:mm");
            // Keys are the ERP field names; the e-mail is sent both as the contact address and as
            // the invoice address.
            var campos = new Dictionary<string, object?>
            {
                ["dataAlteracao"] = agoraTexto,
                ["dataCadastro"] = agoraTexto,
                ["desBairro"] = vm.Bairro,
                ["desComplemento"] = vm.Complemento,
                ["desContato"] = vm.Contato,
                ["desEndereco"] = vm.Endereco,
                ["desFantasia"] = vm.Fantasia,
                ["desNome"] = vm.Nome,
                ["desObservacao"] = vm.Observacao,
                ["email"] = vm.Email,
                ["emailNfe"] = vm.Email,
                ["empresa"] = _usuario.CodEmpresa,
                ["numCPF"] = vm.CpfCnpj,
                ["numCelular"] = vm.Celular,
                ["numCep"] = vm.Cep,
                ["numEndereco"] = vm.NumeroEndereco,
                ["numFone"] = vm.Telefone,
                ["numRG"] = vm.RgIe,
                ["tpoInscricaoEstadual"] = "9",
                ["tpoParceiro"] = "C",
                ["tpoPessoa"] = vm.PessoaFisica ? "F" : "J",
            };
            // Optional fields are added only when they have a value, so they are absent from the
            // dictionary rather than present as null.
            if (vm.Nascimento() is { } nasc) campos["dtaNascimento"] = nasc.ToString("dd-MM-yyyy HH:mm");
            if (vm.CidadeSelecionada is not null) campos["cidade"] = vm.CidadeSelecionada.Cidade.CodCidade;
            if (vm.VendedorSelecionado is not null) campos["vendedor"] = vm.VendedorSelecionado.Vendedor.CodVendedor;

            // Em edição, a API atualiza (PUT) e exige o código do ERP junto dos campos.
            if (vm.CodPessoaEdicao > 0)
            {
                // The ERP identifier and internal code are added only in edit mode and are the
                // only difference between the create and update payloads.
                campos["idCliente"] = vm.CodPessoaEdicao;
                campos["codInterno"] = vm.CodInternoEdicao;
            }

            // Falha de rede equivale a resposta vazia.
            RespostaApi resposta;
            try
            {
                // The request becomes an update when an ERP code was loaded for editing, and a
                // create otherwise.
                resposta = vm.CodPessoaEdicao > 0
                    ? await servico.AtualizarAsync(campos)
                    : await servico.CadastrarAsync(campos);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                resposta = default;
            }

            // Sem HTTP de sucesso, o cadastro NÃO aconteceu — nunca tratar "salvo" como concluído
            // sem o servidor confirmar.
            if (!resposta.Ok)
            {
                // The message tells a missing response apart from a refusal, and a refusal shows
                // the HTTP status with a short summary of the body.
                vm.AvisarErro(resposta.SemResposta
                    ? "É necessário ter acesso à internet para salvar o cliente."
                    : $"O servidor recusou o cadastro (HTTP {resposta.Status}): {ResumoDoErro(resposta.Corpo)}");
                return;
            }

            // Recarrega os clientes na base local.
            var carga = new ServicoCarga(_api, _fabrica, _numCaixa, _usuario.CodEmpresa, _usuario.CodLoja);
            // Reloads customers from the server so the local list and edit screen reflect what the
            // back office saved; runs only after a confirmed success.
            // A failed reload does not undo the save the server already confirmed.
            try { await carga.CargaClienteAsync(forcar: true); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }

            // The success notice comes after the reload attempt, whatever its outcome.
            vm.AvisarSucesso(vm.CodPessoaEdicao > 0
                ? "Cliente atualizado com sucesso."
                : "Cliente cadastrado com sucesso.");
            // The callback is raised only for new customers, with the id read from the response
            // body, or 0 when the body has none.
            if (vm.CodPessoaEdicao == 0) cadastrado?.Invoke(IdDoCadastro(resposta.Corpo));

            // Fecha após 900ms para o operador ler o aviso de sucesso
            await Task.Delay(900);
            // The window closes after the pause, and then finally clears Ocupado.
            janela.Close();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro($"Falha ao cadastrar: {ex.Message}");
        }
        finally
        {
            vm.Ocupado = false;
        }
    }

    /// <summary>Código do cliente recém-criado, lido de <c>idCliente</c> no nível raiz da resposta do POST.
    /// 0 quando não veio.</summary>
    public static long IdDoCadastro(string corpo)
    {
        // Returns 0 for anything other than a positive whole number in the root idCliente:
        // {"idCliente":123} gives 123, while {"idCliente":"123"}, {"idCliente":1.5},
        // {"idCliente":-5}, an array or malformed JSON all give 0.
        if (string.IsNullOrWhiteSpace(corpo)) return 0;
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("idCliente", out var id)
                && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out long codigo) && codigo > 0
                ? codigo
                : 0;
        }
        catch (JsonException) { return 0; }
    }

    /// <summary>Mensagem do ERP para o operador sem expor o envelope JSON inteiro na tela.</summary>
    private static string ResumoDoErro(string corpo)
    {
        // Returns the first non-blank string among message, error and detail, in that order; for
        // example {"message":"","error":"CPF inválido"} gives "CPF inválido".
        if (string.IsNullOrWhiteSpace(corpo)) return "sem detalhes";

        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                foreach (string campo in new[] { "message", "error", "detail" })
                    if (doc.RootElement.TryGetProperty(campo, out var valor)
                        && valor.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(valor.GetString()))
                        return valor.GetString()!;
        }
        catch (JsonException) { }

        string texto = corpo.Trim();
        // A body that is not JSON, or has none of those fields, is shown trimmed and cut to 200
        // characters; a 250-character HTML page shows its first 200.
        return texto.Length <= 200 ? texto : texto[..200];
    }

    // ------------------------------------------------------------ vale presente

    /// <summary>Emite um vale presente: registra o movimento e imprime o comprovante.</summary>
    public async Task AbrirValePresenteAsync(Window dono, FuncoesCaixaViewModel vmFuncoes)
    {
        int numCaixa = _numCaixa;
        // O número não é pedido: sai do último cupom de troca do caixa atual.
        long ultimo = await Repo.UltimoCupomTrocaAsync(_numCaixa);
        string numero = Nucleo.Caixa.ValePresente.GerarNumero(numCaixa, ultimo);

        var valorVm = new ValorCaixaViewModel($"VALE PRESENTE — Nº {numero}", false);
        // Payment methods are loaded before the window is built, so the list is filled when the
        // dialog opens.
        await valorVm.CarregarFormasAsync(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja);
        var janela = new ValorCaixaWindow { DataContext = valorVm };
        Task? registro = null;
        valorVm.Confirmou += (valor, codForma, _) =>
        {
            // A value of zero or less keeps the dialog open with an error, and nothing is
            // recorded.
            if (valor <= 0) { valorVm.Erro = "Valor inválido"; return; }
            // The payment description is captured at confirmation, because the selection may
            // change once the dialog is gone.
            string desForma = valorVm.FormaSelecionada?.Descricao ?? "";
            string motivo = $"VALE PRESENTE Nº {numero}";
            // Saving runs in the background so the dialog can close at once; notices and printing
            // stay on the UI thread, and errors are reported through the register functions view model.
            registro = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    // The database write runs on a worker thread; numero must be all digits for
                    // long.Parse, otherwise the FormatException is caught below and shown as a
                    // failure.
                    await Task.Run(() => Repo.RegistrarValePresenteAsync(numCaixa, long.Parse(numero), valor, motivo, _usuario.Id));
                    // The amount is formatted in pt-BR, so 1234.5 appears as "R$ 1.234,50".
                    await vmFuncoes.AvisarSucessoAsync(string.Format(CultureInfo.GetCultureInfo("pt-BR"),
                        "Vale presente Nº {0} registrado: R$ {1:N2}.", numero, valor));
                    await _impressao.ImprimirAsync(dono, "VALE PRESENTE", "COMPROVANTE VALE PRESENTE",
                        vmFuncoes.AvisarErro,
                        (loja, comCabecalhoTexto) => Task.FromResult(
                            ComprovanteCaixa.Montar("VALE PRESENTE", valor, motivo, _usuario.Email, desForma, numCaixa, loja, DateTime.Now, comCabecalhoTexto)));
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    await vmFuncoes.AvisarErroAsync($"Falha ao registrar o vale presente: {ex.Message}");
                }
            });
            // The window closes right after the background work is scheduled, without waiting for
            // saving or printing.
            janela.Close();
        };
        valorVm.Cancelou += janela.Close;
        await DialogoModal.MostrarAsync(janela, dono);
        // When a valid value was confirmed, the method finishes only after recording and printing
        // end; after a cancel, registro is still null and there is nothing to wait for.
        if (registro is not null) await registro;
    }
}
