using Avalonia.Controls;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>
/// Roda o cadastro de veículo quando o cliente não traz placa conhecida.
///
/// O veículo é enviado ao ERP e, se o ERP devolver o cadastro, gravado também neste caixa.
///
/// Chamada única, sem fila. Se der tempo de resposta estourado, o servidor pode ter cadastrado e a
/// resposta não ter voltado: cadastrar de novo poderia duplicar a placa. Por isso quem foi
/// cadastrado aqui chega a este caixa pela carga de clientes.
/// </summary>
public sealed class CadVeiculoOrquestrador {
  public const string TituloAtencao = "ATENÇÃO";

  private readonly Dependencias _dep;

  internal CadVeiculoOrquestrador(Dependencias dependencias) =>
    _dep = dependencias ?? throw new System.ArgumentNullException(nameof(dependencias));

  /// <summary>Abre o diálogo de cadastro e devolve o veículo gravado, ou null se fechar sem cadastrar.</summary>
  /// <param name="dono">Janela das vendas, para a janela se centralizar sobre ela e ficar modal.</param>
  /// <param name="codProprietarioSugerido">Já preenche o Proprietário. É assim que o botão "Cadastrar agora"
  /// da tela de veículo abre a janela com o cliente escolhido.</param>
  /// <param name="numCaixa">Para chamar o cadastro de cliente. Zero deixa o cadastro de cliente desligado.</param>
  public static Task<VeiculoOficina?> AbrirAsync(Window dono, FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario, long codProprietarioSugerido, int numCaixa = 0) {
    ArgumentNullException.ThrowIfNull(dono);
    ArgumentNullException.ThrowIfNull(fabrica);
    ArgumentNullException.ThrowIfNull(api);
    ArgumentNullException.ThrowIfNull(usuario);

    var clientes = new RecebimentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
    var veiculos = new VeiculoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
    var servico = new ServicoVeiculo(api);

    // O cadastro de cliente corre na mesma tela da aba Clientes. Devolve o código gravado, ou null se
    // a janela fechar sem cadastrar.
    Func<Window, Task<long?>>? cadastrarCliente = numCaixa > 0
      ? async janela => {
        long? cadastrado = null;
        await new ClientesOrquestrador(fabrica, api, usuario, numCaixa)
          .AbrirCadastroAsync(janela, null, id => cadastrado = id);
        return cadastrado;
      }
      : null;

    var deps = new Dependencias(
      BuscarProprietarios: async texto => {
        // Text that parses as a positive number is also tried as a customer code; zero, negatives
        // and non-numeric text search by name only.
        long? cod = long.TryParse(texto, out var n) && n > 0 ? n : null;
        System.Collections.Generic.IReadOnlyList<ClienteFinanceiro> lista =
          await clientes.BuscarClientesAsync(cod, texto);
        // Customers without a name are dropped from the list, and ProprietarioPorCodigo rejects
        // them the same way, so the owner field never shows a blank entry.
        return lista.Where(c => !string.IsNullOrWhiteSpace(c.Nome)).Select(c => (object)new ClienteAmigavel(c));
      },
      ProprietarioPorCodigo: async cod => {
        ClienteFinanceiro? c = await clientes.BuscarClientePorCodigoAsync(cod);
        return c is not null && !string.IsNullOrWhiteSpace(c.Nome) ? new ClienteAmigavel(c) : null;
      },
      PlacaExiste: (placa, proprietario) => veiculos.PlacaDoProprietarioExisteAsync(placa, proprietario),
      Enviar: veiculo => servico.CadastrarAsync(veiculo, usuario.CodEmpresa, usuario.CodLoja, DateTime.Now),
      GravarLocal: veiculo => veiculos.GravarCadastradoAsync(veiculo, usuario.Id, DateTime.Now),
      CadastrarCliente: cadastrarCliente,
      Avisar: (janela, mensagem, titulo) => AvisoWindow.MostrarAsync(janela, mensagem, titulo));

    return new CadVeiculoOrquestrador(deps).AbrirAsync(dono, codProprietarioSugerido);
  }

  /// <summary>O loop da janela. internal para o teste conseguir abrir com dependências próprias.</summary>
  internal async Task<VeiculoOficina?> AbrirAsync(Window dono, long codProprietarioSugerido) {
    var vm = new CadVeiculoViewModel {
      PodeCadastrarCliente = _dep.CadastrarCliente is not null
    };
    var janela = new CadVeiculoWindow { DataContext = vm };
    janela.BuscarProprietarios = async texto => {
      try {
        return await _dep.BuscarProprietarios(texto);
      } catch (Exception ex) when (ex is not OutOfMemoryException) {
        // Falha na busca vira lista vazia.
        return [];
      }
    };
    janela.CadastrarCliente = () => CadastrarClienteAsync(vm, janela);

    vm.ConfirmacaoPedida += () => ConfirmarAsync(vm, janela);

    // Zero or a negative code means no suggestion, and the owner is chosen in the window.
    if (codProprietarioSugerido > 0) {
      try {
        vm.EscolherProprietario(await _dep.ProprietarioPorCodigo(codProprietarioSugerido));
      } catch (Exception ex) when (ex is not OutOfMemoryException) {
        // O cliente sugerido é só conforto. Se a leitura falhar, o proprietário é escolhido na janela.
      }
    }

    // Returns the value passed to Close, which is null when the window is closed without
    // registering.
    return await DialogoModal.MostrarAsync<VeiculoOficina?>(janela, dono);
  }

  /// <summary>O clique em Cadastrar do rodapé. internal para o teste puxar o botão sem achar o controle do Avalonia.</summary>
  internal async Task ConfirmarAsync(CadVeiculoViewModel vm, CadVeiculoWindow janela) {
    if (vm.Ocupado) {
      return;
    }

    // On a validation error nothing is sent; the message names the field and focus moves there.
    if (vm.Validar() is var (erro, campo)) {
      await _dep.Avisar(janela, erro, TituloAtencao);
      janela.Focar(campo);
      return;
    }

    var veiculo = vm.Montar();
    // Ocupado stays true for the whole local check and ERP call, so a second click on Cadastrar
    // returns early and cannot send the same vehicle twice; finally clears it even when
    // CadastrarAsync throws.
    vm.Ocupado = true;
    Desfecho desfecho;
    try {
      desfecho = await CadastrarAsync(veiculo);
    } finally {
      vm.Ocupado = false;
    }

    // The notice is shown before the window closes, so every outcome, success included, is
    // acknowledged while the dialog is still open.
    await _dep.Avisar(janela, desfecho.Aviso, desfecho.Titulo);
    if (desfecho.Fechar) {
      janela.Close(desfecho.Veiculo);
    } else if (desfecho.Foco is { } campoParaFocar) {
      janela.Focar(campoParaFocar);
    }
  }

  /// <summary>
  /// Chama o ERP e grava o que voltou. Devolve o aviso, o campo para onde o foco volta e se a janela fecha.
  /// </summary>
  private async Task<Desfecho> CadastrarAsync(VeiculoParaCadastrar veiculo) {
    // Confere a placa no banco local antes de bater no servidor. Falha de banco local interrompe o
    // cadastro com aviso.
    bool jaTem;
    try {
      // Only the pair of plate and owner is checked, so the same plate under another customer is
      // allowed through to the ERP.
      jaTem = await _dep.PlacaExiste(veiculo.Placa, veiculo.IdProprietario);
    } catch (Exception ex) when (ex is not OutOfMemoryException) {
      return new Desfecho("Não foi possível conferir a placa neste caixa: " + ex.Message, TituloAtencao, CampoCadVeiculo.Placa);
    }

    if (jaTem) {
      return new Desfecho("Ja existe essa placa registrada pra esse cliente", TituloAtencao, CampoCadVeiculo.Placa);
    }

    RespostaApi resposta;
    try {
      resposta = await _dep.Enviar(veiculo);
    } catch (Exception ex) when (ex is not OutOfMemoryException) {
      // An exception from the send becomes the default response, so it takes the same paths as a
      // response that never arrived: timeout check first, then no-response.
      resposta = default;
    }

    // Timeout closes the window instead of letting the operator retry, because the ERP may already
    // hold the vehicle and a second send could duplicate the plate.
    if (ServicoVeiculo.TempoEsgotado(resposta)) {
      return new Desfecho(
        "O servidor não respondeu a tempo e o veículo pode ter sido cadastrado no ERP. Para não cadastrar em dobro, espere a próxima carga de clientes e procure a placa no VEÍCULO antes de cadastrar de novo.",
        TituloAtencao,
        Fechar: true);
    }

    if (resposta.SemResposta) {
      return new Desfecho("É Necessario ter acesso a internet para salvar o veiculo.", TituloAtencao);
    }

    if (!resposta.Ok) {
      return new Desfecho(
        $"{"O servidor recusou o cadastro do veículo"} (HTTP {resposta.Status}): {ServicoVeiculo.ResumoDoErro(resposta.Corpo)}",
        TituloAtencao);
    }

    VeiculoOficina? cadastrado = ServicoVeiculo.LerCadastrado(resposta.Corpo, veiculo);
    if (cadastrado is null) {
      // Closes without a vehicle: the ERP accepted it, and retrying from here could register the
      // plate twice.
      return new Desfecho("O veículo foi cadastrado no ERP, mas a resposta não trouxe o código. Ele chega a este caixa na próxima carga de clientes.", TituloAtencao, Fechar: true);
    }

    try {
      await _dep.GravarLocal(cadastrado);
    } catch (Exception ex) when (ex is not OutOfMemoryException) {
      // The ERP already accepted the vehicle, so the window still closes and returns it; keeping
      // it open would invite a duplicate send.
      return new Desfecho("O veículo foi cadastrado no ERP, mas não foi gravado neste caixa (ele chega na próxima carga de clientes): " + ex.Message, TituloAtencao, Veiculo: cadastrado, Fechar: true);
    }

    return new Desfecho("Veiculo Cadastrado com sucesso.", "CADASTRO DE VEÍCULO", Veiculo: cadastrado, Fechar: true);
  }

  /// <summary>Abre o cadastro de cliente e, se o cliente novo já estiver neste caixa, escolhe-o como proprietário.</summary>
  internal async Task CadastrarClienteAsync(CadVeiculoViewModel vm, CadVeiculoWindow janela) {
    // Blocked while Ocupado so a new customer cannot replace the owner during a vehicle send.
    if (_dep.CadastrarCliente is null || vm.Ocupado) {
      return;
    }

    long? codigo = await _dep.CadastrarCliente(janela);
    if (codigo is null) {
      return;
    }

    ClienteAmigavel? cliente = null;
    // A code of zero or less is treated as saved but unreadable here, and falls through to the
    // notice.
    if (codigo > 0) {
      try {
        cliente = await _dep.ProprietarioPorCodigo(codigo.Value);
      } catch (Exception ex) when (ex is not OutOfMemoryException) {
        // O cadastro está feito. Sem a leitura, o aviso explica onde achar o cliente.
        cliente = null;
      }
    }

    if (cliente is not null) {
      vm.EscolherProprietario(cliente);
      janela.Focar(CampoCadVeiculo.Placa);
      return;
    }

    await _dep.Avisar(janela, "O cliente foi cadastrado no ERP, mas ainda não chegou a este caixa. Escolha-o na lista depois da próxima carga de clientes.", TituloAtencao);
    janela.Focar(CampoCadVeiculo.Proprietario);
  }

  /// <summary>
  /// As pontas que a janela toca: busca de clientes, banco local, servidor e caixa de aviso. Ficam
  /// separadas para o teste trocar cada uma.
  /// </summary>
  internal sealed record Dependencias(
    Func<string, Task<IEnumerable<object>>> BuscarProprietarios,
    Func<long, Task<ClienteAmigavel?>> ProprietarioPorCodigo,
    Func<string, long, Task<bool>> PlacaExiste,
    Func<VeiculoParaCadastrar, Task<RespostaApi>> Enviar,
    Func<VeiculoOficina, Task> GravarLocal,
    Func<Window, Task<long?>>? CadastrarCliente,
    Func<Window, string, string, Task> Avisar);

  private sealed record Desfecho(
    string Aviso,
    string Titulo = TituloAtencao,
    CampoCadVeiculo? Foco = null,
    bool Fechar = false,
    VeiculoOficina? Veiculo = null);
}
