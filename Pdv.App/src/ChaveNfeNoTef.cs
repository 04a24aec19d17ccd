using Pdv.Nucleo.Venda;
using Pdv.Tef;

namespace Pdv.App;

/// <summary>
/// Amarra a chave da NFC-e às autorizações TEF da venda no jornal do TEF: antes de gravar a venda a chave é
/// carimbada nas transações abertas, e depois da gravação entram também o <c>CodVenda</c> e o número do cupom.
/// Falha do jornal nunca bloqueia a venda.
/// </summary>
internal static class ChaveNfeNoTef
{
    /// <summary>
    /// Grava a venda marcando a chave no jornal do TEF antes e depois da gravação. Sem chave, grava direto,
    /// sem marcar nada. A falha de gravação sempre propaga.
    /// </summary>
    internal static async Task<VendaGravada> GravarAsync(
        VendaParaGravar venda,
        int codEmpresa,
        int codLoja,
        Func<VendaParaGravar, CancellationToken, Task<VendaGravada>> gravar,
        CancellationToken ct = default,
        JornalTef? jornalTef = null)
    {
        ArgumentNullException.ThrowIfNull(venda);
        ArgumentNullException.ThrowIfNull(gravar);
        // A null Nfe, a null key or a blank key all become "", which skips the journal entirely.
        var chave = venda.Nfe?.Chave?.Trim() ?? "";
        if (chave.Length == 0)
        {
            return await gravar(venda, ct);
        }

        var jornal = jornalTef ?? new JornalTef(null, null);
        // The first pass runs before saving, with 0 for sale code and receipt. RegistrarAsync only
        // writes those fields when they are above zero, so this pass stamps just the key.
        await RegistrarAsync(jornal, codEmpresa, codLoja, venda, chave, 0, 0, ct);
        // A save failure propagates after the key was already stamped. The open transactions keep
        // the key with no sale code.
        var gravada = await gravar(venda, ct);
        // The second pass repeats the key and adds the code and receipt number returned by the
        // save.
        await RegistrarAsync(jornal, codEmpresa, codLoja, venda, chave, gravada.CodVenda, gravada.NumCupom, ct);
        return gravada;
    }

    /// <summary>
    /// Carimba a chave nas autorizações abertas do jornal referidas pelas formas da venda
    /// (<see cref="FormaIncluida.TefTransacao"/>) que não estão canceladas; quando informados, grava também o
    /// <c>CodVenda</c> e o número do cupom, e preenche a data da venda que faltar com o dia. Falha do jornal é
    /// tolerada.
    /// </summary>
    internal static async Task RegistrarAsync(
        JornalTef jornal,
        int codEmpresa,
        int codLoja,
        VendaParaGravar venda,
        string chave,
        long codVenda,
        long numCupom,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jornal);
        ArgumentNullException.ThrowIfNull(venda);
        try
        {
        // A HashSet removes duplicate transaction ids when several payment forms point to the same
        // authorisation.
        var ids = venda.Formas.Where(f => f.TefTransacao != null).Select(f => f.TefTransacao!.Value).ToHashSet();
        var texto = (chave ?? "").Trim();
        if (ids.Count == 0 || texto.Length == 0)
        {
            return;
        }

        var abertas = (await jornal.ListarAbertasAsync(codEmpresa, codLoja, ct)).Transacoes;
        foreach (var t in abertas.Where(t => ids.Contains(t.Id) && t.Desfecho is not (DesfechoTef.Desfeita or DesfechoTef.Estornada)))
        {
            t.ChaveNfce = texto;
            if (codVenda > 0)
            {
                t.CodVenda = codVenda;
            }
            if (numCupom > 0)
            {
                t.NumCupom = numCupom;
            }
            // The date is filled only when missing, so the second pass keeps the date set by the
            // first.
            t.DtaVenda ??= DateTime.Today;
            // The save is tried per transaction, so one failed journal write does not stop the
            // rest from being stamped.
            try
            {
                await jornal.GravarAsync(t, ct);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
            {
            }
        }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
        }
    }
}
