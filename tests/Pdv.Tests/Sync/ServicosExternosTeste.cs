/*
 * Exercises the external services against the test ERP's web app. The CEP lookup is pointed at the
 * app's /cep route through a static address and must resolve a known code and return null for an
 * unknown one. Receipt sharing uploads a PDF and reads it back through the returned link. It then
 * sends the link through the WhatsApp client at the app's /whatsapp route, whose recorded messages
 * the test inspects.
 */
using Pdv.Dados.Configuracao;
using Pdv.Sync.Api;
using Xunit;

namespace Pdv.Tests.Sync;

[Collection(nameof(ErpDeTeste))]
public sealed class ServicosExternosTeste
{
    [Fact]
    public async Task CepConhecidoTrazOEnderecoEODesconhecidoNada()
    {
        await using var erp = await ErpDeTeste.IniciarAsync(entrar: false);
        var endereco = erp.App.Urls.First();
        // ServicoCep.Endereco is static, so the previous value is saved here and restored in
        // finally to keep other tests away from this server.
        var anterior = ServicoCep.Endereco;
        ServicoCep.Endereco = endereco + "/cep";
        try
        {
            var se = await new ServicoCep().BuscarAsync("01001-000");
            Assert.Equal(("Praça da Sé", "São Paulo", "SP", "3550308"), (se!.Logradouro, se.Cidade, se.Uf, se.Ibge));
            Assert.Null(await new ServicoCep().BuscarAsync("99999-999"));
        }
        finally
        {
            ServicoCep.Endereco = anterior;
        }
    }

    /// <summary>O comprovante sobe ao ERP e o link vai ao cliente pelo WhatsApp, como o caixa compartilha a venda.</summary>
    [Fact]
    public async Task ComprovanteSobeEOLinkVaiPeloWhatsApp()
    {
        await using var erp = await ErpDeTeste.IniciarAsync();
        var pdf = Path.Combine(Directory.CreateTempSubdirectory("pdv-cupom-").FullName, "venda-15.pdf");
        await File.WriteAllBytesAsync(pdf, "%PDF-1.4 cupom"u8.ToArray());
        var compartilhamento = new ServicoCompartilhamento(erp.Api);

        var link = await compartilhamento.UploadCupomAsync(1, pdf);
        // The link must serve back exactly the bytes that were uploaded.
        Assert.Equal(await File.ReadAllBytesAsync(pdf), await new HttpClient().GetByteArrayAsync(link));

        using var whats = new ServicoWhatsAppIxbemex(new WhatsAppIxbemexConfig { Endereco = erp.App.Urls.First() + "/whatsapp", ApiKey = "teste" });
        Assert.True(await compartilhamento.EnviarPelaApiAsync(whats, 1, 1, "11988887777", "Olá, Maria!", "MERCADINHO MODELO", 15, link!),
            compartilhamento.UltimoErro);
        // The number is passed as 11988887777 and reaches the server with 55 in front; a single
        // share records two messages.
        Assert.Equal(["5511988887777", "5511988887777"], erp.Estado.Copia("whatsapp").Select(m => (string)m["numero"]!));
        // A three-digit number makes the send return false, with an error text containing
        // "inválido".
        Assert.False(await whats.EnviarTextoAsync(1, 1, "123", "curto"));
        Assert.Contains("inválido", whats.UltimoErro);
    }
}
