using System.Globalization;

namespace Pdv.Tef.SiTef;

/// <summary>
/// Campos reunidos a cada volta do <c>ContinuaFuncaoSiTefInterativo</c>.
///
/// Lista e não mapa: um campo repetido vale como lista que cresce a cada recebimento. Um mapa por
/// tipo faria campos de várias ocorrências virarem um campo só. O tipo do campo é um inteiro.
/// </summary>
public sealed class RespostaCliSiTef
{
    private readonly List<(int TipoCampo, string Valor)> _emOrdem = [];
    private readonly Dictionary<int, List<string>> _porCampo = [];

    /// <summary>Sequência exata, na ordem em que chegou.</summary>
    public IReadOnlyList<(int TipoCampo, string Valor)> EmOrdem => _emOrdem;

    public int Quantidade => _emOrdem.Count;

    /// <summary>Guarda mais um campo. Respeita a ordem e o repetido.</summary>
    public void Adicionar(int tipoCampo, string valor)
    {
        // Null is stored as empty text so ParaLog can always read the length.
        var v = valor ?? "";
        _emOrdem.Add((tipoCampo, v));

        if (!_porCampo.TryGetValue(tipoCampo, out var lista))
        {
            // Both collections hold the same values; every change must touch both.
            _porCampo[tipoCampo] = lista = [];
        }

        lista.Add(v);
    }

    public bool Tem(int tipoCampo) => _porCampo.ContainsKey(tipoCampo);

    public IReadOnlyList<string> Valores(int tipoCampo) =>
        _porCampo.TryGetValue(tipoCampo, out var lista) ? lista : [];

    /// <summary>
    /// Safe to index: a list is only stored after its first value is added.
    /// </summary>
    public string? Primeiro(int tipoCampo) =>
        _porCampo.TryGetValue(tipoCampo, out var lista) ? lista[0] : null;

    /// <summary>O último recebido para o tipo. Nulo se não chegou.</summary>
    public string? Ultimo(int tipoCampo) =>
        _porCampo.TryGetValue(tipoCampo, out var lista) ? lista[^1] : null;

    public void Limpar()
    {
        _emOrdem.Clear();
        _porCampo.Clear();
    }

    /// <summary>
    /// Campo 210 como número. Nulo se não chegou ou se não é número.
    /// </summary>
    public int? QuantidadeDePendencias
    {
        get
        {
            // Missing field becomes empty text, which fails the parse and yields null.
            var texto = (Ultimo(210) ?? "").Trim();
            // NumberStyles.None rejects signs, separators and inner spaces, so "-1" or "1,0" give
            // null.
            return int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out var qtd) ? qtd : null;
        }
    }

    /// <summary>
    /// Os campos da pendência agrupados por bloco: 160, 161, 163, 164, 211 e 1319 agrupam; os
    /// demais são ignorados. Um novo bloco começa quando um campo se repete ou quando chega o 160.
    /// </summary>
    public IReadOnlyList<PendenciaCliSiTef> Pendencias()
    {
        var blocos = new List<PendenciaCliSiTef>();
        Dictionary<int, string>? corrente = null;
        foreach (var (tipo, valor) in _emOrdem)
        {
            if (!CamposDoBloco.Contains(tipo))
            {
                continue;
            }

            // A new block starts on the first kept field, on a repeated type, or on 160 once the
            // block has data. Example: 160,161,161 gives two blocks, the second holding only 161.
            if (corrente == null || corrente.ContainsKey(tipo) || (tipo == 160 && corrente.Count > 0))
            {
                if (corrente != null && corrente.Count > 0)
                {
                    blocos.Add(Bloco(corrente));
                }

                corrente = [];
            }

            // Within one block each type appears at most once, because a repeat always opens a new
            // block first.
            corrente[tipo] = valor;
        }

        // The last block has no following field to close it, so it is added here; with no block
        // fields at all the result is empty.
        if (corrente != null && corrente.Count > 0)
        {
            blocos.Add(Bloco(corrente));
        }

        return blocos;
    }

    // Só campos que esta rede devolve no bloco de pendências.
    private static readonly HashSet<int> CamposDoBloco = [160, 161, 163, 164, 211, 1319];

    private static PendenciaCliSiTef Bloco(Dictionary<int, string> campos)
    {
        string? Valor(int tipo) => campos.TryGetValue(tipo, out var v) ? v : null;
        return new(
            Valor(160),
            Valor(161),
            Valor(163),
            Valor(164),
            Valor(211),
            Valor(1319));
    }

    /// <summary>Para o log: o valor só aparece quando o tipo pode ir ao log; dos demais, só o tamanho.</summary>
    public string ParaLog()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (tipo, valor) in _emOrdem)
        {
            if (sb.Length > 0)
            {
                sb.Append("; ");
            }

            sb.Append(tipo.ToString(CultureInfo.InvariantCulture)).Append('=');
            if (ConstantesCliSiTef.ValorPodeIrParaOLog(tipo))
            {
                sb.Append(valor);
            }
            else
            {
                // Restricted values show only their length, e.g. a 16-character value logs as "(16
                // car.)".
                sb.Append('(').Append(valor.Length.ToString(CultureInfo.InvariantCulture)).Append(" car.)");
            }
        }

        return sb.ToString();
    }
}
