using System.Globalization;
using System.Net.Http;
using Pdv.Dados.Conexao;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Repositorios;

namespace Pdv.Sync.Api;

/// <summary>
/// Um registro da auditoria do caixa que pode gerar aviso no WhatsApp.
/// Os campos seguem a <c>tb_auditoria</c>.
/// </summary>
public sealed record AuditoriaAvisada(string TpoRegistro, int NumCaixa, long NumCupom, string? Obs, decimal Valor, int CodFiscal);

/// <summary>
/// Avisos no WhatsApp dos atos de auditoria do caixa: abertura de caixa, cancelamento de item,
/// cancelamento de cupom, cancelamento de venda em espera e desconto no item ou no cupom.
/// <para>
/// Falha no envio nunca derruba o caixa: os erros são engolidos.
/// </para>
/// </summary>
public static class NotificacaoAuditoria
{
    /// <summary>
    /// These strings are compared exactly (case-sensitive) with TpoRegistro and are also printed in
    /// the message.
    /// </summary>
    public const string Abertura = "ABERTURA DE CAIXA";
    public const string CancelamentoItem = "CANCELAMENTO ITEM";
    public const string CancelamentoCupom = "CANCELAMENTO CUPOM";
    public const string CancelamentoVendaEmEspera = "CANCELAMENTO VENDA EM ESPERA";
    public const string DescontoItem = "DESCONTO ITEM";
    public const string DescontoCupom = "DESCONTO CUPOM";

    /// <summary>A observação da auditoria de abertura de caixa, com o valor de abertura.</summary>
    public static string ObsAbertura(decimal valor) => "ABERTURA DE CAIXA COM VALOR DE: " + valor.ToString("#,##0.00", PtBr);

    /// <summary>Qual ato de auditoria é um aviso (os demais são de controle, sem mensagem).</summary>
    public static bool Avisa(string? tpoRegistro) => tpoRegistro == Abertura
        || tpoRegistro == CancelamentoItem
        || tpoRegistro == CancelamentoCupom
        || tpoRegistro == CancelamentoVendaEmEspera
        || tpoRegistro == DescontoItem
        || tpoRegistro == DescontoCupom;

    /// <summary>
    /// A liga/desliga deste contato para o ato — e só para números com ao menos 12 dígitos.
    /// </summary>
    public static bool Recebe(ContatoAvisoAuditoria contato, string tpoRegistro)
    {
        ArgumentNullException.ThrowIfNull(contato);
        // Length is counted in characters, so separators typed into the number count toward the
        // 12.
        if (contato.Numero == "" || contato.Numero.Length < 12)
            return false;
        // Both coupon cancellations share the CancelamentoCupom switch, and both discounts share
        // Desconto.
        return tpoRegistro switch
        {
            Abertura => contato.NotificaAbertura,
            CancelamentoItem => contato.CancelamentoItem,
            CancelamentoCupom or CancelamentoVendaEmEspera => contato.CancelamentoCupom,
            DescontoItem or DescontoCupom => contato.Desconto,
            _ => false,
        };
    }

    /// <summary>
    /// O texto do aviso. O operador e o fiscal que liberou são opcionais; o cancelamento de cupom
    /// traz o número do cupom e o total. <c>null</c> quando o <paramref name="auditoria"/> não é
    /// um ato que avisa.
    /// </summary>
    public static string? Texto(string nomeContato, AuditoriaAvisada auditoria, OperadorNotificacao? operador, string? fiscal)
    {
        ArgumentNullException.ThrowIfNull(auditoria);
        if (!Avisa(auditoria.TpoRegistro))
            return null;
        var texto = $"*Olá chefe {nomeContato}*\r\n\r\n";
        // "uma" is used only for Abertura; every other act uses "um".
        texto += $"{(auditoria.TpoRegistro == Abertura ? "Houve uma " : "Houve um ")}*{auditoria.TpoRegistro}* nesse exato momento no caixa nº *{auditoria.NumCaixa.ToString(PtBr)}*\r\n\r\n";
        if (operador is not null)
            texto += $"Operador(a) *{operador.Nome} ({operador.Email})*\r\n";
        // The fiscal line is left out for Abertura even when a fiscal is given.
        if (fiscal is not null && auditoria.TpoRegistro != Abertura)
            texto += $"Fiscal que liberou: *{fiscal}*\r\n\r\n";
        if (auditoria.TpoRegistro == CancelamentoCupom)
        {
            // The coupon number appears only when positive, but the total always appears. Example:
            // 1234.5 is shown as "1.234,50".
            if (auditoria.NumCupom > 0)
                texto += $"nº do Cupom: *{auditoria.NumCupom.ToString(PtBr)}*\r\n";
            texto += $"Valor Total do Cupom: *{auditoria.Valor.ToString("#,##0.00", PtBr)}*\r\n\r\n";
        }
        else if (auditoria.TpoRegistro == CancelamentoVendaEmEspera && auditoria.NumCupom > 0)
        {
            texto += $"nº do Cupom: *{auditoria.NumCupom.ToString(PtBr)}*\r\n";
        }
        // A null Obs appends nothing.
        return texto + auditoria.Obs;
    }

    /// <summary>
    /// Com o envio pelo ponto de sincronismo: busca os contatos, o operador do caixa e o fiscal
    /// e dispara os avisos. Qualquer erro é engolido (devolve 0) — o caixa segue.
    /// </summary>
    public static async Task<int> NotificarAsync(FabricaConexao fabrica, WhatsAppVotiConfig config,
        int tpoEnvioWhatsapp, int codEmpresa, int codLoja, int codUsuario, AuditoriaAvisada? auditoria,
        HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        // Only tpoEnvioWhatsapp == 1 sends, and this is checked before any database access.
        if (tpoEnvioWhatsapp != 1 || auditoria is null || !Avisa(auditoria.TpoRegistro))
            return 0;
        try
        {
            var repo = new NotificacaoRepositorio(fabrica, codEmpresa, codLoja);
            var contatos = await repo.ContatosDosAtosAsync(ct).ConfigureAwait(false);
            // Returning here avoids loading the operator and fiscal when no contact would receive
            // the message.
            if (!contatos.Any(c => Recebe(c, auditoria.TpoRegistro)))
                return 0;
            // A code of zero or less skips the lookup and leaves the operator out of the text.
            var operador = codUsuario > 0 ? await repo.OperadorAsync(codUsuario, ct).ConfigureAwait(false) : null;
            var fiscal = auditoria.CodFiscal > 0 ? await repo.FiscalAsync(auditoria.CodFiscal, ct).ConfigureAwait(false) : null;
            return await EnviarAsync(config, codEmpresa, codLoja, auditoria, contatos, operador, fiscal, handler, ct).ConfigureAwait(false);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Any exception ends up here, cancellation included, and yields 0.
            return 0;
        }
    }

    /// <summary>
    /// O envio em si: uma mensagem por contato que recebe o ato (com o código da loja), com o que
    /// vier de erro engolido no passo dele. Devolve quantos envios foram aceitos.
    /// </summary>
    public static async Task<int> EnviarAsync(WhatsAppVotiConfig config, int codEmpresa, int codLoja,
        AuditoriaAvisada auditoria, IReadOnlyList<ContatoAvisoAuditoria> contatos, OperadorNotificacao? operador,
        string? fiscal, HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(auditoria);
        ArgumentNullException.ThrowIfNull(contatos);
        var aceitas = 0;
        try
        {
            // One service instance is used for all contacts. If creating it fails, the result is
            // 0.
            using var whats = new ServicoWhatsAppVoti(config, handler);
            foreach (var contato in contatos)
            {
                // Recebe is checked again here because EnviarAsync is public and may get any list.
                if (!Recebe(contato, auditoria.TpoRegistro))
                    continue;
                var texto = Texto(contato.Nome, auditoria, operador, fiscal);
                if (texto is null)
                    continue;
                try
                {
                    // A send counts only when the service returns true. An exception for one
                    // contact does not stop the others.
                    if (await whats.EnviarTextoAsync(codEmpresa, codLoja, contato.Numero, texto, ct).ConfigureAwait(false))
                        aceitas++;
                }
                catch (Exception erro) when (erro is not OutOfMemoryException) { }
            }
        }
        catch (Exception erro) when (erro is not OutOfMemoryException) { }
        return aceitas;
    }

    /// <summary>
    /// A fixed culture keeps the number format independent of the machine's culture.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
