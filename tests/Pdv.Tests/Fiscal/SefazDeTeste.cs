using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Pdv.Fiscal;
using Pdv.Nucleo.Venda;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Fiscal;

/// <summary>
/// O substituto da SEFAZ em processo, com <see cref="EnderecosSefaz.EnderecoLocal"/> apontado para ele, e um A1
/// autoassinado feito para os testes.
/// </summary>
public sealed class SefazDeTeste : IAsyncLifetime
{
    public const string Senha = "teste";
    /// <summary>
    /// Used in the certificate subject, in the seeded store and in NfeTeste.Contexto, so the signer
    /// and the issuer agree.
    /// </summary>
    public const string Cnpj = "11222333000181";
    /// <summary>
    /// Set by InitializeAsync and released by DisposeAsync; it stays null if startup never ran.
    /// </summary>
    private IAsyncDisposable? _app;

    public byte[] Pfx { get; }

    public SefazDeTeste()
    {
        using var rsa = RSA.Create(2048);
        // 2048-bit RSA, SHA-256 and PKCS#1 padding; the subject carries the store name followed by
        // ':' and the CNPJ.
        var pedido = new CertificateRequest("CN=LOJA TESTE LTDA:" + Cnpj, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from yesterday so a clock slightly behind does not reject it, and for one year
        // ahead.
        using var certificado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        Pfx = certificado.Export(X509ContentType.Pfx, Senha);
    }

    /// <summary>
    /// Loads a new certificate from the PFX on each call, so every caller owns and disposes its own
    /// instance, as NfeTeste does with using.
    /// </summary>
    public X509Certificate2 Certificado() => X509CertificateLoader.LoadPkcs12(Pfx, Senha);

    public async ValueTask InitializeAsync()
    {
        (_app, var endereco) = await Pdv.Stubs.Servidor.IniciarAsync();
        // EnderecoLocal is static; the collection fixture is shared by every test in "Sefaz", so
        // they all use this one server.
        EnderecosSefaz.EnderecoLocal = endereco + "/sefaz";
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>A loja em SP (Simples Nacional), dois produtos com CSOSN 102, o certificado e o caixa.</summary>
    public void Semear(BancoDeTeste banco, int numCaixa)
    {
        // The PFX and its password are stored in tb_certificado_digital with environment '2'. The
        // last coupon number for the register is stored as 1.
        banco.Executar("""
            insert into tb_estado (cod_estado, des_sigla) values (35, 'SP');
            insert into tb_cidade (cod_cidade, cod_estado, cod_ibge, des_cidade) values (1, 35, 3550308, 'SAO PAULO');
            insert into tb_loja (id, cod_empresa, cod_cidade, num_cnpj, des_razao_social, des_fantasia, des_endereco, num_endereco,
                des_bairro, num_cep, num_telefone, num_insc_estadual, tpo_regime, flg_modulo_sat_nfce_nfe)
            values (1, 1, 1, @cnpj, 'LOJA TESTE LTDA', 'LOJA TESTE', 'RUA DAS FLORES', '100', 'CENTRO', '01001000', '1133334444',
                '111222333444', 1, true);
            insert into tb_produto (cod_plu, cod_empresa, cod_loja, cod_imposto, cod_interno, des_produto, unidade, ncm, val_venda)
            values (101, 1, 1, 1, '101', 'REFRIGERANTE 2L', 'UN', '22021000', 8.50),
                   (102, 1, 1, 1, '102', 'BISCOITO 200G', 'UN', '19053100', 4.25);
            insert into tb_imposto_item (id, impostocapa, flg_padrao, cod_cfop_dentro, cod_origem_produto, cod_icms_situacao_tributaria,
                tpo_calculo_icms, tpo_calculo_icms_st, cod_pis_situacao_tributaria, val_aliq_pis, cod_cofins_situacao_tributaria, val_aliq_cofins)
            values (1, 1, true, 5102, 0, 102, -1, -1, 49, 0, 49, 0);
            insert into tb_imposto_item_icms_uf (id, impostoitem, uf, icms_aliq_interna) values (1, 1, 'SP', 18);
            insert into tb_certificado_digital (cod_certificado, certificadodigital, des_senha, tpo_ambiente) values (1, @pfx, @senha, '2');
            insert into tb_pdv (cod_empresa, cod_loja, num_pdv, num_ultimo_cupom_nfce) values (1, 1, @numCaixa, 1);
            insert into tb_pdv_parametros_gerais (cod_empresa, cod_loja, flg_permite_usar_contigencia_nfce) values (1, 1, true);
            """, new { cnpj = Cnpj, pfx = Pfx, senha = Senha, numCaixa });
    }

    /// <summary>O carrinho de duas linhas: 2 × 8,50 e 1 × 4,25.</summary>
    public static IReadOnlyList<ItemVenda> Itens() =>
    [
        new() { Seq = 1, CodPlu = 101, CodInterno = "101", Descricao = "REFRIGERANTE 2L", Unidade = "UN", Ncm = "22021000",
                Qtd = 2, ValVendaBruto = 8.50m, ValVenda = 8.50m, ValTotalItem = 17.00m },
        new() { Seq = 2, CodPlu = 102, CodInterno = "102", Descricao = "BISCOITO 200G", Unidade = "UN", Ncm = "19053100",
                Qtd = 1, ValVendaBruto = 4.25m, ValVenda = 4.25m, ValTotalItem = 4.25m },
    ];

    /// <summary>
    /// One cash line (form 1, type 0) for the amount given; 21.25 covers the cart exactly.
    /// </summary>
    public static IReadOnlyList<FormaIncluida> Dinheiro(decimal valor) =>
        [new() { CodForma = 1, DesForma = "DINHEIRO", TpoForma = 0, ValRecebido = valor }];
}

/// <summary>
/// Ties the fixture to the "Sefaz" collection, so its tests share a single SefazDeTeste.
/// </summary>
[CollectionDefinition("Sefaz")]
public sealed class ColecaoSefaz : ICollectionFixture<SefazDeTeste>;
