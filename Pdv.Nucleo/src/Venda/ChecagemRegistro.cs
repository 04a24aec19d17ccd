namespace Pdv.Nucleo.Venda;

/// <summary>Veredicto de uma regra de registro, com a mensagem para o operador.</summary>
public readonly record struct ChecagemRegistro(VeredictoRegistro Veredicto, string Mensagem)
{
    public static ChecagemRegistro Ok => new(VeredictoRegistro.Ok, "");

    public static ChecagemRegistro Recusa(string mensagem) => new(VeredictoRegistro.Recusado, mensagem);

    public static ChecagemRegistro Confirmacao(string mensagem) => new(VeredictoRegistro.Confirmar, mensagem);
}
