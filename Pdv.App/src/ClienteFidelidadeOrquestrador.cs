using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;

namespace Pdv.App;

/// <summary>Textos do chip do cliente no cupom de fidelidade: nome em CAIXA ALTA + "· N% DESC" quando há
/// desconto cadastrado; sem cliente, 'INFORMAR CLIENTE'.</summary>
public static class ClienteFidelidadeDoCupom
{
    /// <summary>
    /// The culture is fixed to pt-BR so the decimal comma and thousands dot never depend on the
    /// machine's settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    /// <summary>Texto do chip de cliente: "NOME · 25,00% DESC", só o nome quando não há desconto cadastrado,
    /// ou 'INFORMAR CLIENTE' sem cliente.</summary>
    public static string TextoDoChip(string? nome, decimal percentual)
    {
        // A null, empty or blank name all count as no customer.
        var n = (nome ?? "").Trim();
        if (n.Length == 0)
        {
            return "INFORMAR CLIENTE";
        }
        // Zero or a negative percentage is treated as no registered discount.
        if (percentual <= 0m)
        {
            // Sem o desconto cadastrado: só o nome
            return n.ToUpperInvariant();
        }
        // Example: nome " Ana ", percentual 25 gives "ANA · 25,00% DESC".
        return n.ToUpperInvariant() + " · " + Percentual(percentual) + " DESC";
    }

    /// <summary>Parte do percentual do chip. Sem o desconto cadastrado -> vazio.</summary>
    public static string PercentualDoChip(decimal percentual)
        => percentual <= 0m ? "" : "· " + Percentual(percentual) + " DESC";

    /// <summary>Detalhe do flyout: "Cód. N  ·  CPF  ·  Desconto fidelidade 25,00%";
    /// sem o desconto cadastrado: "... · Sem desconto cadastrado".</summary>
    public static string DetalheDoFlyout(long codInterno, string? cpf, decimal percentual)
    {
        var partes = new List<string>();
        // A code of zero or below is left out, as is a blank CPF. The discount part is always
        // added.
        if (codInterno > 0)
        {
            partes.Add("Cód. " + codInterno.ToString(PtBr));
        }
        if ((cpf ?? "").Trim().Length > 0)
        {
            partes.Add((cpf ?? "").Trim());
        }
        partes.Add(percentual > 0m ? "Desconto fidelidade " + Percentual(percentual) : "Sem desconto cadastrado");
        // Example: code 12, no CPF, 10% gives "Cód. 12  ·  Desconto fidelidade 10,00%".
        return string.Join("  ·  ", partes);
    }

    /// <summary>Percentual no pt-BR: "25,00%".</summary>
    public static string Percentual(decimal percentual) => percentual.ToString("#,##0.00", PtBr) + "%";
}

/// <summary>O cliente escolhido para o cupom de fidelidade (null = sem cliente).</summary>
public sealed record EscolhaClienteFidelidade(ClienteFinanceiro? Cliente);

/// <summary>Abre a janela de seleção do cliente do cupom de fidelidade e devolve a escolha.</summary>
public sealed class ClienteFidelidadeOrquestrador
{
    private readonly FabricaConexao _fabrica;
    private readonly UsuarioLocal _usuario;
    private readonly int _numCaixa;

    public ClienteFidelidadeOrquestrador(FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa)
    {
        _fabrica = fabrica;
        _usuario = usuario;
        _numCaixa = numCaixa;
    }

    /// <summary>Mostra a janela de seleção de cliente, já com o cliente atual quando houver; null se fechar
    /// sem escolher.</summary>
    public async Task<EscolhaClienteFidelidade?> EscolherAsync(Avalonia.Controls.Window dono, ClienteFinanceiro? atual)
    {
        var vm = new ClienteFidelidadeViewModel();
        var janela = new ClienteFidelidadeWindow { DataContext = vm };
        var repositorio = new RecebimentoRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa, _usuario.Id);
        // Each search creates its own query through the repository, which is built once per dialog
        // opening.
        janela.Buscador = texto => Busca(repositorio, vm, texto);
        if (atual != null)
        {
            janela.DefinirCliente(atual);
        }
        // Closing without choosing yields null. A choice with no customer yields a record whose
        // Cliente is null.
        return await DialogoModal.MostrarAsync<EscolhaClienteFidelidade>(janela, dono);
    }

    /// <summary>Busca os clientes pelo texto digitado; quando o texto é um código inteiro positivo, ele também
    /// vai como código. Falha vira aviso na tela e lista vazia.</summary>
    private static async Task<IEnumerable<object>> Busca(RecebimentoRepositorio repositorio, ClienteFidelidadeViewModel vm, string texto)
    {
        try
        {
            var todos = await repositorio.BuscarClientesAsync(
                long.TryParse(texto.Trim(), out var codigo) && codigo > 0 ? codigo : null, texto);
            return todos.Select(c => (object)new ClienteFidelidadeAmigavel(c));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A cancellation is also caught here and shown as a search failure.
            vm.AvisarErro("Falha na busca de cliente: " + ex.Message);
            return Array.Empty<object>();
        }
    }
}
