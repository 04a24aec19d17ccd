namespace Pdv.Nucleo.Venda
{
    /// <summary>Uma faixa de preço por quantidade: a partir de QtdMinima, o item vale ValPreco (unitário).</summary>
    public sealed record FaixaPrecoQtd(decimal QtdMinima, decimal ValPreco);

    /// <summary>
    /// O carrinho de uma venda: os itens lançados e quem ainda pode ser alterado
    /// ou cancelado. Estado puro — sem janela, sem banco.
    /// </summary>
    public sealed class CarrinhoVenda
    {
        private readonly List<ItemVenda> _itens = new();

        public IReadOnlyList<ItemVenda> Itens => _itens;
        public bool Vazio => _itens.Count == 0;

        /// <summary>A próxima sequência de item — 1 em cima da maior já lançada; reinicia a cada venda (Esvaziar).</summary>
        public int ProximaSeq => _itens.Count == 0 ? 1 : _itens.Max(i => i.Seq) + 1;

        /// <summary>Total do cupom: a soma dos totais dos itens.</summary>
        public decimal TotalCupom => _itens.Sum(i => i.ValTotalItem);

        /// <summary>Total de unidades — soma de Qtd de toda a venda (não de contagens de linha).</summary>
        public decimal TotalQtdUnidades => _itens.Sum(i => i.Qtd);

        /// <summary>Soma do desconto geral da venda rateado nos itens.</summary>
        public decimal TotalDescontoVenda => _itens.Sum(i => i.ValDescontoVenda);

        /// <summary>Soma do acréscimo geral da venda rateado nos itens.</summary>
        public decimal TotalAcrescimoVenda => _itens.Sum(i => i.ValAcrescimoVenda);

        /// <summary>Total do desconto em valor (o do item somado ao da venda).</summary>
        public decimal TotalDesconto => _itens.Sum(i => ItemVenda.DescontoTotal(i.Qtd, i.ValDescontoItem, i.ValDescontoVenda));

        public void Adicionar(ItemVenda item)
        {
            _itens.Add(item);
        }

        /// <summary>Localiza pelo número da sequência.</summary>
        public ItemVenda? PorSeq(int seq) => _itens.FirstOrDefault(i => i.Seq == seq);

        /// <summary>Se o produto já está no carrinho (mesmo código interno).</summary>
        public bool JaTemProduto(string codInterno) => _itens.Any(i => i.CodInterno == codInterno);

        /// <summary>Quantidade já lançada deste PLU no carrinho — para checar o estoque em soma.</summary>
        public decimal QtdJaLancada(long codPlu) => _itens.Where(i => i.CodPlu == codPlu).Sum(i => i.Qtd);

        /// <summary>
        /// As pré-vendas de origem das linhas vindas de documento com tipo de pré-venda 'P'. Distintas.
        /// </summary>
        public long[] PreVendasDeOrigem() =>
            _itens.Where(i => i.VeioDeDocumento && i.TpoPreVenda == "P")
                  .Select(i => i.CodPreVendaLocal).Distinct().ToArray();

        /// <summary>Cancela um item (remove da listagem). Falso se não existe.</summary>
        public bool Remover(int seq)
        {
            var item = PorSeq(seq);
            if (item == null) return false;
            _itens.Remove(item);
            return true;
        }

        /// <summary>
        /// Zera os itens e o percentual de fidelidade do cupom, para começar uma nova venda.
        /// </summary>
        public void Esvaziar()
        {
            _itens.Clear();
            // The fidelity percentage is cleared as well, so the next sale does not inherit it.
            PercFidelidadeDoCupom = 0m;
        }

        /// <summary>Recalcula o total de TODOS os itens pela regra canônica (quando algo mudou a base deles).</summary>
        public void RecalcularTodosCanonico()
        {
            foreach (var i in _itens)
                i.RecalcularTotalCanonico();
        }

        /// <summary>
        /// Desconto POR FAIXA de quantidade: o preço unitário usado passa a ser o da faixa atingida pela
        /// QUANTIDADE TOTAL do produto no cupom (a de maior QtdMinima ≤ total). A diferença entre o preço bruto do
        /// item e o da faixa vira o desconto unitário PRÓPRIO dos itens daquele produto. Sem faixas, nada muda.
        /// <paramref name="brutoReferencia"/> é o bruto pelo qual os itens foram precificados; sem ele, vale o
        /// bruto do primeiro item do produto.
        /// </summary>
        public void AplicarPrecoPorQuantidade(long codPlu, long codPai, IReadOnlyList<FaixaPrecoQtd> faixas, decimal? brutoReferencia = null)
        {
            // This includes the siblings that share the same CodPai, so the faixa counts the
            // quantity of the whole family. When codPai is 0, only the PLU is matched.
            var itensDoProduto = _itens.Where(i => i.CodPlu == codPlu || (codPai > 0 && i.CodPai == codPai)).ToList();
            if (faixas.Count == 0) return;
            decimal qtd = itensDoProduto.Sum(i => i.Qtd);
            decimal bruto = brutoReferencia ?? itensDoProduto.FirstOrDefault()?.ValVendaBruto ?? 0m;
            decimal descontoUnit = 0m;
            // a faixa aplicável (a de maior QtdMinima ainda ≤ que a qtd total): se o bruto já for menor que o
            // preço da faixa, o desconto é zero — desconto negativo seria acréscimo no cupom.
            foreach (var f in faixas.OrderBy(f => f.QtdMinima))
                if (f.QtdMinima <= qtd) descontoUnit = bruto > f.ValPreco ? bruto - f.ValPreco : 0m;
            foreach (var i in itensDoProduto)
            {
                i.ValDescontoProprio = RoundAbnt.Arredondar(descontoUnit, 2);
                // Every item of the product is marked, including ones whose discount came out as
                // zero.
                i.DescontoDeFaixa = true;
                i.RecomporDesconto();
            }
        }

        /// <summary>Altera a quantidade de um item e RE-AVALIA as faixas do produto. False se o seq não existe.</summary>
        public bool AlterarQuantidade(int seq, decimal qtd, IReadOnlyList<FaixaPrecoQtd> faixas)
        {
            ArgumentNullException.ThrowIfNull(faixas);
            var item = PorSeq(seq);
            if (item == null) return false;
            item.AlterarQuantidade(qtd);
            // The faixa is evaluated again because the product total changed. The edited item's
            // gross is used as the reference instead of the first item's.
            AplicarPrecoPorQuantidade(item.CodPlu, item.CodPai, faixas, brutoReferencia: item.ValVendaBruto);
            return true;
        }

        /// <summary>Altera o desconto unitário de um item. False se o seq não existe.</summary>
        public bool AlterarDescontoItem(int seq, decimal descontoUnitario)
        {
            var item = PorSeq(seq);
            if (item == null) return false;
            item.AlterarDescontoUnitario(descontoUnitario);
            return true;
        }

        /// <summary>
        /// Se o item aceita o desconto de fidelidade: nunca em item vindo de documento, em item com
        /// preço-promoção e em item com desconto em valor.
        /// </summary>
        public static bool AceitaFidelidade(ItemVenda item)
        {
            ArgumentNullException.ThrowIfNull(item);
            return !item.VeioDeDocumento && item.ValVendaPromocao <= 0m && !item.DescontoEmValor;
        }

        /// <summary>
        /// O percentual de fidelidade VIGENTE do cupom (o último escolhido pelo operador).
        /// Venda nova começa limpa (0).
        /// </summary>
        public decimal PercFidelidadeDoCupom { get; private set; }

        /// <summary>
        /// Aplica o percentual de fidelidade do cupom nos itens elegíveis (<see cref="AceitaFidelidade"/>)
        /// e recompõe o desconto deles. Demais itens: percentual 0.
        /// </summary>
        public void AplicarDescontoFidelidade(decimal percentual)
        {
            // When the percentage is the same, nothing is done. This keeps manual edits from being
            // overwritten by a re-apply.
            if (percentual == PercFidelidadeDoCupom) return;
            PercFidelidadeDoCupom = percentual;
            foreach (var item in _itens)
            {
                // itens não elegíveis ficam com percentual zero
                decimal alvo = AceitaFidelidade(item) ? percentual : 0m;
                if (alvo == item.PercFidelidade) continue;
                item.PercFidelidade = alvo;
                item.RecomporDesconto();
            }
        }

        /// <summary>
        /// Se aplicar <paramref name="percentual"/> agora mudaria o desconto de algum item (para o aviso
        /// de "total do cupom alterado — confirmar?").
        /// </summary>
        public bool FidelidadeMudariaDesconto(decimal percentual)
        {
            // This mirrors AplicarDescontoFidelidade without changing anything. DescontoItemCom
            // only simulates the result.
            if (percentual == PercFidelidadeDoCupom) return false;
            return _itens.Any(i => i.DescontoItemCom(AceitaFidelidade(i) ? percentual : 0m) != i.ValDescontoItem);
        }

        /// <summary>
        /// Troca a tabela de preços de todos os itens. Cada item passa a valer o bruto da NOVA tabela
        /// (ValVenda1 ou ValVenda2) e o total é recalculado. Se a tabela não tem preço para o item, ele fica
        /// como está; se o bruto novo zera o total, o bruto antigo é restaurado.
        /// </summary>
        public void TrocarTabelaPreco(int tabela)
        {
            foreach (var item in _itens)
            {
                decimal novo = TabelaPreco.Bruto(item.ValVenda1, item.ValVenda2, tabela);
                // A price of zero or less means the table has no price for this item. The item
                // keeps its current gross.
                if (novo <= 0m) continue;   // sem a tabela no cadastro: o item fica como está
                decimal antigo = item.ValVendaBruto;
                item.ValVendaBruto = RoundAbnt.Arredondar(novo, 2);
                RebasearNoBrutoNovo(item);
                // Sem base no bruto novo (o total zerou): volta ao bruto antigo.
                if (item.ValTotalItem <= 0m)
                {
                    item.ValVendaBruto = antigo;
                    RebasearNoBrutoNovo(item);
                }
            }
        }

        // Recalcula o total do item: com fidelidade, recompõe o desconto;
        // sem ela, pela regra canônica.
        private static void RebasearNoBrutoNovo(ItemVenda item)
        {
            // With fidelidade active, the discount has to be recomputed from the new gross; the
            // canonical recalculation alone is not enough.
            if (item.PercFidelidade > 0) item.RecomporDesconto();
            else item.RecalcularTotalCanonico();
        }

        /// <summary>
        /// Distribui o desconto/acréscimo da FORMA de pagamento entre os itens, proporcional ao valor do
        /// item. Desconto e acréscimo são independentes (os dois podem valer). As frações por item são
        /// arredondadas a 2 casas e o último absorve o resíduo: soma dos itens = total da forma. Os valores
        /// somam-se a ValDescontoVenda/ValAcrescimoVenda e ao total do item.
        /// </summary>
        public void RatearDescontoAcrescimoDaForma(decimal valDesconto, decimal valAcrescimo)
        {
            // With no items, no amounts, or a cupom that is not positive, nothing is changed; the
            // check also prevents division by zero.
            if (_itens.Count == 0 || (valDesconto <= 0 && valAcrescimo <= 0)) return;
            decimal totalCupom = TotalCupom;
            if (totalCupom <= 0) return;

            var fracs = new decimal[_itens.Count];
            var accs = new decimal[_itens.Count];
            decimal somaDesc = 0, somaAcc = 0;
            for (int i = 0; i < _itens.Count; i++)
            {
                // Every share is computed from the totals before any item is changed, so all items
                // use the same base. That is why this is a separate pass from the update loop
                // below.
                fracs[i] = RoundAbnt.Arredondar(_itens[i].ValTotalItem * valDesconto / totalCupom, 2);
                accs[i] = RoundAbnt.Arredondar(_itens[i].ValTotalItem * valAcrescimo / totalCupom, 2);
                somaDesc += fracs[i];
                somaAcc += accs[i];
            }
            // The rounding residue goes to the last item, so the item shares sum to the form's
            // amount. Example: 10.00 split over three equal items is 3.33 + 3.33 + 3.34.
            fracs[^1] += valDesconto - somaDesc;     // resíduo de arredondamento no último
            accs[^1] += valAcrescimo - somaAcc;

            for (int i = 0; i < _itens.Count; i++)
            {
                // This adds to any earlier general adjustment instead of replacing it.
                _itens[i].ValDescontoVenda += fracs[i];
                _itens[i].ValAcrescimoVenda += accs[i];
                _itens[i].ValTotalItem = RoundAbnt.Arredondar(_itens[i].ValTotalItem + accs[i] - fracs[i], 2);
            }
        }

        /// <summary>
        /// Reverte TODO o desconto/acréscimo geral de uma vez, restaurando o total dos itens.
        /// Chamado antes de reratear um novo valor, para não acumular.
        /// </summary>
        public void DesfazerDescontoAcrescimoGeral()
        {
            foreach (var i in _itens)
            {
                // This is the inverse of the rateio: it puts back the discount and takes out the
                // surcharge. Running it twice would be harmless, because the fields are zeroed
                // here.
                i.ValTotalItem = i.ValTotalItem + i.ValDescontoVenda - i.ValAcrescimoVenda;
                i.ValDescontoVenda = 0m;
                i.ValAcrescimoVenda = 0m;
            }
        }

        /// <summary>
        /// Rateio PROPORCIONAL (ABNT) do desconto/acréscimo GERAL do operador pelos itens do cupom: o valor
        /// digitado vira percentual sobre o total do cupom, e esse percentual é aplicado a cada item em
        /// <c>ValDescontoVenda</c>/<c>ValAcrescimoVenda</c>; o último absorve a sobra de arredondamento
        /// (soma dos itens = valor digitado). O total de cada item é então ajustado.
        /// </summary>
        public void RatearDescontoAcrescimoGeral(decimal valDesconto, decimal valAcrescimo)
        {
            if (_itens.Count == 0)
            {
                return;
            }

            // O operador lança VALORES; o rateio os converte em PERCENTUAIS pelo total
            // (percentual = digitado ÷ total × 100) e aplica ESSE percentual a cada item,
            // com a sobra de arredondamento no último item.
            valDesconto = RoundAbnt.Arredondar(valDesconto, 2);
            valAcrescimo = RoundAbnt.Arredondar(valAcrescimo, 2);
            decimal totalBruto = TotalCupom;
            if (totalBruto <= 0)
            {
                return;
            }

            decimal percDesconto = valDesconto / totalBruto * 100m;
            decimal percAcrescimo = valAcrescimo / totalBruto * 100m;

            decimal somaDesconto = 0m;
            decimal somaAcrescimo = 0m;
            foreach (var item in _itens)
            {
                // Example: 5.00 off a 200.00 cupom is 2.5%. An item worth 80.00 gets 2.00.
                item.ValDescontoVenda = RoundAbnt.Arredondar(item.ValTotalItem * percDesconto / 100m, 2);
                item.ValAcrescimoVenda = RoundAbnt.Arredondar(item.ValTotalItem * percAcrescimo / 100m, 2);
                somaDesconto += item.ValDescontoVenda;
                somaAcrescimo += item.ValAcrescimoVenda;
            }

            // A sobra de arredondamento vai para o último item.
            var ultimo = _itens[^1];
            ultimo.ValDescontoVenda += valDesconto - somaDesconto;
            ultimo.ValAcrescimoVenda += valAcrescimo - somaAcrescimo;

            foreach (var item in _itens)
            {
                // The total is taken from ValTotalItem without any earlier adjustment removed, so
                // DesfazerDescontoAcrescimoGeral must run first. Otherwise a second call would be
                // applied on top of the first.
                item.ValTotalItem = RoundAbnt.Arredondar(item.ValTotalItem + item.ValAcrescimoVenda - item.ValDescontoVenda, 2);
            }
        }
    }
}
