/*
 * Every action a key press can resolve to on the PDV screens; Nenhuma is the default value 0 and
 * means the key has no action.
 */
namespace Pdv.Nucleo.Atalhos;

public enum AcaoPdv
{
    Nenhuma,
    Vendas,
    LimpaCampos,
    ClienteFidelidade,
    CampoAnterior,
    FuncoesCaixa,
    Finalizar,
    FinalizarPreVenda,
    SalvarOrcamento,
    OrdemServico,
    Consignado,
    SalvarVendaEmEspera,
    CancelarCupom,
    Troca,
    PreVenda,
    ListaProdutosFavoritos,
    ListarProdutos,
    PesquisarAgendamento,
    CadastrarAgendamento,
    DeletarVendaEmEspera,
    FinalizarVendaEmEspera,
}
