/*
 * Checks the fiscal rules without a database or network. It covers the access key check digit,
 * ICMS on the two-item cart under the normal regime, refusal of a CSOSN in that regime, and the
 * validator's refusal of a bad customer CPF. Calcular maps the cart through a local registry and
 * runs the same steps as NfeTeste: default choices, then the fiscal engine.
 */
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Xunit;

namespace Pdv.Tests.Fiscal;

public sealed class RegrasFiscaisTeste
{
    [Fact]
    public void Chave_de_acesso_leva_o_digito_verificador_do_modulo_11()
    {
        // The pieces line up in the expected key as 52 | 0604 | CNPJ | 55 | 012 | 000000780 | 0 |
        // 26730161, followed by one final check digit, 44 digits in all.
        var chave = ChaveAcesso.Montar(52, new DateTime(2006, 4, 1), "33009911002506", 55, 12, 780, 0, 26730161);

        Assert.Equal("52060433009911002506550120000007800267301615", chave);
        Assert.Equal(780, ChaveAcesso.ExtrairNumero(chave));
    }

    private static (VendaNfe Venda, EscolhasNfe Escolhas, NfeRascunho Rascunho) Calcular(ContextoFiscalNfe contexto)
    {
        var emitente = new EmitenteLocalNfe
        {
            Cnpj = SefazDeTeste.Cnpj, RazaoSocial = "LOJA TESTE LTDA", Endereco = "RUA DAS FLORES", Numero = "100",
            Bairro = "CENTRO", CodCidade = 1, CodIbge = 3550308, Cidade = "SAO PAULO", Uf = "SP", Cep = "01001000"
        };
        // The local product registry repeats the NCMs of SefazDeTeste.Itens, and both products
        // point to tax rule 1 from Contexto.
        var produtos = new Dictionary<long, ProdutoLocalNfe>
        {
            [101] = new() { CodPlu = 101, CodImposto = 1, CodInterno = "101", Unidade = "UN", Ncm = "22021000" },
            [102] = new() { CodPlu = 102, CodImposto = 1, CodInterno = "102", Unidade = "UN", Ncm = "19053100" },
        };
        var venda = VendaNfeDoCarrinho.Mapear(SefazDeTeste.Itens(), SefazDeTeste.Dinheiro(21.25m), null, 5, 1,
            new CadastroLocalNfe(emitente, produtos, new Dictionary<long, ClassTribNfe>())).Venda;
        var escolhas = EscolhasNfePadrao.Montar(contexto, venda);
        return (venda, escolhas, MotorFiscalNfe.Calcular(contexto, venda, escolhas));
    }

    [Fact]
    public void CST_00_no_regime_normal_destaca_18_por_cento_por_item_e_no_total()
    {
        var (_, _, rascunho) = Calcular(NfeTeste.Contexto(tpoRegime: 3, cst: 0));

        Assert.Empty(rascunho.Recusas);
        Assert.All(rascunho.Itens, i => Assert.Equal("ICMS00", i.GrupoIcms));
        // At 18%, 17.00 gives 3.06 and 4.25 gives 0.765, which is expected as 0.76.
        Assert.Equal([3.06, 0.76], rascunho.Itens.Select(i => i.ValIcms));
        // The total is the sum of the rounded items (3.06 + 0.76 = 3.82), not 18% of 21.25
        // (3.825).
        Assert.Equal(3.82, rascunho.Totais.ValIcms, 2);
        Assert.Equal(21.25, rascunho.Totais.ValVnf, 2);
    }

    [Fact]
    public void CSOSN_numa_loja_do_regime_normal_e_recusado()
    {
        // Regime 3 with code 102 must produce refusal V07.
        var (_, _, rascunho) = Calcular(NfeTeste.Contexto(tpoRegime: 3, cst: 102));

        Assert.Contains(rascunho.Recusas, r => r.Codigo == "V07");
    }

    [Fact]
    public void Validador_recusa_destinatario_com_CPF_invalido()
    {
        // Only the last two digits differ from the default CPF 52998224725, and that alone makes
        // the document invalid.
        var contexto = NfeTeste.Contexto(tpoRegime: 1, cst: 102, cpfCliente: "52998224700");
        var (venda, escolhas, rascunho) = Calcular(contexto);

        Assert.Contains(ValidadorNfe.Validar(contexto, venda, escolhas, rascunho, tpAmbLocal: 2), r => r.Codigo == "DEST_DOCUMENTO");
    }
}
