/*
 * Sends a WhatsApp notice of a cash register closing to each stored contact that qualifies.
 * NotificarAsync loads contacts through the repository, stops early when the send mode is not 1 or
 * no contact qualifies, and fetches the operator only for a positive user code. EnviarAsync then
 * builds each message with Texto and counts the sends that were accepted. Exceptions other than
 * OutOfMemoryException end in 0 or skip that contact.
 */
using Pdv.Dados.Conexao;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Repositorios;
using System.Linq;

namespace Pdv.Sync.Api;

public static class NotificacaoFechamento
{
    public const string TpoRegistro = "FECHAMENTO DE CAIXA";
    public const string Obs = "FECHAMENTO DE CAIXA EFETUADO COM SUCESSO";

    public static string Texto(string nomeContato, int numCaixa, OperadorNotificacao operador)
    {
        // A null operator drops the operator line, so the message goes straight from the register
        // number to Obs.
        var linha = operador is null
            ? ""
            : $"Operador(a) *{operador.Nome} ({operador.Email})*\r\n";
        return $"*Olá chefe {nomeContato}*\r\n\r\n" +
               $"Houve um *FECHAMENTO DE CAIXA* nesse exato momento no caixa nº *{numCaixa}*\r\n\r\n" +
               linha + Obs;
    }

    /// <summary>
    /// An 11-character number fails this check; a number of 12 or more characters passes only if
    /// the contact also has the closing flag set.
    /// </summary>
    public static bool Recebe(ContatoNotificacao contato) =>
        contato.Numero != "" && contato.Numero.Length >= 12 && contato.NotificaFechamento;

    public static async Task<int> NotificarAsync(FabricaConexao fabrica, WhatsAppVotiConfig config,
        int tpoEnvioWhatsapp, int codEmpresa, int codLoja, int numCaixa, int codUsuario, HttpMessageHandler? handler = null,
        CancellationToken ct = default)
    {
        // Any send mode other than 1 sends nothing and returns 0.
        if (tpoEnvioWhatsapp != 1) return 0;
        try
        {
            var repo = new NotificacaoRepositorio(fabrica, codEmpresa, codLoja);
            var contatos = await repo.ContatosAsync(ct).ConfigureAwait(false);
            // Stopping here skips the operator query when nobody would receive the message.
            if (!contatos.Any(Recebe)) return 0;
            var operador = codUsuario > 0
                ? await repo.OperadorAsync(codUsuario, ct).ConfigureAwait(false)
                : null;
            return await EnviarAsync(config, codEmpresa, codLoja, numCaixa, contatos, operador, handler, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return 0;
        }
    }

    public static async Task<int> EnviarAsync(WhatsAppVotiConfig config, int codEmpresa, int codLoja, int numCaixa,
        IReadOnlyList<ContatoNotificacao> contatos, OperadorNotificacao? operador, HttpMessageHandler? handler = null,
        CancellationToken ct = default)
    {
        int aceitas = 0;
        try
        {
            using var whats = new ServicoWhatsAppVoti(config, handler);
            foreach (var contato in contatos.Where(Recebe))
            {
                // Each contact has its own try, so one failed send does not stop the rest.
                try
                {
                    if (await whats.EnviarTextoAsync(codEmpresa, codLoja, contato.Numero, Texto(contato.Nome, numCaixa, operador), ct).ConfigureAwait(false)) aceitas++;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        // The count includes only sends that returned true, and is 0 if creating the service
        // threw.
        return aceitas;
    }
}
