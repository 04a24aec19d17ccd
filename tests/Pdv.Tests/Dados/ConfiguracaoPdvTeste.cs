/*
 * Checks that ConfiguracaoPdv finds its file by walking up from a start folder and maps its
 * sections. It also checks that a missing file and a malformed file raise two different
 * exceptions. Each test instance gets its own temporary folder, which Dispose deletes with all its
 * contents.
 */
using Pdv.Dados.Configuracao;
using Xunit;

namespace Pdv.Tests.Dados;

public class ConfiguracaoPdvTeste : IDisposable
{
    private readonly DirectoryInfo _raiz = Directory.CreateTempSubdirectory("pdv-config-");

    public void Dispose() => _raiz.Delete(recursive: true);

    [Fact]
    public void AchaOArquivoNumaPastaAcimaELeAsSecoes()
    {
        File.WriteAllText(Path.Combine(_raiz.FullName, ConfiguracaoPdv.NomeArquivo), """
            { "Banco": { "Host": "127.0.0.1", "Porta": 5433, "Nome": "loja", "Usuario": "u", "Senha": "s" },
              "Api": { "Endereco": "http://127.0.0.1:5080", "TimeoutMs": 1000 },
              "WhatsAppIxbemex": { "Endereco": "http://127.0.0.1:5080/whatsapp", "ApiKey": "k" },
              "Enderecos": { "Cep": "http://127.0.0.1:5080/cep" } }
            """);

        // The search starts two levels below the folder that holds the file.
        var config = ConfiguracaoPdv.CarregarProcurandoAcima(_raiz.CreateSubdirectory("bin").CreateSubdirectory("app").FullName);

        Assert.Contains("Port=5433", config.Banco.StringConexao);
        Assert.Contains("Database=loja", config.Banco.StringConexao);
        Assert.Equal("http://127.0.0.1:5080", config.Api.EnderecoEfetivo);
        Assert.Equal(1000, config.Api.TimeoutMs);
        Assert.Equal("k", config.WhatsAppVoti.ApiKey);
        Assert.Equal("http://127.0.0.1:5080/cep", config.Enderecos.Cep);
        // Sefaz comes back null because the Enderecos section does not set it.
        Assert.Null(config.Enderecos.Sefaz);
    }

    [Fact]
    public void ArquivoAusenteOuIlegivelDaoAsExcecoesDaAbertura()
    {
        var pasta = _raiz.CreateSubdirectory("vazia").FullName;
        Assert.Throws<ConfiguracaoAusenteException>(() => ConfiguracaoPdv.CarregarProcurandoAcima(pasta));

        // The file now exists but stops mid-object, which must count as invalid rather than
        // absent.
        File.WriteAllText(Path.Combine(pasta, ConfiguracaoPdv.NomeArquivo), "{ \"Banco\": ");
        Assert.Throws<ConfiguracaoInvalidaException>(() => ConfiguracaoPdv.CarregarProcurandoAcima(pasta));
    }
}
