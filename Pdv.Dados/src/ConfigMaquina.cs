using System;
using System.Collections.Generic;
using System.Linq;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Configuração da máquina atual: impressoras, vias e formatos por rotina,
/// balança, sincronização e segunda tela.
/// </summary>
public sealed record ConfigMaquina
{
    /// <summary>Número do caixa atribuído a esta máquina.</summary>
    public int NumCaixa { get; init; }

    // ---------- Caminhos das 3 impressoras que esta estação usa ----------
    //
    // Cada rotina aponta para 'impressora1', 'impressora2' ou 'impressora3'
    // e aqui se escolhe o caminho físico correspondente.

    /// <summary>Caminho do servidor de impressão da máquina 1; vazio se ausente.</summary>
    public string Impressora1 { get; init; } = "";

    /// <summary>Caminho da máquina de impressão 2; vazio se ausente.</summary>
    public string Impressora2 { get; init; } = "";

    /// <summary>Caminho da máquina de impressão 3; vazio se ausente.</summary>
    public string Impressora3 { get; init; } = "";

    /// <summary>Lista filtrada só com impressoras preenchidas, na ordem 1→3.</summary>
    public IReadOnlyList<string> ImpressorasAtivas =>
        new[] { Impressora1, Impressora2, Impressora3 }
            .Where(i => !string.IsNullOrWhiteSpace(i))
            .ToList();

    /// <summary>Margem esquerda do papel (default 1).</summary>
    public decimal MargemEsquerda { get; init; } = 1m;

    /// <summary>Margem direita do papel (default 0,2).</summary>
    public decimal MargemDireita { get; init; } = 0.2m;

    /// <summary>Largura do papel (default 280).</summary>
    public int LarguraBobina { get; init; } = 280;

    /// <summary>Tipo de saída da impressão.</summary>
    public int TipoImpressao { get; init; }

    /// <summary>Se o operador pediu pra escolher impressora automaticamente.</summary>
    public bool ImprimeSetorAuto { get; init; }

    /// <summary>Se a impressão é roteada também pelo setor do produto.</summary>
    public bool ImpressaoPorSetor { get; init; }

    // ---------- Vias + formato + impressora default por rotina ----------
    /// <summary>Quantas vias saem na ABERTURA.</summary>
    public int ViasAbertura { get; init; } = 1;

    /// <summary>Quantas vias saem no SUPRIMENTO.</summary>
    public int ViasSuprimento { get; init; } = 1;

    /// <summary>Quantas vias saem na SANGRIA.</summary>
    public int ViasSangria { get; init; } = 1;

    /// <summary>Quantas vias saem no FECHAMENTO.</summary>
    public int ViasFechamento { get; init; } = 1;

    /// <summary>Quantas vias saem no RECEBIMENTO.</summary>
    public int ViasRecebimento { get; init; } = 1;

    /// <summary>Quantas vias saem na VENDA.</summary>
    public int ViasVenda { get; init; } = 1;

    /// <summary>Formato da ABERTURA.</summary>
    public int FormatoAbertura { get; init; }

    /// <summary>Formato do SUPRIMENTO.</summary>
    public int FormatoSuprimento { get; init; }

    /// <summary>Formato da SANGRIA.</summary>
    public int FormatoSangria { get; init; }

    /// <summary>Formato do FECHAMENTO.</summary>
    public int FormatoFechamento { get; init; }

    /// <summary>Formato do RECEBIMENTO.</summary>
    public int FormatoRecebimento { get; init; }

    /// <summary>Formato da VENDA.</summary>
    public int FormatoVenda { get; init; }

    // ---------- Impressora por rotina (1 / 2 / 3) ----------
    /// <summary>Mapeia ABERTURA pra qual das 3 impressoras: 0 = nenhuma, 1 = Impressora1, etc.</summary>
    public int ImpressoraAbertura { get; init; }

    /// <summary>Impressora escolhida pra SUPRIMENTO: 0 = nenhuma, 1-3 = index.</summary>
    public int ImpressoraSuprimento { get; init; }

    /// <summary>Impressora da SANGRIA: 0 = nenhuma, 1-3 = index.</summary>
    public int ImpressoraSangria { get; init; }

    /// <summary>Impressora do FECHAMENTO: 0 = nenhuma, 1-3 = index.</summary>
    public int ImpressoraFechamento { get; init; }

    /// <summary>Impressora do RECEBIMENTO: 0 = nenhuma, 1-3 = index.</summary>
    public int ImpressoraRecebimento { get; init; }

    /// <summary>Impressora da VENDA: 0 = nenhuma, 1-3 = index.</summary>
    public int ImpressoraVenda { get; init; }

    // ---------- Orçamento, Pré-venda, Consignado, OS ----------

    /// <summary>Quantas vias saem no ORÇAMENTO.</summary>
    public int ViasOrcamento { get; init; } = 1;
    /// <summary>Formato de impressão do ORÇAMENTO.</summary>
    public int FormatoOrcamento { get; init; }
    /// <summary>Impressora (1/2/3) do ORÇAMENTO.</summary>
    public int ImpressoraOrcamento { get; init; }

    /// <summary>Quantas vias saem na PRÉ-VENDA.</summary>
    public int ViasPreVenda { get; init; } = 1;
    /// <summary>Formato de impressão da PRÉ-VENDA.</summary>
    public int FormatoPreVenda { get; init; }
    /// <summary>Impressora (1/2/3) da PRÉ-VENDA.</summary>
    public int ImpressoraPreVenda { get; init; }

    /// <summary>Quantas vias saem no CONSIGNADO.</summary>
    public int ViasConsignado { get; init; } = 1;
    /// <summary>Formato de impressão do CONSIGNADO.</summary>
    public int FormatoConsignado { get; init; }
    /// <summary>Impressora (1/2/3) do CONSIGNADO.</summary>
    public int ImpressoraConsignado { get; init; }

    /// <summary>Quantas vias saem na ORDEM DE SERVIÇO.</summary>
    public int ViasOs { get; init; } = 1;
    /// <summary>Formato de impressão da ORDEM DE SERVIÇO.</summary>
    public int FormatoOs { get; init; }
    /// <summary>Impressora (1/2/3) da ORDEM DE SERVIÇO.</summary>
    public int ImpressoraOs { get; init; }

    /// <summary>
    /// Resolve a lista de caminhos de impressora pelo nome da rotina.
    /// Se a impressora escolhida (1/2/3) estiver vazia, usa todas as ativas.
    /// </summary>
    public IReadOnlyList<string> ImpressorasDaRotina(string rotina)
    {
        // The routine name is trimmed and upper-cased with the invariant culture, so " venda "
        // matches "VENDA". Accented spellings such as "PRÉ VENDA" or "ORÇAMENTO" do not match and
        // fall to 0, and so do "PRE-VENDA" and "ORDEM DE SERVICO". A null name throws here rather
        // than falling back. The same ten labels are repeated in FormatoDaRotina and ViasDaRotina,
        // so adding a routine means adding it to all three switches.
        var idx = rotina.Trim().ToUpperInvariant() switch
        {
            "ABERTURA"      => ImpressoraAbertura,
            "SUPRIMENTO"    => ImpressoraSuprimento,
            "SANGRIA"       => ImpressoraSangria,
            "FECHAMENTO"    => ImpressoraFechamento,
            "RECEBIMENTO"   => ImpressoraRecebimento,
            "VENDA"         => ImpressoraVenda,
            "ORCAMENTO"     => ImpressoraOrcamento,
            "PRE VENDA"     => ImpressoraPreVenda,
            "CONSIGNADO"    => ImpressoraConsignado,
            "ORDEM SERVICO" => ImpressoraOs,
            _ => 0
        };
        // Any index outside 1–3, negative or above 3 alike, becomes an empty path and so takes the
        // fallback below.
        var caminho = idx switch
        {
            1 => Impressora1,
            2 => Impressora2,
            3 => Impressora3,
            _ => ""
        };
        // An index outside 1–3 (including 0, "nenhuma") or a chosen path that is blank falls back
        // to every filled printer rather than to none, so a routine with no printer still prints
        // on all active ones. Example: ImpressoraVenda = 2 with Impressora2 = "  " and
        // Impressora1, Impressora3 filled yields both of those paths. If no printer is filled at
        // all, the result is an empty list. The single path is returned trimmed, while the paths
        // in ImpressorasAtivas keep their original spacing.
        return caminho.Trim().Length <= 0 ? ImpressorasAtivas : new[] { caminho.Trim() };
    }

    /// <summary>Formato resolvido por rotina.</summary>
    public int FormatoDaRotina(string rotina) => rotina.Trim().ToUpperInvariant() switch
    {
        "ABERTURA"      => FormatoAbertura,
        "SUPRIMENTO"    => FormatoSuprimento,
        "SANGRIA"       => FormatoSangria,
        "FECHAMENTO"    => FormatoFechamento,
        "RECEBIMENTO"   => FormatoRecebimento,
        "VENDA"         => FormatoVenda,
        "ORCAMENTO"     => FormatoOrcamento,
        "PRE VENDA"     => FormatoPreVenda,
        "CONSIGNADO"    => FormatoConsignado,
        "ORDEM SERVICO" => FormatoOs,
        _ => 0
    };

    /// <summary>Vias por rotina.</summary>
    public int ViasDaRotina(string rotina) => rotina.Trim().ToUpperInvariant() switch
    {
        "ABERTURA"      => ViasAbertura,
        "SUPRIMENTO"    => ViasSuprimento,
        "SANGRIA"       => ViasSangria,
        "FECHAMENTO"    => ViasFechamento,
        "RECEBIMENTO"   => ViasRecebimento,
        "VENDA"         => ViasVenda,
        "ORCAMENTO"     => ViasOrcamento,
        "PRE VENDA"     => ViasPreVenda,
        "CONSIGNADO"    => ViasConsignado,
        "ORDEM SERVICO" => ViasOs,
        _ => 1
    };

    // ---------- Balança ----------

    /// <summary>Se a máquina tem balança conectada.</summary>
    public bool TemBalanca { get; init; }

    /// <summary>Marca/modelo da balança; vazio se ausente.</summary>
    public string BalancaMarca { get; init; } = "";

    /// <summary>Porta COM onde a balança está (ex.: COM1, COM2). Default COM1.</summary>
    public string BalancaPorta { get; init; } = "COM1";

    /// <summary>Baud rate da serial; default 2400.</summary>
    public int BalancaBaudRate { get; init; } = 2400;

    /// <summary>Data bits da serial; default 8.</summary>
    public int BalancaDataBits { get; init; } = 8;

    /// <summary>Stop bits da serial; default 0.</summary>
    public int BalancaStopBits { get; init; }

    /// <summary>Paridade da serial; default 0.</summary>
    public int BalancaParity { get; init; }

    /// <summary>Controle de fluxo (handshaking) da serial; default 0.</summary>
    public int BalancaHandshaking { get; init; }

    /// <summary>Timeout da leitura; default 2000.</summary>
    public int BalancaTimeout { get; init; } = 2000;

    /// <summary>Intervalo entre leituras; default 2000.</summary>
    public int BalancaIntervalo { get; init; } = 2000;

    /// <summary>Qtd. de dígitos codificada na etiqueta da balança; default 2.</summary>
    public int BalancaQtdDigitos { get; init; } = 2;

    // ---------- Sincronização WebService ----------

    /// <summary>Intervalo do timer de sincronização; default 600000.</summary>
    public int TimerSync { get; init; } = 600000;

    /// <summary>Intervalo do timer de sincronização de produto; default 600000.</summary>
    public int TimerSyncProduto { get; init; } = 600000;

    /// <summary>Foco principal na tela de venda; default 0.</summary>
    public int FocoPrincipal { get; init; }

    /// <summary>Tipo de envio do WhatsApp (1 = API). Default 1.</summary>
    public int TpoEnvioWhatsapp { get; init; } = 1;

    /// <summary>Se o envio do WhatsApp é via API.</summary>
    public bool WhatsAppPelaApi => TpoEnvioWhatsapp == 1;

    // ---------- Tela 2 ----------

    /// <summary>Ativa o envio de dados para a segunda tela.</summary>
    public bool SegundaTelaAtiva { get; init; }

    /// <summary>True quando NumCaixa &lt;= 0: estação ainda não foi configurada.</summary>
    public bool PrecisaConfigurar => NumCaixa <= 0;
}
