/*
 * Keeps the ordered list of payment lines for the sale in progress and derives from it the amount
 * received, the change owed and the amount still missing. Lines enter through Incluir, which
 * merges cash into one line, through IncluirLinhaNova, or through IncluirParcelado, which splits a
 * total into dated installments. The validation methods only read the list and answer with a
 * ChecagemRegistro. When ValidarParaFinalizar asks for confirmation of large change,
 * ValidarAposConfirmarTroco runs the remaining per-line rules. AlocarTroco then writes the change
 * onto a single line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pdv.Nucleo.Venda;

// Uma forma de pagamento incluida na venda.
// A tela ajusta os campos que de fato muda (valor pago, troco, vencimento, dias, etc).
// Os campos da taxa de cartao e o campo Cidade do Pix so fazem sentido quando a tela monta o
// titulo do PIX / CARTAO. Defaults vazios para os outros fluxos nao sujarem.
public sealed class FormaIncluida
{
    public required long CodForma { get; init; }
    public required string DesForma { get; init; }
    public required int TpoForma { get; init; }
    /// <summary>
    /// Summed as-is by TotalRecebido. For cash passed to Incluir, the amount is added to the
    /// existing cash line instead of being stored on this object.
    /// </summary>
    public decimal ValRecebido { get; set; }
    public decimal ValTroco { get; set; }
    /// <summary>
    /// IncluirParcelado sets this to the installment number and QtdMeses to the installment count.
    /// Lines added another way keep 1 and 1 unless the caller changes them.
    /// </summary>
    public int NumParcela { get; set; } = 1;
    public int QtdMeses { get; set; } = 1;
    public DateTime DtaVencimento { get; set; }
    public int QtdDias { get; set; }
    /// <summary>
    /// A line with this flag or FlgHaver set does not count as a line that allows change in
    /// ValidarRegrasDasFormas.
    /// </summary>
    public bool FlgBloqueiaTroco { get; init; }
    public bool FlgObrigaInformarCliente { get; init; }
    public bool ImprimeRecibo { get; init; }
    public bool FlgParcelado { get; set; }
    public bool FlgHaver { get; set; }
    public string ChavePix { get; set; } = "";
    public string NomeBeneficiario { get; set; } = "";

    // Desconto / acrescimo da forma de pagamento.
    public decimal ValDescontoForma { get; set; }
    public decimal ValAcrescimoForma { get; set; }

    // Campos que so a tela de pagamento liga (lancto de PIX / Cartao).
    public long CodCidadePix { get; set; }
    public long CodTaxaCartaoItem { get; set; }
    public int QtdParcelaTaxaCartao { get; set; }
    public decimal PerTaxaCartao { get; set; }
    public string CodAutorizacaoCartao { get; set; } = "";
    public DateTime? DtaVencimentoCartao { get; set; }
    public string NumTransacao { get; set; } = "";
    public string CnpjAdministradora { get; set; } = "";
    public string TefPaymentId { get; set; } = "";
    public string BandeiraTef { get; set; } = "";

    // Transacao TEF que cobriu esta forma. null quando a forma nao e paga via TEF.
    public Guid? TefTransacao { get; set; }
}

// Lista de formas de pagamento da venda em andamento.
public sealed class PagamentosVenda
{
    /// <summary>
    /// Order matters: AlocarTroco falls back to the last line, and OrdenarPorVencimento rewrites
    /// the order in place.
    /// </summary>
    private readonly List<FormaIncluida> _formas = [];

    public IReadOnlyList<FormaIncluida> Formas => _formas;

    public bool Vazio => _formas.Count == 0;

    /// <summary>
    /// Unrounded sum. The validations round it to 2 places before comparing it with the subtotal.
    /// </summary>
    public decimal TotalRecebido => _formas.Sum(f => f.ValRecebido);

    /// <summary>
    /// At most one of TrocoPara and RestantePara is nonzero. For example, received 50.00 on a
    /// subtotal of 42.30 gives change 7.70 and remaining 0.
    /// </summary>
    public decimal TrocoPara(decimal subtotal) =>
        TotalRecebido > subtotal ? TotalRecebido - subtotal : 0m;

    public decimal RestantePara(decimal subtotal) =>
        TotalRecebido < subtotal ? subtotal - TotalRecebido : 0m;

    // Vencimento sugerido: os dias a vencer da forma quando informados; senao pelo tipo da forma.
    public static DateTime VencimentoPadrao(int tpoForma, int qtdDiasVencer, DateTime hoje)
    {
        // Zero counts as informed and gives today. Only a negative value falls to the type rule,
        // so type 3 with -1 yields tomorrow, and an unknown type yields today.
        if (qtdDiasVencer >= 0)
            return hoje.Date.AddDays(qtdDiasVencer);

        return tpoForma switch
        {
            2 or 4 or 5 or 6 => hoje.Date.AddDays(30),
            3 => hoje.Date.AddDays(1),
            _ => hoje.Date
        };
    }

    public static ChecagemRegistro ValidarInclusao(decimal valRecebido, DateTime vencimento, DateTime hoje)
    {
        // The value is rounded to 2 places first, so an amount that rounds to 0.00, such as 0.004,
        // is refused.
        if (RoundAbnt.Arredondar(valRecebido, 2) <= 0m)
            return ChecagemRegistro.Recusa("Campo Valor Recebido deve ser maior que 0.");

        if (vencimento.Date < hoje.Date)
            return ChecagemRegistro.Recusa("Data de Vencimento nao pode ser anterior a data atual.");

        return ChecagemRegistro.Ok;
    }

    // Dinheiro (tipo 0) soma na linha de dinheiro ja existente.
    public void Incluir(FormaIncluida forma)
    {
        // Only the first cash line receives the amount. The other fields of the incoming cash
        // object are dropped, and IncluirLinhaNova is the only way to get a second cash line.
        if (forma.TpoForma == 0)
        {
            FormaIncluida dinheiro = _formas.FirstOrDefault(f => f.TpoForma == 0);
            if (dinheiro is not null)
            {
                dinheiro.ValRecebido += forma.ValRecebido;
                return;
            }
        }

        _formas.Add(forma);
    }

    public void IncluirLinhaNova(FormaIncluida forma)
    {
        ArgumentNullException.ThrowIfNull(forma);
        _formas.Add(forma);
    }

    // Divide o total em parcelas; a diferenca do truncamento vai para a primeira parcela, que
    // tambem leva o desconto / acrescimo da forma.
    public void IncluirParcelado(FormaIncluida modelo, decimal totalRecebido, int qtdParcelas,
        DateTime vencimentoPrimeira, int qtdDiasVencer, bool arredondarParcelas, DateTime hoje)
    {
        ArgumentNullException.ThrowIfNull(modelo);

        if (qtdParcelas <= 0)
            throw new ArgumentOutOfRangeException(nameof(qtdParcelas), qtdParcelas,
                "Quantidade de parcelas deve ser maior que zero.");

        if (totalRecebido <= 0m)
            throw new ArgumentOutOfRangeException(nameof(totalRecebido), totalRecebido,
                "Total parcelado deve ser maior que zero.");

        if (vencimentoPrimeira.Date < hoje.Date)
            throw new ArgumentOutOfRangeException(nameof(vencimentoPrimeira), vencimentoPrimeira,
                "Vencimento da primeira parcela nao pode estar no passado.");

        // Example: a total of 100.00 in 3 installments gives 33.333…, truncated to 33.33 each (sum
        // 99.99), and the first installment gets +0.01 to become 33.34. With arredondarParcelas
        // set, each is truncated to 33 (sum 99) and the first becomes 34.
        decimal valorParcela = totalRecebido / qtdParcelas;
        decimal somaParcelas = 0m;
        // The first installment falls on the given date, and later ones follow at a fixed
        // interval. With the first due in 10 days and qtdDiasVencer of 0, installments fall at 10,
        // 40 and 70 days.
        int diasPrimeira = (int)(vencimentoPrimeira.Date - hoje.Date).TotalDays;
        int intervalo = qtdDiasVencer > 0 ? qtdDiasVencer : 30;
        FormaIncluida primeira = null;

        for (int numero = 1; numero <= qtdParcelas; numero++)
        {
            int dias = numero == 1 ? diasPrimeira : diasPrimeira + (numero - 1) * intervalo;

            var parcela = new FormaIncluida
            {
                CodForma = modelo.CodForma,
                DesForma = modelo.DesForma,
                TpoForma = modelo.TpoForma,
                ValRecebido = arredondarParcelas
                    ? RoundAbnt.Truncar(valorParcela, 0)
                    : RoundAbnt.Truncar(valorParcela, 2),
                DtaVencimento = hoje.Date.AddDays(dias),
                QtdDias = dias,
                NumParcela = numero,
                QtdMeses = qtdParcelas,
                FlgParcelado = true,
                FlgBloqueiaTroco = modelo.FlgBloqueiaTroco,
                FlgObrigaInformarCliente = modelo.FlgObrigaInformarCliente,
                ImprimeRecibo = modelo.ImprimeRecibo,
                CodCidadePix = modelo.CodCidadePix,
                ChavePix = modelo.ChavePix,
                NomeBeneficiario = modelo.NomeBeneficiario,
                CodTaxaCartaoItem = modelo.CodTaxaCartaoItem,
                QtdParcelaTaxaCartao = modelo.QtdParcelaTaxaCartao,
                PerTaxaCartao = modelo.PerTaxaCartao,
                CodAutorizacaoCartao = modelo.CodAutorizacaoCartao,
                DtaVencimentoCartao = modelo.DtaVencimentoCartao,
                NumTransacao = modelo.NumTransacao,
                CnpjAdministradora = modelo.CnpjAdministradora,
                TefPaymentId = modelo.TefPaymentId,
                BandeiraTef = modelo.BandeiraTef,
                TefTransacao = modelo.TefTransacao
            };

            primeira ??= parcela;
            somaParcelas += parcela.ValRecebido;
            _formas.Add(parcela);
        }

        // Truncating positive values never pushes the sum above the total, so the first
        // installment only ever absorbs a positive remainder.
        if (somaParcelas < totalRecebido && primeira is not null)
            primeira.ValRecebido += totalRecebido - somaParcelas;

        if (primeira is not null)
        {
            // Only the first installment carries the payment method's discount and surcharge; the
            // others keep zero.
            primeira.ValDescontoForma = modelo.ValDescontoForma;
            primeira.ValAcrescimoForma = modelo.ValAcrescimoForma;
        }
    }

    /// <summary>
    /// Removes the first entry List.Remove finds equal to the argument, and returns false when none
    /// matches.
    /// </summary>
    public bool Remover(FormaIncluida forma) => _formas.Remove(forma);

    public void Esvaziar() => _formas.Clear();

    public void OrdenarPorVencimento()
    {
        // OrderBy is stable, so lines with the same due date keep their relative order, including
        // the installments of one parcelado entry.
        List<FormaIncluida> ordenadas = _formas.OrderBy(f => f.DtaVencimento).ToList();
        _formas.Clear();
        _formas.AddRange(ordenadas);
    }

    // O troco fica na linha de dinheiro; sem dinheiro, na ultima forma.
    public void AlocarTroco(decimal troco)
    {
        // Zero or negative change leaves every line untouched, including any ValTroco set earlier.
        // Otherwise the value replaces, rather than adds to, the target's ValTroco.
        if (_formas.Count == 0 || troco <= 0m)
            return;

        // The first cash line is preferred; without one, the change goes to whatever line is last
        // in the current order.
        FormaIncluida alvo = _formas.FirstOrDefault(f => f.TpoForma == 0) ?? _formas[^1];
        alvo.ValTroco = troco;
    }

    /// <summary>
    /// Checks run in this order: seller, empty list, total below subtotal (both rounded to 2),
    /// change above 1000 refused, change from 200 up to 1000 sent for confirmation, then the
    /// per-line rules. A subtotal of 50 with 250 received gives change 200, which is a Confirmacao.
    /// </summary>
    public ChecagemRegistro ValidarParaFinalizar(decimal subtotal, bool obrigaVendedor, bool temVendedor, bool temCliente)
    {
        if (obrigaVendedor && !temVendedor)
            return ChecagemRegistro.Recusa("Obrigatório informar Vendedor!");

        if (_formas.Count == 0)
            return ChecagemRegistro.Recusa("E obrigatorio ter uma forma de pagto adicionado!");

        if (RoundAbnt.Arredondar(TotalRecebido, 2) < RoundAbnt.Arredondar(subtotal, 2))
            return ChecagemRegistro.Recusa("Total das Forma de pagto nao pode ser menor que o valor do cupom!");

        decimal troco = TrocoPara(subtotal);

        if (troco > 1000m)
            return ChecagemRegistro.Recusa("O Valor do Troco esta muito alto, tem algo errado, confira por gentileza para continuar!");

        if (troco >= 200m)
            return ChecagemRegistro.Confirmacao("O valor do TROCO esta muito alto, confirma mesmo assim?");

        return ValidarRegrasDasFormas(troco, temCliente);
    }

    /// <summary>
    /// Skips the seller, empty-list, total and change-size checks and applies only the per-line
    /// rules to the current change.
    /// </summary>
    public ChecagemRegistro ValidarAposConfirmarTroco(decimal subtotal, bool temCliente) =>
        ValidarRegrasDasFormas(TrocoPara(subtotal), temCliente);

    /// <summary>
    /// An empty list passes unless the method is mandatory. Overpayment is allowed here, since no
    /// change limit or change rule is checked.
    /// </summary>
    public ChecagemRegistro ValidarParaDocumento(decimal subtotal, bool temCliente, bool obrigatoria)
    {
        if (obrigatoria && _formas.Count == 0)
            return ChecagemRegistro.Recusa("É obrigatório incluir a forma de pagamento.");

        if (_formas.Count == 0)
            return ChecagemRegistro.Ok;

        if (RestantePara(subtotal) > 0m)
            return ChecagemRegistro.Recusa("Não permitido pagamento parcial, informe o valor total ou vazio.");

        if (!temCliente && _formas.Any(f => f.FlgObrigaInformarCliente))
            return ChecagemRegistro.Recusa("Forma de pagamento configurada para informar cliente!");

        return ChecagemRegistro.Ok;
    }

    private ChecagemRegistro ValidarRegrasDasFormas(decimal troco, bool temCliente)
    {
        // Any change requires at least one line that neither blocks change nor is haver. For
        // example, cash plus a card that blocks change still passes, because the cash line allows
        // it.
        if (troco > 0m && !_formas.Any(LiberaTroco))
            return ChecagemRegistro.Recusa("Forma de pagamento configurada para nao permitir Troco!");

        if (!temCliente && _formas.Any(f => f.FlgObrigaInformarCliente))
            return ChecagemRegistro.Recusa("Forma de pagamento configurada para informar cliente!");

        return ChecagemRegistro.Ok;
    }

    private static bool LiberaTroco(FormaIncluida forma) =>
        !forma.FlgBloqueiaTroco && !forma.FlgHaver;
}
