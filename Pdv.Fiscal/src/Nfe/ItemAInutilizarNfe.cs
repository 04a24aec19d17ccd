using System;
using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

/// <summary>
///   Item da fila de inutilização de numeração de NFC-e: faixa + motivo
///   + quem pediu.
/// </summary>
public sealed record ItemAInutilizarNfe(
  int Versao,
  int CodEmpresa,
  int CodLoja,
  int NumCaixa,
  int Serie,
  long NumNF,
  long CodCertificado,
  string Motivo,
  DateTimeOffset CriadoEm
) {

  /// <summary>
  ///   A linha da fila não virou item — marcador de exibição, NÃO persistido.
  /// </summary>
  [JsonIgnore]
  public bool Ilegivel {
    // Uses the compiler-made backing field; with JsonIgnore, a deserialized item always comes back
    // false, so only code that builds the record sets it.
    get { return field; }
    init;
  }

}
