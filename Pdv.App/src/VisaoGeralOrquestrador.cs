using Avalonia.Controls;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>
/// Orquestração da tela "Visão geral". Mistura interface (modal) com banco (consulta do perfil e da própria tela),
/// então fica no PDV.
/// </summary>
public static class VisaoGeralOrquestrador
{
    /// <summary>Nome da operação nas mensagens de permissão.</summary>
    public const string Operacao = "Visão geral";

    /// <summary>Mensagem quando o perfil não tem o direito.</summary>
    public const string SemPermissao = "Usuário sem permissão para acessar a visão geral!";

    /// <summary>
    /// Verifica se o perfil do usuário tem a permissão da visão geral do PDV.
    /// </summary>
    public static Task<bool> PermiteAsync(FabricaConexao fabrica, UsuarioLocal usuario)
    {
        // A new repository per call; the permission is read from the database each time, not
        // cached.
        PerfilUsuarioRepositorio repo = new(fabrica);
        return repo.PdvVisaoGeralAsync(usuario.CodPerfilUsuario);
    }

    /// <summary>
    /// Abre a janela dialog da visão geral com a viewmodel amarrada à consulta de hoje da loja.
    /// </summary>
    public static async Task AbrirAsync(Window dona, FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa)
    {
        VisaoGeralRepositorio repo = new(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa);
        // The loader always asks for the current local date, so every reload uses the day the call
        // happens.
        VisaoGeralViewModel vm = new(numCaixa, ct => repo.CarregarAsync(DateTime.Today, ct));
        // The view model is disposed whether the dialog closes normally or throws, so it must not
        // outlive this call.
        try
        {
            VisaoGeralWindow janela = new() { DataContext = vm };
            // ConfigureAwait(true) resumes on the UI thread, where the dispose in finally runs.
            await DialogoModal.MostrarAsync(janela, dona).ConfigureAwait(true);
        }
        finally
        {
            vm.Dispose();
        }
    }
}
