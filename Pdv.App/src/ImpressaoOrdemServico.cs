using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos;

namespace Pdv.App;

/// <summary>
/// Ponte única entre a Ordem de Serviço e o que sai no papel. Ela lê a OS salva, monta o que a
/// máquina de imprimir precisa e é deste ponto que o botão de imprimir e o botão de WhatsApp tiram
/// o que cada um faz. Um único lugar significa que o PDF/imagem que se manda no WhatsApp é a mesma
/// folha que se imprime.
/// </summary>
public static class ImpressaoOrdemServico
{
    /// <summary>A rotina de impressão da ordem de serviço.</summary>
    public const string Rotina = "ORDEM SERVICO";

    /// <summary>O nome do que é impresso.</summary>
    public const string Titulo = "Ordem de Serviço";

    /// <summary>Quando a OS já está salva e o erro é de imprimir ou enviar de novo, e não de salvar.</summary>
    public const string FalhaJaSalva = "A ordem de serviço já foi salva. ";

    /// <summary>
    /// The business type that always gets the A7 workshop layout, whatever equipment that type is
    /// set to.
    /// </summary>
    public const int RamoOficina = 2;

    /// <summary>Legenda junto do PDF no WhatsApp.</summary>
    public const string LegendaWhatsApp = "Ordem de Serviço";

    /// <summary>
    /// Shown after a successful send through the API.
    /// </summary>
    public const string AvisoWhatsAppEnviado = "Comprovante de OS enviado com sucesso!";

    /// <summary>
    /// The text says the order stays saved, so a failed send does not suggest saving it again.
    /// </summary>
    public const string ApiWhatsAppNaoConfigurada =
        "A API de WhatsApp não está configurada. A ordem de serviço está salva e pode ser enviada novamente.";

    /// <summary>
    /// Em qual folha a ordem de serviço cabe. O ramo oficina tem leiaute próprio; os demais ramos
    /// seguem o equipamento do ramo.
    /// </summary>
    public static LeiauteOrdemServico Leiaute(int ramo) =>
        ramo == RamoOficina
            ? LeiauteOrdemServico.Oficina
            : (LeiauteOrdemServico)OrdemServicoRepositorio.EquipamentoDoRamo(ramo);

    /// <summary>Monta os dados da OS para a folha. Serve ao cabeçalho, ao texto do PDF e à impressão.</summary>
    public static DadosCupomOrdemServico Dados(
        OrdemServicoDetalhe os,
        PessoaCompleta? cliente,
        int ramo,
        string inscricaoEstadual,
        DateTime emissao,
        VeiculoOficina? veiculo = null)
    {
        // The customer, vehicle and state registration are not checked; only the order itself is
        // required.
        ArgumentNullException.ThrowIfNull(os);

        OrdemServicoResumo r = os.Resumo;
        // Display name, address and both phone numbers are passed through as stored, with no
        // trimming.
        EnderecoClienteCupom? endereco = cliente is null
            ? null
            : new EnderecoClienteCupom(
                cliente.Fantasia, cliente.Endereco, cliente.NumeroEndereco, cliente.Complemento,
                cliente.Bairro, cliente.Cep, cliente.CidadeNome, cliente.CidadeUf,
                cliente.Telefone, cliente.Celular);

        // The items are copied into an array in the order the order detail lists them, so the
        // sheet shows lines in the same order as the saved order.
        ItemCupomOrdemServico[] itens = [.. os.Itens.Select(i => new ItemCupomOrdemServico(
            i.CodInterno, i.CodEan, i.Descricao, i.Problema, i.Solucao, i.Qtd,
            i.ValUnitarioBruto, i.Total, i.NomeResponsavel,
            i.DescontoItemDaLinha, i.ValDescontoRateio, i.ValAcrescimoRateio, i.ValUnitario, i.EhServico))];

        VeiculoCupomOrdemServico? v = veiculo is null
            ? null
            : new VeiculoCupomOrdemServico(veiculo.Placa, veiculo.Marca, veiculo.Modelo, veiculo.Cor);

        // Customer name and CPF come from the order's own summary; the registered customer's
        // values are used only when the summary holds blanks or whitespace, and an empty string
        // goes out when there is no customer either.
        return new DadosCupomOrdemServico(
            Leiaute(ramo),
            r.NumeroExibicao, r.DescricaoStatus, r.DataInicio, r.DataTermino,
            r.NomeCliente.Trim().Length > 0 ? r.NomeCliente : cliente?.Nome ?? "",
            r.CpfCliente.Trim().Length > 0 ? r.CpfCliente : cliente?.Cpf ?? "",
            endereco,
            r.NomeVendedor, r.NomeResponsavel, r.Aparelho, r.Marca, r.Modelo, r.Serie, r.Senha,
            r.Acessorios, r.Defeito, itens,
            os.Itens.Sum(i => i.DescontoItemDaLinha + i.ValDescontoRateio),
            os.Itens.Sum(i => i.ValAcrescimoRateio),
            os.Itens.Sum(i => i.Total),
            r.Observacao,
            r.TextoTermoGarantia,
            inscricaoEstadual,
            emissao,
            v,
            r.Km);
    }

    /// <summary>
    /// Lê a OS salva no banco local e devolve o que o papel precisa, de modo que o que se imprime é
    /// o que ficou gravado.
    /// </summary>
    public static async Task<DadosCupomOrdemServico?> LerAsync(FabricaConexao fabrica, UsuarioLocal usuario,
        int ramo, long codOs, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fabrica);
        ArgumentNullException.ThrowIfNull(usuario);

        var repo = new OrdemServicoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, usuario.Id);
        // A missing order is an error rather than a null result, because this is only called after
        // the order has been saved; the message says it is the local database that lacks it.
        OrdemServicoDetalhe os = await repo.DetalharAsync(codOs, ct)
                                 ?? throw new InvalidOperationException("A ordem de serviço salva não foi encontrada no banco local.");

        // A customer code of zero or less means the order has no registered customer; the address
        // block then stays null and the name and CPF fall back to the order summary.
        PessoaCompleta? cliente = os.Resumo.CodCliente > 0
            ? await new ClienteRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja)
                .BuscarPessoaCompletaAsync(os.Resumo.CodCliente, ct)
            : null;

        string inscricaoEstadual = await new LojaRepositorio(fabrica)
            .InscricaoEstadualAsync(usuario.CodEmpresa, usuario.CodLoja, ct);

        // The vehicle is read only for the workshop layout and only when the order points to one
        // (CodVeiculo > 0); every other layout gets null, so the sheet carries no vehicle block.
        VeiculoOficina? veiculo = Leiaute(ramo) == LeiauteOrdemServico.Oficina && os.Resumo.CodVeiculo > 0
            ? await new VeiculoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja)
                .PorIdAsync(os.Resumo.CodVeiculo, ct)
            : null;

        // The emission time is the moment of reading, not the order's start or end date, so a
        // reprint carries the new time.
        return Dados(os, cliente, ramo, inscricaoEstadual, DateTime.Now, veiculo);
    }

    /// <summary>Manda a máquina de imprimir para a folha da OS.</summary>
    public static Task ImprimirAsync(
        ImpressaoDeCupom impressao,
        Avalonia.Controls.Window? dona,
        DadosCupomOrdemServico dados,
        Action<string>? avisarErro)
    {
        ArgumentNullException.ThrowIfNull(impressao);
        ArgumentNullException.ThrowIfNull(dados);

        // The sheet format passed here is the one PaginasDoPdf also uses, which keeps the shared
        // PDF and the printed page on the same layout.
        return impressao.ImprimirAsync(dona, Rotina, Titulo, avisarErro,
            montarAsync: (loja, comCabecalho) => Task.FromResult(
                CupomOrdemServico.Montar(dados, loja, comCabecalho)),
            montarFolha: (loja, formato, logo) => CupomOrdemServico.MontarFolha(dados, loja, formato, logo, 300f),
            false,
            false,
            false,
            null,
            CupomOrdemServico.Folha(dados.Leiaute));
    }

    /// <summary>A mensagem para a navegação (wa.me), com o link do comprovante.</summary>
    public static string MensagemNavegador(string saudacao, string fantasia, string link) =>
        saudacao + " Segue o comprovante da Ordem de Serviço gerado pela empresa: *" + fantasia + "* - " + link;

    /// <summary>A mesma saudação e o mesmo nome da empresa que vão na navegação, para o envio pela API.</summary>
    public static string MensagemApi(string saudacao, string fantasia) =>
        saudacao + "\r\nSegue o comprovante de Ordem de Serviço gerado pela empresa: *" + fantasia + "*";

    /// <summary>
    /// As folhas para o PDF/imagem que se manda no WhatsApp — a mesma que o papel recebe.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> PaginasDoPdf(DadosCupomOrdemServico dados,
        CabecalhoLoja? loja, string? caminhoLogo) =>
        dados is null
            ? throw new ArgumentNullException(nameof(dados))
            : CupomOrdemServico.MontarFolha(dados, loja, CupomOrdemServico.Folha(dados.Leiaute), caminhoLogo, 300f);
}
