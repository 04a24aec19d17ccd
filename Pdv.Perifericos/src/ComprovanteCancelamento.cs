namespace Pdv.Perifericos;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// Comprovante do cancelamento de cupom - mesma ficha de 46 colunas e mesmo cabecalho
// do comprovante de caixa, com os dados do cupom cancelado e o usuario.
public static class ComprovanteCancelamento
{
    private const int Largura = 46;

    public static IReadOnlyList<LinhaCupom> Montar(
        long numCupom, int numCaixa, string usuario, DateTime agora, CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        // Validates before anything is generated, so that a null usuario or loja does not produce
        // a half-built receipt.
        ArgumentNullException.ThrowIfNull(usuario);
        ArgumentNullException.ThrowIfNull(loja);

        var linhas = new List<LinhaCupom>();

        if (comCabecalhoTexto)
        {
            var cab = ComprovanteCaixa.Cabecalho(loja);
            linhas.Add(new LinhaCupom(cab[0], Negrito: true, Centrada: true));
            foreach (var l in cab.Skip(1))
            {
                linhas.Add(new LinhaCupom(l, Centrada: true));
            }

            linhas.Add(new LinhaCupom(""));
        }

        linhas.Add(new LinhaCupom(Tracos()));
        // Titulo em uma linha so, maior e em negrito.
        linhas.Add(new LinhaCupom("CANCELAMENTO DE CUPOM", Negrito: true, Dupla: true, Centrada: true));
        linhas.Add(new LinhaCupom(Tracos()));
        // Sem separação por chave (rótulo + valor): só os dados do cupom + operador.
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom("Data: " + agora.ToString("dd/MM/yyyy HH:mm", PtBr)));
        linhas.Add(new LinhaCupom("Cupom: " + numCupom.ToString(PtBr)));
        // Zero-pads the till number to 3 digits: 7 becomes "007"; numbers of 1000 and up are kept
        // in full.
        linhas.Add(new LinhaCupom("Caixa: " + numCaixa.ToString(PtBr).PadLeft(3, '0')));
        // Breaks the usuario line every 46 characters, even in the middle of a word, so it never
        // goes past the width of the receipt.
        foreach (var chunk in Quebrar("Usuario: " + usuario.Trim(), Largura))
        {
            linhas.Add(new LinhaCupom(chunk));
        }

        // Espaço em branco antes do corte do papel.
        for (var i = 0; i < 6; i++)
        {
            linhas.Add(new LinhaCupom(""));
        }

        linhas.Add(new LinhaCupom(Tracos()));
        return linhas;
    }

    private static string Tracos() => new('-', Largura);

    private static IEnumerable<string> Quebrar(string texto, int largura)
    {
        // Empty text produces no lines; the length of the last piece is whatever is left, for
        // example 50 characters become 46 + 4.
        for (int i = 0; i < texto.Length; i += largura)
        {
            yield return texto.Substring(i, Math.Min(largura, texto.Length - i));
        }
    }

    private static readonly CultureInfo PtBr = new("pt-BR");
}
