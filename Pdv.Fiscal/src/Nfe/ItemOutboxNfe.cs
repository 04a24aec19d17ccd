using System;

namespace Pdv.Fiscal.Nfe;

/// <summary>
///   Item da caixa-de-saída da NFC-e (Versao, Tipo, empresa, loja, caixa,
///   chave, NF, série, data-hora de emissão), com a venda
///   (<see cref="RegistroNfeSaida"/>) ou a denegação
///   (<see cref="DenegacaoNfeSaida"/>) e o histórico das tentativas de envio.
/// </summary>
public sealed record ItemOutboxNfe(
  int Versao,
  TipoOutboxNfe Tipo,
  int CodEmpresa,
  int CodLoja,
  int NumCaixa,
  string Chave,
  long NumNF,
  int Serie,
  string DhEmi,
  DateTimeOffset CriadoEm,
  RegistroNfeSaida Registro,
  DenegacaoNfeSaida Denegacao
) {

  /// <summary>Quantas vezes este item já foi enviado à Sefaz.</summary>
  public int Tentativas { get; init; }

  /// <summary>Quando foi a última tentativa de envio (<c>null</c> se nunca foi tentado).</summary>
  public DateTimeOffset? UltimaTentativa { get; init; }

  /// <summary>O código da resposta da <i>última</i> das tentativas.</summary>
  public string UltimoCodigo { get; init; }

  /// <summary>A resposta por extenso da <i>última</i> das tentativas.</summary>
  public string UltimoTexto { get; init; }

  /// <summary>A <i>última</i> das tentativas exige intervenção do operador.</summary>
  public bool ExigeIntervencao { get; init; }

  /// <summary>A venda ficou sem identificação na Sefaz.</summary>
  public bool VendaSemId { get; init; }

}
