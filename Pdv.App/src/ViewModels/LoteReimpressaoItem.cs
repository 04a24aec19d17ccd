/*
 * Wraps one stored received-batch row for the reprint list. It exposes the row's number, date,
 * client, cash register and paid and change amounts as text formatted with the pt-BR culture, and
 * keeps the row itself for reprinting.
 */
using System.Globalization;
using Pdv.Dados;
using Pdv.Dados.Repositorios;
using Pdv.Sync.Api;

namespace Pdv.App.ViewModels;

/// <summary>Um lote da lista da reimpressão; mantém a linha do banco para reimprimir.</summary>
public sealed record LoteReimpressaoItem(LoteRecebidoAntigo Dados)
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public long NumLotePdv => Dados.NumLotePdv;

    public string Data => Dados.DtaCadastro.ToString("dd/MM/yyyy", PtBr);

    public string Cliente => Dados.DesNome;

    public string CaixaTexto => Dados.NumCaixa.ToString(PtBr);

    /// <summary>
    /// N2 under pt-BR gives two decimals with a dot for thousands, so 1234.5 becomes "1.234,50".
    /// </summary>
    public string RecebidoTexto => Dados.ValTotalPago.ToString("N2", PtBr);

    public string TrocoTexto => Dados.ValTotalTroco.ToString("N2", PtBr);

    public override string ToString() => $"Lote {NumLotePdv} · {Data} · {Cliente}";
}
