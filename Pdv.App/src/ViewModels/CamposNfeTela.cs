/*
 * Turns a validation code and an XML-style field path into one of the screen field keys declared
 * here, wrapped in an AlvoPendencia. A few codes are matched first and override any path.
 * Otherwise the trimmed path is looked up in a fixed table. Paths outside the table fall back to
 * an item-level target when a positive item number is given, or to null. The class holds no state,
 * so calls can come in any order.
 */
namespace Pdv.App.ViewModels;

public static class CamposNfeTela
{
    /// <summary>
    /// Each key is a plain string constant, and AlvoDe places exactly one of them in the
    /// AlvoPendencia it returns.
    /// </summary>
    public const string Natureza = "NATUREZA";
    public const string Saida = "SAIDA";
    public const string Retirada = "RETIRADA";
    public const string TipoPessoa = "TIPO";
    public const string Documento = "CPF_CNPJ";
    public const string IndicadorIe = "INDICADOR_IE";
    public const string Ie = "IE";
    public const string ConsumidorFinal = "CONSUMIDOR_FINAL";
    public const string Cep = "CEP";
    public const string Endereco = "ENDERECO";
    public const string Numero = "NUMERO";
    public const string Bairro = "BAIRRO";
    public const string Complemento = "COMPLEMENTO";
    public const string Cidade = "CIDADE";
    public const string Email = "EMAIL";
    public const string Suframa = "SUFRAMA";
    public const string Modalidade = "MODALIDADE";
    public const string Transportadora = "TRANSPORTADORA";
    public const string Placa = "PLACA";
    public const string UfVeiculo = "UF_VEICULO";
    public const string QtdVolumes = "QTD_VOLUMES";
    public const string NumVolumes = "NUM_VOLUMES";
    public const string PesoLiquido = "PESO_LIQUIDO";
    public const string PesoBruto = "PESO_BRUTO";
    public const string Observacao = "OBSERVACAO";
    public const string Entrega = "ENTREGA";
    public const string EntregaNome = "ENTREGA_NOME";
    public const string EntregaDocumento = "ENTREGA_CPF_CNPJ";
    public const string EntregaCep = "ENTREGA_CEP";
    public const string EntregaEndereco = "ENTREGA_ENDERECO";
    public const string EntregaNumero = "ENTREGA_NUMERO";
    public const string EntregaBairro = "ENTREGA_BAIRRO";
    public const string EntregaComplemento = "ENTREGA_COMPLEMENTO";
    public const string EntregaCidade = "ENTREGA_CIDADE";
    public const string Cfop = "CFOP";
    public const string Item = "ITEM";

    public static AlvoPendencia? AlvoDe(string codigo, string? campo, int? nItem)
    {
        // Codes are checked before the path, so code "V10" with campo "natOp" still yields
        // Retirada, not Natureza.
        if (codigo is "RETIRADA_CONSUMIDOR_FINAL" or "V10" or "ENTREGA_COM_RETIRADA" or "RETIRADA_NAO_PRESENCIAL")
        {
            return new AlvoPendencia(Retirada);
        }

        if (codigo is "NATUREZA_AUSENTE" or "V17")
        {
            return new AlvoPendencia(Natureza);
        }

        // A null campo becomes an empty string, which matches no table entry. Surrounding spaces
        // are removed, so " natOp " still maps to Natureza.
        string caminho = (campo ?? "").Trim();
        // Matching is exact and case-sensitive. Several paths fold into one key: "dest/CNPJ" and
        // "dest/CPF" both give Documento, and bare "dest" gives Cidade.
        string? alvo = caminho switch
        {
            "natOp" => Natureza,
            "dest/CNPJ" or "dest/CPF" => Documento,
            "dest" or "enderDest/xMun" or "enderDest/cMun" => Cidade,
            "enderDest/CEP" => Cep,
            "enderDest/xLgr" => Endereco,
            "enderDest/nro" => Numero,
            "enderDest/xBairro" => Bairro,
            "enderDest/xCpl" => Complemento,
            "dest/ISUF" => Suframa,
            "indIEDest" => IndicadorIe,
            "dest/IE" => Ie,
            "indFinal" => ConsumidorFinal,
            "email" => Email,
            "transp/modFrete" => Modalidade,
            "transp/vol" => QtdVolumes,
            "transporta/CPF" or "transporta/UF" or "transporta/CNPJ" => Transportadora,
            "veicTransp/placa" => Placa,
            "veicTransp/UF" => UfVeiculo,
            "infAdFisco" => Observacao,
            "entrega" => Entrega,
            "entrega/xNome" => EntregaNome,
            "entrega/CNPJ" or "entrega/CPF" => EntregaDocumento,
            "entrega/CEP" => EntregaCep,
            "entrega/xLgr" => EntregaEndereco,
            "entrega/nro" => EntregaNumero,
            "entrega/xBairro" => EntregaBairro,
            "entrega/xCpl" => EntregaComplemento,
            "entrega/UF" or "entrega/xMun" or "entrega/cMun" => EntregaCidade,
            _ => null,
        };

        // A table hit ignores nItem, so this target carries no item number.
        if (alvo != null)
        {
            return new AlvoPendencia(alvo);
        }

        // Null, zero or a negative nItem skips this branch and ends in null.
        if (nItem is int item && item > 0)
        {
            // Only a path exactly equal to "CFOP" keeps Cfop. For example, campo "CFOP" with nItem
            // 3 gives (Cfop, 3), while an unlisted path such as "qCom" with nItem 3 gives (Item,
            // 3).
            return new AlvoPendencia(caminho == Cfop ? Cfop : Item, item);
        }

        // Null means neither a field nor an item could be determined.
        return null;
    }
}
