/*
 * Stores local quotes, pre-sales and consignments in PostgreSQL through Dapper. A document is a
 * header row in tb_pre_venda with item rows and payment rows, and most queries filter by the
 * company, store and document type fixed at construction. GravarAsync checks the input with
 * Validar, numbers a new document from the terminal counter and rewrites its items and payments in
 * one transaction. EspelharAsync stores copies received from the ERP, and
 * ExpurgarEspelhosEnviadosAsync and FecharEspelhoAsync retire them. For consignments, the pure
 * helpers StatusDoItem, StatusDaCapa and DecidirBaixa compute statuses and settlements, and
 * AplicarBaixaConsignadoAsync writes the settlement to the database. Each database method opens
 * and disposes its own connection.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Grava e lê os orçamentos, pré-vendas e consignados locais (<c>tb_pre_venda</c>, com itens em
/// <c>tb_pre_venda_item</c> e formas em <c>tb_pre_venda_financeiro</c>). O tipo do documento é o
/// <c>tpo_venda</c> informado na construção.
/// </summary>
public sealed class OrcamentoRepositorio
{
    /// <summary>
    /// Connection factory. Every database method gets a fresh connection from AbrirAsync and
    /// disposes it before returning, so methods never share a connection or a transaction.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Company and store codes go into almost every query and insert, so one repository reads and
    /// writes only the rows of its own store.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    /// <summary>
    /// Terminal number. It selects the tb_pdv counter row for a new document, and it replaces the
    /// stored cash register when an edited header has zero there.
    /// </summary>
    private readonly int _numCaixa;
    /// <summary>
    /// User written as creator and last editor on new headers and payment rows, and as last editor
    /// on every header update.
    /// </summary>
    private readonly int _codUsuario;
    /// <summary>
    /// Normalized document type. Besides filtering reads and marking inserts, it picks the
    /// permission column, the note label and the messages, and it turns on the consignment-only
    /// steps when it is "C".
    /// </summary>
    private readonly string _tpoVenda;
    // As mensagens citam o tipo do documento, para o operador saber em que pasta está.
    private readonly string _msgEdicaoNaoEncontrada;
    /// <summary>
    /// Raised by GravarAsync when the header update does not hit exactly one row, and by
    /// AplicarBaixaConsignadoAsync when an item row changed after it was read.
    /// </summary>
    private readonly string _msgMudouNaEdicao;
    /// <summary>
    /// Raised by EspelharAsync when the update of the reused local copy does not hit exactly one
    /// row.
    /// </summary>
    private readonly string _msgMudouNaImportacao;

    /// <summary>
    /// Shared payment select with no WHERE; callers append their own filter. The trailing blank
    /// line makes the string end in a newline, so the appended clause starts on its own line. The
    /// left join keeps payment rows whose form is missing from the store's catalog. Such a row
    /// reads with an empty description, false flags and type 7. FlgCupom and CodPagamento are read
    /// so that ConverterForma can tell local rows from mirrored ones.
    /// </summary>
    private const string SqlFormas = """
        select cast(f.id as bigint)                                   as Id,
               cast(coalesce(f.cod_pagamento, 0) as bigint)           as CodPagamento,
               coalesce(f.flg_cupom, false)                           as FlgCupom,
               cast(coalesce(f.cod_forma_pagamento, 0) as bigint)     as CodForma,
               coalesce(fp.des_forma, '')                             as DesForma,
               cast(coalesce(fp.tpo_forma, 7) as int)                 as TpoForma,
               coalesce(fp.flg_bloqueia_troco, false)                 as FlgBloqueiaTroco,
               coalesce(fp.flg_obriga_informar_cliente, false)        as FlgObrigaInformarCliente,
               coalesce(fp.imprime_recibo, false)                     as ImprimeRecibo,
               cast(coalesce(f.val_pagamento, 0) as numeric)          as ValPagamento,
               -- CAST obrigatorio: dta_vencimento e dta_venda sao DATE, e o
               -- Npgsql entrega DATE como DateOnly — o Dapper nao converte
               -- para o DateTime do record e estourava
               -- "Error parsing column 10 (dtavencimento=... - DateOnly)"
               -- ao carregar um orcamento com forma de pagamento.
               cast(coalesce(f.dta_vencimento, f.dta_venda, current_date)
                    as timestamp)                                     as DtaVencimento,
               cast(coalesce(f.num_dias, 0) as int)                   as NumDias,
               cast(coalesce(f.num_parcela, 1) as int)                as NumParcela,
               cast(coalesce(f.qtd_meses, 1) as int)                  as QtdMeses,
               cast(coalesce(f.val_troco, 0) as numeric)              as ValTroco
        from tb_pre_venda_financeiro f
        left join tb_financeiro_forma_pagamento fp
          on fp.cod_forma = f.cod_forma_pagamento
         and fp.cod_empresa = @codEmpresa and fp.cod_loja = @codLoja

        """;

    /// <summary>
    /// Header select shared by DetalharAsync, ListarLocaisAsync and ResumoPorCodigosAsync, also
    /// left open for an appended WHERE and ORDER BY. The date falls back to dta_cadastro when
    /// dta_venda is null. A validity before 1900 reads as null, which matches NormalizarValidade on
    /// the write side. val_frete is exposed as ValAcrescimo and cod_venda_origem as CodVendaErp.
    /// Customer and seller come from left joins, so a missing person or seller gives empty strings
    /// and the header is still returned.
    /// </summary>
    private const string SqlResumo = """
        select cast(v.cod_venda as bigint)                          as CodOrcamento,
               cast(coalesce(v.cod_venda_origem, 0) as bigint)     as CodVendaErp,
               cast(coalesce(v.num_cupom, 0) as bigint)            as NumOrcamento,
               cast(coalesce(v.num_caixa, 0) as int)               as NumCaixa,
               coalesce(v.dta_venda, v.dta_cadastro)               as DataOrcamento,
               case when v.dta_val_proposta < timestamp '1900-01-01'
                    then null else v.dta_val_proposta end          as ValidadeProposta,
               cast(coalesce(v.cod_cliente, 0) as bigint)          as CodCliente,
               coalesce(p.des_nome, '')                            as NomeCliente,
               coalesce(p.num_cpf, '')                             as CpfCliente,
               cast(coalesce(v.cod_vendedor, 0) as bigint)         as CodVendedor,
               coalesce(vd.des_nome, '')                           as NomeVendedor,
               cast(coalesce(v.val_total, 0) as numeric)           as ValTotal,
               coalesce(v.obs_venda, '')                           as Observacao,
               coalesce(v.obs_venda_interna, '')                   as ObservacaoInterna,
               coalesce(v.flg_enviado, false)                      as Enviado,
               coalesce(v.flg_cancelado, false)                    as Cancelado,
               cast(coalesce(v.val_desconto, 0) as numeric)        as ValDesconto,
               cast(coalesce(v.val_frete, 0) as numeric)           as ValAcrescimo,
               -- CONSIGNADO (C9/C10): previsao de devolucao e status da capa.
               -- O cast e' o mesmo cuidado de SqlFormas: coluna de data lida
               -- como DateOnly nao cai no DateTime? do record.
               cast(v.dta_previsao_entrega as timestamp)           as PrevisaoDevolucao,
               coalesce(v.des_status_condicional, '')              as StatusCondicional
        from tb_pre_venda v
        left join tb_pessoa p
          on p.cod_pessoa = v.cod_cliente
         and p.cod_empresa = v.cod_empresa and p.cod_loja = v.cod_loja
        left join tb_vendedor vd
          on vd.cod_vendedor = v.cod_vendedor
         and vd.cod_empresa = v.cod_empresa and vd.cod_loja = v.cod_loja

        """;

    // Toda venda nossa (ORCAMENTO) grava tpo_venda = 'O'; pré-venda e consignado usam 'P' e 'C'.
    public OrcamentoRepositorio(
        FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa, int codUsuario, string tpoVenda = "O")
    {
        // Only the factory is checked. The numeric codes are stored as given, including zero or
        // negative values.
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
        _codUsuario = codUsuario;
        // Normaliza aqui, assim "o", "O " ou null nao chegam como WHERE tpo_venda = 'o' e
        // nao gravam tpo_venda invalido.
        _tpoVenda = string.IsNullOrWhiteSpace(tpoVenda) ? "O" : tpoVenda.Trim().ToUpperInvariant();
        // Any value other than "P" and "C" takes the default arm here and in the other switches on
        // the type. An unexpected type therefore gets the quote wording, while it is still stored
        // and filtered exactly as typed.
        _msgEdicaoNaoEncontrada = _tpoVenda switch
        {
            "P" => "Pré-venda em edição não foi encontrada no banco local.",
            "C" => "Consignado em edição não foi encontrado no banco local.",
            _ => "Orçamento em edição não foi encontrado no banco local."
        };
        _msgMudouNaEdicao = _tpoVenda switch
        {
            "P" => "A pré-venda mudou durante a edição e não foi alterada.",
            "C" => "O consignado mudou durante a edição e não foi alterado.",
            _ => "O orçamento mudou durante a edição e não foi alterado."
        };
        _msgMudouNaImportacao = _tpoVenda switch
        {
            "P" => "A pré-venda local mudou durante a importação e não foi atualizada.",
            "C" => "O consignado local mudou durante a importação e não foi atualizado.",
            _ => "O orçamento local mudou durante a importação e não foi atualizado."
        };
    }

    /// <summary>
    /// Validações do documento que NÃO dependem de consultar o banco. Separada do
    /// <see cref="GravarAsync"/> para poder ser exercitada sem Postgres.
    /// </summary>
    public static void Validar(OrcamentoParaGravar o)
    {
        // The checks run in a fixed order and stop at the first failure: edit code, item list,
        // each item in list order, then payments. The message therefore names the earliest rule
        // that failed.
        ArgumentNullException.ThrowIfNull(o);

        // GravarAsync treats zero as a new document and any positive value as an edit, so only
        // negative values are refused.
        if (o.CodOrcamentoEmEdicao < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(o), "Codigo do orcamento em edicao nao pode ser negativo.");
        }

        // A null list and an empty list are both refused. GravarAsync depends on this when it
        // dereferences Itens with the null-forgiving operator.
        if (o.Itens is null || o.Itens.Count == 0)
        {
            throw new InvalidOperationException("Nenhum produto inserido.");
        }

        foreach (ItemOrcamento item in o.Itens)
        {
            // A null entry gets the same message as a missing product code.
            if (item is null || item.CodPlu <= 0)
            {
                throw new InvalidOperationException("Produto não informado.");
            }

            if (item.Qtd <= 0)
            {
                throw new InvalidOperationException("Quantidade do Item nao pode ser zero ou negativo");
            }

            // decimal(15,3), no maximo oito digitos antes da casa decimal e três aceitos depois.
            if (item.Qtd > 99999999M || decimal.Round(item.Qtd, 3) != item.Qtd)
            {
                // For example, 2.5 and 0.125 pass. 1.2345 fails because rounding it to three
                // places changes it, and 100000000 fails the upper bound.
                throw new InvalidOperationException(
                    "Quantidade inválida. Use até três casas decimais e no máximo 99999999.");
            }

            // Only the gross unit price must be positive. Discounts may lower the line's value;
            // the Total check at the end of the loop covers that.
            if (item.ValUnitarioBruto <= 0)
            {
                throw new InvalidOperationException("Valor Unitario nao pode ser zero ou negativo");
            }

            // Each of the three discount and surcharge amounts is checked on its own. How they
            // compare with the gross value is left to the Total check below.
            if (item.ValDescontoItem < 0 || item.ValDescontoVenda < 0 || item.ValAcrescimoVenda < 0)
            {
                throw new InvalidOperationException("Desconto e acréscimo não podem ser negativos.");
            }

            // The returned quantity may range from zero up to the full item quantity, so a
            // consignment line can be returned in full.
            if (item.QtdDevolvida < 0 || item.QtdDevolvida > item.Qtd)
            {
                throw new InvalidOperationException("Não é possivel devolver mais do que a quantidade de Item!");
            }

            // Valor líquido zero é válido quando o desconto é igual ao valor bruto,
            // a mesma regra usada no total do item e na gravação.
            if (item.Total < 0 || (item.Total == 0 && item.Saldo > 0))
            {
                throw new InvalidOperationException("Valor Liquido nao pode ser negativo ou zerado");
            }
        }

        // Payments are optional. A null list ends validation here, and GravarAsync then saves the
        // document with no payment rows.
        if (o.Formas is null)
        {
            return;
        }

        foreach (PagamentoOrcamento forma in o.Formas)
        {
            // Payments follow the same rule as items: a null entry and a non-positive form code
            // get one message.
            if (forma is null || forma.CodForma <= 0)
            {
                throw new InvalidOperationException("Deve-se escolher uma forma de pagamento");
            }

            // Change (ValTroco) is not checked here. Only the paid amount must be positive.
            if (forma.ValPagamento <= 0)
            {
                throw new InvalidOperationException("Campo Valor Recebido deve ser maior que 0.");
            }
        }
    }

    /// <summary>
    /// Status de devolução de um item do consignado a partir da quantidade devolvida:
    /// nada devolvido → "Em Aberto"; tudo → "Devolvido Total"; parte → "Devolvido Parcial".
    /// </summary>
    public static string StatusDoItem(decimal qtd, decimal devolvida)
    {
        // Zero and negative returned quantities both count as nothing returned. Example: with qtd
        // 5, a returned value of 0 gives "Em Aberto", 2 gives "Devolvido Parcial", and 5 or more
        // gives "Devolvido Total".
        if (devolvida <= 0)
        {
            return "Em Aberto";
        }

        return devolvida >= qtd ? "Devolvido Total" : "Devolvido Parcial";
    }

    /// <summary>
    /// Status da capa do consignado a partir dos itens. Enquanto houver item não transformado em
    /// "Em Aberto" (ou vazio) ou "Devolvido Parcial" → "Em Aberto"; se algum item estiver
    /// "Vendido" → "Finalizada com Venda"; senão (inclusive sem itens) → "Finalizada sem Venda".
    /// </summary>
    public static string StatusDaCapa(IEnumerable<(string Status, bool Transformado)> itens)
    {
        // The loop returns as soon as it finds one untransformed item that is open or partly
        // returned, so later items are not examined.
        ArgumentNullException.ThrowIfNull(itens);

        bool houveVenda = false;
        foreach ((string status, bool transformado) in itens)
        {
            // A blank status counts as "Em Aberto", the same default that InserirItemAsync writes
            // for consignment items. After trimming, comparisons are exact and case-sensitive.
            string s = string.IsNullOrWhiteSpace(status) ? "Em Aberto" : status.Trim();
            // A transformed item never keeps the header open, even when its status is open.
            // Example: ("Em Aberto", true) with ("Vendido", false) gives "Finalizada com Venda".
            // Adding ("", false) at any position gives "Em Aberto".
            if (!transformado && (s == "Em Aberto" || s == "Devolvido Parcial"))
            {
                return "Em Aberto";
            }

            if (s == "Vendido")
            {
                houveVenda = true;
            }
        }

        // Items such as "Devolvido Total" with no "Vendido" among them, or an empty sequence, end
        // as "Finalizada sem Venda".
        return houveVenda ? "Finalizada com Venda" : "Finalizada sem Venda";
    }

    /// <summary>
    /// Leitura tolerante do status da capa <b>que sai do banco</b>, aceitando tanto os literais
    /// antigos quanto os atuais. Vazio/"EM ABERTO" → "Em Aberto"; contém "SEM VENDA" →
    /// "Finalizada sem Venda"; contém "COM VENDA" → "Finalizada com Venda" (sem considerar
    /// acentos e caixa); qualquer outro valor volta intacto.
    /// </summary>
    public static string StatusCapaLido(string? bruto)
    {
        // Null and whitespace-only input are both read as an open header.
        string s = (bruto ?? "").Trim();
        if (s.Length == 0)
        {
            return "Em Aberto";
        }

        // Accents are removed and the case is raised only to build the comparison key. With
        // ordinal Contains, "finalizada sem venda" and "FINALIZADA SEM VENDA" then map to the same
        // value.
        string key = SemAcento(s).ToUpperInvariant();
        // The "SEM VENDA" test runs first, so a text that holds both phrases is read as finished
        // without a sale.
        if (key.Contains("SEM VENDA", StringComparison.Ordinal))
        {
            return "Finalizada sem Venda";
        }

        if (key.Contains("COM VENDA", StringComparison.Ordinal))
        {
            return "Finalizada com Venda";
        }

        if (key == "EM ABERTO")
        {
            return "Em Aberto";
        }

        // Any other text comes back trimmed, with its original accents and case.
        return s;
    }

    /// <summary>
    /// Decide a baixa do faturamento do consignado: aumenta o devolvido de cada linha aberta até
    /// a quantidade faturada, calcula o status com <see cref="StatusDoItem"/> e cota o desconto/
    /// acréscimo do item na mesma proporção, arredondados com <c>RoundAbnt</c>. Linhas faturadas
    /// por inteiro não mudam e ficam de fora. Puro; a transação é do método do repositório.
    /// </summary>
    public static IReadOnlyList<LinhaBaixa> DecidirBaixa(
        IReadOnlyList<ItemOrcamento> abertos,
        IReadOnlyList<BaixaItemConsignado> itens,
        DateTime hoje)
    {
        // Every entry of itens must name an open line and appear at most once. One bad entry
        // throws and nothing is returned, so the caller writes either all lines or none.
        ArgumentNullException.ThrowIfNull(abertos);
        ArgumentNullException.ThrowIfNull(itens);

        var resultado = new List<LinhaBaixa>();
        // Codes already settled in this call. HashSet.Add returns false on a repeat, which is what
        // turns a duplicate entry into an error.
        var baixados = new HashSet<long>();
        foreach (BaixaItemConsignado baixa in itens)
        {
            if (baixa is null)
            {
                throw new ArgumentException("A lista da baixa contém uma linha nula.", nameof(itens));
            }

            // The lookup runs before the duplicate check, so an unknown code is reported as not
            // open even if it is repeated.
            ItemOrcamento linha = abertos.FirstOrDefault(i => i.CodItem == baixa.CodItem)
                ?? throw new ArgumentException(
                    $"O item {baixa.CodItem} não está entre os itens abertos do consignado.", nameof(itens));
            if (!baixados.Add(baixa.CodItem))
            {
                throw new ArgumentException(
                    $"O item {baixa.CodItem} apareceu duas vezes na baixa.", nameof(itens));
            }

            // Saldo is the open quantity as computed by ItemOrcamento. The invoiced amount may
            // range from zero up to it.
            decimal saldo = linha.Saldo;
            if (baixa.QtdFaturar < 0 || baixa.QtdFaturar > saldo)
            {
                throw new InvalidOperationException("Não é possivel faturar mais do que o saldo do item!");
            }

            // The part of the open quantity that is not invoiced counts as returned. Example:
            // saldo 5 with QtdFaturar 3 returns 2 more; QtdFaturar 0 returns all 5.
            decimal novoDevolvido = saldo - baixa.QtdFaturar;
            if (novoDevolvido == 0)
            {
                continue; // tudo faturado: nada muda na tabela
            }

            // Share of the open quantity that was invoiced; the zero guard only protects the
            // division. With saldo 5 and 3 invoiced the share is 0.6, so a 10.00 sale discount and
            // a 2.50 surcharge become 6.00 and 1.50.
            decimal proporcao = saldo > 0 ? baixa.QtdFaturar / saldo : 0M;
            // Returns add up. A line that already had 1 returned and now returns 2 more stores 3.
            decimal novoDevolvidoTotal = linha.QtdDevolvida + novoDevolvido;
            decimal descontoBaixado = RoundAbnt.Arredondar(linha.ValDescontoVenda * proporcao, 2);
            decimal acrescimoBaixado = RoundAbnt.Arredondar(linha.ValAcrescimoVenda * proporcao, 2);
            // A copy of the line with the new figures lets ItemOrcamento compute the resulting
            // total. The original line is left unchanged, and AplicarBaixaConsignadoAsync still
            // uses it as the value read.
            ItemOrcamento linhaPosterior = linha with
            {
                QtdDevolvida = novoDevolvidoTotal,
                ValDescontoVenda = descontoBaixado,
                ValAcrescimoVenda = acrescimoBaixado
            };
            // A line that invoices nothing (everything returned) skips this check. Only a line
            // that still invoices some quantity must keep a positive total.
            if (baixa.QtdFaturar > 0 && linhaPosterior.Total <= 0)
            {
                throw new InvalidOperationException("Valor Liquido nao pode ser negativo ou zerado");
            }

            // The row carries the new cumulative returned quantity and its status (with qtd 6 and
            // 3 returned, "Devolvido Parcial"). It also carries today's date without time as the
            // return date, and the prorated discount and surcharge.
            resultado.Add(new LinhaBaixa(
                linha.CodItem,
                novoDevolvidoTotal,
                StatusDoItem(linha.Qtd, novoDevolvidoTotal),
                hoje.Date,
                descontoBaixado,
                acrescimoBaixado));
        }
        return resultado;
    }

    /// <summary>NFD + descarte das marcas de acento (combining marks).</summary>
    private static string SemAcento(string texto)
    {
        // Form D splits a letter such as "ã" into "a" plus a combining tilde. Dropping the
        // non-spacing marks and recomposing to form C leaves "a".
        string normalizado = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalizado.Length);
        foreach (char c in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Indica se o perfil do usuário pode usar o tipo de documento deste repositório
    /// (coluna de permissão de <c>tb_perfil_usuario</c> escolhida pelo <c>tpo_venda</c>).
    /// </summary>
    public async Task<bool> PermiteAsync(int perfil, CancellationToken ct = default)
    {
        // The column name is inserted into the SQL text, but it can only be one of these three
        // literals. The profile id is sent as a parameter.
        string coluna = _tpoVenda switch
        {
            "P" => "bolpdvprevendas",
            "C" => "bolpdvconsignado",
            _ => "bolpdvorcamento"
        };
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<bool>(new CommandDefinition(
            $"""
            select coalesce({coluna}, false) from tb_perfil_usuario
            where id = @perfil
            """,
            new { perfil },
            cancellationToken: ct));
    }

    /// <summary>
    /// Grava tudo em uma transação e devolve o código do documento gravado. Documento novo recebe
    /// o próximo <c>tb_pdv.num_ultimo_cupom</c> do terminal; na edição, número e caixa são
    /// preservados e os itens transformados continuam no documento e nos totais.
    /// </summary>
    public async Task<OrcamentoGravado> GravarAsync(OrcamentoParaGravar o, CancellationToken ct = default)
    {
        // Validation runs before any connection is opened, so invalid input never reaches the
        // database.
        Validar(o);
        // One clock reading is used for every creation, change and item date in this save, so all
        // rows share one timestamp. The document date takes its time from this reading: a chosen
        // day plus a current time of 14:30 is stored as that day at 14:30.
        DateTime agora = DateTime.Now;
        DateTime hoje = agora.Date;
        bool ehEdicao = o.CodOrcamentoEmEdicao > 0;

        decimal valTotal = RoundAbnt.Arredondar(o.Itens!.Sum(i => i.Total), 2);
        decimal valDesconto = RoundAbnt.Arredondar(o.Itens!.Sum(i => i.ValDescontoVenda), 2);
        decimal valAcrescimo = RoundAbnt.Arredondar(o.Itens!.Sum(i => i.ValAcrescimoVenda), 2);
        decimal qtdItens = o.Itens!.Sum(i => i.Qtd);

        // Zero or negative codes become null, so the columns receive NULL rather than a zero code.
        long? codCliente = o.CodCliente is > 0 ? o.CodCliente : null;
        long? codVendedor = o.CodVendedor is > 0 ? o.CodVendedor : null;
        DateTime? dataValidade = NormalizarValidade(o.ValidadeProposta);
        string obs = o.Observacao ?? "";
        string obsInterna = o.ObservacaoInterna ?? "";

        // A null payment list is saved as no payments, with the paid total and change both zero.
        IReadOnlyList<PagamentoOrcamento> formas = o.Formas ?? Array.Empty<PagamentoOrcamento>();
        decimal valTotalPagamento = RoundAbnt.Arredondar(formas.Sum(f => f.ValPagamento), 2);
        decimal valTroco = RoundAbnt.Arredondar(formas.Sum(f => f.ValTroco), 2);

        // Data do documento com a hora atual; sem data, o documento novo usa "agora"
        // e a edição mantém a data gravada.
        DateTime? dtaVenda = o.DataDocumento?.Date + agora.TimeOfDay;
        // On an edit, a null forecast keeps the stored return forecast through coalesce. On a new
        // document it stores null.
        DateTime? previsaoOverride = o.PrevisaoDevolucao;
        // For a new consignment, the header status comes from the items being saved; other types
        // get an empty status. On an edit it is computed again below with the transformed items
        // included.
        string statusCapa = _tpoVenda == "C"
            ? StatusDaCapa(o.Itens!.Select(i => (i.StatusCondicional, i.Transformado)))
            : "";

        // Connection and transaction are disposed on every exit. Leaving before CommitAsync,
        // through an exception or cancellation, discards every write of this save, including the
        // counter increment.
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Exactly one branch sets these three values. They are then passed to every item and
        // payment row, so child rows always carry the header's code, number and cash register.
        long codVenda;
        long numCupomSeguiu;
        int numCaixaSeguiu;
        // New document: take the next number, look up the person type, then insert the header.
        if (!ehEdicao)
        {
            // O número sequencial é tb_pdv.num_ultimo_cupom do terminal.
            long numCupom = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                update tb_pdv set num_ultimo_cupom = coalesce(num_ultimo_cupom, 0) + 1
                where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
                returning num_ultimo_cupom
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
            // When the terminal row is missing, no value comes back and it is read here as zero.
            // The save then stops inside the open transaction, before the header is inserted.
            if (numCupom <= 0)
            {
                throw new InvalidOperationException(
                    "tb_pdv do terminal nao foi encontrado para gerar o numero do orcamento.");
            }

            // A new document always gets this repository's terminal as its cash register.
            int numCaixa = _numCaixa;

            // The person type is copied from the customer record only when a customer was chosen.
            // An unknown customer reads as an empty type.
            string tpoPessoa = codCliente is null
                ? ""
                : await conexao.ExecuteScalarAsync<string>(new CommandDefinition(
                    """
                    select coalesce(tpo_pessoa, '') from tb_pessoa
                    where cod_pessoa = @codCliente
                      and cod_empresa = @codEmpresa and cod_loja = @codLoja
                    limit 1
                    """,
                    new { codCliente, codEmpresa = _codEmpresa, codLoja = _codLoja },
                    tx,
                    cancellationToken: ct))
                    .ConfigureAwait(false) ?? "";

            // A observação gravada leva o caixa, o tipo e o número antes do texto digitado.
            string rotulo = _tpoVenda switch
            {
                "P" => "Pedido",
                "C" => "Consignado",
                _ => "Orcamento"
            };
            // Invariant culture formats the numbers the same way on any machine. Example: terminal
            // 3, quote number 125 and text "urgent" give "Caixa: 3 - Orcamento: 125   urgent".
            string obsVenda = string.Create(
                CultureInfo.InvariantCulture, $"Caixa: {numCaixa} - {rotulo}: {numCupom}   {obs}");

            // cod_venda comes from the tb_venda_seq sequence and is returned, and every child row
            // then points to it. dta_venda falls back to the current time when no document date
            // was given. flg_enviado and flg_importa_pre_venda start false, so the header counts
            // as pending and appears in the local list.
            codVenda = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                insert into tb_pre_venda
                  (cod_venda, dta_cadastro, dta_alteracao, des_bairro, des_complemento,
                   des_endereco, obs_venda, obs_venda_interna, dta_val_proposta, dta_venda,
                   flg_cancelado, flg_nfe, num_cpf, num_cep, num_endereco, num_rg, tpo_pessoa,
                   tpo_venda, val_desconto, val_frete, val_total, cod_cidade, cod_cliente,
                   cod_usuario_alteracao, cod_usuario_cadastro, cod_empresa, cod_loja,
                   cod_vendedor, num_nfce, des_chave_nfce, des_protocolo_nfce, des_status_nfce,
                   flg_consulmidor_final, val_aliq_interestadual, val_aliq_interno_dest,
                   val_total_pagamento, val_troco, flg_cupom, num_cupom, des_chave_nfce_cancelada,
                   flg_imp_venda, hora_entrega, num_caixa, qtd_item, id_interno,
                   flg_importa_pre_venda, flg_nfse, des_status_condicional, transformado_em,
                   flg_enviado, dta_previsao_entrega)
                values
                  (nextval('tb_venda_seq'), @agora, @agora, '', '',
                   '', @obsVenda, @obsInterna, @validade, coalesce(@dtaVenda, @agora),
                   false, false, '', '', '', '', @tpoPessoa,
                   @tpoVenda, @valDesconto, @valFrete, @valTotal, 0, @codCliente,
                   @codUsuario, @codUsuario, @codEmpresa, @codLoja,
                   @codVendedor, null, '', '', '',
                   true, 0, 0,
                   @valTotalPagamento, @valTroco, true, @numCupom, '',
                   false, '', @numCaixa, @qtdItem, 0,
                   false, false, @statusCapa, '',
                   false, @previsao)
                returning cod_venda
                """,
                new
                {
                    agora,
                    dtaVenda,
                    previsao = previsaoOverride,
                    // Em pedido/pré-venda o status calculado é "" e a coluna recebe "".
                    statusCapa,
                    obsVenda,
                    obsInterna,
                    validade = dataValidade,
                    tpoPessoa,
                    tpoVenda = _tpoVenda,
                    valDesconto,
                    valFrete = valAcrescimo,
                    valTotal,
                    codCliente,
                    codUsuario = _codUsuario,
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    codVendedor,
                    valTotalPagamento,
                    valTroco,
                    numCupom,
                    numCaixa,
                    qtdItem = qtdItens
                },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
            numCupomSeguiu = numCupom;
            numCaixaSeguiu = numCaixa;
        }
        else
        {
            // A edição preserva número e caixa; não sobrescreve id_interno nem a data de cadastro.
            var existente = await conexao.QuerySingleOrDefaultAsync<LinhaCapaEdicao>(new CommandDefinition(
                """
                select cast(cod_venda as bigint)              as CodVenda,
                       cast(coalesce(num_cupom, 0) as bigint) as NumCupom,
                       cast(coalesce(num_caixa, 0) as int)    as NumCaixa
                from tb_pre_venda
                where cod_venda = @codVenda
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and tpo_venda = @tpoVenda
                for update
                """,
                new
                {
                    codVenda = o.CodOrcamentoEmEdicao,
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    tpoVenda = _tpoVenda
                },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
            // The lookup also filters by type, so a code from another store or another document
            // type reads as not found. FOR UPDATE locks the header until commit, so a second save
            // of the same document waits.
            if (existente is null)
            {
                throw new InvalidOperationException(_msgEdicaoNaoEncontrada);
            }

            // Number and cash register come from the stored header. A stored register of zero
            // falls back to this terminal.
            codVenda = existente.CodVenda;
            numCupomSeguiu = existente.NumCupom;
            numCaixaSeguiu = existente.NumCaixa > 0 ? existente.NumCaixa : _numCaixa;

            // Os itens transformados ficam no banco e continuam somando na capa.
            LinhaAgregadoItens transformados = await conexao.QuerySingleAsync<LinhaAgregadoItens>(new CommandDefinition(
                """
                select cast(coalesce(sum(coalesce(subtotal, 0)
                             - coalesce(val_desconto_venda, 0)
                             + coalesce(val_acrescimo_venda, 0)), 0) as numeric) as Total,
                       cast(coalesce(sum(coalesce(val_desconto_venda, 0)), 0) as numeric)    as Desconto,
                       cast(coalesce(sum(coalesce(val_acrescimo_venda, 0)), 0) as numeric)   as Acrescimo,
                       cast(coalesce(sum(coalesce(qtd_item, 0)), 0) as numeric)              as Qtd
                from tb_pre_venda_item
                where cod_venda = @codVenda
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and coalesce(flg_transformado, false) = true
                """,
                new { codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
            // Transformed items stay in the table, so their sums are added to those of the edited
            // items. Each total is subtotal minus sale discount plus sale surcharge, the same
            // formula the settlement uses. Example: edited items worth 80.00 plus transformed
            // items worth 20.00 give 100.00.
            valTotal = RoundAbnt.Arredondar(valTotal + transformados.Total, 2);
            valDesconto = RoundAbnt.Arredondar(valDesconto + transformados.Desconto, 2);
            valAcrescimo = RoundAbnt.Arredondar(valAcrescimo + transformados.Acrescimo, 2);
            qtdItens += transformados.Qtd;

            // For a consignment, the header status is computed again from the edited items plus
            // the transformed items read from the table. This replaces the status computed earlier
            // from the edited items alone.
            if (_tpoVenda == "C")
            {
                IEnumerable<LinhaStatusItem> statusTransformados = await conexao.QueryAsync<LinhaStatusItem>(new CommandDefinition(
                    """
                    select coalesce(des_status_condicional, '') as Status,
                           coalesce(flg_transformado, false)    as Transformado
                    from tb_pre_venda_item
                    where cod_venda = @codVenda
                      and cod_empresa = @codEmpresa and cod_loja = @codLoja
                      and coalesce(flg_transformado, false) = true
                    """,
                    new { codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja },
                    tx,
                    cancellationToken: ct))
                    .ConfigureAwait(false);
                statusCapa = StatusDaCapa(o.Itens!
                    .Select(i => (i.StatusCondicional, i.Transformado))
                    .Concat(statusTransformados.Select(l => (l.Status, l.Transformado))));
            }

            // The status assignment is added to the SQL only for consignments, so other types keep
            // their stored status. obs_venda is written as typed, without the prefix added on
            // creation. dta_venda changes only when the new date falls on another day, so saving
            // again on the same date keeps the original time. flg_enviado goes back to false, so
            // the edited header counts as pending again.
            int atualizado = await conexao.ExecuteAsync(new CommandDefinition(
                $$"""
                update tb_pre_venda
                set dta_alteracao = @agora,
                    val_desconto = @valDesconto,
                    val_frete = @valFrete,
                    val_total = @valTotal,
                    qtd_item = @qtdItem,
                    cod_cliente = @codCliente,
                    cod_vendedor = @codVendedor,
                    obs_venda = @obsVenda,
                    obs_venda_interna = @obsInterna,
                    dta_val_proposta = @validade,
                    dta_venda = case when cast(@dtaVenda as timestamp) is null then dta_venda
                                     when date(dta_venda) = date(cast(@dtaVenda as timestamp)) then dta_venda
                                     else cast(@dtaVenda as timestamp) end,
                    dta_previsao_entrega = coalesce(@previsao, dta_previsao_entrega),
                    {{(_tpoVenda == "C" ? "des_status_condicional = @statusCapa,\n" : "")}}
                    val_total_pagamento = @valTotalPagamento,
                    val_troco = @valTroco,
                    cod_usuario_alteracao = @codUsuario,
                    flg_enviado = false
                where cod_venda = @codVenda
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                """,
                new
                {
                    agora, dtaVenda, validade = dataValidade, previsao = previsaoOverride, statusCapa,
                    valDesconto, valFrete = valAcrescimo,
                    valTotal, qtdItem = qtdItens, codCliente, codVendedor,
                    obsVenda = obs, obsInterna, valTotalPagamento, valTroco,
                    codUsuario = _codUsuario, codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja
                },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
            // The header was found and locked above, so any count other than one updated row
            // aborts the whole save.
            if (atualizado != 1)
            {
                throw new InvalidOperationException(_msgMudouNaEdicao);
            }

            // Only non-transformed items are deleted, and the edited list is then inserted again
            // in full.
            await conexao.ExecuteAsync(new CommandDefinition(
                """
                delete from tb_pre_venda_item
                where cod_venda = @codVenda
                  and coalesce(flg_transformado, false) = false
                """,
                new { codVenda },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);

            // Payments are always replaced as a whole, even when the new list is empty.
            await conexao.ExecuteAsync(new CommandDefinition(
                """
                delete from tb_pre_venda_financeiro
                where cod_venda = @codVenda
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                """,
                new { codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
        }

        // Child rows are inserted after the header so they can point to codVenda. Items and
        // payments are inserted in list order.
        foreach (ItemOrcamento item in o.Itens!)
        {
            await InserirItemAsync(conexao, tx, codVenda, numCupomSeguiu, numCaixaSeguiu,
                agora, hoje, item, ct).ConfigureAwait(false);
        }

        foreach (PagamentoOrcamento forma in formas)
        {
            // Payments saved here get flg_cupom true. ConverterForma later reads that as a local
            // row that has no ERP code.
            await InserirFormaAsync(conexao, tx, codVenda, numCupomSeguiu, numCaixaSeguiu,
                codCliente, agora, hoje, flgCupom: true, forma, ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
        // The result holds the document code, its number (new or kept) and whether the save was an
        // edit.
        return new OrcamentoGravado(codVenda, numCupomSeguiu, ehEdicao);
    }

    // Item gravado com CFOP/CST do imposto do produto e os códigos texto de NCM e CEST.
    // No consignado, status vazio vira "Em Aberto".
    private async Task InserirItemAsync(
        IDbConnection conexao,
        IDbTransaction tx,
        long codVenda,
        long numCupom,
        int numCaixa,
        DateTime agora,
        DateTime hoje,
        ItemOrcamento item,
        CancellationToken ct)
    {
        // CFOP and CST stay empty when the product has no tax code or when no tax row matches.
        string numCfop = "";
        string numCst = "";
        if (item.CodImposto > 0)
        {
            (string numCfopConfig, string numCstConfig)? imposto = await conexao.QueryFirstOrDefaultAsync<(string, string)?>(new CommandDefinition(
                """
                select coalesce(cast(i.cod_cfop_dentro as text), ''),
                       coalesce(cast(i.cod_icms_situacao_tributaria as text), '')
                from tb_imposto_item i
                where i.impostocapa = @codImposto
                  and i.cod_empresa = @codEmpresa and i.cod_loja = @codLoja
                order by coalesce(i.flg_padrao, false) desc, i.id
                limit 1
                """,
                new { codImposto = item.CodImposto, codEmpresa = _codEmpresa, codLoja = _codLoja },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
            // The nullable tuple lets the code tell an empty result from a row with empty texts.
            // When several rows match, the default one wins, then the lowest id.
            if (imposto is not null)
            {
                numCfop = imposto.Value.numCfopConfig;
                numCst = imposto.Value.numCstConfig;
            }
        }

        // cod_ncm do item da venda referencia tb_ncm.num_ncm (NCM texto), nao
        // cod_ncm numerico.
        string numNcm = item.CodNcm <= 0
            ? ""
            : await conexao.ExecuteScalarAsync<string>(new CommandDefinition(
                "select num_ncm from tb_ncm where cod_ncm = @codNcm limit 1",
                new { codNcm = item.CodNcm },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false) ?? "";
        // cod_cest do item referencia tb_cest.num_cest (codigo texto,
        // nao o id numerico de tb_cest).
        string numCest = item.CodCest <= 0
            ? ""
            : await conexao.ExecuteScalarAsync<string>(new CommandDefinition(
                "select num_cest from tb_cest where id = @codCest limit 1",
                new { codCest = item.CodCest },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false) ?? "";

        // The description is trimmed and cut to its first 120 characters; a null description
        // becomes empty.
        string descricao = (item.Descricao ?? "").Trim();
        if (descricao.Length > 120)
        {
            descricao = descricao[..120];
        }

        // The item code is the ERP code when present, otherwise the item's own local code,
        // otherwise a new value from tb_venda_item_seq. Items saved again in an edit therefore
        // keep their codes. flg_enviado records whether the line came from the ERP, and
        // DetalharAsync reads it back as VeioDoErp. Tax amount columns are written as zero, and
        // the item date is today without time.
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            insert into tb_pre_venda_item
              (cod_item, dta_cadastro, dta_alteracao, des_observacao, cod_empresa, cod_loja,
               num_cfop, num_cst, num_ncm, qtd_item, subtotal, val_unitario, cod_produto,
               cod_venda, num_cest, val_base_icms_retido, val_fcp, val_icms, val_icms_retido,
               val_icms_mva, val_icms_st, val_mva, val_red_icms, val_red_icms_st, flg_cupom,
               val_desconto, val_custo, val_desconto_venda, des_descricao_produto, aliq_icms,
               aliq_ipi, val_aliq_pis, val_pis, val_aliq_cofins, val_cofins, val_ipi,
               des_status_condicional, val_acrescimo_venda, dta_venda, num_cupom, num_caixa,
               des_item_pdv, flg_transformado, flg_enviado,
               qtd_devolvido_condicional, dta_devolucao)
            values
              (coalesce(@codItem, nextval('tb_venda_item_seq')), @agora, @agora, '', @codEmpresa, @codLoja,
               @numCfop, @numCst, @numNcm, @qtdItem, @subtotal, @valUnitario, @codProduto,
               @codVenda, @numCest, 0, 0, 0, 0,
               0, 0, 0, 0, 0, true,
               @valDesconto, @valCusto, @valDescontoVenda, @descricao, 0,
               0, 0, 0, 0, 0, 0,
               @status, @valAcrescimoVenda, @hoje, @numCupom, @numCaixa,
               '', false, @veioDoErp,
               @qtdDevolvida, @dtaDevolucao)
            """,
            new
            {
                agora,
                codItem = item.CodItemErp > 0 ? item.CodItemErp : item.CodItem > 0 ? item.CodItem : (long?)null,
                veioDoErp = item.CodItemErp > 0,
                status = _tpoVenda == "C" && item.StatusCondicional == ""
                    ? "Em Aberto"
                    : item.StatusCondicional,
                qtdDevolvida = item.QtdDevolvida,
                dtaDevolucao = item.DtaDevolucao,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                numCfop,
                numCst,
                numNcm,
                codVenda,
                numCest,
                descricao,
                hoje,
                numCupom,
                numCaixa,
                qtdItem = item.Qtd,
                valUnitario = item.ValUnitarioBruto,
                valCusto = item.ValCusto,
                valDesconto = item.ValDescontoItem,
                valDescontoVenda = item.ValDescontoVenda,
                valAcrescimoVenda = item.ValAcrescimoVenda,
                subtotal = item.Subtotal,
                codProduto = item.CodPlu
            },
            tx,
            cancellationToken: ct))
            .ConfigureAwait(false);
    }

    // Forma de pagamento do documento; o código do ERP é reaproveitado quando existe.
    private async Task InserirFormaAsync(
        IDbConnection conexao, IDbTransaction tx,
        long codVenda, long numCupom, int numCaixa, long? codCliente,
        DateTime agora, DateTime dtaVenda, bool flgCupom, PagamentoOrcamento forma,
        CancellationToken ct)
    {
        // A positive ERP payment code is reused as cod_pagamento; otherwise
        // tb_venda_financeiro_seq supplies one. Due date and sale date are stored without time,
        // num_os is always zero, and customer, number and register are the header's values passed
        // in.
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            insert into tb_pre_venda_financeiro
              (cod_pagamento, dta_cadastro, dta_alteracao, dta_vencimento, num_dias,
               val_pagamento, cod_usuario_alteracao, cod_usuario_cadastro, cod_empresa,
               cod_forma_pagamento, cod_loja, cod_venda, flg_cupom, dta_venda,
               num_cupom, num_caixa, cod_cliente, num_parcela, qtd_meses, val_troco, num_os)
            values
              (coalesce(@codPagamentoErp, nextval('tb_venda_financeiro_seq')), @agora, @agora,
               @dtaVencimento, @numDias,
               @valPagamento, @codUsuario, @codUsuario, @codEmpresa,
               @codForma, @codLoja, @codVenda, @flgCupom, @dtaVenda,
               @numCupom, @numCaixa, @codCliente, @numParcela, @qtdMeses, @valTroco, 0)
            """,
            new
            {
                agora,
                codPagamentoErp = forma.CodPagamentoErp > 0 ? forma.CodPagamentoErp : (long?)null,
                dtaVencimento = forma.DtaVencimento.Date,
                forma.NumDias,
                forma.ValPagamento,
                codUsuario = _codUsuario,
                codEmpresa = _codEmpresa,
                codForma = forma.CodForma,
                codLoja = _codLoja,
                codVenda,
                flgCupom,
                dtaVenda = dtaVenda.Date,
                numCupom,
                numCaixa,
                codCliente,
                numParcela = forma.NumParcela,
                qtdMeses = forma.QtdMeses,
                valTroco = forma.ValTroco
            },
            tx,
            cancellationToken: ct))
            .ConfigureAwait(false);
    }

    // Validade anterior a 1900 (ou ausente) é gravada como nula; as demais só com a data.
    private static DateTime? NormalizarValidade(DateTime? validade)
    {
        // Example: a validity at 17:45 on some day is stored at midnight of that day.
        // DateTime.MinValue or null becomes null, and SqlResumo applies the same 1900 cut when
        // reading.
        if (validade is null || validade.Value < new DateTime(1900, 1, 1))
        {
            return null;
        }

        return validade.Value.Date;
    }

    // -- leituras --------------------------------------------------------------------------------

    /// <summary>
    /// Capa, itens e formas de um documento local, com o mesmo filtro de cod_venda/empresa/loja/
    /// tpo_venda do <see cref="GravarAsync"/>. Itens transformados só entram com
    /// <paramref name="incluirTransformados"/>.
    /// </summary>
    public async Task<OrcamentoDetalhe?> DetalharAsync(
        long codOrcamento, bool incluirTransformados = false, CancellationToken ct = default)
    {
        // Non-positive codes are refused before a connection is opened.
        if (codOrcamento <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(codOrcamento));
        }

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Only the header query filters by type. The item and payment queries below filter by code
        // (payments also by company and store) and run only after a header has matched.
        LinhaResumo? capa = await conexao.QueryFirstOrDefaultAsync<LinhaResumo>(new CommandDefinition(
            SqlResumo + """
                where v.cod_venda = @codVenda
                  and v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
                  and v.tpo_venda = @tpoVenda
                """,
            new { codVenda = codOrcamento, codEmpresa = _codEmpresa, codLoja = _codLoja, tpoVenda = _tpoVenda },
            cancellationToken: ct))
            .ConfigureAwait(false);
        // An unknown code, or a code of another type or store, returns null instead of throwing.
        if (capa is null)
        {
            return null;
        }

        // The optional filter ends in a newline and sits just before ORDER BY, so the SQL is valid
        // with or without it.
        string filtroTransformadosItens = incluirTransformados
            ? ""
            : "  and coalesce(i.flg_transformado, false) = false\n";
        // The description uses the item's own trimmed text and falls back to the product's.
        // FlgDescricaoAdicional is true when the product asks for a description or when the item
        // text differs from the product's. Product, NCM and CEST are left-joined, so an item whose
        // product is missing still loads, with empty codes.
        IEnumerable<LinhaItem> itensSql = await conexao.QueryAsync<LinhaItem>(new CommandDefinition(
            $$"""
            select cast(i.cod_item as bigint)                          as CodItem,
                   coalesce(i.flg_enviado, false)                      as VeioDoErp,
                   coalesce(i.flg_transformado, false)                 as Transformado,
                   cast(coalesce(i.cod_produto, 0) as bigint)          as CodPlu,
                   coalesce(p.cod_interno, '')                         as CodInterno,
                   coalesce(p.cod_ean, '')                             as CodEan,
                   coalesce(nullif(trim(i.des_descricao_produto), ''),
                            p.des_produto, '')                         as Descricao,
                   coalesce(p.unidade, '')                             as Unidade,
                   coalesce(p.des_marca, '')                           as Marca,
                   cast(coalesce(i.qtd_item, 0) as numeric)            as Qtd,
                   cast(coalesce(i.val_unitario, 0) as numeric)        as ValUnitarioBruto,
                   cast(coalesce(i.val_desconto, 0) as numeric)        as ValDescontoItem,
                   cast(coalesce(i.val_desconto_venda, 0) as numeric)  as ValDescontoVenda,
                   cast(coalesce(i.val_acrescimo_venda, 0) as numeric) as ValAcrescimoVenda,
                   cast(coalesce(i.val_custo, 0) as numeric)           as ValCusto,
                   cast(coalesce(p.cod_imposto, 0) as bigint)          as CodImposto,
                   cast(coalesce(p.cod_ncm, 0) as bigint)              as CodNcm,
                   coalesce(n.num_ncm, '')                             as Ncm,
                   cast(coalesce(p.cod_cest, 0) as bigint)             as CodCest,
                   coalesce(c.num_cest, '')                            as Cest,
                   (coalesce(p.flg_exibe_dialog_informar_descricao_produto, false)
                    or (nullif(trim(i.des_descricao_produto), '') is not null
                        and trim(i.des_descricao_produto) <> coalesce(p.des_produto, '')))
                                                               as FlgDescricaoAdicional,
                   -- CONSIGNADO (C8): as tres colunas do condicional. Em "O"/"P"
                   -- saem ''/0/null, que e' o default do record.
                   -- CAST obrigatorio em dta_devolucao: a coluna e' DATE, e o
                   -- Npgsql entrega DATE como DateOnly — o Dapper nao converte
                   -- para o DateTime? do record (o mesmo tropeco ja' documentado
                   -- em SqlFormas com dta_vencimento).
                   coalesce(i.des_status_condicional, '')              as StatusCondicional,
                   cast(coalesce(i.qtd_devolvido_condicional, 0) as numeric)
                                                               as QtdDevolvida,
                   cast(i.dta_devolucao as timestamp)                  as DtaDevolucao
            from tb_pre_venda_item i
            left join tb_produto p
              on p.cod_plu = i.cod_produto
             and p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja
            left join tb_ncm n on n.cod_ncm = p.cod_ncm
            left join tb_cest c on c.id = p.cod_cest
            where i.cod_venda = @codVenda
            {{filtroTransformadosItens}}order by i.id
            """,
            new { codVenda = codOrcamento, codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct))
            .ConfigureAwait(false);
        // CodItemErp holds the item code only when flg_enviado is set. That lets InserirItemAsync
        // reuse the ERP code when the document is saved again.
        List<ItemOrcamento> itens = itensSql.Select(l => new ItemOrcamento(
            CodPlu: l.CodPlu,
            CodInterno: l.CodInterno,
            CodEan: l.CodEan,
            Descricao: l.Descricao,
            Unidade: l.Unidade,
            Marca: l.Marca,
            Qtd: l.Qtd,
            ValUnitarioBruto: l.ValUnitarioBruto,
            ValDescontoItem: l.ValDescontoItem,
            ValDescontoVenda: l.ValDescontoVenda,
            ValAcrescimoVenda: l.ValAcrescimoVenda,
            ValCusto: l.ValCusto,
            CodImposto: l.CodImposto,
            CodNcm: l.CodNcm,
            Ncm: l.Ncm,
            CodCest: l.CodCest,
            Cest: l.Cest,
            FlgDescricaoAdicional: l.FlgDescricaoAdicional,
            CodItemErp: l.VeioDoErp ? l.CodItem : 0,
            CodItem: l.CodItem,
            Transformado: l.Transformado,
            StatusCondicional: l.StatusCondicional,
            QtdDevolvida: l.QtdDevolvida,
            DtaDevolucao: l.DtaDevolucao)).ToList();
        // Payments are ordered by due date and then by id, so installments read back in date
        // order.
        IEnumerable<LinhaForma> formasSql = await conexao.QueryAsync<LinhaForma>(new CommandDefinition(
            SqlFormas + """
                where f.cod_venda = @codVenda
                  and f.cod_empresa = @codEmpresa and f.cod_loja = @codLoja
                order by f.dta_vencimento, f.id
                """,
            new { codVenda = codOrcamento, codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct))
            .ConfigureAwait(false);
        List<PagamentoOrcamento> formas = formasSql.Select(ConverterForma).ToList();

        // Discount and surcharge come from the header, not from summing the items. An empty
        // payment list is returned as null, which GravarAsync reads as no payments.
        return new OrcamentoDetalhe(
            Resumo: ConverterResumo(capa),
            ValDesconto: capa.ValDesconto,
            ValAcrescimo: capa.ValAcrescimo,
            Itens: itens,
            Formas: formas.Count > 0 ? formas : null);
    }

    /// <summary>
    /// Lista dos documentos locais do tipo deste repositório, não cancelados e ainda não
    /// importados, filtrada por período, cliente, vendedor e número.
    /// </summary>
    public async Task<IReadOnlyList<OrcamentoResumo>> ListarLocaisAsync(
        FiltroOrcamentosLocais f, CancellationToken ct = default)
    {
        // Filters always applied: company, store, type, not cancelled and not yet imported.
        // FecharEspelhoAsync sets the imported flag.
        ArgumentNullException.ThrowIfNull(f);

        // Todos os filtros vão como parâmetros.
        Dapper.DynamicParameters parametros = new();
        parametros.Add("codEmpresa", _codEmpresa);
        parametros.Add("codLoja", _codLoja);
        parametros.Add("tpoVenda", _tpoVenda);

        List<string> clausulas =
        [
            "v.cod_empresa = @codEmpresa", "v.cod_loja = @codLoja",
            "v.tpo_venda = @tpoVenda",
            "coalesce(v.flg_cancelado, false) = false",
            "coalesce(v.flg_importa_pre_venda, false) = false"
        ];
        if (_tpoVenda == "C")
        {
            // No consignado só entram as capas ainda em aberto.
            clausulas.Add("coalesce(v.des_status_condicional, '') = 'Em Aberto'");
        }

        if (f.Inicio is not null)
        {
            // Dia inclusivo, comparando só a data gravada, independente do fuso da sessão.
            parametros.Add("inicio", f.Inicio.Value.Date);
            clausulas.Add("cast(v.dta_venda as date) >= cast(@inicio as date)");
        }

        // The end date is inclusive too: a document at 23:59 on the end day is listed.
        if (f.Fim is not null)
        {
            parametros.Add("fim", f.Fim.Value.Date);
            clausulas.Add("cast(v.dta_venda as date) <= cast(@fim as date)");
        }

        // A null or non-positive code counts as absent and adds no clause.
        if (f.CodCliente is > 0)
        {
            parametros.Add("codCliente", f.CodCliente.Value);
            clausulas.Add("v.cod_cliente = @codCliente");
        }

        if (f.CodVendedor is > 0)
        {
            parametros.Add("codVendedor", f.CodVendedor.Value);
            clausulas.Add("v.cod_vendedor = @codVendedor");
        }

        // Numero matches num_cupom, the sequence number given to the document, not the internal
        // code.
        if (f.Numero is > 0)
        {
            parametros.Add("numero", f.Numero.Value);
            clausulas.Add("v.num_cupom = @numero");
        }

        // "Sem cliente" só vale quando nenhum outro código foi informado.
        if (f.SemCliente && f.Numero is not > 0 && f.CodVendedor is not > 0 && f.CodCliente is not > 0)
        {
            // Example: SemCliente together with a seller code adds only the seller filter.
            // SemCliente alone lists headers whose customer is null or zero.
            clausulas.Add("coalesce(v.cod_cliente, 0) = 0");
        }

        // Ordem estável: data e, no empate, o código.
        string sql = SqlResumo
            + "where " + string.Join("\n  and ", clausulas)
            + "\norder by v.dta_venda desc, v.cod_venda desc";

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        IEnumerable<LinhaResumo> linhas = await conexao
            .QueryAsync<LinhaResumo>(new CommandDefinition(sql, parametros, cancellationToken: ct))
            .ConfigureAwait(false);

        return linhas.Select(ConverterResumo).ToList();
    }

    /// <summary>
    /// Resumos por códigos LOCAIS, restritos à empresa/loja, ordenados por número e código.
    /// Códigos não positivos e repetidos são descartados.
    /// </summary>
    public async Task<IReadOnlyList<OrcamentoResumo>> ResumoPorCodigosAsync(
        IReadOnlyList<long> codigosLocais, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(codigosLocais);
        // Example: 5, 0, -1, 5, 7 become 5 and 7. If no code is left, an empty list comes back
        // without a database call.
        long[] codigos = codigosLocais.Where(c => c > 0).Distinct().ToArray();
        if (codigos.Length == 0)
        {
            return Array.Empty<OrcamentoResumo>();
        }

        // Unlike the other reads, this one does not filter by document type, so a header of any
        // type with a matching code comes back.
        const string Sql = SqlResumo + """
            where v.cod_venda = any(@codigos)
              and v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
            order by v.num_cupom, v.cod_venda
            """;

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        IEnumerable<LinhaResumo> linhas = await conexao.QueryAsync<LinhaResumo>(
            new CommandDefinition(
                Sql, new { codigos, codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct))
            .ConfigureAwait(false);
        return linhas.Select(ConverterResumo).ToList();
    }

    // -- espelho do envio e das baixas ------------------------------------------------------------

    /// <summary>Quantidade de capas do tipo deste repositório ainda não enviadas (<c>flg_enviado = false</c>).</summary>
    public async Task<int> PendentesDeEnvioAsync(CancellationToken ct = default)
    {
        // Counts headers whose flg_enviado is false or null, including cancelled and already
        // imported ones.
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            select count(*)::int from tb_pre_venda
            where tpo_venda = @tpoVenda
              and coalesce(flg_enviado, false) = false
              and cod_empresa = @codEmpresa and cod_loja = @codLoja
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, tpoVenda = _tpoVenda },
            cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Grava localmente o documento recebido do ERP, em uma transação. Se já houver cópia local
    /// pendente da mesma origem, devolve o código dela sem alterar nada; senão reaproveita a
    /// primeira cópia enviada (apagando as duplicatas) ou cria uma nova.
    /// </summary>
    public async Task<long> EspelharAsync(OrcamentoEspelho e, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Earlier copies are found through cod_venda_origem, so a positive ERP code is required.
        if (e.CodVendaErp <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(e), "Id do orcamento no ERP e' obrigatorio.");
        }

        DateTime agora = DateTime.Now;
        // Null entries are dropped. A null item list, unlike an empty one, means the message
        // carried no items: existing items are kept and a reused copy keeps its qtd_item. An empty
        // list deletes the items and inserts none.
        List<ItemOrcamentoEspelho>? itens = e.Itens?.Where(i => i is not null).ToList();
        // A null payment list becomes empty here. e.Formas is checked again below to decide
        // whether old payments are deleted.
        List<PagamentoOrcamento> formas = e.Formas?.Where(f => f is not null).ToList() ?? [];
        decimal valTotalPagamento = RoundAbnt.Arredondar(formas.Sum(f => f.ValPagamento), 2);
        decimal valTroco = RoundAbnt.Arredondar(formas.Sum(f => f.ValTroco), 2);

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        // FOR UPDATE: o mesmo envio disparado duas vezes não grava o espelho em dobro.
        List<LinhaEspelhoLocal> antigos =
        (
            await conexao.QueryAsync<LinhaEspelhoLocal>(new CommandDefinition(
                """
                select cast(cod_venda as bigint)     as CodVenda,
                       coalesce(flg_enviado, false)  as Enviado
                from tb_pre_venda
                where cod_venda_origem = @codVendaErp
                  and tpo_venda = @tpoVenda
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                order by cod_venda
                for update
                """,
                new { e.CodVendaErp, codEmpresa = _codEmpresa, codLoja = _codLoja, tpoVenda = _tpoVenda },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false)).AsList();

        // Copies are ordered by code, so the pending copy returned is the lowest one. In that case
        // any copies already sent are also left untouched.
        LinhaEspelhoLocal? pendente = antigos.FirstOrDefault(l => !l.Enviado);
        if (pendente is not null)
        {
            // Cópia local ainda não enviada: mantém como está e devolve o próprio código.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return pendente.CodVenda;
        }

        // With no pending copy, every copy found was already sent. The lowest code is reused and
        // the others count as duplicates.
        LinhaEspelhoLocal? reaproveitar = antigos.FirstOrDefault();
        foreach (LinhaEspelhoLocal antigo in antigos)
        {
            // With no copies the loop does nothing and reaproveitar stays null, which leads to the
            // insert branch.
            bool duplicata = antigo.CodVenda != reaproveitar?.CodVenda;
            // The reused copy's items are deleted only when new items arrived, and its payments
            // when new items or a payment list arrived, as those are inserted below. Duplicates
            // always lose them together with their header.
            if (duplicata || itens is not null)
            {
                await conexao.ExecuteAsync(new CommandDefinition(
                    "delete from tb_pre_venda_item where cod_venda = @codVenda",
                    new { antigo.CodVenda }, tx, cancellationToken: ct)).ConfigureAwait(false);
            }
            if (duplicata || itens is not null || e.Formas is not null)
            {
                await conexao.ExecuteAsync(new CommandDefinition(
                    """
                    delete from tb_pre_venda_financeiro
                    where cod_venda = @codVenda
                      and cod_empresa = @codEmpresa and cod_loja = @codLoja
                    """,
                    new { CodVenda = antigo.CodVenda, codEmpresa = _codEmpresa, codLoja = _codLoja }, tx, cancellationToken: ct)).ConfigureAwait(false);
                // Duplicates always reach this branch. The delete also requires the header to have
                // this origin and type and to still be marked as sent.
                if (duplicata)
                {
                    await conexao.ExecuteAsync(new CommandDefinition(
                        """
                        delete from tb_pre_venda
                        where cod_venda = @codVenda
                          and cod_venda_origem = @codVendaErp
                          and tpo_venda = @tpoVenda
                          and coalesce(flg_enviado, false) = true
                        """,
                        new { CodVenda = antigo.CodVenda, e.CodVendaErp, tpoVenda = _tpoVenda },
                        tx, cancellationToken: ct)).ConfigureAwait(false);
                }
            }
        }

        // Zero only holds the place until the update or insert branch sets the real code.
        long codVenda = reaproveitar?.CodVenda ?? 0;

        // The update overwrites totals, dates, number, register, cancellation and status with the
        // ERP values. The return forecast is passed as null, so coalesce keeps the local value,
        // and qtd_item changes only when items arrived.
        if (reaproveitar is not null)
        {
            // Reenvio: atualiza a capa existente e a marca como enviada no mesmo commit.
            int alterados = await conexao.ExecuteAsync(new CommandDefinition(
                """
                update tb_pre_venda
                set dta_alteracao = @agora,
                    val_frete = @valFrete,
                    val_desconto = @valDesconto,
                    val_total = @valTotal,
                    qtd_item = case when @temItens then @qtdItem else qtd_item end,
                    flg_cancelado = @cancelado,
                    cod_vendedor = @codVendedor,
                    cod_cliente = @codCliente,
                    val_troco = @valTroco,
                    val_total_pagamento = @valTotalPagamento,
                    dta_venda = @dtaVenda,
                    dta_val_proposta = @validade,
                    obs_venda = @obs,
                    obs_venda_interna = @obsInterna,
                    num_cupom = @numCupom,
                    num_caixa = @numCaixa,
                    cod_usuario_alteracao = @codUsuario,
                    des_status_condicional = @status,
                    dta_previsao_entrega = coalesce(@previsao, dta_previsao_entrega),
                    flg_enviado = true
                where cod_venda = @codVenda
                  and cod_venda_origem = @codVendaErp
                  and tpo_venda = @tpoVenda
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                """,
                new
                {
                    agora,
                    codVenda,
                    e.CodVendaErp,
                    tpoVenda = _tpoVenda,
                    status = e.StatusCondicional,
                    previsao = (DateTime?)null,
                    valFrete = e.ValAcrescimo,
                    e.ValDesconto,
                    e.ValTotal,
                    temItens = itens is not null,
                    qtdItem = itens?.Sum(i => i.Qtd) ?? 0,
                    cancelado = e.Cancelado,
                    codVendedor = e.CodVendedor > 0 ? (long?)e.CodVendedor : null,
                    valTroco,
                    valTotalPagamento,
                    dtaVenda = e.DataOrcamento,
                    validade = NormalizarValidade(e.ValidadeProposta),
                    obs = e.Observacao ?? "",
                    obsInterna = e.ObservacaoInterna ?? "",
                    codCliente = e.CodCliente > 0 ? (long?)e.CodCliente : null,
                    numCupom = e.NumOrcamento,
                    numCaixa = e.NumCaixa,
                    codUsuario = _codUsuario,
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja
                },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
            if (alterados != 1)
            {
                throw new InvalidOperationException(_msgMudouNaImportacao);
            }
        }
        else
        {
            // First copy of this ERP document. The header is created already marked as sent and
            // not imported, with id_interno zero and no return forecast. cod_venda_origem links it
            // to the ERP code so the next mirror finds it.
            codVenda = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                insert into tb_pre_venda
                  (cod_venda, cod_venda_origem, id_interno, dta_cadastro, dta_alteracao,
                   des_bairro, des_complemento, des_endereco, num_cpf, num_cep, num_endereco,
                   num_rg, tpo_pessoa, val_frete, val_desconto, val_total, qtd_item,
                   flg_cancelado, cod_vendedor, tpo_venda, flg_nfe, flg_nfse,
                   flg_enviado, flg_cupom, flg_consulmidor_final, val_troco, val_total_pagamento,
                   dta_venda, dta_val_proposta, obs_venda, obs_venda_interna, cod_cliente,
                   cod_empresa, cod_loja, num_cupom, num_caixa, cod_usuario_alteracao,
                   cod_usuario_cadastro, des_chave_nfce, des_protocolo_nfce, des_status_nfce,
                   des_chave_nfce_cancelada, flg_imp_venda, hora_entrega, flg_importa_pre_venda,
                   des_status_condicional, transformado_em, cod_cidade, val_aliq_interestadual,
                   val_aliq_interno_dest, dta_previsao_entrega)
                values
                  (nextval('tb_venda_seq'), @codVendaErp, 0, @agora, @agora,
                   '', '', '', '', '', '',
                   '', '', @valFrete, @valDesconto, @valTotal, @qtdItem,
                   @cancelado, @codVendedor, @tpoVenda, false, false,
                   true, true, true, @valTroco, @valTotalPagamento,
                   @dtaVenda, @validade, @obs, @obsInterna, @codCliente,
                   @codEmpresa, @codLoja, @numCupom, @numCaixa, @codUsuario,
                   @codUsuario, '', '', '',
                   '', false, '', false,
                   @status, '', 0, 0,
                   0, null)
                returning cod_venda
                """,
                new
                {
                    agora,
                    e.CodVendaErp,
                    tpoVenda = _tpoVenda,
                    status = e.StatusCondicional,
                    valFrete = e.ValAcrescimo,
                    e.ValDesconto,
                    e.ValTotal,
                    qtdItem = itens?.Sum(i => i.Qtd) ?? 0,
                    cancelado = e.Cancelado,
                    codVendedor = e.CodVendedor > 0 ? (long?)e.CodVendedor : null,
                    valTroco,
                    valTotalPagamento,
                    dtaVenda = e.DataOrcamento,
                    validade = NormalizarValidade(e.ValidadeProposta),
                    obs = e.Observacao ?? "",
                    obsInterna = e.ObservacaoInterna ?? "",
                    codCliente = e.CodCliente > 0 ? (long?)e.CodCliente : null,
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    numCupom = e.NumOrcamento,
                    numCaixa = e.NumCaixa,
                    codUsuario = _codUsuario
                },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
        }

        // Itens só são regravados quando o envio trouxe a lista.
        if (itens is not null)
        {
            // Each item keeps the ERP item code as cod_item, with no sequence fallback, and is
            // flagged as sent. Status, transformed flag and returned quantity come from the
            // message, so the local copy shows the same consignment progress.
            foreach (ItemOrcamentoEspelho item in itens)
            {
                // The description is trimmed and cut to 120 characters, as in InserirItemAsync.
                string descricao = (item.DescricaoProduto ?? "").Trim();
                if (descricao.Length > 120)
                {
                    descricao = descricao[..120];
                }

                await conexao.ExecuteAsync(new CommandDefinition(
                    """
                    insert into tb_pre_venda_item
                      (cod_item, cod_venda, qtd_item, val_unitario, val_custo, val_desconto,
                       val_acrescimo_venda, val_desconto_venda, subtotal, cod_empresa, cod_loja,
                       cod_produto, dta_cadastro, dta_alteracao, des_descricao_produto, flg_cupom,
                       des_observacao, dta_venda, num_cupom, num_caixa, des_item_pdv,
                       des_status_condicional, flg_transformado, flg_enviado,
                       qtd_devolvido_condicional)
                    values
                      (@codItem, @codVenda, @qtd, @valUnitario, @valCusto, @valDesconto,
                       @valAcrescimoVenda, @valDescontoVenda, @subtotal, @codEmpresa, @codLoja,
                       @codProduto, @agora, @agora, @descricao, true,
                       '', @dtaVenda, @numCupom, @numCaixa, '',
                       @status, @transformado, true,
                       @qtdDevolvida)
                    """,
                    new
                    {
                        agora,
                        codItem = item.CodItemErp,
                        codVenda,
                        item.Qtd,
                        item.ValUnitario,
                        valCusto = item.ValCusto,
                        valDesconto = item.ValDescontoItem,
                        item.ValAcrescimoVenda,
                        item.ValDescontoVenda,
                        item.Subtotal,
                        codEmpresa = _codEmpresa,
                        codLoja = _codLoja,
                        codProduto = item.CodPlu,
                        descricao,
                        dtaVenda = e.DataOrcamento.Date,
                        numCupom = e.NumOrcamento,
                        numCaixa = e.NumCaixa,
                        status = item.StatusCondicional,
                        qtdDevolvida = item.QtdDevolvida,
                        transformado = item.Transformado
                    },
                    tx,
                    cancellationToken: ct))
                    .ConfigureAwait(false);
            }
        }

        // Payments are written with flg_cupom false, so ConverterForma exposes their cod_pagamento
        // as the ERP code.
        foreach (PagamentoOrcamento forma in formas)
        {
            await InserirFormaAsync(conexao, tx, codVenda, e.NumOrcamento, e.NumCaixa,
                codCliente: e.CodCliente > 0 ? (long?)e.CodCliente : null,
                agora, e.DataOrcamento.Date, flgCupom: false, forma, ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
        return codVenda;
    }

    /// <summary>
    /// Apaga as cópias locais já enviadas, exceto a que está em edição, as referenciadas por
    /// <c>tb_venda_temp</c> e as ligadas a uma venda local (sem origem no ERP). Capa, itens e
    /// financeiro saem na mesma transação. Devolve quantos documentos foram apagados.
    /// </summary>
    public async Task<int> ExpurgarEspelhosEnviadosAsync(long codEmEdicao = 0, CancellationToken ct = default)
    {
        // The candidate list is read before the transaction starts. The deletes then run together
        // in one transaction.
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        var filtro = new { codEmpresa = _codEmpresa, codLoja = _codLoja, tpoVenda = _tpoVenda, codEmEdicao };

        // A sent header is kept when it is the one being edited, when a tb_venda_temp row points
        // to it, or when tb_pre_venda_cupom links it to a sale of the same store with no ERP
        // origin. The default codEmEdicao of zero excludes no positive code.
        List<long> alvo = (await conexao.QueryAsync<long>(new CommandDefinition(
            """
            select v.cod_venda
            from tb_pre_venda v
            where v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
              and v.tpo_venda = @tpoVenda
              and coalesce(v.flg_enviado, false) = true
              and v.cod_venda <> @codEmEdicao
              and not exists (
                    select 1 from tb_venda_temp t
                    where coalesce(t.cod_venda, 0) = v.cod_venda)
              and not exists (
                    select 1
                    from tb_pre_venda_cupom c
                    join tb_venda ve on ve.cod_venda = c.cod_venda
                                    and ve.cod_empresa = c.cod_empresa
                                    and ve.cod_loja = c.cod_loja
                    where c.cod_pre_venda = v.cod_venda
                      and c.cod_empresa = v.cod_empresa and c.cod_loja = v.cod_loja
                      and coalesce(ve.cod_venda_origem, 0) = 0)
            """,
            filtro, cancellationToken: ct)).ConfigureAwait(false)).AsList();
        // Nothing to remove, so it returns before opening a transaction.
        if (alvo.Count == 0)
        {
            return 0;
        }

        long[] codigos = alvo.ToArray();
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Payments and items are deleted before headers. All three deletes use the same code list
        // and store filter.
        foreach (string tabela in new[] { "tb_pre_venda_financeiro", "tb_pre_venda_item", "tb_pre_venda" })
        {
            await conexao.ExecuteAsync(new CommandDefinition(
                $"delete from {tabela} where cod_venda = any(@alvo) and cod_empresa = @codEmpresa and cod_loja = @codLoja",
                new { alvo = codigos, codEmpresa = _codEmpresa, codLoja = _codLoja }, tx, cancellationToken: ct))
                .ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
        // The count is the number of headers selected above.
        return codigos.Length;
    }

    /// <summary>Esvazia <c>tb_venda_temp</c>.</summary>
    public async Task LimparVendaTempAsync(CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // No company, store or type filter, so every row of tb_venda_temp is deleted.
        // ExpurgarEspelhosEnviadosAsync then no longer keeps headers because of this table.
        await conexao.ExecuteAsync(new CommandDefinition("delete from tb_venda_temp", cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Aplica a baixa do faturamento de um consignado: atualiza as linhas decididas por
    /// <see cref="DecidirBaixa"/>, recalcula totais e status da capa e a marca como não enviada.
    /// Devolve quantas linhas mudaram.
    /// </summary>
    public async Task<int> AplicarBaixaConsignadoAsync(
        long codOrcamento, IReadOnlyList<BaixaItemConsignado> itens, CancellationToken ct = default)
    {
        if (codOrcamento <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(codOrcamento));
        }

        ArgumentNullException.ThrowIfNull(itens);
        // Only a consignment repository may settle, and this check runs before any read.
        if (_tpoVenda != "C")
        {
            throw new InvalidOperationException(
                "A baixa do FATURAR e' exclusiva do consignado (tpo_venda = 'C').");
        }

        // The detail is read on its own connection, outside the transaction opened below. The
        // returned quantity read here is the value each item update checks against.
        OrcamentoDetalhe? detalhe = await DetalharAsync(
            codOrcamento, incluirTransformados: false, ct).ConfigureAwait(false);
        if (detalhe is null)
        {
            throw new InvalidOperationException(_msgEdicaoNaoEncontrada);
        }

        // Open lines are the untransformed ones whose status is blank, open or partly returned.
        // Lines fully returned or sold cannot be settled, and DecidirBaixa rejects their codes.
        ItemOrcamento[] abertos = detalhe.Itens
            .Where(i => !i.Transformado
                && i.StatusCondicional is "" or "Em Aberto" or "Devolvido Parcial")
            .ToArray();
        // The decision is made before any connection for writing is opened, so if it throws,
        // nothing has been changed.
        IReadOnlyList<LinhaBaixa> mudadas = DecidirBaixa(abertos, itens, DateTime.Now.Date);

        DateTime agora = DateTime.Now;
        // Lines as read, by code. They supply the returned quantity read earlier and the net unit
        // price used below.
        var porItem = abertos.ToDictionary(i => i.CodItem);
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Travar a capa enfileira duas baixas concorrentes; a que leu antes da outra gravar é
        // recusada abaixo, em vez de somar sobre o devolvido antigo.
        long? travada = await conexao.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            select cod_venda from tb_pre_venda
            where cod_venda = @codVenda
              and cod_empresa = @codEmpresa and cod_loja = @codLoja
              and tpo_venda = @tpoVenda
            for update
            """,
            new { codVenda = codOrcamento, codEmpresa = _codEmpresa, codLoja = _codLoja, tpoVenda = _tpoVenda },
            tx,
            cancellationToken: ct))
            .ConfigureAwait(false);
        // The header stays locked for the rest of the transaction. A header removed since the read
        // is reported as not found.
        if (travada is null)
        {
            throw new InvalidOperationException(_msgEdicaoNaoEncontrada);
        }

        // Só as linhas que mudaram; status recalculado, demais colunas intactas.
        foreach (LinhaBaixa l in mudadas)
        {
            ItemOrcamento linha = porItem[l.CodItem];
            // The subtotal becomes the value of the quantity kept, at the item's net unit price.
            // Example: qtd 6 with 3 now returned, at 10.00 net each, gives 30.00.
            decimal valorPago = RoundAbnt.Arredondar(
                (linha.Qtd - l.QtdDevolvida) * linha.ValUnitarioLiquido,
                2);
            // The update refuses transformed lines, and lines whose returns changed after the read
            // (another settlement that locked the header first), so neither is touched.
            int atualizado = await conexao.ExecuteAsync(new CommandDefinition(
                """
                update tb_pre_venda_item
                set qtd_devolvido_condicional = @qtdDevolvida,
                    dta_devolucao = @dtaDevolucao,
                    des_status_condicional = @status,
                    val_desconto_venda = @valDescontoVenda,
                    val_acrescimo_venda = @valAcrescimoVenda,
                    subtotal = @subtotal,
                    dta_alteracao = @agora
                where cod_venda = @codVenda
                  and cod_item = @codItem
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and coalesce(flg_transformado, false) = false
                  and coalesce(qtd_devolvido_condicional, 0) = @qtdDevolvidaLida
                """,
                new
                {
                    l.QtdDevolvida,
                    qtdDevolvidaLida = linha.QtdDevolvida,
                    l.DtaDevolucao,
                    l.Status,
                    l.ValDescontoVenda,
                    l.ValAcrescimoVenda,
                    subtotal = valorPago,
                    agora,
                    codVenda = codOrcamento,
                    l.CodItem,
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja
                },
                tx,
                cancellationToken: ct))
                .ConfigureAwait(false);
            if (atualizado != 1)
            {
                // Uma linha sumiu, apareceu ou mudou entre a leitura e esta atualização.
                throw new InvalidOperationException(_msgMudouNaEdicao);
            }
        }

        // Totals are recomputed from every item of the document, transformed ones included, as
        // subtotal minus discount plus surcharge, the same formula GravarAsync uses.
        LinhaAgregadoItens agregado = await conexao.QuerySingleAsync<LinhaAgregadoItens>(new CommandDefinition(
            """
            select cast(coalesce(sum(coalesce(subtotal, 0)
                         - coalesce(val_desconto_venda, 0)
                         + coalesce(val_acrescimo_venda, 0)), 0) as numeric) as Total,
                   cast(coalesce(sum(coalesce(val_desconto_venda, 0)), 0) as numeric)    as Desconto,
                   cast(coalesce(sum(coalesce(val_acrescimo_venda, 0)), 0) as numeric)   as Acrescimo,
                   cast(coalesce(sum(coalesce(qtd_item, 0)), 0) as numeric)              as Qtd
            from tb_pre_venda_item
            where cod_venda = @codVenda
              and cod_empresa = @codEmpresa and cod_loja = @codLoja
            """,
            new { codVenda = codOrcamento, codEmpresa = _codEmpresa, codLoja = _codLoja },
            tx,
            cancellationToken: ct))
            .ConfigureAwait(false);

        // The header status comes from StatusDaCapa over all items. They are read inside the same
        // transaction, so the updates above are included.
        string status = StatusDaCapa((await conexao.QueryAsync<LinhaStatusItem>(new CommandDefinition(
            """
            select coalesce(des_status_condicional, '') as Status,
                   coalesce(flg_transformado, false)    as Transformado
            from tb_pre_venda_item
            where cod_venda = @codVenda
              and cod_empresa = @codEmpresa and cod_loja = @codLoja
            """,
            new { codVenda = codOrcamento, codEmpresa = _codEmpresa, codLoja = _codLoja },
            tx,
            cancellationToken: ct)).ConfigureAwait(false))
            .Select(l => (l.Status, l.Transformado)));
        // The totals are rounded to two places before they are written. flg_enviado false marks
        // the settled header as pending again.
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_pre_venda
            set val_total = @valTotal,
                val_desconto = @valDesconto,
                val_frete = @valFrete,
                qtd_item = @qtdItem,
                des_status_condicional = @statusCapa,
                cod_usuario_alteracao = @codUsuario,
                flg_enviado = false,
                dta_alteracao = @agora
            where cod_venda = @codVenda
              and cod_empresa = @codEmpresa and cod_loja = @codLoja
              and tpo_venda = @tpoVenda
            """,
            new
            {
                valTotal = RoundAbnt.Arredondar(agregado.Total, 2),
                valDesconto = RoundAbnt.Arredondar(agregado.Desconto, 2),
                valFrete = RoundAbnt.Arredondar(agregado.Acrescimo, 2),
                qtdItem = agregado.Qtd,
                statusCapa = status,
                codUsuario = _codUsuario,
                agora,
                codVenda = codOrcamento,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                tpoVenda = _tpoVenda
            },
            tx,
            cancellationToken: ct))
            .ConfigureAwait(false);

        await tx.CommitAsync(ct).ConfigureAwait(false);
        // Fully invoiced lines are not returned by DecidirBaixa, so they are not counted.
        return mudadas.Count;
    }

    /// <summary>
    /// Marca o documento como importado (<c>flg_importa_pre_venda = true</c>), tirando-o da
    /// lista dos locais.
    /// </summary>
    public async Task FecharEspelhoAsync(long codVenda, CancellationToken ct = default)
    {
        // The row count is not checked, so an unknown code, or a code of another type, finishes
        // without error.
        if (codVenda <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(codVenda));
        }

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_pre_venda
            set flg_importa_pre_venda = true,
                dta_alteracao = @agora
            where cod_venda = @codVenda
              and cod_empresa = @codEmpresa and cod_loja = @codLoja
              and tpo_venda = @tpoVenda
            """,
            new { agora = DateTime.Now, codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja, tpoVenda = _tpoVenda },
            cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Copies field by field. The header's discount and surcharge are not part of the summary;
    /// DetalharAsync adds them separately.
    /// </summary>
    private static OrcamentoResumo ConverterResumo(LinhaResumo l) => new(
        CodOrcamento: l.CodOrcamento,
        CodVendaErp: l.CodVendaErp,
        NumOrcamento: l.NumOrcamento,
        NumCaixa: l.NumCaixa,
        DataOrcamento: l.DataOrcamento,
        ValidadeProposta: l.ValidadeProposta,
        CodCliente: l.CodCliente,
        NomeCliente: l.NomeCliente,
        CpfCliente: l.CpfCliente,
        CodVendedor: l.CodVendedor,
        NomeVendedor: l.NomeVendedor,
        ValTotal: l.ValTotal,
        Observacao: l.Observacao,
        ObservacaoInterna: l.ObservacaoInterna,
        Enviado: l.Enviado,
        Cancelado: l.Cancelado,
        PrevisaoDevolucao: l.PrevisaoDevolucao,
        StatusCondicional: l.StatusCondicional);

    /// <summary>
    /// A row saved locally (flg_cupom true) reports no ERP code. A mirrored row (false) reports its
    /// cod_pagamento, which InserirFormaAsync reuses on the next save.
    /// </summary>
    private static PagamentoOrcamento ConverterForma(LinhaForma l) => new(
        CodForma: l.CodForma,
        DesForma: l.DesForma,
        TpoForma: l.TpoForma,
        ValPagamento: l.ValPagamento,
        DtaVencimento: l.DtaVencimento,
        NumDias: l.NumDias,
        NumParcela: l.NumParcela,
        QtdMeses: l.QtdMeses,
        ValTroco: l.ValTroco,
        FlgBloqueiaTroco: l.FlgBloqueiaTroco,
        FlgObrigaInformarCliente: l.FlgObrigaInformarCliente,
        ImprimeRecibo: l.ImprimeRecibo,
        CodPagamentoErp: l.FlgCupom ? 0 : l.CodPagamento);

    /// <summary>
    /// Dapper fills these row classes by matching SQL aliases to property names. A property with no
    /// matching alias is left at its default, so aliases and names must change together.
    /// </summary>
    private sealed class LinhaResumo
    {
        public long CodOrcamento { get; init; }
        public long CodVendaErp { get; init; }
        public long NumOrcamento { get; init; }
        public int NumCaixa { get; init; }
        public DateTime DataOrcamento { get; init; }
        public DateTime? ValidadeProposta { get; init; }
        public long CodCliente { get; init; }
        public long CodVendedor { get; init; }
        public decimal ValTotal { get; init; }
        public bool Enviado { get; init; }
        public bool Cancelado { get; init; }
        public decimal ValDesconto { get; init; }
        public decimal ValAcrescimo { get; init; }
        public DateTime? PrevisaoDevolucao { get; init; }
        public string NomeCliente { get; init; } = "";
        public string CpfCliente { get; init; } = "";
        public string NomeVendedor { get; init; } = "";
        public string Observacao { get; init; } = "";
        public string ObservacaoInterna { get; init; } = "";
        public string StatusCondicional { get; init; } = "";
    }

    /// <summary>
    /// Shape of SqlFormas. Id is read but ConverterForma does not copy it.
    /// </summary>
    private sealed class LinhaForma
    {
        public long Id { get; init; }
        public long CodPagamento { get; init; }
        public bool FlgCupom { get; init; }
        public long CodForma { get; init; }
        public string DesForma { get; init; } = "";
        public int TpoForma { get; init; }
        public bool FlgBloqueiaTroco { get; init; }
        public bool FlgObrigaInformarCliente { get; init; }
        public bool ImprimeRecibo { get; init; }
        public decimal ValPagamento { get; init; }
        /// <summary>
        /// DateTime works here because SqlFormas casts the date column to timestamp.
        /// </summary>
        public DateTime DtaVencimento { get; init; }
        public int NumDias { get; init; }
        public int NumParcela { get; init; }
        public int QtdMeses { get; init; }
        public decimal ValTroco { get; init; }
    }

    /// <summary>
    /// Shape of the item query in DetalharAsync. CodItem and VeioDoErp together give the record
    /// both its CodItem and its CodItemErp.
    /// </summary>
    private sealed class LinhaItem
    {
        public long CodItem { get; init; }
        public bool VeioDoErp { get; init; }
        public bool Transformado { get; init; }
        public long CodPlu { get; init; }
        public string CodInterno { get; init; } = "";
        public string CodEan { get; init; } = "";
        public string Descricao { get; init; } = "";
        public string Unidade { get; init; } = "";
        public string Marca { get; init; } = "";
        public decimal Qtd { get; init; }
        public decimal ValUnitarioBruto { get; init; }
        public decimal ValDescontoItem { get; init; }
        public decimal ValDescontoVenda { get; init; }
        public decimal ValAcrescimoVenda { get; init; }
        public decimal ValCusto { get; init; }
        public long CodImposto { get; init; }
        public long CodNcm { get; init; }
        public string Ncm { get; init; } = "";
        public long CodCest { get; init; }
        public string Cest { get; init; } = "";
        public bool FlgDescricaoAdicional { get; init; }
        public string StatusCondicional { get; init; } = "";
        public decimal QtdDevolvida { get; init; }
        /// <summary>
        /// Nullable because dta_devolucao is cast without coalesce, so an item that was never
        /// returned reads as null.
        /// </summary>
        public DateTime? DtaDevolucao { get; init; }
    }

    /// <summary>
    /// Status and transformed flag of one item, the pair StatusDaCapa takes when reading from the
    /// table.
    /// </summary>
    private sealed class LinhaStatusItem
    {
        public string Status { get; init; } = "";
        public bool Transformado { get; init; }
    }

    /// <summary>
    /// Code, number and register of the header locked during an edit.
    /// </summary>
    private sealed class LinhaCapaEdicao
    {
        public long CodVenda { get; init; }
        public long NumCupom { get; init; }
        public int NumCaixa { get; init; }
    }

    /// <summary>
    /// Sums for the header totals. They are used for the transformed items on an edit and for all
    /// items after a settlement.
    /// </summary>
    private sealed class LinhaAgregadoItens
    {
        public decimal Total { get; init; }
        public decimal Desconto { get; init; }
        public decimal Acrescimo { get; init; }
        public decimal Qtd { get; init; }
    }

    /// <summary>
    /// A local copy found by ERP origin, with whether it was already sent. EspelharAsync uses it to
    /// decide between returning the copy, reusing it and deleting it as a duplicate.
    /// </summary>
    private sealed class LinhaEspelhoLocal
    {
        public long CodVenda { get; init; }
        public bool Enviado { get; init; }
    }

}
