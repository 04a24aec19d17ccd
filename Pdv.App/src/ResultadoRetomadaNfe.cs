using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>O desfecho da retomada de uma NF-e pendente; <see cref="Gravada"/> só vem quando a venda foi concluída.</summary>
internal sealed record ResultadoRetomadaNfe(DesfechoRetomadaNfe Desfecho, string Mensagem, VendaGravada? Gravada)
{
    /// <summary>O arquivo do journal já não existe: o aviso da NF-e pendente sai do boot.</summary>
    public bool JornalResolvido { get; init; }
}
