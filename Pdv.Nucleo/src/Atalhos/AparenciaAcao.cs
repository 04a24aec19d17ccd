namespace Pdv.Nucleo.Atalhos;

/// <summary>
/// Cor, icone e rotulo de cada acao do PDV, em um unico lugar. Funcao pura, sem janela.
/// </summary>
public static class AparenciaAcao
{
    /// <summary>Cor da acao como <c>#rrggbb</c>.</summary>
    public static string Cor(AcaoPdv acao) => acao switch
    {
        AcaoPdv.Vendas               => "#475569",   // ardósia: retornar
        AcaoPdv.FuncoesCaixa         => "#a16207",   // âmbar: caixa
        AcaoPdv.CancelarCupom        => "#b91c1c",   // vermelho: perigo
        AcaoPdv.Troca                => "#6d28d9",   // violeta
        AcaoPdv.PreVenda             => "#4338ca",   // índigo
        AcaoPdv.SalvarOrcamento      => "#1d4ed8",   // azul
        AcaoPdv.FinalizarPreVenda    => "#0369a1",   // azul-céu
        AcaoPdv.OrdemServico         => "#0e7490",   // ciano escuro
        AcaoPdv.Consignado           => "#0f766e",   // teal
        AcaoPdv.ClienteFidelidade    => "#be185d",   // rosa-escuro
        AcaoPdv.Finalizar            => "#15803d",   // verde: concluir
        AcaoPdv.ListaProdutosFavoritos => "#b45309", // dourado
        AcaoPdv.ListarProdutos       => "#334155",   // grafite
        AcaoPdv.SalvarVendaEmEspera  => "#78350f",   // marrom
        AcaoPdv.LimpaCampos          => "#52525b",   // cinza
        _                        => "#475569",
    };

    /// <summary>Icone geometrico da acao, como dados de caminho SVG.</summary>
    public static string Icone(AcaoPdv acao) => acao switch
    {
        AcaoPdv.Vendas               => "M5,3H19V21L16.5,19L14,21L12,19L10,21L7.5,19L5,21Z M8,8H16 M8,12H16 M8,16H13",
        AcaoPdv.FuncoesCaixa         => "M3,3H10V10H3Z M14,3H21V10H14Z M3,14H10V21H3Z M14,14H21V21H14Z",
        AcaoPdv.CancelarCupom        => "M6,6L18,18 M18,6L6,18",
        AcaoPdv.Troca                => "M3,9H17 M13,5L17,9L13,13 M21,15H7 M11,11L7,15L11,19",
        AcaoPdv.PreVenda             => "M12,3V15 M7,10L12,15L17,10 M4,20H20",
        AcaoPdv.SalvarOrcamento      => "M6,3H14L18,7V21H6Z M14,3V7H18 M9,12H15 M9,16H15",
        AcaoPdv.FinalizarPreVenda    => "M3,12a9,9 0 1,0 18,0a9,9 0 1,0 -18,0 M12,7V12.5L15.5,14.5",
        AcaoPdv.OrdemServico         => "M9,3H15V6H9Z M9,4.5H6V21H18V4.5H15 M8.5,13L11,15.5L15.5,10.5",
        AcaoPdv.Consignado           => "M12,3L21,7.5V16.5L12,21L3,16.5V7.5Z M3,7.5L12,12L21,7.5 M12,12V21",
        AcaoPdv.ClienteFidelidade    => "M12,20a8,8 0 1,0 0,-16a8,8 0 0,0 0,16 M9,10a1,1 0 1,0 0.1,0 M15,10a1,1 0 1,0 0.1,0 M8.5,14.5a5,5 0 0,0 7,0",
        AcaoPdv.Finalizar            => "M4,12.5L9.5,18L20,6",
        AcaoPdv.ListaProdutosFavoritos => "M12,3.5L14.6,9.2L20.5,9.9L16.1,14L17.3,20L12,17L6.7,20L7.9,14L3.5,9.9L9.4,9.2Z",
        AcaoPdv.ListarProdutos       => "M4,6H20 M4,12H20 M4,18H20",
        AcaoPdv.LimpaCampos          => "M6,15L11,10L18,17H11Z M11,10L15,6L21,12L18,17",
        AcaoPdv.SalvarVendaEmEspera  => "M4,5H20V19H4Z M4,12H9A3,3 0 0,0 15,12H20",
        _                        => "M12,7a5,5 0 1,0 0.01,0",
    };

    /// <summary>Rótulo curto da acao, na linguagem do PDV.</summary>
    public static string Rotulo(AcaoPdv acao) => acao switch
    {
        AcaoPdv.Vendas               => "Vendas",
        AcaoPdv.FuncoesCaixa         => "Funções Caixa",
        AcaoPdv.Finalizar            => "Finalizar",
        AcaoPdv.FinalizarPreVenda    => "Pré-Venda",
        AcaoPdv.SalvarOrcamento      => "Orçamento",
        AcaoPdv.OrdemServico         => "Ordem Serviço",
        AcaoPdv.Consignado           => "Consignado",
        AcaoPdv.SalvarVendaEmEspera  => "Espera",
        AcaoPdv.CancelarCupom        => "Cancelar Cupom",
        AcaoPdv.Troca                => "Troca",
        AcaoPdv.PreVenda             => "Importar",
        AcaoPdv.ListaProdutosFavoritos => "Produtos Favoritos",
        AcaoPdv.ListarProdutos       => "Tabela Produto",
        AcaoPdv.ClienteFidelidade    => "Informar Cliente",
        AcaoPdv.LimpaCampos          => "Limpar",
        AcaoPdv.CampoAnterior        => "Campo anterior",
        _                        => acao.ToString(),
    };
}
