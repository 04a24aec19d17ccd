using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Perifericos;

namespace Pdv.App;

public sealed class ImpressaoDeCupom
{
    private readonly FabricaConexao _fabrica;
    private readonly UsuarioLocal _usuario;
    private readonly int _numCaixa;

    /// <summary>
    /// Menor largura imprimível (mm) que a impressora precisa ter para receber o DANFE da NF-e em A4.
    /// </summary>
    internal const float LarguraMinimaDanfeNfeMm = 180f;

    /// <summary>
    /// The NF-e DANFE always prints exactly one copy, whatever copies are set for VENDA.
    /// </summary>
    private const int ViasDanfeNfe = 1;

    private const string TituloDanfeNfe = "DANFE NF-e";

    internal const string MensagemSemImpressoraDeFolha =
        "Nenhuma impressora de folha (A4) configurada para o DANFE. A NF-e está autorizada: salve o DANFE em PDF pela visualização ou reimprima pela tela Vendas.";

    public ImpressaoDeCupom(FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _usuario = usuario ?? throw new ArgumentNullException(nameof(usuario));
        _numCaixa = numCaixa;
    }

    /// <summary>
    /// Imprime cupom que não é de venda (cancelamento, sangria, suprimento, abertura...).
    /// </summary>
    public async Task ImprimirExtraAsync(Window dona, string tituloPreview, Action<string> avisarErro,
        Func<CabecalhoLoja, bool, IReadOnlyList<LinhaCupom>> montar)
    {
        try
        {
            var repo = new ParametroRepositorio(_fabrica, new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa));
            var configPdv = await repo.ObterConfigPdvAsync(default);

            var maquina = new ConfigMaquinaRepositorio(_fabrica).Ler();

            var cabLoja = await new LojaRepositorio(_fabrica).BuscarCabecalhoAsync(_usuario.CodEmpresa, _usuario.CodLoja);
            // A missing store record falls back to an all-empty header, so printing still goes
            // ahead.
            var loja = cabLoja is null ? new CabecalhoLoja("", "", "", "", "", "", "", "", "", "", "", "")
                : new CabecalhoLoja(cabLoja.RazaoSocial, cabLoja.Cnpj, cabLoja.Endereco, cabLoja.Numero, cabLoja.Complemento,
                    cabLoja.Bairro, cabLoja.Cep, cabLoja.Cidade, cabLoja.Uf, cabLoja.Fantasia, cabLoja.Telefone, cabLoja.Celular);

            // Logo e cabeçalho são da loja a que o caixa está vinculado; não de cada rotina,
            // para que todos os cupons do mesmo caixa saiam com a mesma identidade.
            string caminhoLogo = Pdv.Nucleo.Marca.LogoDaLoja.Caminho(_usuario.CodEmpresa, _usuario.CodLoja);
            var cabecalho = ComprovanteCaixa.Cabecalho(loja);
            // 384 is the dot width of the thermal raster.
            byte[]? cabecalhoRaster = LogoEscPos.CabecalhoRaster(caminhoLogo, cabecalho, 384);

            // The builder is told whether it must write the store header as text, which happens
            // when there is no raster logo header.
            var linhas = montar(loja, cabecalhoRaster is null);

            if (configPdv.Flag("flg_preview_cupom", false))
            {
                if (!await PreviewCupomWindow.MostrarAsync(dona, tituloPreview, linhas, caminhoLogo,
                        cabecalhoRaster is null ? null : cabecalho, null, null)) return;
            }

            // Non-sale coupons print one copy on every active printer, ignoring per-routine copies
            // and formats.
            foreach (var impressora in maquina.ImpressorasAtivas)
            {
                var erro = ComprovanteCaixa.Imprimir(impressora, linhas, cabecalhoRaster);
                if (erro is not null) { avisarErro($"Não foi possível imprimir: {tituloPreview}  ·  {erro}"); break; }
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            avisarErro($"Não foi possível imprimir: {tituloPreview}  ·  {e.Message}");
        }
    }

    /// <summary>
    /// Imprime o cupom não-fiscal (comprovante) de <paramref name="rotina"/>.
    /// Usado por cancelamento, desconto, sangria, suprimento e fechamento.
    /// Respeita as mesmas regras da venda: flags de impressão, preview e número de vias
    /// por rotina (configurado na aba Cupons de Configurações).
    /// </summary>
    // `garantirUmaVia` faz o cupom sair ao menos uma vez mesmo que as cópias da rotina estejam zeradas.
    // `montarFolha` desenha as páginas próprias da rotina quando o formato é folha.
    public async Task ImprimirAsync(
        Window dona, string rotina, string tituloPreview,
        Action<string> avisarErro,
        Func<CabecalhoLoja, bool, Task<IReadOnlyList<LinhaCupom>>> montarAsync,
        Func<CabecalhoLoja, FormatoImpressao, string?, IReadOnlyList<PaginaImpressa>>? montarFolha = null,
        bool forcarPreview = false, bool garantirUmaVia = false, bool pularPergunta = false, string? pergunta = null,
        FormatoImpressao? folhaDaRotina = null)
    {
        try
        {
            var repo = new ParametroRepositorio(_fabrica, new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa));

            var configPdv = await repo.ObterConfigPdvAsync();
            var parametros = await repo.ObterParametrosAsync();
            // FECHAMENTO is blocked by the general parameters, not by the PDV config, and even a
            // forced preview does not get past it.
            if (rotina == "FECHAMENTO" && parametros.Flag("flg_bloqueia_impressao_fechamento", false))
                return;

            var maquina = new ConfigMaquinaRepositorio(_fabrica).Ler();
            var vias = maquina.ViasDaRotina(rotina);
            // Math.Max keeps the forced copy even when the routine is set to zero copies. Without
            // garantirUmaVia, zero copies leaves the method unless a preview is forced.
            if (garantirUmaVia) vias = Math.Max(1, vias);

            // Returning here, before the question and before the database reads, means a routine
            // set to zero copies causes no prompt and no work.
            if (vias == 0 && !forcarPreview) return;

            var cancelar = !forcarPreview
                && !pularPergunta
                && configPdv.Flag("flg_selecionar_impressora", false)
                && !await ConfirmacaoWindow.PerguntarAsync(dona, "IMPRESSÃO", pergunta ?? rotina switch
                {
                    "VENDA" or "PRE VENDA" => "Você deseja imprimir o cupom?",
                    "CONSIGNADO" => "Você deseja imprimir o Consignado?",
                    "ORDEM SERVICO" => "Você deseja imprimir a Ordem de Serviço?",
                    _ => $"Você deseja imprimir o comprovante de {rotina.ToLowerInvariant()}?",
                });
            if (cancelar) return;

            var cabLoja = await new LojaRepositorio(_fabrica).BuscarCabecalhoAsync(_usuario.CodEmpresa, _usuario.CodLoja);
            var loja = cabLoja is null ? new CabecalhoLoja("", "", "", "", "", "", "", "", "", "", "", "")
                : new CabecalhoLoja(cabLoja.RazaoSocial, cabLoja.Cnpj, cabLoja.Endereco, cabLoja.Numero, cabLoja.Complemento,
                    cabLoja.Bairro, cabLoja.Cep, cabLoja.Cidade, cabLoja.Uf, cabLoja.Fantasia, cabLoja.Telefone, cabLoja.Celular);

            // Logo e cabeçalho são da loja a que o caixa está vinculado; não de cada rotina,
            // para que todos os cupons do mesmo caixa saiam com a mesma identidade.
            string caminhoLogo = Pdv.Nucleo.Marca.LogoDaLoja.Caminho(_usuario.CodEmpresa, _usuario.CodLoja);
            var cabecalho = ComprovanteCaixa.Cabecalho(loja);
            byte[]? cabecalhoRaster = LogoEscPos.CabecalhoRaster(caminhoLogo, cabecalho, 384);

            var formato = FormatoEfetivo(maquina.FormatoDaRotina(rotina), folhaDaRotina);
            var emFolha = formato != FormatoImpressao.Bobina;

            // Monta as linhas antes do preview, para que o preview mostre o mesmo que o papel recebe.
            var linhas = await montarAsync(loja, !emFolha && cabecalhoRaster is null);

            if (emFolha)
            {
                await ImprimirEmFolhaAsync(
                    dona, maquina, configPdv, rotina, vias, tituloPreview, avisarErro,
                    () => montarFolha is not null
                        ? montarFolha(loja, formato, caminhoLogo)
                        : [DocumentosA4.Gerencial(tituloPreview, linhas, loja, formato, caminhoLogo, 300f, _usuario.Email)],
                    meiaFolha: formato == FormatoImpressao.A4MeiaFolha,
                    nomeArquivo: NomeDeArquivo(rotina, tituloPreview), forcarPreview: forcarPreview);
                return;
            }

            if (forcarPreview || configPdv.Flag("flg_preview_cupom", false))
            {
                if (!await PreviewCupomWindow.MostrarAsync(dona, tituloPreview, linhas, caminhoLogo,
                        cabecalhoRaster is null ? null : cabecalho,
                        null, NomeDeArquivo(rotina, tituloPreview))) return;
            }

            // A forced preview can get here with zero copies. It shows the coupon but prints
            // nothing.
            if (vias == 0) return;

            // The check uses the active printers, but the loop prints to the routine's printers.
            // An empty routine list prints nothing and shows no warning.
            if (maquina.ImpressorasAtivas.Count == 0)
            {
                avisarErro("Nenhuma impressora configurada. Configure em Configurações (clique no caixa).");
                return;
            }

            foreach (var impressora in maquina.ImpressorasDaRotina(rotina))
                for (var copia = 0; copia < vias; copia++)
                {
                    var erro = ComprovanteCaixa.Imprimir(impressora, linhas, cabecalhoRaster);
                    if (erro is not null)
                    {
                        avisarErro($"Não foi possível imprimir o comprovante de {NomeNaFrase(rotina)}!  ·  {erro}");
                        // This break leaves only the copy loop for that printer, so the next
                        // printer is still tried.
                        break;
                    }
                }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            avisarErro($"Não foi possível imprimir o comprovante de {NomeNaFrase(rotina)}!  ·  {e.Message}");
        }
    }

    /// <summary>
    /// Imprime em folha: preview opcional, depois cada impressora recebe as vias montadas de novo.
    /// </summary>
    private static async Task ImprimirEmFolhaAsync(
        Window dona, ConfigMaquina maquina, ParametrosPdv configPdv, string rotina, int vias, string titulo,
        Action<string> avisarErro, Func<IReadOnlyList<PaginaImpressa>> montarPaginas, bool meiaFolha, string nomeArquivo,
        bool forcarPreview = false, IReadOnlyList<string>? impressoras = null)
    {
        if (forcarPreview || configPdv.Flag("flg_preview_cupom", false))
        {
            if (!await PreviewCupomWindow.MostrarFolhaAsync(dona, titulo,
                    () => ParaOPapel(montarPaginas, meiaFolha, Math.Max(1, vias)), nomeArquivo)) return;
        }

        if (vias == 0) return;

        impressoras ??= maquina.ImpressorasDaRotina(rotina);
        if (impressoras.Count == 0)
        {
            avisarErro("Nenhuma impressora configurada. Configure em Configurações (clique no caixa).");
            return;
        }

        foreach (var impressora in impressoras)
        {
            // Pages are built anew for every printer because each pass disposes its pages in the
            // finally block. Sharing one list would hand disposed pages to the next printer.
            var paginas = ParaOPapel(montarPaginas, meiaFolha, vias);
            try
            {
                var erro = await Task.Run(() => SaidaDeImpressao.Imprimir(impressora, paginas, titulo));
                if (erro is not null)
                {
                    avisarErro($"Não foi possível imprimir em {impressora}: {erro}");
                    // The first printer that fails stops the whole run, and the remaining printers
                    // are not tried.
                    return;
                }
            }
            finally
            {
                foreach (var pagina in paginas) pagina.Dispose();
            }
        }
    }

    /// <summary>
    /// Monta as vias; em meia folha elas são empilhadas duas a duas na mesma folha.
    /// </summary>
    private static IReadOnlyList<PaginaImpressa> ParaOPapel(Func<IReadOnlyList<PaginaImpressa>> montarPaginas, bool meiaFolha, int vias)
    {
        var paginas = new List<PaginaImpressa>();
        // Each copy calls montarPaginas again, so the caller's builder must return new pages on
        // every call. Three copies of a two-page document give six pages before stacking.
        for (var via = 0; via < vias; via++)
            paginas.AddRange(montarPaginas());

        if (!meiaFolha) return paginas;

        try
        {
            // In half-sheet mode the separate pages are always disposed here, so only the composed
            // sheets that Empilhar returns reach the caller.
            return FolhaComposta.Empilhar(paginas, 300f);
        }
        finally
        {
            foreach (var pagina in paginas) pagina.Dispose();
        }
    }

    /// <summary>
    /// Vale o formato pedido pela tela quando a rotina está gravada em folha; com a rotina
    /// gravada em outro formato, sai na térmica. Sem pedido, vale o formato gravado.
    /// </summary>
    public static FormatoImpressao FormatoEfetivo(int gravado, FormatoImpressao? folhaDaRotina)
    {
        // The saved int is cast to the enum without being validated.
        var formato = (FormatoImpressao)gravado;
        if (folhaDaRotina is not { } informado) return formato;

        // Only a sheet (A4MeiaFolha or A4) as the saved format lets the format the screen asks for
        // take effect. Any other saved value, including Bobina, prints on the thermal printer when
        // the screen asks for a format.
        return formato is FormatoImpressao.A4MeiaFolha or FormatoImpressao.A4 ? informado : FormatoImpressao.Bobina;
    }

    private static string NomeNaFrase(string rotina) =>
        rotina.Trim().Equals("ORDEM SERVICO", StringComparison.OrdinalIgnoreCase) ? "ordem de serviço" : rotina.ToLowerInvariant();

    // O nome sugerido no "Salvar PDF": a venda sai como "Cupom", as demais rotinas com o título.
    private static string NomeDeArquivo(string rotina, string titulo) =>
        rotina.Trim().Equals("VENDA", StringComparison.OrdinalIgnoreCase) ? "Cupom" : titulo;

    /// <summary>
    /// Imprime o DANFE NFC-e no formato configurado da rotina VENDA — térmica pelo caminho do
    /// comprovante ou folha A4/A5 pelo caminho do relatório.
    /// </summary>
    public async Task ImprimirDanfeAsync(Window dona, Action<string> avisarErro, Func<CabecalhoLoja, DadosDanfe> montar,
        bool forcarPreview = false, bool garantirUmaVia = false)
    {
        try
        {
            var repo = new ParametroRepositorio(_fabrica, new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa));
            var configPdv = await repo.ObterConfigPdvAsync();

            var maquina = new ConfigMaquinaRepositorio(_fabrica).Ler();
            var vias = maquina.ViasDaRotina("VENDA");
            if (garantirUmaVia) vias = Math.Max(1, vias);

            if (vias == 0 && !forcarPreview) return;

            if (!forcarPreview && configPdv.Flag("flg_selecionar_impressora", false) && !await ConfirmacaoWindow.PerguntarAsync(dona, "IMPRESSÃO", "Você deseja imprimir o cupom?")) return;

            var cabLoja = await new LojaRepositorio(_fabrica).BuscarCabecalhoAsync(_usuario.CodEmpresa, _usuario.CodLoja);
            var loja = cabLoja is null ? new CabecalhoLoja("", "", "", "", "", "", "", "", "", "", "", "")
                : new CabecalhoLoja(cabLoja.RazaoSocial, cabLoja.Cnpj, cabLoja.Endereco, cabLoja.Numero, cabLoja.Complemento,
                    cabLoja.Bairro, cabLoja.Cep, cabLoja.Cidade, cabLoja.Uf, cabLoja.Fantasia, cabLoja.Telefone, cabLoja.Celular);

            DadosDanfe dados = montar(loja);

            string caminhoLogo = Pdv.Nucleo.Marca.LogoDaLoja.Caminho(_usuario.CodEmpresa, _usuario.CodLoja);

            var formato = (FormatoImpressao)maquina.FormatoDaRotina("VENDA");
            if (formato != FormatoImpressao.Bobina)
            {
                // O QR é desenhado de novo a cada montagem das páginas e liberado em seguida.
                await ImprimirEmFolhaAsync(
                    dona, maquina, configPdv, "VENDA", vias, "DANFE NFC-e", avisarErro,
                    () =>
                    {
                        // The QR bitmap lives only during this build. This holds because the
                        // builder runs once per copy and per preview, as ImprimirEmFolhaAsync
                        // relies on.
                        using var qr = QrEscPos.Desenhar(dados.QrCode, 600);
                        return DanfeA4.Montar(dados, formato, caminhoLogo, 300f, qr);
                    },
                    meiaFolha: formato == FormatoImpressao.A4MeiaFolha,
                    nomeArquivo: "NFCe",
                    forcarPreview: forcarPreview);
                return;
            }

            var cabecalho = ComprovanteCaixa.CabecalhoComIe(loja, dados.InscricaoEstadual);
            byte[]? cabecalhoRaster = LogoEscPos.CabecalhoRaster(caminhoLogo, cabecalho, 384);

            if (forcarPreview || configPdv.Flag("flg_preview_cupom", false))
            {
                var temLogoNaTermica = cabecalhoRaster is null;
                if (!await PreviewCupomWindow.MostrarAsync(dona, "DANFE NFC-e", DanfeNfce.MontarPreview(dados, temLogoNaTermica), caminhoLogo, temLogoNaTermica ? null : cabecalho,
                        Pdv.Perifericos.QrEscPos.Png(dados.QrCode, 300), "NFCe")) return;
            }

            if (maquina.ImpressorasAtivas.Count == 0)
            {
                avisarErro("Nenhuma impressora configurada. Configure em Configurações (clique no caixa).");
                return;
            }

            var paginas = DanfeNfce.GerarBytes(dados, cabecalhoRaster);

            foreach (var impressora in maquina.ImpressorasDaRotina("VENDA"))
                for (var copia = 0; copia < vias; copia++)
                {
                    var erro = ImpressoraRaw.Enviar(impressora, paginas, "DANFE NFC-e");
                    if (erro is not null) { avisarErro($"Não foi possível imprimir o DANFE!  ·  {erro}"); break; }
                }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            avisarErro($"Não foi possível imprimir o DANFE!  ·  {e.Message}");
        }
    }

    /// <summary>
    /// Imprime o DANFE da NF-e (modelo 55) em folha A4 inteira e em uma única via, a partir do
    /// <c>nfeProc</c> gravado. A impressora é escolhida pela largura imprimível; sem nenhuma
    /// que sirva, o DANFE só é mostrado para ser salvo. A venda já está autorizada quando chega
    /// aqui: qualquer falha de impressão é avisada mas nunca desfaz nada.
    /// </summary>
    public async Task ImprimirDanfeNfeAsync(Window dona, Action<string> avisarErro, string? nfeProc,
        bool cancelada = false, bool forcarPreview = false)
    {
        DadosDanfeNfe doXml;
        try
        {
            // The XML is parsed before any configuration is read. An ArgumentException means the
            // nfeProc was refused, and it gets its own message telling the user the NF-e is still
            // authorised.
            doXml = DanfeNfeDoXml.Montar(nfeProc, null, cancelada);
        }
        catch (ArgumentException e)
        {
            avisarErro(MensagemDanfeNfeRecusado(e));
            return;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            avisarErro($"Não foi possível imprimir o DANFE da NF-e!  ·  {e.Message}");
            return;
        }

        try
        {
            var repo = new ParametroRepositorio(_fabrica, new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa));
            var configPdv = await repo.ObterConfigPdvAsync();
            var maquina = new ConfigMaquinaRepositorio(_fabrica).Ler();

            // Documento fiscal: as vias da máquina não valem aqui.
            if (!forcarPreview && configPdv.Flag("flg_selecionar_impressora", false) && !await ConfirmacaoWindow.PerguntarAsync(dona, "IMPRESSÃO", "Você deseja imprimir o DANFE?")) return;

            var empresa = _usuario.CodEmpresa;
            var codLoja = _usuario.CodLoja;

            var lojas = new LojaRepositorio(_fabrica);
            var cab = await lojas.BuscarCabecalhoAsync(empresa, codLoja);
            var email = await lojas.EmailAsync(empresa, codLoja);
            var contato = new ContatoEmitenteDanfe(cab?.Telefone ?? "", cab?.Celular ?? "", email);
            // The contact is filled in from the store data with a non-destructive copy. A missing
            // header turns into empty phone fields.
            var dados = doXml with { Contato = contato };

            var caminhoLogo = Pdv.Nucleo.Marca.LogoDaLoja.Caminho(empresa, codLoja);
            var nomeArquivo = $"DANFE NFe {dados.NNf}";
            Func<IReadOnlyList<PaginaImpressa>> montarPaginas = () => DanfeNfeA4.Montar(dados, caminhoLogo, 300f);

            // A consulta da largura imprimível pode demorar no driver; roda fora da thread da UI.
            IReadOnlyList<string> impressoras;
            // Outside Windows the width is not checked, and the first VENDA printer is used as is.
            if (OperatingSystem.IsWindows())
                impressoras = await Task.Run(() => ImpressoraDoDanfeNfe(
                    maquina, Pdv.Perifericos.ImpressoraPagina.LarguraImprimivelMm));
            else
                impressoras = maquina.ImpressorasDaRotina("VENDA").Take(1).ToList();

            // With no printer wide enough, the DANFE is always shown, whatever the preview flag
            // says, so it can still be saved as PDF.
            if (impressoras.Count == 0)
            {
                var visto = await PreviewCupomWindow.MostrarFolhaAsync(dona, TituloDanfeNfe,
                    montarPaginas, nomeArquivo);
                // The warning is shown when the preview was confirmed, or when no preview would
                // normally be expected. If the user closed a preview they asked for, no warning is
                // shown.
                if (visto || !(forcarPreview || configPdv.Flag("flg_preview_cupom", false)))
                    avisarErro(MensagemSemImpressoraDeFolha);
                return;
            }

            await ImprimirEmFolhaAsync(dona, maquina, configPdv, "VENDA", ViasDanfeNfe, TituloDanfeNfe,
                avisarErro, montarPaginas, meiaFolha: false, nomeArquivo: nomeArquivo,
                forcarPreview: forcarPreview, impressoras: impressoras);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            avisarErro($"Não foi possível imprimir o DANFE da NF-e!  ·  {e.Message}");
        }
    }

    /// <summary>
    /// Primeira impressora configurada em que o DANFE da NF-e cabe (largura imprimível de pelo
    /// menos <see cref="LarguraMinimaDanfeNfeMm"/>); vazio quando nenhuma cabe.
    /// <para>
    /// Cada largura é exigida separadamente, na ordem da configuração: primeiro as impressoras
    /// da rotina VENDA, depois as ativas.
    /// </para>
    /// </summary>
    internal static IReadOnlyList<string> ImpressoraDoDanfeNfe(
        ConfigMaquina maquina, Func<string, float?> larguraImprimivelMm)
    {
        ArgumentNullException.ThrowIfNull(maquina);
        ArgumentNullException.ThrowIfNull(larguraImprimivelMm);

        // The VENDA printers are tried before the other active ones. Names are trimmed, blanks are
        // skipped and duplicates are removed ignoring case, so a printer listed in both groups is
        // queried only once. The search stops at the first one that fits, so the result has at
        // most one entry.
        foreach (var impressora in maquina.ImpressorasDaRotina("VENDA").Concat(maquina.ImpressorasAtivas)
                     .Select(nome => nome.Trim()).Where(nome => nome.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A null width means the width could not be read, and that printer is skipped rather
            // than assumed wide enough. For example, a printer reporting 72 mm is skipped and one
            // reporting 203 mm is returned, since the limit is 180 mm.
            if (larguraImprimivelMm(impressora) is { } largura && largura >= LarguraMinimaDanfeNfeMm)
                return [impressora];
        }

        return [];
    }

    /// <summary>
    /// O motivo recusado sai sem o trecho com o nome do parâmetro que a exceção acrescenta.
    /// </summary>
    internal static string MensagemDanfeNfeRecusado(ArgumentException e)
    {
        ArgumentNullException.ThrowIfNull(e);

        var motivo = e.Message;
        var nomeDoParametro = e.ParamName;
        if (nomeDoParametro is { Length: > 0 })
        {
            // An ArgumentException built with an empty message and the same parameter name yields
            // exactly the suffix the runtime appends to Message. Stripping it by Ordinal EndsWith
            // works in any UI culture, because both strings come from the same runtime resources.
            var tail = new ArgumentException(string.Empty, nomeDoParametro).Message;
            if (motivo.EndsWith(tail, StringComparison.Ordinal))
                motivo = motivo[..^tail.Length];
        }

        // Trailing periods are dropped so the sentence below can add its own period without
        // doubling it, e.g. "chave inválida." becomes "chave inválida".
        motivo = motivo.Trim().TrimEnd('.');

        return $"Não foi possível montar o DANFE: {motivo}. A NF-e está autorizada; reimprima pela tela Vendas.";
    }
}
