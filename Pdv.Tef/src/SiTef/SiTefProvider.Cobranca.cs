/*
 * Charges a credit, debit, Pix or voucher payment through the CliSiTef: it checks the payment type
 * and the configuration, picks the fiscal document the sale's cards share, writes the transaction
 * to the journal with its document, date, time, function, store and terminal, and only then runs
 * the CliSiTef capture behind a waiting screen. Each refusal before the capture returns Negada.
 * The capture's classification chooses between recording an approval and the non-approved path.
 * OutrosRegistrosDoDocumentoAsync reads the journal for other open SiTef records that carry the
 * same document number and date.
 */
using System.Globalization;

namespace Pdv.Tef.SiTef;

/// <summary>A cobrança do SiTef: o documento fiscal, o registro gravado antes do Inicia e o laço da CliSiTef.</summary>
public sealed partial class SiTefProvider
{
    /// <inheritdoc />
    public async Task<ResultadoCobrancaTef> CobrarAsync(TransacaoTef transacao, JornalTef jornal, ITelaTef tela, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(jornal);
        ArgumentNullException.ThrowIfNull(tela);

        // Only these four types reach the CliSiTef; any other type is refused before the
        // configuration or the journal is touched.
        if (transacao.Tipo is not (TipoCobrancaTef.Credito or TipoCobrancaTef.Debito or TipoCobrancaTef.Pix or TipoCobrancaTef.Voucher))
            return new ResultadoCobrancaTef(SituacaoTef.Negada, "Esta forma de pagamento não é cobrada pelo SiTef.");

        // Montar gives either a configuration or a refusal reason; the refusal branch relies on
        // Recusa being set whenever Configuracao is null.
        var path = ParametrosCliSiTef.Montar(_config);
        if (!path.Ok)
        {
            _log.Registrar(transacao.Id, $"SITEF configuracao recusada, nada enviado: {path.Recusa}");
            return new ResultadoCobrancaTef(SituacaoTef.Negada, path.Recusa!);
        }
        var configuracao = path.Configuracao!;

        LinhaCliSiTef linha;
        DocumentoFiscalSiTef documento;
        // Reading Linha or picking the document can throw; any exception but OutOfMemoryException
        // becomes a Negada before the journal is written.
        try
        {
            linha = Linha;
            // Os cartões de uma mesma venda dividem o documento enquanto houver um aprovado sem Finaliza.
            lock (_trava)
                documento = HaCartaoAbertoNoDocumento(_documentoAtual) ? _documentoAtual! : _documentoAtual = Documentos.Novo(transacao.NumCaixa);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, $"SITEF: a linha ou o documento nao subiram, nada enviado: {ex.Message}");
            return new ResultadoCobrancaTef(SituacaoTef.Negada, $"Não foi possível iniciar o TEF SiTef: {ex.Message}");
        }

        _jornais[transacao.Id] = jornal;
        var funcao = ParametrosCliSiTef.FuncaoDaCobranca(transacao.Tipo);
        var hora = DocumentoSiTef.Hora(_agora());
        // The new dictionary copies the existing provider data and overwrites only these six keys;
        // the same cupom, data and hora also go into the operation below, so the journal record
        // matches what the CliSiTef receives.
        transacao.DadosProvedor = new Dictionary<string, string>(transacao.DadosProvedor)
        {
            [ChaveDocumento] = documento.CupomFiscal,
            [ChaveData] = documento.DataFiscal,
            [ChaveHora] = hora,
            [ChaveFuncao] = ((int)funcao).ToString(CultureInfo.InvariantCulture),
            [ChaveLoja] = configuracao.IdLoja,
            [ChaveTerminal] = configuracao.IdTerminal,
        };
        // The record has to reach the disk before Inicia: if the write fails, the charge is
        // refused, so no CliSiTef transaction starts without a journal record.
        try { await jornal.GravarAsync(transacao, ct); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, $"SITEF journal falhou antes do Inicia, nada enviado: {ex.Message}");
            return new ResultadoCobrancaTef(SituacaoTef.Negada, $"Não foi possível registrar a transação TEF no disco; nada foi enviado ao SiTef. Detalhe: {ex.Message}");
        }

        var aguardo = TextoAguardo + (linha.EmHomologacao ? "\n" + TextoHomologacao : "");
        // ParamAdic gets at least one instalment while ParcelasPadrao stays null when none were
        // asked: 3 requested gives 3 and 3, 0 requested gives 1 and null. The QR code goes on
        // screen only for a digital wallet sale with ExibicaoQrCode 3.
        var operacao = new OperacaoCliSiTef
        {
            Funcao = funcao,
            Valor = transacao.Valor,
            CupomFiscal = documento.CupomFiscal,
            DataFiscal = documento.DataFiscal,
            HoraFiscal = hora,
            Operador = _config.Operador,
            ParamAdic = ParametrosCliSiTef.ParamAdic(funcao, Math.Max(transacao.ParcelasSolicitadas, 1), _config.ExibicaoQrCode),
            ParcelasPadrao = transacao.ParcelasSolicitadas > 0 ? transacao.ParcelasSolicitadas : null,
            QrCodeNaTela = funcao == FuncaoCliSiTef.VendaCarteiraDigital && _config.ExibicaoQrCode == 3,
            TextoDoAguardo = aguardo,
        };
        _log.Registrar(transacao.Id, $"SITEF Inicia {(int)funcao} valor {transacao.Valor:0.00} cupom {documento.CupomFiscal} " +
                                     $"data {documento.DataFiscal} hora {hora} terminal {configuracao.IdTerminal}");

        ResultadoCapturaCliSiTef resultado;
        try
        {
            await AbrirAguardoSemFalharAsync(tela, aguardo);
            resultado = await new CapturaCliSiTef(tela, _log, transacao.Id).ExecutarAsync(linha, configuracao, operacao);
        }
        finally
        {
            // The waiting screen is closed whether the capture returns or throws.
            await FecharAguardoSemFalharAsync(tela);
        }

        // Only Aprovada leads to RegistrarAprovadaAsync, which also receives ct; every other
        // classification goes to NaoAprovadaAsync.
        return resultado.Classificacao == ClassificacaoCliSiTef.Aprovada
            ? await RegistrarAprovadaAsync(transacao, jornal, resultado, configuracao, linha, funcao, ct)
            : await NaoAprovadaAsync(transacao, jornal, resultado, configuracao, linha, funcao);
    }

    /// <summary>Os outros registros SiTef abertos no journal com o mesmo documento; ilegível quando a leitura avisou ou falhou.</summary>
    private async Task<(IReadOnlyList<TransacaoTef> Outros, bool Ilegivel)> OutrosRegistrosDoDocumentoAsync(JornalTef jornal, TransacaoTef transacao)
    {
        var cupom = Dado(transacao, ChaveDocumento);
        var data = Dado(transacao, ChaveData);
        try
        {
            // The caller's token is not passed here, so this read is not cancelled by it.
            var leitura = await jornal.ListarAbertasAsync(transacao.CodEmpresa, transacao.CodLoja, CancellationToken.None);
            // A match needs both the document number and the fiscal date, a different Id and the
            // SiTef provider.
            var outros = leitura.Transacoes.Where(t => t.Id != transacao.Id && t.Provedor == ProvedorTef.SiTef
                                                       && Dado(t, ChaveDocumento) == cupom && Dado(t, ChaveData) == data).ToList();
            // Any warning from the read marks the result ilegível, even though the records found
            // are still returned.
            return (outros, leitura.Avisos.Count > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught, giving an empty list flagged ilegível; any
            // other exception propagates.
            _log.Registrar(transacao.Id, $"SITEF journal ilegivel: {ex.Message}");
            return ([], true);
        }
    }
}
