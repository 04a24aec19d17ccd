using System;

namespace Pdv.Fiscal.Nfe;

/// <summary>
///   A síntese da <i>última tentativa</i> de uma venda — um nível, a idade e o texto
///   da resposta ou do erro, prontos pra mostrar.
/// </summary>
public sealed record SituacaoOutboxNfe(NivelRegistroNfe Nivel, TimeSpan Idade, string Texto) {

  /// <summary>Estilo de erro.</summary>
  public bool Erro { get { return OutboxRegistroNfe.EstiloErro(Nivel); } }

}
