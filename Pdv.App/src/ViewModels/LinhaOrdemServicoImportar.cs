using System.Globalization;
using System.Runtime.CompilerServices;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// Uma OS do resultado da consulta "Importar ordem de serviço". A diferença entre o PDV comum e a oficina é o que o
/// <see cref="Equipamento"/> mostra (o aparelho ou o veículo). Só leitura.
/// </summary>
public sealed class LinhaOrdemServicoImportar(OrdemServicoResumo ordem, bool oficina = false)
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public OrdemServicoResumo Ordem { get; } = ordem ?? throw new ArgumentNullException(nameof(ordem));

    /// <summary>O número que o operador reconhece.</summary>
    public string Numero => Ordem.NumeroExibicao;

    /// <summary>OS ainda não enviada.</summary>
    public bool NaoEnviada => !Ordem.Enviado;

    /// <summary>O status numa só linha.</summary>
    public string Status => Ordem.Status;

    /// <summary>A OS faturada ou cancelada.</summary>
    public bool StatusRecusado => Ordem.Faturada || Ordem.Cancelada;

    /// <summary>
    /// The date is formatted with the pt-BR culture, so it always shows day first no matter what
    /// culture the machine uses.
    /// </summary>
    public string Inicio => Ordem.DataInicio.ToString("dd/MM/yyyy", PtBr);

    public string Cliente => Nome(Ordem.NomeCliente, Ordem.CodCliente);

    /// <summary>O aparelho: no PDV comum o nome + marca + modelo do aparelho; na oficina, a descrição do veículo.</summary>
    public string Equipamento => oficina ? Veiculo(Ordem) : string.Join(" ", new[] { Ordem.Aparelho, Ordem.Marca, Ordem.Modelo }
        .Select(t => (t ?? "").Trim()).Where(t => t.Length > 0));

    /// <summary>A descrição do veículo de uma OS da oficina; sem ela, o código do veículo como não sincronizado.</summary>
    private static string Veiculo(OrdemServicoResumo o) => (o.DescricaoVeiculo ?? "").Trim().Length > 0
        ? o.DescricaoVeiculo.Trim()
        : o.CodVeiculo > 0 ? OrdemServicoViewModel.NaoSincronizado(o.CodVeiculo) : "";

    public string Responsavel => Nome(Ordem.NomeResponsavel, Ordem.CodResponsavel);

    public string Vendedor => Nome(Ordem.NomeVendedor, Ordem.CodVendedor);

    /// <summary>
    /// A fixed "R$ " prefix is used with pt-BR grouping, so 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    public string Total => "R$ " + Ordem.ValTotal.ToString("#,##0.00", PtBr);

    /// <summary>A dica da OS: o defeito, a observação e a observação interna.</summary>
    public string Dica
    {
        get
        {
            var partes = new List<string>(3);
            if (Ordem.Defeito.Trim().Length > 0)
                partes.Add("DEFEITO: " + Ordem.Defeito.Trim());
            if (Ordem.Observacao.Trim().Length > 0)
                partes.Add("OBS.: " + Ordem.Observacao.Trim());
            if (Ordem.ObservacaoInterna.Trim().Length > 0)
                partes.Add("OBS. INTERNA: " + Ordem.ObservacaoInterna.Trim());
            // With no defect or notes, the tooltip falls back to the order number, so it is never
            // empty.
            return partes.Count > 0 ? string.Join("\n", partes) : "OS nº " + Numero;
        }
    }

    /// <summary>
    /// A blank name falls back to the not-synchronized marker for the code. A code of zero or less
    /// gives an empty string.
    /// </summary>
    private static string Nome(string nome, long codigo) => (nome ?? "").Trim().Length > 0
        ? nome.Trim()
        : codigo > 0 ? OrdemServicoViewModel.NaoSincronizado(codigo) : "";
}
