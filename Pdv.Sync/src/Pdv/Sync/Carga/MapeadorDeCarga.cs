using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Pdv.Sync.Carga;

/// <summary>
/// Traduz um registro da varredura do Firebird (JSON, com as colunas como vieram do fonte) para a linha
/// que entra no PostgreSQL.
/// </summary>
/// <remarks>
/// São três transformações, nesta ordem:
/// <list type="number">
///   <item><description>Passa para <c>snake_case</c> (<c>CodFilial</c> → <c>cod_filial</c>); as exceções vão no mapa.</description></item>
///   <item><description>Corta o que o alvo não tem — a origem carrega decenas de campos auxiliares de layout.</description></item>
///   <item><description>Converte os tipos, porque o <c>Jsonb</c> entrega tudo como texto: datas ISO viram <see cref="DateTime"/> e o binário vem em base64.</description></item>
/// </list>
/// </remarks>
public sealed class MapeadorDeCarga
{
    /// <summary>
    /// Datas em ordem de preferência: primeiro a forma brasileira (<c>10-03-2024 17:59</c>), depois a ISO,
    /// que aparece em campos de auditoria (<c>dta_sql</c>).
    /// </summary>
    private static readonly string[] FormatosDeData =
    [
        "dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy",
        "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"
    ];

    private readonly IReadOnlyDictionary<string, string> _overrides;
    private readonly HashSet<string> _colunasDaTabela;
    private readonly HashSet<string>? _apenas;
    private readonly HashSet<string> _descartadas = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="colunasDaTabela">As colunas existentes no PostgreSQL — qualquer outra é descartada.</param>
    /// <param name="overrides">
    /// Troca a derivação automática para um campo: o nome do fonte apontando para o nome do alvo.
    /// </param>
    /// <param name="apenasColunas">
    /// Restringe a saída a estas colunas. A chave primária <b>deve</b> estar aqui — as que a compõem não
    /// são chutadas com nulo, porque o <c>ON CONFLICT</c> depende delas.
    /// </param>
    public MapeadorDeCarga(
        IEnumerable<string> colunasDaTabela,
        IReadOnlyDictionary<string, string>? overrides = null,
        IEnumerable<string>? apenasColunas = null)
    {
        // Table column names are lowercased and compared ignoring case, so a derived name such as
        // "cod_filial" matches "COD_FILIAL" as well.
        _colunasDaTabela = colunasDaTabela.Select(c => c.ToLowerInvariant())
                                          .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _overrides = overrides ?? new Dictionary<string, string>();
        _apenas = apenasColunas?.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Colunas do fonte que o JSON trazia mas o alvo não recebe. Útil para auditoria da ETL.</summary>
    public IReadOnlyCollection<string> Descartadas => _descartadas;

    /// <summary>
    /// Traduz um registro. A ordem do dicionário segue a ordem do fonte, então o <c>MERGE</c> do Postgres
    /// sempre recebe as mesmas colunas de cada tabela.
    /// </summary>
    public Dictionary<string, object?> Mapear(JsonElement registro)
    {
        Dictionary<string, object?> saida = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty campo in registro.EnumerateObject())
        {
            // `_coletado_em` e afins não são colunas do fonte: entram no JSON só para a ingestão datar o registro.
            if (campo.Name.StartsWith('_'))
            {
                // Underscore-prefixed fields are not recorded as discarded either.
                continue;
            }

            // An override's target is used exactly as given, with no snake_case step, and it must
            // still be a table column or the field is dropped.
            string coluna = _overrides.TryGetValue(campo.Name, out string? novo) ? novo : ParaSnakeCase(campo.Name);

            if (!_colunasDaTabela.Contains(coluna))
            {
                // This records the source name, not the derived one. The set lives as long as the
                // instance, so it accumulates across every record mapped.
                _descartadas.Add(campo.Name);
                continue;
            }

            // Fields left out by the column restriction are skipped without being added to the
            // discarded list.
            if (_apenas is not null && !_apenas.Contains(coluna))
            {
                continue;
            }

            // If two source fields resolve to the same column, the one that comes later in the
            // JSON overwrites the earlier one.
            saida[coluna] = Converter(campo.Value, coluna);
        }

        return saida;
    }

    /// <summary>
    /// <c>CodGrupoFornecedor</c> → <c>cod_grupo_fornecedor</c>.
    /// </summary>
    /// <remarks>
    /// Separa cada palavra de <i>caixa alta</i>, e mantém junto as siglas (<c>NFeCodigo</c>, não
    /// <c>n_fe_codigo</c>).
    /// </remarks>
    public static string ParaSnakeCase(string nome)
    {
        if (string.IsNullOrEmpty(nome))
        {
            return nome;
        }

        StringBuilder sb = new(nome.Length + 8);
        for (int i = 0; i < nome.Length; i++)
        {
            char c = nome[i];
            bool caixaAlta = char.IsUpper(c);
            if (caixaAlta && i > 0)
            {
                // For example, "NFeCodigo" gives "nfe_codigo" and "Cod2Filial" gives
                // "cod2_filial". An all-caps name like "ABC" gives "abc".
                bool anteriorMinuscula = char.IsLower(nome[i - 1]) || char.IsDigit(nome[i - 1]);
                // Maiúsculas seguidas formam uma sigla e ficam juntas: só corta depois de minúscula ou dígito.
                if (anteriorMinuscula)
                {
                    sb.Append('_');
                }
            }
            sb.Append(caixaAlta ? char.ToLowerInvariant(c) : c);
        }

        return sb.ToString();
    }

    private static object? Converter(JsonElement valor, string coluna)
    {
        switch (valor.ValueKind)
        {
            case JsonValueKind.Null or JsonValueKind.Undefined:
                return null;
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                // Whole numbers that fit in a long stay long. A value like 10.5, or an integer too
                // large for long, becomes decimal instead.
                return valor.TryGetInt64(out long l) ? l : valor.GetDecimal();
            case JsonValueKind.String:
                // The binary check runs before the date check, so these two columns are never
                // parsed as dates.
                if (EhBinaria(coluna))
                {
                    return Base64(valor.GetString());
                }
                return ConverterTexto(valor.GetString(), coluna);
            // JSON objects and arrays have no column type here and are written as null.
            default:
                return null;
        }
    }

    /// <summary>
    /// Colunas que em PostgreSQL são <c>bytea</c> e na origem são blobs Firebird expostos como texto
    /// <b>base64</b> — a varredura sempre as serializa assim. Sem tratar como binário o MERGE recebe o
    /// texto e o Postgres recusa com <c>42804: certificadodigital is of type bytea but expression is of
    /// type text</c>, derrubando o lote inteiro da tabela.
    /// </summary>
    /// <remarks>
    /// Verificado na varredura: <c>empresa.CertificadoDigital</c> e <c>pafecf.Imagem</c> são os únicos
    /// campos de blob do levantamento inteiro — a relação é fechada, não uma heurística por nome.
    /// </remarks>
    private static bool EhBinaria(string coluna) =>
        coluna is "certificadodigital" or "imagem";

    private static byte[]? Base64(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }
        try
        {
            return Convert.FromBase64String(texto.Trim());
        }
        catch (FormatException)
        {
            // Base64 inválido é tratado como registro sem o binário.
            return null;
        }
    }

    private static object? ConverterTexto(string? texto, string coluna)
    {
        if (texto is null)
        {
            return null;
        }

        // Só colunas com `dta` ou `data` no nome são convertidas para data; as demais continuam texto.
        bool eData = coluna.Contains("dta", StringComparison.OrdinalIgnoreCase)
                  || coluna.Contains("data", StringComparison.OrdinalIgnoreCase);
        if (!eData)
        {
            return texto;
        }

        // The text is trimmed first and the formats are tried in order. So "10-03-2024" is always
        // read day first, giving 10 March. A date column whose text matches nothing ends up null,
        // not as the original text.
        if (DateTime.TryParseExact(texto.Trim(), FormatosDeData, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
        {
            return d;
        }

        // Último recurso para formatos não previstos; se nem assim reconhecer, a coluna fica nula.
        return DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) ? dt : null;
    }
}
