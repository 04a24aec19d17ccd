using Dapper;
using Npgsql;

using Pdv.Dados.Conexao;

using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;

namespace Pdv.Fiscal;

/// <summary>
/// Lê a configuração fiscal do caixa e reserva o próximo número de cupom. A reserva segura
/// um lock de sessão do Postgres (<c>pg_advisory_lock</c>) numa conexão dedicada, com chave
/// derivada de empresa, loja e caixa, para que duas emissões do mesmo caixa não leiam o
/// mesmo número. <see cref="ReservaNumeroFiscal.ConfirmarAsync"/> grava o
/// <c>num_ultimo_cupom_nfce</c> usado ainda dentro desse lock.
/// </summary>
public sealed class ConfiguracaoFiscalRepositorio
{
    /// <summary>
    /// Company, store and register come from the constructor and are fixed for the instance. Every
    /// query and the lock key use these same three values.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly int _numCaixa;

    public ConfiguracaoFiscalRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
    }

    /// <summary>
    /// Leitura pura (sem reserva) da configuração fiscal do caixa.
    /// </summary>
    /// <returns>
    /// A configuração, ou <c>null</c> quando não há certificado cadastrado.
    /// </returns>
    public async Task<ConfiguracaoFiscal?> CarregarAsync(string cnpjLoja, CancellationToken ct = default)
    {
        // The connection is only read on and never locked. Two concurrent calls can therefore
        // return the same ProximoNumero.
        using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await CarregarAsync(conexao, cnpjLoja, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// O certificado A1 (PFX + senha), o ambiente e o tipo do certificado, lidos do primeiro
    /// registro de <c>tb_certificado_digital</c>; <c>null</c> quando não há certificado.
    /// </summary>
    public async Task<CertificadoFiscalLocal?> CarregarCertificadoAsync(CancellationToken ct = default)
    {
        using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var linha = await conexao.QueryFirstOrDefaultAsync<(byte[]? Pfx, string Senha, string Amb, string TpoCert)>(new CommandDefinition(
            """
            select certificadodigital,
                   cast(coalesce(des_senha, '') as text),
                   cast(coalesce(tpo_ambiente, '2') as text),
                   cast(coalesce(tpo_certificado, '') as text)
            from tb_certificado_digital
            order by cod_certificado
            limit 1
            """,
            cancellationToken: ct)).ConfigureAwait(false);
        // Returns null both when there is no row and when certificadodigital is null or empty.
        // Null means "no certificate", not an error.
        if (linha.Pfx is not { Length: > 0 })
            return null;
        // Any environment other than the exact trimmed value "1" becomes 2 (homologation). This
        // covers a null column, which the coalesce turns into "2".
        var tpAmb = linha.Amb.Trim() == "1" ? 1 : 2;
        return new CertificadoFiscalLocal(linha.Pfx, linha.Senha, tpAmb, linha.TpoCert.Trim());
    }

    /// <summary>
    /// Adquire o lock do caixa, lê a configuração e devolve a reserva: o chamador faz o
    /// <c>using</c> e chama <see cref="ReservaNumeroFiscal.ConfirmarAsync"/> depois da emissão.
    /// <c>null</c>: o caixa não tem certificado cadastrado (ver <see cref="CarregarAsync"/>).
    /// </summary>
    public async Task<ReservaNumeroFiscal?> ReservarAsync(string cnpjLoja, CancellationToken ct = default)
    {
        // The connection is not in a using because on success it goes to the reservation along
        // with the lock. Only the null and exception paths dispose it here.
        var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            // This blocks until another session holding the same register key releases it. There
            // is no timeout here, only the CancellationToken.
            await AdquirirReservaAsync(conexao, ct).ConfigureAwait(false);
            var configuracao = await CarregarAsync(conexao, cnpjLoja, ct).ConfigureAwait(false);
            if (configuracao is not null)
                return new ReservaNumeroFiscal(this, conexao, configuracao);
            // sem certificado não tem emissão: a reserva não vai ser usada, libera já e
            // não deixa conexão com lock preso.
            if (!await LiberarReservaAsync(conexao).ConfigureAwait(false))
                NpgsqlConnection.ClearPool(conexao);
            await conexao.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        catch
        {
            // This runs before Dispose. If the connection went back to the pool with the session
            // lock still held, the next emission from this register would wait forever.
            await LiberarOuDescartarAsync(conexao).ConfigureAwait(false);
            await conexao.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task<ConfiguracaoFiscal?> CarregarAsync(NpgsqlConnection conexao, string cnpjLoja, CancellationToken ct)
    {
        var cert = await conexao.QueryFirstOrDefaultAsync<(byte[]? Pfx, string Senha, string Amb)>(new CommandDefinition(
            """
            select certificadodigital, coalesce(des_senha, ''), coalesce(tpo_ambiente, '2')
            from tb_certificado_digital
            order by cod_certificado
            limit 1
            """,
            cancellationToken: ct)).ConfigureAwait(false);
        if (cert.Pfx is not { Length: > 0 })
            return null;
        // coalesce gives '' for a null field, so a null Id or Csc only happens when the row is
        // missing. Dapper then returns the tuple's default.
        var caixa = await conexao.QueryFirstOrDefaultAsync<(string? Id, string? Csc, long Cupom)>(new CommandDefinition(
            """
            select coalesce(codigo_seguranca_id_nfce, ''),
                   coalesce(codigo_seguranca_nfce, ''),
                   cast(coalesce(num_ultimo_cupom_nfce, 1) as bigint)
            from tb_pdv
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
              and num_pdv = @numCaixa
            limit 1
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
            cancellationToken: ct)).ConfigureAwait(false);
        // A missing register is an error, unlike a missing certificate, which returns null.
        if (caixa.Id is null || caixa.Csc is null)
            throw new InvalidOperationException("Caixa não cadastrado em tb_pdv para a configuração fiscal informada.");
        // When no row exists the scalar is null, and the return statement treats that as no
        // contingency.
        var contingencia = await conexao.ExecuteScalarAsync<bool?>(new CommandDefinition(
            """
            select coalesce(flg_permite_usar_contigencia_nfce, false)
            from tb_pdv_parametros_gerais
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
            limit 1
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct)).ConfigureAwait(false);
        var tpAmb = cert.Amb.Trim() == "1" ? 1 : 2;
        var idCsc = caixa.Id.Trim();
        var csc = caixa.Csc.Trim();
        // Only homologation falls back to the default CSC. In production an empty CSC passes
        // through as is.
        if (tpAmb == 2 && csc.Length == 0)
        {
            // em homologação sem CSC cadastrado, usa o CSC de homologação.
            var (idHomolog, cscHomolog) = QrCodeNfce.CscHomologacao(cnpjLoja, DateTime.Now.Year);
            idCsc = idHomolog;
            csc = cscHomolog;
        }
        return new ConfiguracaoFiscal(
            tpAmb,
            cert.Pfx,
            cert.Senha,
            idCsc, csc,
            caixa.Cupom <= 0 ? 1 : caixa.Cupom,
            contingencia ?? false);
    }

    /// <summary>Garante <c>num_ultimo_cupom_nfce</c> &gt;= o número usado + 1, numa conexão
    /// própria e sob o lock do caixa.
    /// </summary>
    public async Task GravarProximoNumeroAsync(long numeroUsado, CancellationToken ct = default)
    {
        using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            // Updating under the same lock as ReservarAsync keeps this write from interleaving
            // with an open reservation for the same register.
            await AdquirirReservaAsync(conexao, ct).ConfigureAwait(false);
            await GravarProximoNumeroAsync(conexao, numeroUsado, ct).ConfigureAwait(false);
        }
        finally
        {
            await LiberarOuDescartarAsync(conexao).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Descarta o próximo número do caixa (incrementa <c>num_ultimo_cupom_nfce</c>) sob o
    /// lock do caixa.
    /// </summary>
    public async Task QueimarNumeroAsync(CancellationToken ct = default)
    {
        using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            await AdquirirReservaAsync(conexao, ct).ConfigureAwait(false);
            // An affected row count other than 1 means the register was not found, or the key was
            // duplicated in tb_pdv.
            if (await conexao.ExecuteAsync(new CommandDefinition(
                    """
                    update tb_pdv set num_ultimo_cupom_nfce = coalesce(num_ultimo_cupom_nfce, 1) + 1
                    where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
                    """,
                    new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                    cancellationToken: ct)).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("Não foi possível queimar a numeração fiscal: o caixa não foi encontrado.");
        }
        finally
        {
            await LiberarOuDescartarAsync(conexao).ConfigureAwait(false);
        }
    }

    /// <remarks>
    /// Chave do <c>pg_advisory_lock</c>: os primeiros 8 bytes do SHA-256 de um prefixo fixo
    /// seguido de empresa, loja e caixa.
    /// </remarks>
    internal static long ChaveReserva(int codEmpresa, int codLoja, int numCaixa)
    {
        // The buffer holds 16 bytes: the fixed prefix, then company, loja and caixa, each as
        // little-endian Int32. Endianness is fixed, so every machine produces the same key for the
        // same register.
        Span<byte> dados = stackalloc byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(dados, 0x4E_46_43_45);
        BinaryPrimitives.WriteInt32LittleEndian(dados[4..], codEmpresa);
        BinaryPrimitives.WriteInt32LittleEndian(dados[8..], codLoja);
        BinaryPrimitives.WriteInt32LittleEndian(dados[12..], numCaixa);
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(dados, hash);
        // The first 8 bytes of the hash form the bigint key of pg_advisory_lock. Different
        // registers can in theory collide, and then they just share the lock.
        return BinaryPrimitives.ReadInt64LittleEndian(hash);
    }

    /// <summary>Grava o próximo número na conexão que já segura o lock do caixa.</summary>
    internal async Task GravarProximoNumeroAsync(NpgsqlConnection conexao, long numeroUsado, CancellationToken ct)
    {
        const string sql =
            """
            update tb_pdv
            set num_ultimo_cupom_nfce = greatest(
                coalesce(num_ultimo_cupom_nfce, 0), @proximo)
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
            """;
        if (await conexao.ExecuteAsync(new CommandDefinition(
                sql,
                new { proximo = checked(numeroUsado + 1), codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                cancellationToken: ct)).ConfigureAwait(false) != 1)
            throw new InvalidOperationException("Não foi possível confirmar a numeração fiscal: o caixa não foi encontrado.");
    }

    internal Task<bool> LiberarReservaAsync(NpgsqlConnection conexao)
        => conexao.ExecuteScalarAsync<bool>(new CommandDefinition(
            "select pg_advisory_unlock(@chave)",
            new { chave = ChaveReserva(_codEmpresa, _codLoja, _numCaixa) }));

    private Task AdquirirReservaAsync(NpgsqlConnection conexao, CancellationToken ct)
        => conexao.ExecuteAsync(new CommandDefinition(
            "select pg_advisory_lock(@chave)",
            new { chave = ChaveReserva(_codEmpresa, _codLoja, _numCaixa) },
            cancellationToken: ct));

    private async Task LiberarOuDescartarAsync(NpgsqlConnection conexao)
    {
        try
        {
            if (!await LiberarReservaAsync(conexao).ConfigureAwait(false))
                NpgsqlConnection.ClearPool(conexao);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // If the unlock itself fails, the session may still hold the lock. Clearing the pool
            // keeps it from going back into use.
            NpgsqlConnection.ClearPool(conexao);
        }
    }
}
