/*
 * Turns a key press and the current screen state into a PDV action. Resolver picks a table by
 * screen context, and each table returns Nenhuma for keys it does not bind. Only the sale context
 * reads anything beyond the key itself: the grid focus flag and the business line. With Ctrl held,
 * the only combination bound anywhere is Ctrl+F on the sale screen.
 */
namespace Pdv.Nucleo.Atalhos;

public static class MapaAtalhos
{
    /// <summary>
    /// Compared for exact equality with EstadoTela.RamoAtividade; only this value swaps the F5 and
    /// F7 actions.
    /// </summary>
    public const int RamoVestuario = 5;

    /// <summary>
    /// Any context value outside the three named ones falls to Nenhuma, for example
    /// (ContextoTela)2, since VendasEmEspera is explicitly 3.
    /// </summary>
    public static AcaoPdv Resolver(TeclaPdv tecla, EstadoTela estado) =>
        estado.Contexto switch
        {
            ContextoTela.Venda => NaVenda(tecla, estado),
            ContextoTela.Agendamento => NoAgendamento(tecla),
            ContextoTela.VendasEmEspera => NasVendasEmEspera(tecla),
            _ => AcaoPdv.Nenhuma
        };

    // O F7/F5 troca de dono com o modo vestuário; o que não
    // tem ação de venda cai no Nenhuma, que a tela deixa passar.
    private static AcaoPdv NaVenda(TeclaPdv tecla, EstadoTela estado)
    {
        // Ctrl is tested before the plain keys, so Ctrl+F2 yields Nenhuma instead of Finalizar.
        if (tecla.Ctrl)
        {
            return tecla.Tecla switch
            {
                TeclaFisica.Letra_F => AcaoPdv.ClienteFidelidade,
                _ => AcaoPdv.Nenhuma
            };
        }

        // Letra_F without Ctrl reaches the default arm and yields Nenhuma.
        switch (tecla.Tecla)
        {
            case TeclaFisica.SetaCima:
                // While the products grid has focus, Up yields Nenhuma instead of CampoAnterior.
                return estado.GridProdutosFocado ? AcaoPdv.Nenhuma : AcaoPdv.CampoAnterior;
            case TeclaFisica.Escape:
                return AcaoPdv.LimpaCampos;
            case TeclaFisica.F1:
                return AcaoPdv.FuncoesCaixa;
            case TeclaFisica.F2:
                return AcaoPdv.Finalizar;
            case TeclaFisica.F3:
                return AcaoPdv.FinalizarPreVenda;
            case TeclaFisica.F4:
                return AcaoPdv.SalvarOrcamento;
            case TeclaFisica.F5:
                // With RamoAtividade 5, F5 gives Consignado and F7 gives OrdemServico. With any
                // other value, for example 1, F5 gives OrdemServico and F7 gives Consignado.
                return EhVestuario(estado) ? AcaoPdv.Consignado : AcaoPdv.OrdemServico;
            case TeclaFisica.F7:
                return EhVestuario(estado) ? AcaoPdv.OrdemServico : AcaoPdv.Consignado;
            case TeclaFisica.F6:
                return AcaoPdv.SalvarVendaEmEspera;
            case TeclaFisica.F8:
                return AcaoPdv.CancelarCupom;
            case TeclaFisica.F9:
                return AcaoPdv.Troca;
            case TeclaFisica.F10:
                return AcaoPdv.Vendas;
            case TeclaFisica.F11:
                return AcaoPdv.ListaProdutosFavoritos;
            case TeclaFisica.F12:
                return AcaoPdv.ListarProdutos;
            default:
                return AcaoPdv.Nenhuma;
        }
    }

    /// <summary>
    /// Ignores the screen state. Any Ctrl combination yields Nenhuma, and only F2 and F3 are bound
    /// here.
    /// </summary>
    private static AcaoPdv NoAgendamento(TeclaPdv tecla)
    {
        if (tecla.Ctrl)
            return AcaoPdv.Nenhuma;

        switch (tecla.Tecla)
        {
            case TeclaFisica.F2:
                return AcaoPdv.PesquisarAgendamento;
            case TeclaFisica.F3:
                return AcaoPdv.CadastrarAgendamento;
            default:
                return AcaoPdv.Nenhuma;
        }
    }

    /// <summary>
    /// F5 and F6 here mean deleting or finalizing a waiting sale, not their sale-screen actions.
    /// </summary>
    private static AcaoPdv NasVendasEmEspera(TeclaPdv tecla)
    {
        if (tecla.Ctrl)
            return AcaoPdv.Nenhuma;

        switch (tecla.Tecla)
        {
            case TeclaFisica.F5:
                return AcaoPdv.DeletarVendaEmEspera;
            case TeclaFisica.F6:
                return AcaoPdv.FinalizarVendaEmEspera;
            default:
                return AcaoPdv.Nenhuma;
        }
    }

    /// <summary>
    /// Only the exact value 5 counts; no range or other code is accepted.
    /// </summary>
    private static bool EhVestuario(EstadoTela estado) =>
        estado.RamoAtividade == RamoVestuario;
}
