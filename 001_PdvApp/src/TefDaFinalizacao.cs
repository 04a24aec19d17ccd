using System.Threading.Tasks;
using Pdv.Tef;

namespace Pdv.App;

public sealed class TefDaFinalizacao
{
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
