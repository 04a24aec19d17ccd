using System.Globalization;

namespace Pdv.Tef.SiTef;

/// <summary>Textos dos retornos da CliSiTef, o que pode ir ao log e as restrições das funções.</summary>
public static class ConstantesCliSiTef
{
    /// <summary>Transações desligadas no crédito parcelado: crédito à vista (26), débito (16) e PIX (55).</summary>
    public static readonly IReadOnlyList<int> RestricaoCreditoParcelado = [16, 26, 55];

    /// <summary>Transações desligadas no voucher: crédito (26), débito (16) e PIX (55).</summary>
    public static readonly IReadOnlyList<int> RestricaoVoucher = [16, 26, 55];

    /// <summary>Os campos guardados que marcam a operação do TEF ADM como reimpressão.</summary>
    public static readonly IReadOnlyList<int> CodigosDeReimpressao = [56, 57, 58];

    public static bool EhReimpressao(int tipoCampo) => CodigosDeReimpressao.Contains(tipoCampo);

    // Campos sem dado do portador: vias, QR Code, senhas e os dígitos do cartão ficam fora.
    private static readonly HashSet<int> NoLog =
    [
        0, 100, 105, 106, 107, 110, 111, 112, 123, 130, 131, 132, 133, 134, 135, 146, 147, 156, 158,
        160, 161, 163, 164, 210, 211, 504, 505, 515, 516, 950, 951, 952, 1319, 1321, 2010, 2355, 4029, 4249, 5013,
    ];

    public static bool ValorPodeIrParaOLog(int tipoCampo) => NoLog.Contains(tipoCampo);

    /// <summary>Menus e perguntas vão ao log; a senha do comando 41 e o supervisor nunca.</summary>
    public static bool RespostaPodeIrParaOLog(int comando, int tipoCampo) =>
        comando is 20 or 21 or 42 || (comando != 41 && tipoCampo != 500 && ValorPodeIrParaOLog(tipoCampo));

    public static string TextoDoRetorno(int retorno) => retorno switch
    {
        0 => "Operação concluída.",
        > 0 => $"Transação negada pelo autorizador (código {retorno.ToString(CultureInfo.InvariantCulture)}).",
        -1 => "A CliSiTef não foi configurada.",
        -2 => "Operação cancelada pelo operador.",
        -3 => "Função ou modalidade inválida para a CliSiTef.",
        -4 => "Falta memória no PDV para a CliSiTef.",
        -5 => "Sem comunicação com o SiTef.",
        -6 => "Operação cancelada pelo cliente no pinpad.",
        -8 => "A CliSiTef instalada não tem esta função: está desatualizada.",
        -9 => "Continuação chamada sem uma operação iniciada.",
        -10 => "Falta um parâmetro obrigatório na chamada à CliSiTef.",
        -12 => "Erro no laço da CliSiTef: a operação anterior não terminou.",
        -13 => "Documento fiscal não encontrado na CliSiTef.",
        -15 => "Operação cancelada pela automação.",
        -20 => "Parâmetro inválido passado à CliSiTef.",
        _ => $"Erro da CliSiTef (retorno {retorno.ToString(CultureInfo.InvariantCulture)}).",
    };
}
