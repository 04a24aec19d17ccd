using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

// O código da entrada, a inclusão da linha e a célula da grade em edição.
public partial class OrdemServicoWindow
{
    /// <summary>
    /// Busca o código digitado ou lido (Enter, Tab com texto ou saída do campo). <paramref name="avancar"/> leva o
    /// foco à quantidade depois de achar o produto. Um código já preparado na entrada não é buscado de novo, para
    /// não desfazer a quantidade digitada desde então.
    /// </summary>
    private async Task ProcessarCodigoAsync(bool avancar)
    {
        var codigo = (CampoCodigo.Text ?? "").Trim();
        if (_processandoCodigo || _modalAberto || BuscarCodigo is null || Vm?.PodeEditar != true || codigo.Length == 0)
            return;
        _processandoCodigo = true;
        try
        {
            var preparado = Vm.ProdutoEntrada?.Produto is { } p && (codigo == p.CodEan.Trim() || codigo == p.CodInterno.Trim());
            if (!preparado && !await BuscarCodigo(codigo))
            {
                // O Enter do leitor não fecha o aviso: só o OK.
                await MostrarErroAsync(!avancar);
                FocarCodigo();
                return;
            }
            if (avancar) FocarSelecionando(CampoQtd);
        }
        finally
        {
            _processandoCodigo = false;
        }
    }

    /// <summary>
    /// Inclui a linha da entrada. Incluída, o foco volta ao código, ou à descrição do produto quando a máquina
    /// pede o foco no item; recusada, o erro aparece e o foco vai ao campo dele.
    /// </summary>
    private async Task IncluirEntradaAsync(bool bipe)
    {
        if (_incluindoEntrada || Vm?.PodeEditar != true || Incluir is null)
            return;
        _incluindoEntrada = true;
        try
        {
            if (await Incluir())
            {
                _produtoPreparado = null;
                if (FocoNoItemDepoisDeIncluir) FocarSelecionando(CampoProduto);
                else FocarCodigo();
            }
            else
            {
                await MostrarErroAsync(!bipe);
                FocarErroEntrada();
            }
        }
        finally
        {
            _incluindoEntrada = false;
        }
    }

    /// <summary>A célula da grade com o foco: o controle e a posição dele em <see cref="CelulasDaLinha"/>.</summary>
    private (Control Controle, int Indice)? ControleDaCelulaFocada()
    {
        var foco = ListaItens.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => c.IsKeyboardFocusWithin && c.DataContext is ItemOrcamentoTela
                && CelulasDaLinha.Any(c.Classes.Contains));
        return foco is null ? null : (foco, Array.FindIndex(CelulasDaLinha, foco.Classes.Contains));
    }

    /// <summary>A linha e a célula em edição, para devolver o foco a ela depois de uma ação.</summary>
    private (ItemOrcamentoTela, int)? CelulaFocada() =>
        ControleDaCelulaFocada() is ({ DataContext: ItemOrcamentoTela item }, var indice) ? (item, indice) : null;

    /// <summary>
    /// Aplica o que foi digitado na célula em edição e ainda não confirmado. Falso quando a linha recusou o valor.
    /// </summary>
    private async Task<bool> AplicarCelulaAsync()
    {
        switch (ControleDaCelulaFocada()?.Controle)
        {
            case TextBox { DataContext: ItemOrcamentoTela item } campo
                when campo.Classes.FirstOrDefault(CelulasDeTexto.Contains) is { } celula:
                if (campo.Text == TextoDaCelula(item, celula)) return true;
                await EditarCampo(campo, celula);
                return Vm?.TemErro != true;
            case AutoCompleteBox responsavel:
                return ConfirmarResponsavelDaCelula(responsavel);
            default:
                return true;
        }
    }

    /// <summary>
    /// A célula de responsável de uma linha ainda sem responsável abre a lista inteira de funcionários ao receber o
    /// foco, se a ordem pode ser editada. A linha que já tem o seu não reabre a lista ao voltar o foco depois da escolha.
    /// </summary>
    private void AbrirAutomaticoQuandoEditavel(AutoCompleteBox campo)
    {
        if (Vm?.PodeEditar != true || _sincronizandoCelula || _cancelandoCombos || campo.IsDropDownOpen
            || campo.DataContext is not ItemOrcamentoTela { CodResponsavel: <= 0 })
            return;
        _listarTodosNaCelula = campo;
        campo.IsDropDownOpen = true;
    }

    private sealed partial class EstadoCelulaResponsavel
    {
        private readonly AutoCompleteBox campo;
        private readonly OrdemServicoWindow janela;
        private ItemOrcamentoTela? ligada;

        internal EstadoCelulaResponsavel(AutoCompleteBox campo, OrdemServicoWindow janela)
        {
            this.campo = campo;
            this.janela = janela;
        }

        // O responsável da linha mudou por fora da célula (pelo detalhe do item): a célula mostra o novo.
        private void AoMudarItemLigado(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(ItemOrcamentoTela.CodResponsavel) or nameof(ItemOrcamentoTela.NomeResponsavel))
                janela.SincronizarResponsavel(campo, ligada);
        }
    }
}
