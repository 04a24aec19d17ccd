using System.Text.Json.Serialization;

namespace Pdv.Tef;

/// <summary>
/// Uma operação TEF em curso ou concluída, identificada por um id local e persistida no
/// jornal do PDV.
/// </summary>
public sealed class TransacaoTef
{
    public Guid Id { get; set; }
    public ProvedorTef Provedor { get; set; }
    public int CodEmpresa { get; set; }
    public int CodLoja { get; set; }
    public int NumCaixa { get; set; }
    public int CodUsuario { get; set; }
    public DateTimeOffset CriadaEm { get; set; }
    public DateTimeOffset AtualizadaEm { get; set; }

    /// <summary>
    /// Concluida is what JornalTef uses to decide between the pending folder and history.
    /// </summary>
    public EstadoTransacaoTef Estado { get; set; }

    /// <summary>Resultado da transação no momento em que concluiu.</summary>
    public DesfechoTef? Desfecho { get; set; }

    // Identificação do pedido.
    public string IdPedido { get; set; } = "";
    public string PaymentId { get; set; } = "";

    public TipoCobrancaTef Tipo { get; set; }

    /// <summary>Forma de pagamento da venda nesta operação.</summary>
    public int TpoForma { get; set; }
    public long CodForma { get; set; }

    public decimal Valor { get; set; }
    public int ParcelasSolicitadas { get; set; }
    public int ParcelasAprovadas { get; set; }

    /// <summary>Vínculo com a venda gravada no caixa.</summary>
    public long CodVenda { get; set; }
    public long NumCupom { get; set; }
    public decimal ValorAprovado { get; set; }
    public string Nsu { get; set; } = "";
    public string CodigoAutorizacao { get; set; } = "";
    public string Bandeira { get; set; } = "";
    public string Rede { get; set; } = "";
    public string CnpjCredenciadora { get; set; } = "";

    /// <summary>Campos avulsos do provedor, por chave.</summary>
    public Dictionary<string, string> DadosProvedor { get; set; } = new();

    public string ViaCliente { get; set; } = "";
    public string ViaEstabelecimento { get; set; } = "";
    public string ChaveNfce { get; set; } = "";
    public string Mensagem { get; set; } = "";
    public string ComprovanteCancelamento { get; set; } = "";

    public long CodFiscalDescarte { get; set; }

    public bool CanceladaNoServidorPelaRecuperacao { get; set; }

    public bool EstornoSolicitado { get; set; }

    /// <summary>Só em memória: não é gravado no jornal.</summary>
    [JsonIgnore]
    public bool EmRecuperacao { get; set; }

    public DateTime? DtaVenda { get; set; }

    /// <summary>Código de autorização, ou o NSU quando não houver autorização.</summary>
    public string NumTransacao => CodigoAutorizacao.Trim().Length > 0
        ? CodigoAutorizacao.Trim() : Nsu.Trim();

    /// <summary>
    /// Descrição legível da transação: forma, valor, data, NSU e autorização.
    /// </summary>
    public string Descricao()
    {
        if (Tipo == TipoCobrancaTef.Administrativa)
            return $"operação do TEF ADM em {CriadaEm.LocalDateTime:dd/MM/yyyy HH:mm}"
                + (Nsu.Length > 0 ? ", NSU " + Nsu : "")
                + (CodigoAutorizacao.Length > 0 ? ", autorização " + CodigoAutorizacao : "");
        var forma = Tipo switch
        {
            TipoCobrancaTef.Credito => "crédito",
            TipoCobrancaTef.Debito => "débito",
            TipoCobrancaTef.Pix => "PIX",
            TipoCobrancaTef.Voucher => "voucher",
            _ => "TEF",
        };
        // The approved amount is preferred when positive, otherwise the requested one. Example:
        // 1234.5 becomes "1.234,50".
        var valor = (ValorAprovado > 0 ? ValorAprovado : Valor)
            .ToString("#,##0.00", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        return $"{forma} de R$ {valor} em {CriadaEm.LocalDateTime:dd/MM/yyyy HH:mm}"
             + (Nsu.Length > 0 ? ", NSU " + Nsu : "")
             + (CodigoAutorizacao.Length > 0 ? ", autorização " + CodigoAutorizacao : "");
    }
}
