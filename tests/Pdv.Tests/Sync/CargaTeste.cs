/*
 * Runs a full load from the test ERP into the test database and checks what arrived: products, kit
 * items, people, the register security code, the certificate and product images, with the license
 * contract left empty. Then a price is changed on the ERP side, and a partial product load brings
 * back only that record.
 */
using System.Security.Cryptography.X509Certificates;
using Dapper;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Carga;
using Xunit;

namespace Pdv.Tests.Sync;

[Collection(nameof(ErpDeTeste))]
public sealed class CargaTeste
{
    [Fact]
    public async Task CargaCompletaEnchePDepoisAParcialTrazSoOPrecoNovo()
    {
        await using var erp = await ErpDeTeste.IniciarAsync();
        await erp.CarregarTudoAsync();

        await using (var db = await erp.Banco.Fabrica.AbrirAsync())
        {
            Assert.Equal(5, await db.ExecuteScalarAsync<int>("select count(*) from tb_produto where cod_empresa = 1 and cod_loja = 1"));
            Assert.Equal(2, await db.ExecuteScalarAsync<int>("select count(*) from tb_producao_kit_item where cod_produto_capa = 5"));
            Assert.Equal("MARIA DA SILVA", await db.ExecuteScalarAsync<string>("select des_nome from tb_pessoa where cod_pessoa = 2"));
            Assert.Equal("0123456789ABCDEF0123456789ABCDEF",
                await db.ExecuteScalarAsync<string>("select codigo_seguranca_nfce from tb_pdv where num_pdv = 1"));
            // O contrato da licença não vem pela carga.
            Assert.Null(await db.ExecuteScalarAsync<string>("select des_tipo_licenca from tb_loja where id = 1"));
            var (pfx, senha) = await db.QuerySingleAsync<(byte[], string)>("select certificadodigital, des_senha from tb_certificado_digital");
            // The certificate is stored as PKCS#12 bytes together with its password and has to
            // open with them.
            Assert.Contains("11222333000181", X509CertificateLoader.LoadPkcs12(pfx, senha).Subject);
        }
        // The images go to the static ServicoCarga.PastaImagensProdutos that ErpDeTeste sets, so
        // they stay outside the database.
        Assert.True(File.Exists(Path.Combine(ServicoCarga.PastaImagensProdutos, "1.png")));

        var produtos = new ProdutoVendaRepositorio(erp.Banco.Fabrica, 1, 1);
        Assert.Equal(24.90m, (await produtos.BuscarAutoAsync("7891000000014"))!.ValVenda);

        // Changes the product with codPlu 1 on the ERP. The partial load (true) must then report
        // exactly one record, and the barcode lookup must return the new 26.50.
        erp.Estado.Alterar("produtos", p => (int)p["codPlu"]! == 1, p => p["valVenda"] = 26.50m);
        var parcial = await erp.Carga().CargaProdutoAsync(true);
        Assert.True(parcial.Ok, parcial.Mensagem);
        Assert.Equal(1, parcial.TotalRegistros);
        Assert.Equal(26.50m, (await produtos.BuscarAutoAsync("7891000000014"))!.ValVenda);
    }
}
