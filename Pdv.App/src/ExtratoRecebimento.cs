/*
 * Builds a customer's statement of receivable titles and either prints it or publishes it as a PDF
 * and sends the link over WhatsApp. The static helpers turn a grid of old or new titles into
 * statement lines and choose where the customer's address comes from. The two public async
 * operations both resolve the customer through ClienteAsync and stamp the statement data with the
 * current time. They report every outcome through the avisarErro/avisarSucesso callbacks instead
 * of throwing, except OutOfMemoryException. The company, store and register fixed at construction
 * scope every repository lookup.
 */
using Pdv.Dados.Conexao;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Repositorios;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Nucleo.Login;
using Pdv.Perifericos;
using System.IO;
using Pdv.Sync.Api;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Pdv.App;

/// <summary>O extrato dos títulos selecionados: imprimir e enviar pelo WhatsApp.</summary>
public sealed class ExtratoRecebimento
{
    /// <summary>Aviso único quando o recebimento de títulos antigos roda sem nenhum título disponível.</summary>
    public const string AvisoSemRegistro = "Nenhum registro encontrado para impressão";

    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    /// <summary>
    /// Register number: it joins the user's company and store in the terminal identity used to read
    /// the PDV config, and it is passed to the PDF upload.
    /// </summary>
    private readonly int _numCaixa;
    private readonly ImpressaoDeCupom _impressao;

    public ExtratoRecebimento(
        FabricaConexao fabrica,
        ClienteApi api,
        UsuarioLocal usuario,
        int numCaixa,
        ImpressaoDeCupom impressao)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _numCaixa = numCaixa;
        _impressao = impressao;
    }

    /// <summary>
    /// Os títulos do extrato a partir da grade de títulos antigos, que é a que traz o
    /// vencimento atualizado, o acréscimo, o desconto e o líquido. Sem nenhum título
    /// selecionado, manda os títulos da grade por inteiro.
    /// </summary>
    public static IReadOnlyList<TituloDoExtrato> DeGradeAntiga(
        IEnumerable<TituloRecebimentoAntigoItem> grade)
    {
        // The grid is materialized once so the filter and the fallback read the same snapshot.
        // With 3 items and 1 selected, only that one is returned; with none selected, all 3 are;
        // an empty grid gives an empty list.
        var itens = grade.ToList();
        var filtrados = itens.Where(t => t.Selecionado).ToList();
        return (filtrados.Count > 0 ? filtrados : itens)
            .Select(t => new TituloDoExtrato(
                t.Dados.CodTitulo,
                t.Dados.DtaEntrada,
                t.Dados.DesTitulo,
                t.Dados.DtaVencimento,
                t.Dados.ValParcela,
                t.Acrescimo,
                t.Desconto,
                t.Liquido,
                t.Dados.DiasAtraso))
            .ToList();
    }

    /// <summary>
    /// Os títulos do extrato a partir da grade de títulos novos. O financeiro novo
    /// não traz descrição, então ela vai vazia.
    /// </summary>
    public static IReadOnlyList<TituloDoExtrato> DeGradeNova(
        IEnumerable<TituloRecebimentoItem> grade)
    {
        // Same selection rule as the old grid. Id stands in for the title code, the issue date for
        // the entry date, ValRestante for the installment value and Saldo for the net.
        var itens = grade.ToList();
        var filtrados = itens.Where(t => t.Selecionado).ToList();
        return (filtrados.Count > 0 ? filtrados : itens)
            .Select(t => new TituloDoExtrato(
                t.Dados.Id,
                t.Dados.DtaEmissao,
                null,
                t.Dados.DtaVencimento,
                t.Dados.ValRestante,
                t.Acrescimo,
                t.Desconto,
                t.Saldo,
                t.Dados.DiasAtraso))
            .ToList();
    }

    /// <summary>
    /// Quem imprime o extrato. O endereço vem inteiro pela PessoaPdv do cliente, quando
    /// ela existe; sem ela, fica o que a CliFinanceiro trouxe. O número do imóvel, que
    /// o extrato imprime e que a CliFinanceiro não tem, fica em branco nesse caso.
    /// </summary>
    public static ClienteDoExtrato MontarCliente(PessoaCompleta? pessoa, ClienteFinanceiro cliente)
    {
        // The financial customer is required even when a full person record exists, so a null here
        // throws before the person is looked at.
        ArgumentNullException.ThrowIfNull(cliente);
        // With a person record, every field comes from it, including the street number. Without
        // one, the number is "" and the city and UF come from Cidade and Uf.
        return pessoa != null
            ? new ClienteDoExtrato(
                pessoa.Nome, pessoa.Cpf, pessoa.Endereco, pessoa.NumeroEndereco,
                pessoa.Complemento, pessoa.Bairro, pessoa.Cep, pessoa.CidadeNome,
                pessoa.CidadeUf, pessoa.Telefone, pessoa.Celular)
            : new ClienteDoExtrato(
                cliente.Nome, cliente.Cpf, cliente.Endereco, "", cliente.Complemento,
                cliente.Bairro, cliente.Cep, cliente.Cidade, cliente.Uf,
                cliente.Telefone, cliente.Celular);
    }

    /// <summary>
    /// Imprime o extrato dos títulos, no modo não fiscal, com o cabeçalho da loja.
    /// Quem chamou confere que há títulos selecionados antes.
    /// </summary>
    public async Task ImprimirAsync(
        Window janela,
        ClienteFinanceiro cliente,
        IReadOnlyList<TituloDoExtrato> titulos,
        bool financeiroNovo,
        Action<string> avisarErro)
    {
        try
        {
            // The configuration is read on each call, under the terminal identity built from the
            // logged-in user plus this register.
            var config = await new ParametroRepositorio(
                    _fabrica,
                    new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa))
                .ObterConfigPdvAsync();
            // The flag defaults to false. When it is set, the user must confirm, and declining
            // returns without any warning.
            bool selecionarImpressora = config.Flag("flg_selecionar_impressora", false);

            if (selecionarImpressora
                && !await ConfirmacaoWindow.PerguntarAsync(janela, "IMPRESSÃO",
                    "Você deseja imprimir o extrato?"))
            {
                return;
            }

            ClienteDoExtrato doExtrato = await ClienteAsync(cliente);
            var dados = new DadosExtrato(doExtrato, titulos, financeiroNovo, DateTime.Now);

            // The state registration is only handed to the sheet layout; the roll builder does not
            // receive it.
            string ie = await new LojaRepositorio(_fabrica)
                .InscricaoEstadualAsync(_usuario.CodEmpresa, _usuario.CodLoja);

            // Two builders are supplied: one for the receipt roll and one for the sheet format at
            // 300f. The confirmation choice was already made above from the flag, and
            // pularPergunta: true is passed alongside it.
            await _impressao.ImprimirAsync(
                janela, "RECEBIMENTO", "EXTRATO FINANCEIRO", avisarErro,
                (loja, comCabecalhoTexto) => Task.FromResult(
                    ExtratoFinanceiro.MontarBobina(dados, loja, comCabecalhoTexto)),
                (loja, formato, caminhoLogo) =>
                    ExtratoFinanceiro.MontarFolha(dados, loja, ie, formato, caminhoLogo, 300f),
                pularPergunta: true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure in config, lookup or printing ends up here as a single message, and
            // nothing is rethrown.
            avisarErro("Não foi possível imprimir o extrato. " + ex.Message);
        }
    }

    /// <summary>
    /// Publica o PDF do extrato no ERP e manda o link pelo WhatsApp, pela API quando
    /// a máquina está configurada para isso, ou pelo navegador.
    /// </summary>
    public async Task EnviarWhatsAppAsync(
        Window janela,
        ClienteFinanceiro cliente,
        IReadOnlyList<TituloDoExtrato> titulos,
        bool financeiroNovo,
        Action<string> avisarErro,
        Action<string> avisarSucesso)
    {
        // The path is declared outside the try so finally can delete the temp file. It stays null
        // when the method exits before the path is built, so nothing is deleted in that case.
        string? caminhoPdf = null;
        try
        {
            ClienteDoExtrato doExtrato = await ClienteAsync(cliente);
            // The dialog is prefilled with the customer's normalized cell number. Null means the
            // user cancelled, and the method returns silently. The typed value is normalized
            // again, and if it is empty after that, it is rejected.
            string? celular = await ConfirmaWhatsAppWindow.PedirAsync(
                janela, ServicoCompartilhamento.NormalizarCelular(doExtrato.Celular));
            if (celular == null) return;
            celular = ServicoCompartilhamento.NormalizarCelular(celular);
            if (celular.Length == 0)
            {
                avisarErro("Numero de telefone celular incorreto!");
                return;
            }

            // Sem conexão com o ERP não há link para enviar.
            if (string.IsNullOrWhiteSpace(_api.Token) || !await _api.SondarAsync(DateTime.Now))
            {
                avisarErro(
                    "SEM CONEXÃO: o extrato precisa ser publicado no ERP para gerar o link; tente novamente com internet.");
                return;
            }

            CabecalhoLoja loja = await CabecalhoDaLojaAsync();
            var dados = new DadosExtrato(doExtrato, titulos, financeiroNovo, DateTime.Now);

            // A GUID in "N" format (32 hex digits) gives each send its own file name inside a temp
            // subfolder.
            caminhoPdf = Path.Combine(Path.GetTempPath(), "IxbemexPdv",
                Guid.NewGuid().ToString("N") + ".pdf");
            // A non-nullable copy of the path is what the lambda and the upload capture.
            string caminhoTemp = caminhoPdf;
            // PDF rendering runs off the UI thread. A non-null result is an error message, and it
            // is shown as is.
            string? erroPdf = await Task.Run(
                () => ExtratoFinanceiro.SalvarPdfWhatsApp(caminhoTemp, dados, loja,
                    1000000L));
            if (erroPdf != null)
            {
                avisarErro(erroPdf);
                return;
            }

            var servico = new ServicoCompartilhamento(_api);
            string? link = await servico.UploadCupomAsync(_numCaixa, caminhoTemp);
            // A null link means the upload failed. The file still exists at this point because the
            // delete happens in finally, so its size can be logged with the title count and the
            // service's last error.
            if (link == null)
            {
                LogCarga.Gravar(new[]
                {
                    $"Extrato WhatsApp: upload do PDF falhou ({titulos.Count} titulo(s), " +
                    $"{new FileInfo(caminhoTemp).Length} bytes). {servico.UltimoErro}",
                }, "Recebimento");
                avisarErro("Não foi possível publicar o extrato no ERP. " + servico.UltimoErro);
                return;
            }

            string saudacao = ServicoCompartilhamento.Saudacao(doExtrato.Nome);
            // The trade name is used when it is non-blank after trimming, otherwise the corporate
            // name.
            string fantasia = loja.Fantasia.Trim().Length > 0
                ? loja.Fantasia.Trim()
                : loja.RazaoSocial.Trim();

            bool viaApi = (await new ConfigMaquinaRepositorio(_fabrica).LerAsync()).WhatsAppPelaApi;
            if (viaApi)
            {
                // The WhatsApp client is disposed at the end of this block. When it is not
                // configured, the method logs and falls through to the browser path below.
                using var whats = new ServicoWhatsAppIxbemex(ConfiguracaoWhatsApp());
                if (whats.Configurado)
                {
                    bool enviado = await servico.EnviarExtratoPelaApiAsync(
                        whats, _usuario.CodEmpresa, _usuario.CodLoja, celular,
                        saudacao, fantasia, link);
                    if (enviado) avisarSucesso("Extrato financeiro enviado com sucesso!");
                    else avisarErro("Não foi possível enviar pela API de WhatsApp. " + servico.UltimoErro);
                    return;
                }
                LogCarga.Gravar(new[]
                    { "Envio marcado para a API, mas falta WhatsAppIxbemex:ApiKey no appsettings.Local.json; extrato aberto no navegador." },
                    "WhatsApp");
            }

            // UseShellExecute lets the WhatsApp link open in the system's default handler.
            Process.Start(new ProcessStartInfo(ServicoCompartilhamento.LinkWhatsApp(
                celular, ServicoCompartilhamento.MensagemExtratoNavegador(saudacao, fantasia, link)))
            { UseShellExecute = true });
            // viaApi can only still be true here when the API was requested but not configured.
            // That case is reported as an error even though the browser did open.
            if (viaApi)
                avisarErro("A API de WhatsApp não está configurada nesta máquina; o extrato foi aberto no WhatsApp do navegador.");
            else
                avisarSucesso("Extrato aberto no WhatsApp do navegador.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            avisarErro("Não foi possível enviar o extrato pelo WhatsApp. " + ex.Message);
        }
        finally
        {
            if (caminhoPdf != null)
            {
                // The delete is best effort: failures are swallowed so cleanup cannot replace the
                // result already reported.
                try { File.Delete(caminhoPdf); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
            }
        }
    }

    private async Task<ClienteDoExtrato> ClienteAsync(ClienteFinanceiro cliente)
    {
        // The person is looked up by CodPessoa within the user's company and store. A null result
        // makes MontarCliente fall back to the financial record.
        PessoaCompleta? pessoa = await new ClienteRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja)
            .BuscarPessoaCompletaAsync(cliente.CodPessoa);
        return MontarCliente(pessoa, cliente);
    }

    private async Task<CabecalhoLoja> CabecalhoDaLojaAsync()
    {
        CabecalhoLojaLinha? linha = await new LojaRepositorio(_fabrica)
            .BuscarCabecalhoAsync(_usuario.CodEmpresa, _usuario.CodLoja);
        // A missing store row yields an all-empty header, so the PDF is still built and the sender
        // name resolves to "".
        return linha == null
            ? new CabecalhoLoja("", "", "", "", "", "", "", "", "", "", "", "")
            : new CabecalhoLoja(linha.RazaoSocial, linha.Cnpj, linha.Endereco,
                linha.Numero, linha.Complemento, linha.Bairro, linha.Cep, linha.Cidade,
                linha.Uf, linha.Fantasia, linha.Telefone, linha.Celular);
    }

    private static WhatsAppIxbemexConfig ConfiguracaoWhatsApp()
    {
        // Any failure loading the configuration returns a default config object. The Configurado
        // check in EnviarWhatsAppAsync then decides between the API and the browser.
        try { return ConfiguracaoPdv.CarregarProcurandoAcima().WhatsAppIxbemex; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return new WhatsAppIxbemexConfig(); }
    }
}
