using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Marca;

namespace Pdv.App.Marca;

/// <summary>Lê a marca gravada no banco local e a aplica às telas.</summary>
public sealed class CarregadorDeMarca
{
    private readonly MarcaRepositorio _marcas;

    public CarregadorDeMarca(FabricaConexao fabrica)
    {
        _marcas = new MarcaRepositorio(fabrica);
    }

    /// <summary>
    /// A marca da loja do último login aceito; sem ele, a neutra.
    /// </summary>
    public void AplicarAntesDoLogin()
    {
        if (UltimaSessao.Loja() is { } loja)
            AplicarDaEmpresa(loja.CodEmpresa, loja.CodLoja);
        else
            AplicadorDeMarca.Aplicar(MarcaVisual.Neutra);
    }

    public void AplicarDaEmpresa(int codEmpresa, int codLoja)
    {
        var linha = _marcas.Buscar(codEmpresa, codLoja);
        AplicadorDeMarca.Aplicar(MarcaVisual.Montar(linha?.CodRevenda, linha?.CorPrimaria, linha?.CorSecundaria,
            linha?.CorLogo, linha?.LogoTopbar, linha?.LogoIcone, linha?.LogoCadastro));
    }
}
