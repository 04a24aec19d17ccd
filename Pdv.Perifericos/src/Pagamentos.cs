using System;

namespace Pdv.Perifericos;

/// <summary>
/// Título listado no extrato de pagamento (Fiado/Convênio).
/// </summary>
public sealed record TituloDoExtrato(
    /// <summary>Número da fatura.</summary>
    long Fatura,
    /// <summary>Data de emissão (opcional).</summary>
    DateTime? Emissao,
    /// <summary>Descrição do título.</summary>
    string Descricao,
    /// <summary>Vencimento (opcional).</summary>
    DateTime? Vencimento,
    /// <summary>Valor nominal.</summary>
    decimal Bruto,
    /// <summary>Acréscimos.</summary>
    decimal Acrescimo,
    /// <summary>Descontos.</summary>
    decimal Desconto,
    /// <summary>Saldo deste título.</summary>
    decimal Liquido,
    /// <summary>Dias em atraso.</summary>
    int DiasAtraso);

/// <summary>
/// Cliente para o cabeçalho do extrato.
/// </summary>
public sealed record ClienteDoExtrato(
    string Nome,
    string CpfCnpj,
    string Endereco = "",
    string Numero = "",
    string Complemento = "",
    string Bairro = "",
    string Cep = "",
    string Cidade = "",
    string Uf = "",
    string Telefone = "",
    string Celular = "");
