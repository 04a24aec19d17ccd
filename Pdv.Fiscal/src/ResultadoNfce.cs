namespace Pdv.Fiscal;

/// <summary>
/// Built through Ok or Trava, exactly one of Dados and Erro is set.
/// </summary>
public sealed record ResultadoNfce(NfceDados? Dados, string? Erro)
{
    /// Resultado de sucesso com os dados prontos.
    public static ResultadoNfce Ok(NfceDados dados) => new(dados, null);

    /// <summary>
    /// Venda travada: a NFC-e nao pode ser montada; <paramref name="erro"/>
    /// diz o motivo.
    /// </summary>
    public static ResultadoNfce Trava(string erro) => new(null, erro);
}
