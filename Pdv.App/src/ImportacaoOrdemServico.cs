using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>
/// Roda o que a tela de Venda faz pra trazer uma ordem de serviço pro cupom: a busca de veículos, a busca das ordens (baixa as
/// capas do ERP, guarda no espelho do caixa e expurga o que saiu de lá) e a preparação da OS escolhida.
///
/// Mora no app e não no núcleo porque junta as duas pontas: o <see cref="OrdemServicoRepositorio"/> guarda o que já foi
/// espelhado e lê o que tá no caixa, e o download do ERP é o <see cref="ServicoOrdemServico"/>.
/// </summary>
public sealed class ImportacaoOrdemServico
{
    private readonly OrdemServicoRepositorio _repo;
    private readonly ServicoOrdemServico _sync;
    private readonly VeiculoRepositorio? _veiculos;

    /// <summary>O recado quando o ERP não respondeu: a lista mostra só as OSs deste caixa.</summary>
    public const string MsgSemRede = "Sem conexão com o ERP: mostrando só as ordens de serviço deste caixa.";

    /// <summary>O recado quando a OS escolhida ainda não tem itens neste caixa e o ERP não respondeu.</summary>
    public const string MsgNaoBaixada = "Sem conexão com o ERP: esta OS ainda não foi baixada por inteiro neste caixa.";

    /// <summary>O recado quando a OS escolhida já está faturada.</summary>
    public const string MsgFaturada = "Ordem de Serviço ja faturado";

    /// <summary>O recado quando a OS escolhida está cancelada.</summary>
    public const string MsgCancelada = "Ordem de Serviço cancelada não pode ser importada.";

    /// <summary>O recado quando a OS escolhida não está mais no espelho do caixa: a lista desatualizada pede pra refazer a busca.</summary>
    public const string MsgNaoEncontrada = "A ordem de serviço não foi encontrada neste caixa. Faça a busca de novo.";

    /// <summary>O recado quando outra sincronização com o ERP segura a trava e a busca não baixou nada: a lista mostra só
    /// o que já está no caixa.</summary>
    public const string MsgSincronizando = "Sincronização com o ERP em andamento: mostrando só as ordens de serviço deste caixa. Busque de novo em instantes.";

    /// <summary>
    /// Mínimo de caracteres pra invocar a busca de veículos no modal de busca de OS.
    ///
    /// Com 1 letra a busca varre praticamente a tabela inteira.
    /// </summary>
    public const int MinimoDaBuscaDeVeiculo = 2;

    /// <summary>O recado quando um item da OS veio sem quantidade: a OS não é importada.</summary>
    public static string MsgItemSemQuantidade(long codPlu) =>
        $"O item {codPlu} da ordem de serviço veio com quantidade zero e não pode ser importado.";

    public ImportacaoOrdemServico(OrdemServicoRepositorio repo, ServicoOrdemServico sync, VeiculoRepositorio? veiculos = null)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        _veiculos = veiculos;
    }

    /// <summary>Busca os veículos do cadastro: texto vazio lista, texto curto demais não busca.</summary>
    public async Task<IReadOnlyList<VeiculoOficina>> BuscarVeiculosAsync(string texto, CancellationToken ct = default)
    {
        // Without a vehicle repository, the search always returns an empty list.
        if (_veiculos is null) return Array.Empty<VeiculoOficina>();
        var filtro = (texto ?? "").Trim();
        if (filtro.Length == 0) return await _veiculos.ListarAsync(0, ct).ConfigureAwait(false);
        // For example, "a" returns nothing, while "ab" searches.
        if (filtro.Length < MinimoDaBuscaDeVeiculo) return Array.Empty<VeiculoOficina>();
        return await _veiculos.BuscarAsync(filtro, 0, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Busca as ordens de serviço do balcão. Com <paramref name="online"/>, baixa as capas do ERP e guarda no caixa, sob a
    /// trava da sincronização. Sem rede, com a baixa falhando ou com a trava ocupada, mostra só o que está no caixa e avisa.
    ///
    /// Na busca sem número, o que não veio na baixa sai do espelho, salvo as origens que o ERP ainda confirma.
    /// </summary>
    public async Task<BuscaOrdensServico> BuscarAsync(FiltroOrdensServico filtro, bool online, long codEmEdicao, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filtro);
        // Offline keeps this warning, and the list below comes only from the register's mirror.
        var aviso = MsgSemRede;
        if (online)
        {
            // A null result means the delegate never ran because the sync lock was busy, so the
            // screen gets MsgSincronizando. An empty string from the download means no warning is
            // shown.
            var recusada = await _sync.ComATravaDaOutboxAsync(() => BaixarEspelharEExpurgarAsync(filtro, codEmEdicao, ct), ct).ConfigureAwait(false);
            aviso = recusada ?? MsgSincronizando;
        }
        // The list is always read locally, even online, so covers mirrored a moment ago appear
        // together with the register's own orders.
        return new BuscaOrdensServico(await _repo.ListarLocaisAsync(filtro, ct).ConfigureAwait(false), aviso);
    }

    // "" quando baixou e espelhou, ou o aviso da falha do download (AvisoDoDownload).
    private async Task<string> BaixarEspelharEExpurgarAsync(FiltroOrdensServico filtro, long codEmEdicao, CancellationToken ct)
    {
        IReadOnlyList<OrdemServicoEspelho> capas;
        try { capas = await _sync.BaixarCapasAsync(filtro, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { return AvisoDoDownload(ex); }
        foreach (var c in capas)
            await _repo.EspelharAsync(c, ct).ConfigureAwait(false);
        // Purging runs only when the search has no number (null, zero or negative). A numbered
        // search never removes anything from the mirror.
        if (filtro.Numero is null or <= 0)
        {
            var manter = capas.Select(c => c.CodOsErp).ToList();
            var origensGrudadas = await _repo.OrigensDoExpurgoAsync(manter, codEmEdicao, ct).ConfigureAwait(false);
            // Antes de apagar, cada uma ainda de fora é perguntada na ponta do ERP.
            foreach (var codOsErp in origensGrudadas)
                if (!await SaiuDoErpAsync(codOsErp, ct).ConfigureAwait(false))
                    manter.Add(codOsErp);
            // Everything not in manter is purged, both the downloaded covers and the origins the
            // ERP still confirms.
            await _repo.ExpurgarEspelhosEnviadosAsync(manter, codEmEdicao, ct).ConfigureAwait(false);
        }
        // The empty string tells BuscarAsync that the download succeeded and no warning is needed.
        return "";
    }

    // Confere uma OS na ponta do ERP: se saiu de lá ou está faturada ou cancelada, vai embora (true); se continua, o espelho
    // é atualizado e ela fica (false). Uma falha de rede durante a conferência segura o espelho.
    private async Task<bool> SaiuDoErpAsync(long codOsErp, CancellationToken ct)
    {
        OrdemServicoEspelho remoto;
        try
        {
            remoto = await _sync.BuscarAsync(codOsErp, ct).ConfigureAwait(false);
        }
        catch (OrdemServicoForaDoErpException)
        {
            return true; // a OS não existe mais no ERP
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            return false; // sem rede agora: segura o espelho e confere de novo na próxima busca online
        }
        var status = OrdemServicoRepositorio.StatusLido(remoto.Status);
        // An invoiced or cancelled order counts as gone from the ERP, so its mirror is dropped
        // without being refreshed.
        if (status is "FATURADO" or "CANCELADO") return true;
        await _repo.EspelharAsync(remoto, ct).ConfigureAwait(false); // continua no ERP: atualiza o espelho
        return false;
    }

    /// <summary>
    /// O recado da tela da busca de OS quando o download falhou: o erro de listagem do servidor passa como veio, a falta
    /// de conexão vira <see cref="MsgSemRede"/> e o resto leva a mensagem do erro junto.
    /// </summary>
    public static string AvisoDoDownload(Exception e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // This exact server listing error passes through unchanged. It is checked before the
        // exception type.
        if (e.Message == "O ERP não conseguiu listar as ordens de serviço (erro no servidor). Busque pelo Nº da OS; se continuar, avise o suporte.")
            return "O ERP não conseguiu listar as ordens de serviço (erro no servidor). Busque pelo Nº da OS; se continuar, avise o suporte.";
        if (e is OrdemServicoSemConexaoException) return MsgSemRede;
        // The message is trimmed and its trailing dots removed. For example, "Timeout." becomes
        // "Não foi possível consultar o ERP (Timeout): mostrando só as ordens de serviço deste
        // caixa."
        return "Não foi possível consultar o ERP (" + e.Message.Trim().TrimEnd('.') + "): mostrando só as ordens de serviço deste caixa.";
    }

    /// <summary>
    /// Prepara a OS escolhida da lista e devolve o detalhe local. Barra a OS faturada ou cancelada. A OS que não foi enviada
    /// ao ERP sai do caixa como está; a enviada é baixada de novo quando há rede e, sem rede, sai do espelho se ele já tem
    /// os itens. Um item sem quantidade barra a importação.
    /// </summary>
    public async Task<OrdemServicoDetalhe> PrepararAsync(OrdemServicoResumo escolhida, bool online, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(escolhida);
        // The list status is checked first, and line 157 checks again with the stored status in
        // case the list is stale.
        Barrar(escolhida.Status);
        var codOs = await _repo.DetalharAsync(escolhida.CodOs, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(MsgNaoEncontrada);
        Barrar(codOs.Resumo.Status);
        // An invoicing mark blocks the import even when the status does not read FATURADO.
        if (await _repo.TemMarcaFaturadoAsync(codOs.Resumo.CodOs, codOs.Resumo.CodOsErp, ct).ConfigureAwait(false)) throw new InvalidOperationException(MsgFaturada);
        // An order that was never sent, or that has no ERP code, is taken from the register as it
        // is, with no download.
        if (!codOs.Resumo.Enviado || codOs.Resumo.CodOsErp <= 0)
        {
            return ComQuantidade(codOs);
        }
        OrdemServicoEspelho? remoto = null;
        if (online)
        {
            // Only a lost connection falls back to the local copy. Any other error from the ERP
            // propagates to the caller.
            try { remoto = await _sync.BuscarAsync(codOs.Resumo.CodOsErp, ct).ConfigureAwait(false); }
            catch (OrdemServicoSemConexaoException) { /* sem rede: segue com o que tá no caixa */ }
        }
        if (remoto is null)
        {
            // Offline, an order with no items mirrored yet cannot be imported.
            if (codOs.Itens.Count == 0) throw new InvalidOperationException(MsgNaoBaixada);
            return ComQuantidade(codOs);
        }
        // Download ok: guarda no espelho e entrega o detalhe atualizado.
        var codigo = await _repo.EspelharAsync(remoto, ct).ConfigureAwait(false);
        // The detail is read again using the code returned by the mirror write.
        var atualizado = await _repo.DetalharAsync(codigo, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(MsgNaoEncontrada);
        // The fresh download may show that the order was invoiced or cancelled in the meantime.
        Barrar(atualizado.Resumo.Status);
        return ComQuantidade(atualizado);
    }

    /// <summary>
    /// A zero or negative quantity rejects the whole order, and the first such item is named in the
    /// message.
    /// </summary>
    private static OrdemServicoDetalhe ComQuantidade(OrdemServicoDetalhe original)
    {
        foreach (var item in original.Itens)
            if (item.Qtd <= 0) throw new InvalidOperationException(MsgItemSemQuantidade(item.CodPlu));
        return original;
    }

    private static void Barrar(string? status)
    {
        var s = OrdemServicoRepositorio.StatusLido(status);
        if (s == "FATURADO") throw new InvalidOperationException(MsgFaturada);
        if (s == "CANCELADO") throw new InvalidOperationException(MsgCancelada);
    }
}

/// <summary>Resultado da busca: o que aparece na lista + o recado da tela quando o ERP não respondeu.</summary>
/// <param name="Ordens">Capas de OS pra tela.</param>
/// <param name="Aviso">Texto pra exibir, ou "" quando o ERP respondeu.</param>
public sealed record BuscaOrdensServico(IReadOnlyList<OrdemServicoResumo> Ordens, string Aviso);

/// <summary>O que o modal precisa pra carregar a OS escolhida.</summary>
/// <param name="Ordem">O detalhe da OS.</param>
/// <param name="Cliente">O cliente da OS lido do cadastro.</param>
/// <param name="Cadastros">Os produtos dos itens, pelo código.</param>
/// <param name="BloquearVendedor">Se o vendedor fica preso ao da OS.</param>
public sealed record OrdemServicoParaEditar(
    OrdemServicoDetalhe Ordem,
    ClienteFinanceiro Cliente,
    IReadOnlyDictionary<long, ProdutoParaVenda> Cadastros,
    bool BloquearVendedor);
