namespace Pdv.Tef.PayGo;

/// <summary>
///     Tabela de credenciadoras PayGo usada pela <see cref="WebLibPayGo" /> para obter o CNPJ
///     da rede credenciadora a partir do nome da rede.
/// </summary>
/// <remarks>
///     Os CNPJs da tabela são os 14 dígitos sem máscara. Cada credenciadora pode ter várias
///     grafias de nome; todas apontam para o mesmo CNPJ.
/// </remarks>
public static class RedesPayGo
{
    /// <summary>Nome da rede → CNPJ da credenciadora.</summary>
    public static IReadOnlyDictionary<string, string> Tabela => PorRede;

    /// <summary>
    ///     CNPJ da credenciadora (ou ""). O nome é aparado e convertido para MAIÚSCULAS antes
    ///     da busca, que é <c>Ordinal</c>.
    /// </summary>
    public static string CnpjDaRede(string? rede)
    {
        // Null becomes empty. Trimming and upper-casing make " cielo " find "CIELO". All keys in
        // the table are written in upper case for this reason.
        var r = (rede ?? "").Trim().ToUpperInvariant();
        // Empty input and unknown names both give "", never null and never an exception.
        return r.Length > 0 && PorRede.TryGetValue(r, out var cnpj) ? cnpj : "";
    }

    // Credenciadoras e suas grafias de nome.
    private static readonly (string Cnpj, string[] Nomes)[] Credenciadoras =
    [
        ("01027058000191", ["CIELO", "CIELO CONECTA", "PIX CIELO"]),
        ("01425787000104", ["REDE"]),
        ("10440482000154", ["GETNET"]),
        ("16501555000157", ["STONE"]),
        ("08561701000101", ["PAGSEG", "PAGBANK"]),
        ("08561701006223", ["PAGSEGURO"]),
        ("58160789000128", ["SAFRAPAY"]),
        ("31872495000172", ["C6BANK", "C6PAY", "C6PIX", "PIX C6 BANK"]),
        ("02038232000164", ["SIPAG", "PIX SICOOB"]),
        ("04962772000165", ["BIN", "FDCORBAN", "CARDSE"]),
        ("92702067000196", ["VERO"]),
        ("12592831000189", ["ELAVON"]),
        ("17887874000105", ["GLOBAL"]),
        ("10573521000191", ["MERCPAG"]),
        ("60701190000104", ["ITI", "PIX ITAU"]),
        ("47866934000174", ["TICKET", "TKTCAR"]),
        ("03506307000157", ["TICKETLOG"]),
        ("04740876000125", ["ALELO", "VELOE"]),
        ("10956143000125", ["GOODCARD"]),
        ("03847413000102", ["BANESECARD"]),
        ("04670195000138", ["CREDSYSTEM"]),
        ("09370323000141", ["LIBERCARD"]),
        ("03645772000179", ["CONDUCTOR"]),
        ("62895230000113", ["CSHOP"]),
        ("62895230000547", ["CREDISHOP"]),
        ("32778350000170", ["AME"]),
        ("24734420000160", ["IZPAY"]),
        ("20551972000181", ["BEBLUE"]),
    ];

    // Par (nome, cnpj) → dicionário NOME→CNPJ.
    private static Dictionary<string, string> Montar()
    {
        // An Ordinal comparison is enough because CnpjDaRede normalizes the case before the
        // lookup.
        var porRede = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (cnpj, nomes) in Credenciadoras)
        {
            foreach (var nome in nomes)
            {
                porRede.Add(nome, cnpj); // ArgumentException de chave repetida = linha duplicada — falha do load, não do pagamento
            }
        }

        return porRede;
    }

    /// <summary>
    /// Static initializers run in textual order. This field must stay below Credenciadoras, or
    /// Montar would read that array while it is still null and the type initializer would fail.
    /// </summary>
    private static readonly Dictionary<string, string> PorRede = Montar();
}
