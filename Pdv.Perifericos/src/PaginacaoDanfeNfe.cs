using Pdv.Perifericos;

namespace Pdv.Perifericos;

// Divide os itens e as linhas de continuação por folha do DANFE, sobre a geometria de
// PlantaDanfeNfe. Na primeira folha os itens vão do topo dos itens até o rodapé; nas seguintes,
// do topo dos itens da continuação até a base da área útil. As linhas de continuação ficam na
// última folha quando cabem ali inteiras; senão seguem em folhas próprias.
internal static class PaginacaoDanfeNfe
{
    // deslocamentoPt empurra os itens da primeira folha para baixo e tira o mesmo tanto da
    // capacidade dela; primeiraLinhaContinuacao é o índice da primeira linha de continuação.
    public static IReadOnlyList<FolhaPlanejadaDanfe> Repartir(IReadOnlyList<float> alturasItens,
        IReadOnlyList<float> alturasContinuacao, float deslocamentoPt = 0f, int primeiraLinhaContinuacao = 0)
    {
        // The two lists are indexed side by side with item heights, so a null list is rejected
        // before any sheet is planned.
        ArgumentNullException.ThrowIfNull(alturasItens);
        ArgumentNullException.ThrowIfNull(alturasContinuacao);
        var folhas = new List<FolhaPlanejadaDanfe>();
        // This is the index of the next item not yet placed on a sheet. It only moves forward, so
        // every item lands on exactly one sheet and in order.
        var iteIni = 0;

        // This is a do/while so that at least one sheet is always planned, even with zero items.
        // The continuation section relies on folhas[^1] existing.
        do
        {
            var primeira = folhas.Count == 0;
            // On the first sheet the offset eats into the 132 pt between TopoItens and TopoRodape.
            // It is floored at zero so a large offset cannot give a negative capacity. Example: an
            // offset of 22 leaves 110 pt, which is ten 11 pt rows instead of twelve.
            var capacidade = primeira
                ? Math.Max(0f, PlantaDanfeNfe.CapacidadeItensFolha1 - deslocamentoPt)
                : PlantaDanfeNfe.CapacidadeItensSeguintes;
            // The items start lower by the same offset that reduced the capacity, so they still
            // end at the footer.
            var topo = primeira ? PlantaDanfeNfe.TopoItens + deslocamentoPt : PlantaDanfeNfe.TopoItensSeguintes;
            var inicio = iteIni;
            var consumido = 0f;
            // Folga lets a sum that lands on the limit, apart from float rounding, still count as
            // fitting. Example: twelve 11 pt rows add up to 132 on the first sheet.
            while (iteIni < alturasItens.Count && consumido + alturasItens[iteIni] <= capacidade + PlantaDanfeNfe.Folga)
            {
                consumido += alturasItens[iteIni];
                iteIni++;
            }
            // Item sozinho maior que uma folha seguinte vazia entra assim mesmo — estouro aceito.
            if (iteIni == inicio && !primeira && iteIni < alturasItens.Count)
            {
                consumido += alturasItens[iteIni];
                iteIni++;
            }
            // The item count is iteIni - inicio. It can be zero on the first sheet, which is never
            // forced to take an item. An offset that leaves no room pushes every item to the
            // following sheets.
            folhas.Add(new FolhaPlanejadaDanfe(folhas.Count + 1, inicio, iteIni - inicio,
                topo, consumido, Continuacao: false, 0, 0, 0f));
        }
        while (iteIni < alturasItens.Count);

        // With no continuation lines, the item sheets are the whole plan.
        if (alturasContinuacao.Count == 0) return folhas;

        var ultima = folhas[^1];
        // The continuation section under the last items ends at the footer on the first sheet. On
        // later sheets it ends at the bottom of the usable area, because only the first sheet has
        // a footer.
        var baseSecao = ultima.Primeira ? PlantaDanfeNfe.TopoRodape
                                          : PlantaDanfeNfe.AlturaUtilPt;
        // The section starts right below the last placed item, so an item-free first sheet starts
        // it at the items top.
        var topoSecao = ultima.TopoItensPt + ultima.AlturaItensPt;

        // The lines share the last sheet only if all of them fit. A partial fit is not used, and
        // the whole set moves to sheets of its own.
        if (Caber(alturasContinuacao, 0, baseSecao - topoSecao) == alturasContinuacao.Count)
        {
            // The sheet number, items and their top stay the same; only the continuation fields
            // are filled in.
            folhas[^1] = ultima with
            {
                PrimeiraLinhaContinuacao = primeiraLinhaContinuacao,
                LinhasContinuacao = alturasContinuacao.Count,
                TopoContinuacaoPt = topoSecao
            };
            return folhas;
        }

        // Index into alturasContinuacao. primeiraLinhaContinuacao is added to it only when the
        // sheet records its first line.
        var indice = 0;
        while (indice < alturasContinuacao.Count)
        {
            // No mínimo 1 linha por fatia — linha maior que a seção estoura em vez de travar.
            var qtd = Math.Max(1, Caber(alturasContinuacao, indice, PlantaDanfeNfe.AlturaUtilPt - PlantaDanfeNfe.TopoCabecalhoItensSeguintes));
            // Continuation sheets carry no items. Their item start is set to the count of items
            // already placed, and the section starts at the top of the continuation item header.
            // Each sheet takes up to 814 - 151 - 21 = 642 pt of lines.
            folhas.Add(new FolhaPlanejadaDanfe(folhas.Count + 1, iteIni, 0,
                PlantaDanfeNfe.TopoCabecalhoItensSeguintes, 0f,
                Continuacao: true, primeiraLinhaContinuacao + indice, qtd,
                PlantaDanfeNfe.TopoCabecalhoItensSeguintes));
            // qtd is at least 1, so the loop always advances and ends after at most one sheet per
            // line.
            indice += qtd;
        }
        return folhas;
    }

    // Quantas linhas, a partir de inicio, cabem no espaço dado, descontada a sobra da continuação.
    private static int Caber(IReadOnlyList<float> alturas, int inicio, float espaco)
    {
        // SobraContinuacao is reserved at the end of every continuation section. Example: a 100 pt
        // gap leaves 79 pt for lines.
        var espacoUtil = espaco - PlantaDanfeNfe.SobraContinuacao;
        var quantidade = 0;
        var consumido = 0f;
        // Lines are taken greedily and in order. It stops at the first line that does not fit and
        // never skips ahead to a shorter one. An empty list or inicio at the end gives 0.
        while (inicio + quantidade < alturas.Count
               && consumido + alturas[inicio + quantidade] <= espacoUtil + PlantaDanfeNfe.Folga)
        {
            consumido += alturas[inicio + quantidade];
            quantidade++;
        }
        // This can be 0 when the first line alone is taller than the space. The caller in the
        // fallback loop forces at least one line.
        return quantidade;
    }
}

/// <summary>Uma folha do DANFE planejada: os itens que leva e, se houver, as linhas de continuação.</summary>
internal sealed record FolhaPlanejadaDanfe(
    int Numero,
    int PrimeiroItem,
    int QuantidadeItens,
    float TopoItensPt,
    float AlturaItensPt,
    bool Continuacao,
    int PrimeiraLinhaContinuacao,
    int LinhasContinuacao,
    float TopoContinuacaoPt)
{
    public bool Primeira => Numero == 1;
}
