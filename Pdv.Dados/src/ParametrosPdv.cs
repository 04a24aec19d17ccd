namespace Pdv.Dados.Repositorios;

/// <summary>
/// A configuração lida do banco — de <c>tb_pdv_parametros_gerais</c>, <c>tb_pdv</c> ou
/// <c>tb_pdv_config</c>.
/// </summary>
/// <remarks>
/// É um mapa de coluna para valor, e não um <c>record</c> com cada campo. A configuração tem
/// muitos campos, qualquer um pode faltar no banco, e o valor pode chegar em mais de um tipo:
/// o <c>bool</c> como <c>'t'</c>, o inteiro como <c>long</c>, o decimal como <c>double</c>.
/// Cada leitor converte e cai no padrão quando não reconhece o valor.
/// </remarks>
public sealed class ParametrosPdv
{
    /// <summary>
    /// _valores. Atribuído por <see cref="ParametrosPdv.ParametrosPdv"/>.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyDictionary<string, object> _valores;

    /// <summary>
    /// The dictionary is kept as given, not copied; later changes by the caller are visible through
    /// this object.
    /// </summary>
    public ParametrosPdv(System.Collections.Generic.IReadOnlyDictionary<string, object> valores)
    {
        // Null is refused, but an empty map is valid and makes every reader return its default.
        _valores = valores ?? throw new System.ArgumentNullException(nameof(valores));
    }

    /// <summary>
    /// As colunas que voltaram, na grafia normalizada.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> Colunas => _valores.Keys;

    /// <summary>
    /// Se a coluna existe na linha, independentemente do valor.
    /// </summary>
    public bool Existe(string coluna) => _valores.ContainsKey(Normalizar(coluna));

    /// <summary>
    /// Booleano de coluna. Aceita <c>bool</c>, o texto <c>'t'</c>/<c>'true'</c>/<c>'1'</c> e
    /// inteiro diferente de zero; o resto dá o padrão.
    /// </summary>
    public bool Flag(string coluna, bool padrao = false) => Bruto(coluna) switch
    {
        bool b   => b,
        string s => s == "t" || s == "T" || s == "true" || s == "TRUE" || s == "1",
        int i    => i != 0,
        long l   => l != 0,
        _        => padrao,
    };

    /// <summary>
    /// Inteiro de coluna. Um inteiro longo vem como <c>long</c>; cobre também <c>short</c>,
    /// <c>decimal</c> e texto numérico.
    /// </summary>
    public int Inteiro(string coluna, int padrao = 0) => Bruto(coluna) switch
    {
        int  i            => i,
        long l            => (int)l,
        short s           => s,
        decimal d         => (int)d,
        string s when int.TryParse(s, out var i) => i,
        _                 => padrao,
    };

    /// <summary>
    /// Decimal de coluna. O texto é lido na cultura invariante.
    /// </summary>
    public decimal Decimal(string coluna, decimal padrao = 0m) => Bruto(coluna) switch
    {
        decimal d         => d,
        double d          => (decimal)d,
        float f           => (decimal)f,
        int i             => i,
        string s when decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
        _                 => padrao,
    };

    /// <summary>
    /// Texto de coluna. Devolve o que o banco guardou, sem aparar nem completar o campo.
    /// </summary>
    public string? Texto(string coluna, string? padrao = "") => Bruto(coluna)?.ToString() ?? padrao;

    /// <summary>
    /// Data ou nulo de coluna. O Npgsql entrega <c>timestamp</c> como <c>DateTime</c>; o
    /// texto é tentado antes no invariante e depois na cultura local do computador.
    /// </summary>
    public System.DateTime? Data(string coluna) => Bruto(coluna) switch
    {
        System.DateTime d => d,
        string s when System.DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) => d,
        string s when System.DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.DateTimeStyles.None, out var d) => d,
        _ => null,
    };

    /// <summary>
    /// A missing column and a SQL NULL both come back as null here, so both fall to the default.
    /// </summary>
    private object? Bruto(string coluna)
    {
        // Normalizing here keeps the lookups consistent with the lowercased keys built by the
        // repository.
        return _valores.TryGetValue(Normalizar(coluna), out var valor) ? valor : null;
    }

    /// <summary>
    /// Normaliza o nome da coluna para minúsculas.
    /// </summary>
    private static string Normalizar(string coluna)
    {
        // Invariant lowering, so culture rules such as the Turkish dotted i cannot change a key.
        return coluna.ToLowerInvariant();
    }
}
