/*
 * Plays the operator in TEF tests. Every menu gets the fixed opcao and every field the fixed
 * digitado, while menus, fields and notices are added to Vistos in the order they are shown, so a
 * test can compare the whole exchange.
 */
using Pdv.Tef;

namespace Pdv.Tests.Tef;

/// <summary>A tela do operador nos testes: escolhe a opção e digita o texto que o teste mandou, e anota o que viu.</summary>
internal sealed class TelaTefDeTeste(int opcao = 0, string digitado = "") : ITelaTef
{
    public List<string> Vistos { get; } = [];
    /// <summary>
    /// Only a test sets this flag, and ZerarCancelamento clears it.
    /// </summary>
    public bool CancelamentoPedido { get; set; }
    public void ZerarCancelamento() => CancelamentoPedido = false;
    /// <summary>
    /// The waiting-screen calls do nothing and are not recorded, so Vistos holds only menus, fields
    /// and notices.
    /// </summary>
    public Task AbrirAguardoAsync(string mensagem, bool permiteCancelar = true) => Task.CompletedTask;
    public Task AtualizarAguardoAsync(string mensagem) => Task.CompletedTask;
    public Task FecharAguardoAsync() => Task.CompletedTask;
    public Task AvisarAsync(string mensagem) { Vistos.Add("aviso: " + mensagem); return Task.CompletedTask; }
    /// <summary>
    /// Every yes/no question is answered no.
    /// </summary>
    public Task<bool> PerguntarAsync(string mensagem) => Task.FromResult(false);

    public Task<int> EscolherNoMenuAsync(string titulo, IReadOnlyList<string> opcoes, int itemInicial, bool teclasDeAtalho)
    {
        Vistos.Add("menu: " + string.Join("|", opcoes));
        return Task.FromResult(opcao);
    }

    public Task<string> ObterCampoAsync(DefinicaoCampoTef campo)
    {
        Vistos.Add("campo: " + campo.Titulo);
        return Task.FromResult(digitado);
    }
}
