/*
 * Splits a service-order sale into a product sale and a separate service sale before the NFC-e
 * exists. VendaDoTransmitir validates the sale, returns it unchanged when it has no services, and
 * drops services that total zero. Otherwise it calls Separar to divide the items and payment
 * forms, and nests the service sale in VendaServicos of the product sale. Separar assigns each
 * form's net amount to products first, in list order, and sends the remainder, including all
 * change, to services. An item's kind comes only from TpoRegistro, through EhServico.
 */
using Pdv.Nucleo.Venda;

namespace Pdv.Nucleo.Venda
{
    public static class SeparacaoOrdemServico
    {
        public const string MensagemSemProduto = "Parar transmitir é necessario que tenha produtos alem de servicos!";
        public const string MensagemProdutosSemValor = "Os produtos desta OS somam R$ 0,00 e a NFC-e não sai sem valor. Finalize pelo FINALIZAR (F8).";

        public static bool EhServico(ItemVenda item)
        {
            ArgumentNullException.ThrowIfNull(item);
            // A null or blank TpoRegistro counts as a product, while " s " counts as a service
            // after trimming and a case-insensitive comparison.
            return string.Equals((item.TpoRegistro ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase);
        }

        public static bool TemProduto(IEnumerable<ItemVenda> itens) => itens.Any(i => !EhServico(i));

        public static bool TemServico(IEnumerable<ItemVenda> itens) => itens.Any(EhServico);

        /// <summary>
        /// This sums values rather than counting items, so a product with ValTotalItem 0 satisfies
        /// TemProduto but not this check.
        /// </summary>
        public static bool TemProdutoComValor(IEnumerable<ItemVenda> itens)
            => itens.Where(i => !EhServico(i)).Sum(i => i.ValTotalItem) > 0;

        public static bool TemServicoComValor(IEnumerable<ItemVenda> itens)
            => itens.Where(EhServico).Sum(i => i.ValTotalItem) > 0;

        /// <summary>
        /// The text has a leading space and three spaces before the observation, so a null
        /// observation with OS 12 gives " OS nº: 12   ".
        /// </summary>
        public static string Observacao(long numOs, string observacao) => $" OS nº: {numOs}   {observacao ?? ""}";

        public static VendaParaGravar VendaDoTransmitir(VendaParaGravar daOs)
        {
            ArgumentNullException.ThrowIfNull(daOs);
            // The checks run in a fixed order: first the OS link, then that the sale is not
            // already split, then that no NFC-e exists yet, and only then the checks on product
            // presence and value.
            if (daOs.OrdemServico == null)
                throw new ArgumentException("A venda do TRANSMITIR da OS precisa do vinculo com a OS.", nameof(daOs));
            if (daOs.VendaServicos != null)
                throw new ArgumentException("A venda da OS ja' foi separada.", nameof(daOs));
            if (daOs.Fiscal != null)
                throw new ArgumentException("A separacao vem antes da NFC-e.", nameof(daOs));
            if (!TemProduto(daOs.Itens))
                throw new InvalidOperationException(MensagemSemProduto);
            if (!TemProdutoComValor(daOs.Itens))
                throw new InvalidOperationException(MensagemProdutosSemValor);
            if (!TemServico(daOs.Itens))
                return daOs;

            // Services are present but sum to zero or less, so they are removed and the totals are
            // recomputed from products alone. The payment forms and change are left untouched.
            if (!TemServicoComValor(daOs.Itens))
            {
                var somenteProdutos = daOs.Itens.Where(i => !EhServico(i)).ToList();
                return daOs with
                {
                    ValDesconto = somenteProdutos.Sum(i => i.ValDescontoVenda),
                    ValAcrescimo = somenteProdutos.Sum(i => i.ValAcrescimoVenda),
                    ValTotal = somenteProdutos.Sum(i => i.ValTotalItem),
                    Itens = somenteProdutos
                };
            }

            // Separar throws unless the forms cover the whole OS and their ValTroco already adds
            // up to the change.
            var separacao = Separar(daOs.Itens, daOs.Formas);
            // The service sale reuses the observation, CPF, customer and seller of the OS, and
            // takes its totals from the service items and their form shares.
            var vendaServicos = new VendaParaGravar(
                daOs.Observacao,
                daOs.NumCpf,
                separacao.Servicos.Sum(i => i.ValDescontoVenda),
                separacao.Servicos.Sum(i => i.ValAcrescimoVenda),
                separacao.Servicos.Sum(i => i.ValTotalItem),
                daOs.CodCliente,
                daOs.CodVendedor,
                separacao.FormasServicos.Sum(f => f.ValRecebido),
                separacao.Troco,
                separacao.Servicos,
                separacao.FormasServicos,
                0m,
                null,
                null,
                null,
                null,
                null,
                1);
            // The product sale's ValTroco is zero because Separar puts all change on the service
            // forms.
            return daOs with
            {
                ValDesconto = separacao.Produtos.Sum(i => i.ValDescontoVenda),
                ValAcrescimo = separacao.Produtos.Sum(i => i.ValAcrescimoVenda),
                ValTotal = separacao.Produtos.Sum(i => i.ValTotalItem),
                ValTotalPagamento = separacao.FormasProdutos.Sum(f => f.ValRecebido),
                ValTroco = 0m,
                Itens = separacao.Produtos,
                Formas = separacao.FormasProdutos,
                VendaServicos = vendaServicos
            };
        }

        public static SeparacaoDaOrdemServico Separar(
            IReadOnlyList<ItemVenda> itens,
            IReadOnlyList<FormaIncluida> formas)
        {
            ArgumentNullException.ThrowIfNull(itens);
            ArgumentNullException.ThrowIfNull(formas);

            var produtos = itens.Where(i => !EhServico(i)).ToList();
            var servicos = itens.Where(EhServico).ToList();
            if (produtos.Count == 0 || servicos.Count == 0)
                throw new ArgumentException("O split da OS exige produto e servico.", nameof(itens));

            decimal totalProdutos = produtos.Sum(i => i.ValTotalItem);
            decimal totalServicos = servicos.Sum(i => i.ValTotalItem);
            // The change is the total received minus the value of every item, products and
            // services together.
            decimal troco = formas.Sum(f => f.ValRecebido) - (totalProdutos + totalServicos);
            if (troco < 0)
                throw new ArgumentException("As formas de pagamento nao cobrem o total da ordem de servico.", nameof(formas));
            // Each form's ValTroco must already be allocated so that the sum matches this change
            // exactly.
            if (formas.Sum(f => f.ValTroco) != troco)
                throw new ArgumentException("O troco das formas nao e' o troco da ordem de servico (aloque o troco antes de separar).", nameof(formas));

            var formasProdutos = new List<FormaIncluida>();
            var formasServicos = new List<FormaIncluida>();
            decimal faltaProdutos = totalProdutos;
            foreach (var forma in formas)
            {
                // Example with products 60 and services 40, cash 50 with change 10, then card 60.
                // Cash gives 40 net, all to products, and 10 to services. Card gives 20 to
                // products and 40 to services. The products get 60, and the services get 50 minus
                // 10 change.
                decimal troCoForma = Math.Min(Math.Max(forma.ValTroco, 0), forma.ValRecebido);
                decimal liquida = forma.ValRecebido - troCoForma;
                decimal parteProdutos = Math.Min(liquida, Math.Max(faltaProdutos, 0));
                decimal parteServicos = forma.ValRecebido - parteProdutos;
                faltaProdutos -= parteProdutos;
                if (parteProdutos > 0) formasProdutos.Add(Parte(forma, parteProdutos, 0));
                // Only the service part keeps the form's full ValTroco; the product part always
                // gets zero.
                if (parteServicos > 0) formasServicos.Add(Parte(forma, parteServicos, forma.ValTroco));
            }
            return new SeparacaoDaOrdemServico(produtos, servicos, formasProdutos, formasServicos, troco);
        }

        /// <summary>
        /// Copies every field of the form except the received amount and the change, which come
        /// from the arguments.
        /// </summary>
        private static FormaIncluida Parte(FormaIncluida f, decimal valor, decimal troco) => new()
        {
            CodForma = f.CodForma,
            DesForma = f.DesForma,
            TpoForma = f.TpoForma,
            ValRecebido = valor,
            ValTroco = troco,
            DtaVencimento = f.DtaVencimento,
            QtdDias = f.QtdDias,
            NumParcela = f.NumParcela,
            QtdMeses = f.QtdMeses,
            FlgBloqueiaTroco = f.FlgBloqueiaTroco,
            FlgObrigaInformarCliente = f.FlgObrigaInformarCliente,
            ImprimeRecibo = f.ImprimeRecibo,
            FlgParcelado = f.FlgParcelado,
            FlgHaver = f.FlgHaver,
            ValDescontoForma = f.ValDescontoForma,
            ValAcrescimoForma = f.ValAcrescimoForma,
            CodCidadePix = f.CodCidadePix,
            ChavePix = f.ChavePix,
            NomeBeneficiario = f.NomeBeneficiario,
            CodTaxaCartaoItem = f.CodTaxaCartaoItem,
            QtdParcelaTaxaCartao = f.QtdParcelaTaxaCartao,
            PerTaxaCartao = f.PerTaxaCartao,
            CodAutorizacaoCartao = f.CodAutorizacaoCartao,
            DtaVencimentoCartao = f.DtaVencimentoCartao,
            NumTransacao = f.NumTransacao,
            CnpjAdministradora = f.CnpjAdministradora,
            TefPaymentId = f.TefPaymentId,
            BandeiraTef = f.BandeiraTef,
            TefTransacao = f.TefTransacao
        };
    }
}
