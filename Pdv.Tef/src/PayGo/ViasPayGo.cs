/*
 * Decides the client and establishment receipt texts from transaction data entries. Entry 244
 * selects the copies: "1" client, "2" establishment, "3" or blank both. A non-blank entry 83 also
 * forces the establishment copy. Each copy prefers its own entries and falls back to entry 82. A
 * copy not selected is an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pdv.Tef.PayGo;

/// <summary>Decisão pura de impressão de comprovante PayGo Web.</summary>
public static class ViasPayGo
{
    public readonly record struct Vias(string Cliente, string Estabelecimento);

    public static Vias Montar(IReadOnlyDictionary<ushort, string> dados, bool viaClienteReduzida)
    {
        ArgumentNullException.ThrowIfNull(dados);
        string tipo = Ler(dados, 244).Trim();
        if (tipo.Length == 0)
        {
            // Other values, such as "4", select no client copy and an establishment copy only when
            // entry 83 has text.
            tipo = "3";
        }

        bool temCliente = tipo is "1" or "3";
        bool temEstabelecimento = tipo is "2" or "3"
            || Ler(dados, 83).Trim().Length > 0;

        string completa = Ler(dados, 82);
        string estabelecimento = "";
        if (temEstabelecimento)
        {
            string viaEstabelecimento = Ler(dados, 83);
            estabelecimento = viaEstabelecimento.Trim().Length > 0
                ? viaEstabelecimento
                : completa;
        }

        string cliente = "";
        if (temCliente)
        {
            // With the reduced option, entry 85 is tried before 84; otherwise 84 is tried before
            // 85.
            string viaCliente = Ler(
                dados,
                viaClienteReduzida ? (ushort)85 : (ushort)84);
            if (viaCliente.Trim().Length == 0)
            {
                viaCliente = Ler(dados, viaClienteReduzida ? (ushort)84 : (ushort)85);
            }

            cliente = viaCliente.Trim().Length > 0 ? viaCliente : completa;
        }

        return new Vias(Normalizar(cliente), Normalizar(estabelecimento));
    }

    /// <summary>Normaliza quebras usadas pelo core e remove linhas vazias de borda.</summary>
    public static string Normalizar(string texto)
    {
        // CRLF is replaced first so it does not become two breaks. Trimming line ends turns
        // whitespace-only lines into empty ones, which are then dropped at the edges.
        List<string> linhas = (texto ?? "")
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(linha => linha.TrimEnd())
            .ToList();

        while (linhas.Count > 0 && linhas[^1].Length == 0)
        {
            linhas.RemoveAt(linhas.Count - 1);
        }

        while (linhas.Count > 0 && linhas[0].Length == 0)
        {
            linhas.RemoveAt(0);
        }

        // Inner blank lines are kept, and the output always uses bare '\n' breaks.
        return string.Join('\n', linhas);
    }

    private static string Ler(IReadOnlyDictionary<ushort, string> dados, ushort info)
        => dados.TryGetValue(info, out string? valor) ? valor ?? "" : "";
}
