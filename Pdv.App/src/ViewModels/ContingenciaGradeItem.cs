/*
 * Wraps one pending contingency NFC-e for a grid row, turning its fields into pt-BR text and
 * showing placeholders for empty values.
 */
using System.Globalization;
using Pdv.Fiscal;

namespace Pdv.App.ViewModels;

/// <summary>Uma NFC-e em contingência, pronta para a tabela: os valores já formatados.</summary>
public sealed record ContingenciaGradeItem(NfceContingente Nota)
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// A number of zero or less shows "—"; for example, 0 gives "—" and 152 gives "152".
    /// </summary>
    public string Numero => Nota.NumNfce > 0 ? Nota.NumNfce.ToString(PtBr) : "—";

    public string Data => Nota.DtaVenda.ToString("dd/MM/yyyy HH:mm", PtBr);

    /// <summary>
    /// Trimming happens before the emptiness check, so a CPF of only spaces also shows "—".
    /// </summary>
    public string Cpf => Nota.Cpf.Trim().Length > 0 ? Nota.Cpf.Trim() : "—";

    public string Cliente => Nota.Cliente.Trim().Length > 0 ? Nota.Cliente.Trim() : "Consumidor";

    public string Subtotal => Nota.Subtotal.ToString("N2", PtBr);

    /// <summary>
    /// A discount of zero or less shows "—"; for example, 5.5 gives "5,50".
    /// </summary>
    public string Desconto => Nota.Desconto > 0m ? Nota.Desconto.ToString("N2", PtBr) : "—";

    public string Total => Nota.Total.ToString("N2", PtBr);

    public string Observacao => Nota.Obs.Trim();

    public bool TemObservacao => Observacao.Length > 0;

    public bool SemXml => !Nota.TemXml;

    /// <summary>
    /// A note without XML reads "SEM XML"; any other note reads "AGUARDANDO SEFAZ".
    /// </summary>
    public string Situacao => SemXml ? "SEM XML" : "AGUARDANDO SEFAZ";
}
