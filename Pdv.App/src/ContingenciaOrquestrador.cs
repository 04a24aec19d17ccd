/*
 * Connects the contingency NFC-e window to local data and to the server. The window gets a loader
 * callback that lists notes through ContingenciaNfce, and its events are wired to a
 * retransmission, a per-note correction or discard flow, and a catalog refresh. When the window
 * closes, pending data is sent in the background. The correction flow reads the items from the
 * stored XML, can refresh the product catalog first, and checks NCM, CFOP, CEST and EAN formats
 * before writing the items back to the same file. Failures in sending, saving, discarding and
 * catalog lookup are shown as messages through the view models instead of propagating.
 */
using Avalonia.Controls;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Fiscal;
using Pdv.Sync.Api;
using Pdv.Sync.Carga;

namespace Pdv.App;

/// <summary>
/// Liga a janela de contingência à máquina. A janela cuida só da tela; quem sabe ler o XML
/// guardado, tirar o fiscal e mandar de novo para a SEFAZ é o backend.
/// </summary>
public sealed class ContingenciaOrquestrador
{
    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly Pdv.Nucleo.Login.UsuarioLocal _usuario;
    private readonly int _numCaixa;

    public ContingenciaOrquestrador(
        FabricaConexao fabrica,
        ClienteApi api, Pdv.Nucleo.Login.UsuarioLocal usuario, int numCaixa)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _numCaixa = numCaixa;
    }

    /// <summary>
    /// Builds a new ContingenciaNfce on every access, scoped to the user's company and store and to
    /// this register number, so no instance is kept between calls.
    /// </summary>
    private ContingenciaNfce Contingencia => new(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa);

    /// <summary>Uma janela aberta por vez: não faz sentido duas janelas mexendo na mesma fila.</summary>
    private bool _janelaAberta;

    /// <summary>Abre a janela como caixa de diálogo modal e espera ela fechar.</summary>
    public async Task AbrirAsync(Window dono)
    {
        // A second call while the window is open returns at once without showing anything. The
        // flag is cleared in finally, so an exception while loading or showing the dialog does not
        // block later openings.
        if (_janelaAberta) return;
        _janelaAberta = true;
        try
        {
            var vm = new ContingenciaViewModel();
            var janela = new ContingenciaWindow { DataContext = vm };

            // The window calls this loader whenever it reloads, so every reload queries the
            // contingency list again and wraps each note in a grid row.
            janela.Buscador = async () =>
            {
                List<ContingenciaGradeItem> itens = [];
                itens.AddRange((await Contingencia.ListarAsync()).Select(n => new ContingenciaGradeItem(n)));
                return itens;
            };
            janela.PediuEnviar += () => EnviarAsync(vm, janela);
            janela.PediuCorrigir += item => CorrigirAsync(janela, vm, item);

            // Rows are loaded before the modal is shown, so the dialog opens already filled.
            await janela.RecarregarAsync();
            await DialogoModal.MostrarAsync(janela, dono);

            // Ao fechar a janela, tenta mandar as pendentes sem esperar.
            _ = EnviarPendentesAsync();
        }
        finally
        {
            _janelaAberta = false;
        }
    }

    private async Task EnviarAsync(ContingenciaViewModel vm, ContingenciaWindow janela)
    {
        // Ocupado stops a second send from starting while one is still running. It is reset in
        // finally, so an exception does not leave the window stuck as busy.
        if (vm.Ocupado) return;
        vm.Ocupado = true;
        vm.AvisarSucesso("Enviando para a SEFAZ…");

        try
        {
            var resultado = await new RetransmissorContingencia(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, null)
                .RetransmitirAsync();

            // The list is reloaded before the outcome is reported, so the statuses on screen match
            // the message.
            await janela.RecarregarAsync();

            // "Nothing to send" is reported only when the result is empty, has no messages and has
            // no notes missing their XML.
            if (resultado.Vazio && resultado.Recados.Count == 0 && resultado.SemXml == 0)
            {
                vm.AvisarSucesso("Nenhuma NFC-e para enviar.");
                return;
            }

            // For example, Regularizadas = 2 and SemXml = 1 produce "2 NFC-e autorizadas." and the
            // missing-XML sentence, joined by two spaces. That text is shown as an error because
            // SemXml is above zero.
            List<string> partes = [];
            if (resultado.Regularizadas > 0)
                partes.Add(resultado.Regularizadas == 1 ? "1 NFC-e autorizada." : $"{resultado.Regularizadas} NFC-e autorizadas.");
            if (resultado.SemXml > 0)
                partes.Add(resultado.SemXml == 1
                    ? "1 NFC-e está sem o XML nesta máquina — regularize no caixa que a emitiu."
                    : $"{resultado.SemXml} NFC-e estão sem o XML nesta máquina — regularize no caixa que as emitiu.");
            if (resultado.SefazIndisponivel) partes.Add("A SEFAZ segue sem responder — tente de novo daqui a pouco.");
            // At most the first three retransmission messages are appended, to keep the notice
            // short.
            partes.AddRange(resultado.Recados.Take(3));

            // Any rejection, indeterminate result, unavailable SEFAZ or missing XML turns the
            // whole notice into an error, even if some notes were authorized.
            bool problema = resultado.Rejeitadas > 0 || resultado.Indeterminadas > 0
                            || resultado.SefazIndisponivel || resultado.SemXml > 0;
            var texto = string.Join("  ", partes);
            if (problema) vm.AvisarErro(texto);
            else vm.AvisarSucesso(texto);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro("Falha ao enviar: " + ex.Message);
        }
        finally
        {
            vm.Ocupado = false;
        }
    }

    private async Task CorrigirAsync(ContingenciaWindow dona, ContingenciaViewModel vmLista, ContingenciaGradeItem linha)
    {
        var nota = linha.Nota;

        // Without the XML the note cannot be edited or resent from here, so the only action
        // offered is to discard it after confirmation.
        if (!nota.TemXml)
        {
            vmLista.AvisarErro($"O XML da NFC-e {nota.NumNfce} não está nesta máquina.");
            if (!await ConfirmacaoWindow.PerguntarAsync(dona, "SEM O XML",
                    $"A NFC-e nº {nota.NumNfce} não tem o XML neste computador, então não dá "
                    + "para corrigir nem reenviar por aqui.\n\n"
                    + "Se ela foi emitida em OUTRO CAIXA, regularize naquele caixa — responda NÃO.\n\n"
                    + "Se o arquivo se perdeu de vez, responda SIM para marcar a venda como não fiscal "
                    + "e tirá-la desta lista.",
                    "M12 3 3 20h18L12 3Z M12 9v5 M12 17h.01"))
            {
                // Answering no leaves the note in the list untouched.
                return;
            }

            try
            {
                // The note is identified by both its sale code and its access key. The list
                // reloads only if the discard succeeds.
                await Contingencia.DescartarAsync(nota.CodVenda, nota.Chave);
                vmLista.AvisarSucesso($"NFC-e {nota.NumNfce} descartada: a venda ficou como não fiscal.");
                await dona.RecarregarAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                vmLista.AvisarErro("Não foi possível descartar: " + ex.Message);
            }

            return;
        }

        // The header shows the number, the date and the total formatted as pt-BR currency. The key
        // is split into groups of four for reading.
        var vm = new CorrecaoNfceViewModel
        {
            Identificacao = $"NFC-e nº {nota.NumNfce}  ·  {nota.DtaVenda:dd/MM/yyyy HH:mm}  ·  "
                            + nota.Total.ToString("C2", new System.Globalization.CultureInfo("pt-BR")),
            Chave = EmGrupos(nota.Chave),
        };

        try
        {
            // Items come from the stored XML file. If reading fails, the correction window is
            // never opened.
            foreach (var item in await ContingenciaNfce.LerItensAsync(nota.Arquivo))
                vm.Itens.Add(new ItemCorrecaoViewModel(item));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vmLista.AvisarErro("Não foi possível ler o XML: " + ex.Message);
            return;
        }

        var janela = new CorrigirNfceWindow { DataContext = vm };
        janela.PediuAtualizarPeloCadastro += () => AtualizarPeloCadastroAsync(vm);
        janela.PediuSalvar += () => SalvarAsync(vm, janela, vmLista, nota);
        janela.PediuPrazoExpirado += () => PrazoExpiradoAsync(janela, vmLista, nota);

        await DialogoModal.MostrarAsync(janela, dona);
        // The list reloads after the correction window closes, whether the note was saved,
        // discarded or the window was just closed.
        await dona.RecarregarAsync();
    }

    /// <summary>
    /// Busca no cadastro o NCM/CFOP/CEST/EAN/unidade de cada item e preenche a tela. Se houver
    /// conexão com o servidor, puxa o cadastro de produtos antes; o que não for encontrado
    /// fica como estava.
    /// </summary>
    private async Task AtualizarPeloCadastroAsync(CorrecaoNfceViewModel vm)
    {
        try
        {
            vm.AvisarSucesso("Atualizando o cadastro de produtos…");
            try
            {
                // The catalog is pulled from the server only when a token is set and the probe
                // answers. Any failure there is ignored, so the lookup below uses the catalog
                // already on this machine.
                if (!string.IsNullOrWhiteSpace(_api.Token) && await _api.SondarAsync(DateTime.Now))
                    await new ServicoCarga(_api, _fabrica, _numCaixa, _usuario.CodEmpresa, _usuario.CodLoja).CargaProdutoAsync(true);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Sem rede ou cadastro vazio: olha o que já está nesta máquina.
            }

            // Aplicar first carries the values edited on screen into the items, so the lookup
            // starts from them. Reler then shows the values the lookup changed.
            foreach (var item in vm.Itens) item.Aplicar();
            var itens = vm.Itens.Select(i => i.Item).ToList();
            int encontrados = await Contingencia.AtualizarPeloCadastroAsync(itens);
            foreach (var item in vm.Itens) item.Reler();

            // For example, 3 found out of 5 items reports "3 de 5", and the two missing items keep
            // their current values.
            vm.AvisarSucesso(encontrados == vm.Itens.Count
                ? "Dados do cadastro aplicados. Confira e salve com F3."
                : $"{encontrados} de {vm.Itens.Count} itens encontrados no cadastro. "
                  + "Os demais ficaram como estavam.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro("Falha ao buscar o cadastro: " + ex.Message);
        }
    }

    private async Task SalvarAsync(CorrecaoNfceViewModel vm, CorrigirNfceWindow janela, ContingenciaViewModel vmLista, NfceContingente nota)
    {
        // Required fields are checked before formats. Only the first offending item is reported,
        // and nothing is saved until every check passes.
        var semCampo = vm.Itens.FirstOrDefault(i =>
            i.Ncm.Trim().Length == 0 || i.Cfop.Trim().Length == 0 || i.XProd.Trim().Length == 0 || i.UCom.Trim().Length == 0);
        if (semCampo is not null)
        {
            vm.AvisarErro("Item " + semCampo.Numero + ": descrição, NCM, CFOP e unidade são obrigatórios.");
            return;
        }

        var ncmInvalido = vm.Itens.FirstOrDefault(i => !SoDigitos(i.Ncm, 8));
        if (ncmInvalido is not null)
        {
            vm.AvisarErro("Item " + ncmInvalido.Numero + ": o NCM tem que ter 8 dígitos.");
            return;
        }

        var cfopInvalido = vm.Itens.FirstOrDefault(i => !SoDigitos(i.Cfop, 4));
        if (cfopInvalido is not null)
        {
            vm.AvisarErro("Item " + cfopInvalido.Numero + ": o CFOP tem que ter 4 dígitos.");
            return;
        }

        // CEST is optional: a blank value passes, while any other value must be exactly 7 digits.
        var cestInvalido = vm.Itens.FirstOrDefault(i => i.Cest.Trim().Length > 0 && !SoDigitos(i.Cest, 7));
        if (cestInvalido is not null)
        {
            vm.AvisarErro("Item " + cestInvalido.Numero + ": o CEST tem que ter 7 dígitos (ou ficar em branco).");
            return;
        }

        var eanInvalido = vm.Itens.FirstOrDefault(i => !EanValido(i.CEan));
        if (eanInvalido is not null)
        {
            vm.AvisarErro("Item " + eanInvalido.Numero + ": o EAN tem que ter 8, 12, 13 ou 14 dígitos. Deixe em branco se o produto não tem código de barras.");
            return;
        }

        try
        {
            // Screen values are applied to the items before they are written back to the note's
            // own XML file. The success message says the note was signed again.
            foreach (var item in vm.Itens)
                item.Aplicar();
            await Contingencia.SalvarItensAsync(nota.Arquivo, vm.Itens.Select(i => i.Item).ToList());
            vmLista.AvisarSucesso($"NFC-e {nota.NumNfce} corrigida e assinada de novo. "
                                  + "Use ENVIAR PENDENTES (F3) para tentar autorizar.");
            // The window closes only after a successful save. On failure it stays open with the
            // error so the user can retry.
            janela.Close();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vm.AvisarErro("Não foi possível salvar: " + ex.Message);
        }
    }

    private async Task PrazoExpiradoAsync(CorrigirNfceWindow janela, ContingenciaViewModel vmLista, NfceContingente nota)
    {
        // Discarding here follows a confirmation that the sale becomes non-fiscal and that its
        // number will have to be voided at SEFAZ.
        if (!await ConfirmacaoWindow.PerguntarAsync(janela, "PRAZO EXPIRADO",
                $"Desistir da NFC-e nº {nota.NumNfce}?\n\n"
                + "A venda passa a valer como NÃO FISCAL e sai desta lista. "
                + $"O número {nota.NumNfce} fica sem uso e terá que ser inutilizado na SEFAZ pela contabilidade.",
                "M12 3 3 20h18L12 3Z M12 9v5 M12 17h.01"))
        {
            return;
        }

        try
        {
            await Contingencia.DescartarAsync(nota.CodVenda, nota.Chave);
            vmLista.AvisarSucesso($"NFC-e {nota.NumNfce} descartada: a venda ficou como não fiscal.");
            janela.Close();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vmLista.AvisarErro("Não foi possível descartar: " + ex.Message);
        }
    }

    /// <summary>
    /// Ao sair da janela, se houver conexão com o servidor, manda o que ficou pendente.
    /// </summary>
    private async Task EnviarPendentesAsync()
    {
        try
        {
            // Returns silently when there is no token or the server does not answer the probe.
            if (string.IsNullOrWhiteSpace(_api.Token)) return;
            if (!await _api.SondarAsync(DateTime.Now)) return;

            await new ServicoEnvioPendentes(_api, _fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _usuario.Id, null, null, null)
                .EnviarAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Sem rede ou sem chave configurada: o que falhou volta na próxima varredura.
        }
    }

    /// <summary>
    /// The value is trimmed first, so " 12345678 " passes for length 8. char.IsAsciiDigit rejects
    /// digits outside ASCII 0-9.
    /// </summary>
    private static bool SoDigitos(string valor, int tamanho)
    {
        valor = valor.Trim();
        return valor.Length == tamanho && valor.All(char.IsAsciiDigit);
    }

    /// <summary>Em branco, "SEM GTIN" ou um EAN de 8, 12, 13 ou 14 dígitos.</summary>
    private static bool EanValido(string ean)
    {
        ean = ean.Trim();
        // A blank value and "SEM GTIN" in any letter case are accepted before the digit check.
        if (ean.Length == 0 || ean.Equals("SEM GTIN", StringComparison.OrdinalIgnoreCase)) return true;
        return ean.All(char.IsAsciiDigit) && ean.Length is 8 or 12 or 13 or 14;
    }

    /// <summary>A chave de 44 dígitos em grupos de 4 — do jeito que o caixa a lê no papel.</summary>
    private static string EmGrupos(string chave)
    {
        chave = chave.Trim();
        // A key that is not 44 characters after trimming is returned trimmed but not grouped.
        if (chave.Length != 44) return chave;
        // Eleven groups of four characters cover all 44, joined by single spaces, so the result is
        // 54 characters long.
        return string.Join(' ', Enumerable.Range(0, 11).Select(i => chave.Substring(i * 4, 4)));
    }
}
