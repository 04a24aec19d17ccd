using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Atalhos;

namespace Pdv.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Leva a ação da tecla (ou do botão) ao orquestrador que faz o trabalho. É async void: a falha de
    /// um atalho vira a mensagem da venda em vez de derrubar a tela.
    /// </summary>
    private async void Despachar(AcaoPdv acao)
    {
        AoDespachar?.Invoke(acao);
        // Em modo de configuração a tecla não altera a venda.
        if (_configuracaoEmUso || Venda is not { } venda) return;

        try
        {
            switch (acao)
            {
                case AcaoPdv.LimpaCampos:
                    venda.LimparCampos();
                    break;
                case AcaoPdv.CampoAnterior:
                    FocusManager?.TryMoveFocus(NavigationDirection.Previous);
                    break;
                case AcaoPdv.FuncoesCaixa:
                    if (AbrirFuncoesCaixa is not null) await AbrirFuncoesCaixa(this);
                    break;
                case AcaoPdv.Finalizar:
                    await venda.AbrirFinalizacaoAsync();
                    break;
                case AcaoPdv.FinalizarPreVenda:
                case AcaoPdv.PreVenda:
                    await venda.AbrirPreVendaAsync();
                    break;
                case AcaoPdv.SalvarOrcamento:
                    await venda.AbrirOrcamentoAsync();
                    break;
                case AcaoPdv.Consignado:
                    await venda.AbrirConsignadoAsync();
                    break;
                case AcaoPdv.OrdemServico:
                    await venda.AbrirOrdemServicoAsync();
                    break;
                case AcaoPdv.SalvarVendaEmEspera:
                    await venda.SalvarEmEsperaAsync();
                    break;
                case AcaoPdv.CancelarCupom:
                    await venda.CancelarCupomAsync();
                    break;
                case AcaoPdv.Troca:
                    await venda.AbrirTrocaAsync(this);
                    break;
                case AcaoPdv.Vendas:
                    await venda.AbrirVendasAsync(this);
                    break;
                case AcaoPdv.ListaProdutosFavoritos:
                    await venda.AbrirFavoritosAsync(this);
                    break;
                case AcaoPdv.ListarProdutos:
                    await venda.AbrirTabelaProdutosAsync(this);
                    break;
                case AcaoPdv.ClienteFidelidade:
                    await venda.AbrirClienteFidelidadeAsync(this);
                    break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (DataContext is VendaViewModel vm)
            {
                vm.MensagemEhErro = true;
                vm.Mensagem = "Não foi possível executar a ação: " + ex.Message;
            }
        }
    }

    /// <summary>A largura que a coluna do cabeçalho ocupa; a que ainda não foi medida é medida antes.</summary>
    private static double MedirSeNecessario(Control celula)
    {
        if (!celula.IsMeasureValid) celula.Measure(Size.Infinity);
        return LarguraOcupada(celula);
    }
}
