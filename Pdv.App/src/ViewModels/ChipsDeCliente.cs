using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Pdv.Dados.Repositorios;

namespace Pdv.App.ViewModels;

/// <summary>
/// Os chips que mostram os dados de um cliente ou de um produto — cada dado com conteúdo vira
/// um chip com rótulo e cores próprias.
/// </summary>
public static class ChipsDeCliente
{
    private static IBrush B(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));

    // Rosa para o código, laranja para as identificações, índigo para a fantasia e cinza
    // para os dados neutros
    private static readonly IBrush RosaFundo = B("#fce7f3");
    private static readonly IBrush RosaFrente = B("#be185d");

    private static readonly IBrush LaranjaFundo = B("#ffedd5");
    private static readonly IBrush LaranjaFrente = B("#c2410c");

    private static readonly IBrush IndigoFundo = B("#e0e7ff");
    private static readonly IBrush IndigoFrente = B("#4338ca");

    private static readonly IBrush NeutroFundo = B("#e2e8f0");
    private static readonly IBrush NeutroFrente = B("#475569");

    private static readonly IBrush TealFundo = B("#ccfbf1");
    private static readonly IBrush TealFrente = B("#0f766e");

    private static readonly IBrush AmbarFundo = B("#fef3c7");
    private static readonly IBrush AmbarFrente = B("#b45309");

    private static readonly IBrush VerdeFundo = B("#dcfce7");
    private static readonly IBrush VerdeFrente = B("#15803d");

    private static readonly IBrush VioletaFundo = B("#ede9fe");
    private static readonly IBrush VioletaFrente = B("#6d28d9");

    private static readonly IBrush CeuFundo = B("#e0f2fe");
    private static readonly IBrush CeuFrente = B("#0369a1");

    public const string TipoServico = "SERVIÇO";
    public const string TipoProduto = "PRODUTO";

    /// <summary>
    /// Os chips de um produto: tipo, código, EAN, unidade, marca, estoque e preços.
    /// </summary>
    public static IReadOnlyList<ChipInfo> MontarProduto(
        string codInterno,
        string ean,
        string unidade,
        string marca,
        decimal estoque,
        decimal valVenda,
        decimal valVenda2,
        decimal valPromocao,
        string tipo = "")
    {
        var ci = new CultureInfo("pt-BR");
        var chips = new List<ChipInfo>();

        // Regra: põe o chip só quando o valor tem conteúdo — assim um campo vazio não aparece vazio
        void Poe(string rotulo, string texto, IBrush fundo, IBrush frente)
        {
            // A value that is empty or only whitespace gives no chip. A kept value is shown
            // trimmed.
            if (texto.Trim().Length > 0)
            {
                chips.Add(new ChipInfo(rotulo, texto.Trim(), fundo, frente));
            }
        }

        // Only the exact service text gets violet. Any other non-empty type gets sky blue, and an
        // empty type produces no chip.
        if (tipo == TipoServico)
        {
            Poe("TIPO", tipo, VioletaFundo, VioletaFrente);
        }
        else
        {
            Poe("TIPO", tipo, CeuFundo, CeuFrente);
        }

        Poe("CÓD", codInterno, RosaFundo, RosaFrente);
        Poe("EAN", ean, LaranjaFundo, LaranjaFrente);
        Poe("UN", unidade, NeutroFundo, NeutroFrente);
        Poe("MARCA", marca, IndigoFundo, IndigoFrente);
        // Zero counts as "no data" and hides the chip, while negative values are still shown. In
        // pt-BR, 1234.5 becomes "1.234,5".
        Poe("ESTOQUE", estoque == 0m ? "" : estoque.ToString("#,##0.###", ci), NeutroFundo, NeutroFrente);
        // Prices always get two decimals, so 1234.5 becomes "1.234,50".
        Poe("VENDA", valVenda == 0m ? "" : valVenda.ToString("#,##0.00", ci), VerdeFundo, VerdeFrente);
        Poe("VENDA 2", valVenda2 == 0m ? "" : valVenda2.ToString("#,##0.00", ci), VerdeFundo, VerdeFrente);
        Poe("PROMOÇÃO", valPromocao == 0m ? "" : valPromocao.ToString("#,##0.00", ci), AmbarFundo, AmbarFrente);

        return chips;
    }

    public static IReadOnlyList<ChipInfo> Montar(
        string nome,
        long codInterno,
        string cpf,
        string fantasia,
        string endereco,
        string complemento,
        string bairro,
        string cep,
        string cidade,
        string uf,
        string observacao,
        decimal percFidelidade = 0m,
        string celular = "",
        string telefone = "")
    {
        var chips = new List<ChipInfo>();

        // Regra: põe o chip só quando o valor tem conteúdo — assim um campo vazio não aparece vazio
        void Poe(string rotulo, string texto, IBrush fundo, IBrush frente)
        {
            if (texto.Trim().Length > 0)
            {
                chips.Add(new ChipInfo(rotulo, texto.Trim(), fundo, frente));
            }
        }

        // O CNPJ limpo tem 14 dígitos; o que não couber acaba como CPF no rótulo
        var docLimpo = new string(cpf.Where(char.IsDigit).ToArray());
        var rotuloDoc = docLimpo.Length == 14 ? "CNPJ" : "CPF";

        // A fantasia igual ao nome não agrega: vira vazia e o chip nem aparece
        var mostraFantasia = !fantasia.Trim().Equals(nome.Trim(), StringComparison.OrdinalIgnoreCase);

        // O chip END junta a cidade com a UF e, então, os campos do endereço pelas vírgulas
        var cidadeUf = uf.Trim().Length > 0 && cidade.Trim().Length > 0 ? cidade.Trim() + "/" + uf.Trim() : cidade;
        // Empty parts are removed before joining, so no stray ", " appears.
        var enderecoUnido = string.Join(", ", new[] { endereco, complemento, bairro, cep, cidadeUf }
            .Select(p => p.Trim()).Where(p => p.Length > 0));

        // O código visível na loja: só entra quando cadastrado (positivo)
        if (codInterno > 0)
        {
            // Zero or negative codes produce no chip.
            Poe("CÓD", codInterno.ToString(), RosaFundo, RosaFrente);
        }

        // A fidelidade: só entra com o percentual
        if (percFidelidade > 0m)
        {
            // A rate of 5 is shown as "5,00%".
            Poe("FIDELIDADE", percFidelidade.ToString("#,##0.00", new CultureInfo("pt-BR")) + "%",
                VerdeFundo, VerdeFrente);
        }

        // CÓD · FIDELIDADE · CPF/CNPJ · CELULAR · TELEFONE · FANTASIA · END · OBS
        Poe(rotuloDoc, cpf, LaranjaFundo, LaranjaFrente);
        Poe("CELULAR", celular, TealFundo, TealFrente);
        Poe("TELEFONE", telefone, TealFundo, TealFrente);
        Poe("FANTASIA", mostraFantasia ? fantasia : "", IndigoFundo, IndigoFrente);
        Poe("END", enderecoUnido, NeutroFundo, NeutroFrente);
        Poe("OBS", observacao, AmbarFundo, AmbarFrente);

        return chips;
    }
}

/// <summary>
/// Um cliente na lista de fidelidade. O rótulo é o nome; os dados aparecem pelos chips
/// (CÓD, FIDELIDADE, CPF, FANTASIA, END e OBS).
/// </summary>
public sealed record ClienteFidelidadeAmigavel(ClienteFinanceiro Cliente)
{
    public string Nome => Cliente.Nome;

    /// <summary>
    /// Os chips do registro: o código, a fidelidade, a identificação, a fantasia, o endereço e a observação.
    /// </summary>
    public IReadOnlyList<ChipInfo> Chips => ChipsDeCliente.Montar(
        Cliente.Nome,
        Cliente.CodInterno,
        Cliente.Cpf,
        Cliente.Fantasia,
        Cliente.Endereco,
        Cliente.Complemento,
        Cliente.Bairro,
        Cliente.Cep,
        Cliente.Cidade,
        Cliente.Uf,
        Cliente.Observacao,
        Cliente.PercDescontoFidelidade);

    public override string ToString() => Cliente.Nome;
}
