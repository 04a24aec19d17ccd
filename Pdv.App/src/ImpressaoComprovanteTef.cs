using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Marca;
using Pdv.Perifericos;
using Pdv.Tef;

namespace Pdv.App;

// Imprime os comprovantes TEF da venda, dos cancelamentos e do administrativo. A impressora e a 1 do equipamento
// (Impressora1, no config_maquina)
public static class ImpressaoComprovanteTef
{
    public const string TituloVenda = "COMPROVANTE TEF";
    public const string TituloCancelamento = "COMPROVANTE DE CANCELAMENTO TEF";
    public const string TituloAdministrativo = "COMPROVANTE TEF ADM";

    private static readonly string Tracejado = new('-', 46);

    // Os jobs da venda: primeiro os das vias do cliente, depois os das vias do estabelecimento
    public static IReadOnlyList<IReadOnlyList<LinhaCupom>> MontarJobs(IEnumerable<TransacaoTef> transacoes)
        => JobsDaVenda(transacoes).Select(j => j.Linhas).ToList();

    // Um job de impressao; Literal quando as linhas sao as de uma via do E-SiTef como ela veio
    internal readonly record struct Job(IReadOnlyList<LinhaCupom> Linhas, bool Literal);

    internal static List<Job> JobsDaVenda(IEnumerable<TransacaoTef> transacoes)
    {
        var lista = transacoes.ToList();
        var jobs = new List<Job>();
        // All customer copies come before all merchant copies, so the customer copies of every
        // transaction print before any merchant copy.
        jobs.AddRange(JobsDoLado(lista.Select(t => (t.Provedor, t.ViaCliente))));
        jobs.AddRange(JobsDoLado(lista.Select(t => (t.Provedor, t.ViaEstabelecimento))));
        return jobs;
    }

    // Das vias de um lado: as que nao sao do E-SiTef num job so, e cada via do E-SiTef num job literal proprio
    private static IEnumerable<Job> JobsDoLado(IEnumerable<(ProvedorTef Provedor, string Via)> vias)
    {
        var lista = vias.ToList();
        // Non-E-SiTef vias of one side are merged into a single job, so two such transactions give
        // one job with both vias separated by a blank line.
        var linhasJuntas = MontarJob(lista.Where(v => v.Provedor != ProvedorTef.SiTef).Select(v => v.Via));
        // A side with no printable non-E-SiTef via yields no job at all, rather than an empty job
        // with only the dashes.
        if (linhasJuntas.Count > 0) yield return new Job(linhasJuntas, false);
        foreach (var esitef in lista.Where(v => v.Provedor == ProvedorTef.SiTef))
        {
            var job = MontarViaLiteral(esitef.Via);
            if (job.Count > 0) yield return new Job(job, true);
        }
    }

    // As linhas de uma via literal, uma por linha da via (a quebra final nao gera linha vazia)
    public static IReadOnlyList<LinhaCupom> MontarViaLiteral(string via)
    {
        if (string.IsNullOrEmpty(via)) return [];
        // Only one trailing newline is dropped; "a\nb\n" gives two lines, "a\n\n" still gives "a"
        // and an empty line. Carriage returns are kept as they came.
        var larga = via.EndsWith('\n') ? via[..^1] : via;
        return larga.Split('\n').Select(linha => new LinhaCupom(linha, false, false, false)).ToList();
    }

    // O job impresso: um tracejado, as vias separadas por linha em branco, outro tracejado. As vias vazias nao
    // entram. O TrimEnd de cada linha mantem os espacos a esquerda
    public static IReadOnlyList<LinhaCupom> MontarJob(IEnumerable<string> vias)
    {
        // Whitespace-only vias are discarded before counting, so the blank separator only goes
        // between vias that actually print.
        var lista = vias.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        if (lista.Count == 0) return [];
        var linhas = new List<LinhaCupom> { new(Tracejado, false, false, false) };
        for (var i = 0; i < lista.Count; i++)
        {
            if (i > 0) linhas.Add(new LinhaCupom("", false, false, false)); // linha em branco entre as vias
            // Normalizing CRLF and lone CR to LF first keeps a CRLF via from producing a stray CR
            // in each line or an extra empty line.
            var via = lista[i].Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (var linha in via.Split('\n')) linhas.Add(new LinhaCupom(linha.TrimEnd(), false, false, false));
        }
        linhas.Add(new LinhaCupom(Tracejado, false, false, false));
        return linhas;
    }

    // Imprime os comprovantes da venda, um job de cada vez
    public static async Task ImprimirAsync(Avalonia.Controls.Window janela, FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa,
        IEnumerable<TransacaoTef> transacoes, Action<string> avisarErro)
    {
        // Jobs are awaited one at a time; a failure in one is reported through avisarErro and the
        // loop goes on to the next job.
        foreach (var job in JobsDaVenda(transacoes))
            await
ImprimirJobAsync(janela, fabrica, codEmpresa, codLoja, numCaixa, TituloVenda, job, avisarErro);
    }

    // Os comprovantes de cancelamento das transacoes canceladas
    public static async Task ImprimirCancelamentosAsync(Avalonia.Controls.Window janela, FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa,
        IEnumerable<TransacaoTef> canceladas, Action<string> avisarErro)
    {
        foreach (var job in JobsDosCancelamentos(canceladas))
            await
ImprimirJobAsync(janela, fabrica, codEmpresa, codLoja, numCaixa, TituloCancelamento, job, avisarErro);
    }

    internal static List<Job> JobsDosCancelamentos(IEnumerable<TransacaoTef> canceladas)
        => JobsDoLado(canceladas.Select(t => (t.Provedor, t.ComprovanteCancelamento))).ToList();

    // O comprovante de UMA transação do administrativo, as duas vias num job so
    public static IReadOnlyList<LinhaCupom> MontarJobAdministrativo(TransacaoTef transacao)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        return MontarJob([transacao.ViaCliente, transacao.ViaEstabelecimento]);
    }

    public static IReadOnlyList<IReadOnlyList<LinhaCupom>> MontarJobsAdministrativos(TransacaoTef transacao)
        => JobsDoAdministrativo(transacao).Select(j => j.Linhas).ToList();

    // Os jobs do comprovante administrativo: do E-SiTef, cada via num job literal; dos outros, as duas vias num job so
    internal static List<Job> JobsDoAdministrativo(TransacaoTef transacao)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        if (transacao.Provedor == ProvedorTef.SiTef)
            return JobsDoLado([(transacao.Provedor, transacao.ViaCliente), (transacao.Provedor, transacao.ViaEstabelecimento)]).ToList();
        var linhas = MontarJobAdministrativo(transacao);
        // If both vias are blank, the list stays empty and nothing is printed.
        return linhas.Count > 0 ? [new Job(linhas, false)] : [];
    }

    // O ato administrativo de uma transação como o operador o ve no caixa
    public static async Task ImprimirAdministrativoAsync(Avalonia.Controls.Window janela, FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa,
        TransacaoTef transacao, Action<string> avisarErro)
    {
        foreach (var job in JobsDoAdministrativo(transacao))
            await ImprimirJobAsync(janela, fabrica, codEmpresa, codLoja, numCaixa, TituloAdministrativo, job, avisarErro);
    }

    // Imprime agora a via de um ato em andamento. Retorna false quando a via nao saiu na impressora (preview fechado
    // sem imprimir ou erro), true quando saiu ou quando nao havia o que imprimir
    public static async Task<bool> ImprimirViaAgoraAsync(Avalonia.Controls.Window janela, FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa,
        string titulo, string via, Action<string> avisarErro)
    {
        var job = JobDaViaAgora(via);
        // An empty or null via counts as success, so the caller does not treat "nothing to print"
        // as a failed print.
        if (job.Linhas.Count == 0) return true;
        var impressa = false;
        // impressa only becomes true through the aoImprimir callback, which ImprimirJobAsync
        // invokes only after ComprovanteCaixa.Imprimir returns no error; a closed preview, missing
        // printer or exception all leave it false.
        await ImprimirJobAsync(janela, fabrica, codEmpresa, codLoja, numCaixa, TituloAdministrativo + " - " + titulo, job, avisarErro, () => impressa = true);
        return impressa;
    }

    internal static Job JobDaViaAgora(string via) => new(MontarViaLiteral(via), true);

    // Imprime um job na impressora 1, passando antes pelo preview quando flg_preview_cupom esta ligado
    private static async Task ImprimirJobAsync(Avalonia.Controls.Window janela, FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa, string titulo, Job job, Action<string> avisarErro, Action? aoImprimir = null)
    {
        var linhas = job.Linhas;
        try
        {
            // Parameters and machine config are read again for every job, so a change between jobs
            // applies to the next job.
            var parametros = await new ParametroRepositorio(fabrica, new IdentidadeTerminal(codEmpresa, codLoja, numCaixa)).ObterConfigPdvAsync();
            var maquina = new ConfigMaquinaRepositorio(fabrica).Ler();
            // O logo da loja nao entra nos jobs literais
            var logo = job.Literal ? null : LogoDaLoja.Caminho(codEmpresa, codLoja);

            // When the preview is enabled and the operator closes it without confirming, the job
            // is dropped silently: no error is reported and aoImprimir is not called.
            if (parametros.Flag("flg_preview_cupom", false) && !await Views.PreviewCupomWindow.MostrarAsync(janela, titulo, linhas, logo)) return;

            var impressora = maquina.Impressora1.Trim();
            if (impressora.Length == 0) { avisarErro(titulo + " não impresso: a impressora 1 não está configurada (Configurações, clique no caixa)."); return; }
            // The logo raster is requested at width 384; for literal jobs logo is null.
            var erro = ComprovanteCaixa.Imprimir(impressora, linhas, LogoEscPos.Raster(logo, 384));
            if (erro != null) { avisarErro("Não foi possível imprimir: " + titulo + "  ·  " + erro); return; }
            aoImprimir?.Invoke();
        }
        catch (Exception e) when (e is not OutOfMemoryException) { avisarErro("Não foi possível imprimir: " + titulo + "  ·  " + e.Message); }
    }
}
