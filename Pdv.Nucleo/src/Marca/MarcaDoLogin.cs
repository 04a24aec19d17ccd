using Npgsql;
using Pdv.Dados.Repositorios;

namespace Pdv.Nucleo.Marca;

/// <summary>
/// Monta a marca da revenda e grava no banco local durante o login.
/// </summary>
public sealed class MarcaDoLogin
{
    /// <summary>
    /// Result when no brand fetch is given: nothing saved, no cadastro logo and no warning.
    /// </summary>
    private static readonly ResultadoMarca Nada = new(false, false, "");

    private readonly MarcaRepositorio _marcas;

    public MarcaDoLogin(MarcaRepositorio marcas)
    {
        _marcas = marcas ?? throw new ArgumentNullException(nameof(marcas));
    }

    /// <summary>
    /// A logo de cadastro só é baixada de novo quando o timestamp que veio na resposta do
    /// login é diferente do gravado. Sem logo gravada, baixa sempre.
    /// </summary>
    public static bool PrecisaDaLogoDeCadastro(CacheDaMarca cache, string dtaDoServidor)
    {
        ArgumentNullException.ThrowIfNull(cache);
        if (!cache.TemLogoCadastro) return true;
        // Without a timestamp on either side a change can't be detected, so the logo already
        // stored is kept.
        if (string.IsNullOrWhiteSpace(dtaDoServidor) || string.IsNullOrWhiteSpace(cache.DtaAlteracao))
            return false;
        // Compared ordinally after trimming, so any textual difference, even in date format,
        // counts as a change and forces a download.
        return !string.Equals(cache.DtaAlteracao.Trim(), dtaDoServidor.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// O que vai para o repositório. As 2 logos pequenas saem da resposta da marca; a
    /// grande, de outra chamada, pode não ter vindo nesta rodada e aí o que estava gravado
    /// fica, com o timestamp antigo.
    /// </summary>
    public static MarcaParaGravar ParaGravar(
        MarcaDaRevenda marca,
        MarcaDaRevenda? daLogoGrande,
        CacheDaMarca cache)
    {
        ArgumentNullException.ThrowIfNull(marca);
        ArgumentNullException.ThrowIfNull(cache);

        var logoCadastro = daLogoGrande?.LogoCadastro;

        // O DTA_ALTERACAO acompanha a logo de cadastro gravada: se ela precisava ser
        // baixada e não veio, o timestamp antigo fica, senão a próxima volta não tenta
        // de novo.
        var dta = PrecisaDaLogoDeCadastro(cache, marca.DtaAlteracao) && logoCadastro == null
            ? cache.DtaAlteracao
            : marca.DtaAlteracao;

        // A null LogosPequenasLidas counts as not read. When the flag is true, both small logos
        // are written even if both are null.
        var logosPequenas = marca.LogoTopbar != null || marca.LogoIcone != null
                            || marca.LogosPequenasLidas == true;

        return new MarcaParaGravar(
            CodRevenda: marca.CodRevenda,
            CorPrimaria: marca.CorPrimaria,
            CorSecundaria: marca.CorSecundaria,
            CorLogo: marca.CorLogo,
            DtaAlteracao: dta,
            GravarLogosPequenas: logosPequenas,
            LogoTopbar: marca.LogoTopbar,
            LogoIcone: marca.LogoIcone,
            GravarLogoCadastro: logoCadastro != null,
            LogoCadastro: logoCadastro);
    }

    /// <summary>
    /// Busca a marca, baixa a logo de cadastro se o timestamp mudou e grava. Falhas do
    /// banco local voltam como aviso no resultado.
    /// </summary>
    public async Task<ResultadoMarca> AtualizarAsync(
        int codEmpresa,
        int codLoja,
        BuscarMarcaNaApi buscarMarca,
        BuscarLogoDeCadastroNaApi? buscarLogoDeCadastro = null,
        CancellationToken ct = default)
    {
        if (buscarMarca == null) return Nada;

        var marca = await buscarMarca(ct).ConfigureAwait(false);
        string aviso;
        // With no brand from the API the result is always not saved, and any local client-direct
        // brand is dropped.
        if (marca == null)
        {
            aviso = DiagnosticoMarca.NaoObtida(codEmpresa);
            try
            {
                if (await _marcas.DescartarMarcaDeClienteDiretoAsync(codEmpresa, codLoja, ct).ConfigureAwait(false))
                    aviso = Juntar(aviso, DiagnosticoMarca.ArteDeRevendaDescartada(codEmpresa, codLoja));
            }
            catch (NpgsqlException ex)
            {
                // A database failure here only adds to the warning and does not throw.
                aviso = Juntar(aviso, DiagnosticoMarca.BancoLocalIndisponivel(ex.Message));
            }
            return new ResultadoMarca(false, false, aviso);
        }

        try
        {
            var cache = await _marcas.LerCacheAsync(codEmpresa, codLoja, ct).ConfigureAwait(false);
            aviso = "";

            MarcaDaRevenda? daLogoGrande = null;
            // Without a logo delegate nothing is downloaded, so ParaGravar keeps the stored
            // timestamp and the next login tries again.
            if (buscarLogoDeCadastro != null && PrecisaDaLogoDeCadastro(cache, marca.DtaAlteracao))
            {
                daLogoGrande = await buscarLogoDeCadastro(ct).ConfigureAwait(false);
                // Both cases leave the stored logo and timestamp untouched; only the warning
                // differs.
                if (daLogoGrande == null)
                    aviso = DiagnosticoMarca.LogoDeCadastroNaoObtida();
                else if (daLogoGrande.LogoCadastro == null)
                    aviso = DiagnosticoMarca.SemLogoDeCadastroNaRevenda(marca.CodRevenda);
            }

            var parametros = ParaGravar(marca, daLogoGrande, cache);
            if (!parametros.GravarLogosPequenas)
                aviso = Juntar(aviso, DiagnosticoMarca.SemLogosPequenasNaResposta(marca.CodRevenda));

            var gravado = await _marcas.GravarAsync(codEmpresa, codLoja, parametros, ct)
                .ConfigureAwait(false);
            if (!gravado)
                aviso = Juntar(aviso, DiagnosticoMarca.NaoGravada(codEmpresa, codLoja));

            return new ResultadoMarca(gravado, parametros.GravarLogoCadastro, aviso);
        }
        catch (NpgsqlException ex)
        {
            // Only Npgsql errors become a warning. Exceptions from the fetch delegates or from
            // cancellation still propagate.
            return new ResultadoMarca(false, false,
                DiagnosticoMarca.BancoLocalIndisponivel(ex.Message));
        }
    }

    private static string Juntar(string atual, string novo)
        => string.IsNullOrEmpty(atual) ? novo : atual + "\n" + novo;
}
