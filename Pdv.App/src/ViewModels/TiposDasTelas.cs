/*
 * Declares shared screen types: a scan delegate, plain enums and string code constants, none with
 * behaviour of its own.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pdv.App.ViewModels;

/// <summary>
/// The draft arrives through a read-only dictionary interface keyed by Guid, alongside the scanned
/// code and quantity.
/// </summary>
public delegate Task<DevolucaoBipada> BipagemDoLeitor(string codigo, decimal qtd, IReadOnlyDictionary<Guid, decimal> rascunho);

public enum CampoCadVeiculo
{
    Proprietario,
    Placa,
    Marca,
    Modelo,
    Cor,
    Chassi,
    AnoModelo,
    Km,
}

/// <summary>
/// These are const strings, so other assemblies compile the text in and need rebuilding when a
/// value changes.
/// </summary>
public static class CodigosPendenciaTela
{
    public const string SaidaInvalida = "TELA_SAIDA_INVALIDA";
    public const string SaidaPassada = "TELA_SAIDA_PASSADA";
    public const string NumeroInvalido = "TELA_NUMERO_INVALIDO";
    public const string CidadeDigitada = "TELA_CIDADE_DIGITADA";
    public const string CidadeEntregaDigitada = "TELA_CIDADE_ENTREGA_DIGITADA";
    public const string TransportadoraDigitada = "TELA_TRANSPORTADORA_DIGITADA";
    public const string NumeroAjustado = "TELA_NUMERO_AJUSTADO";
    public const string Rejeitada = "TELA_REJEITADA";
    public const string Calculo = "TELA_CALCULO";
    public const string Atualizacao = "TELA_ATUALIZACAO";
}

/// <summary>
/// With no explicit values, default(EstadoEtapa) is Pendente, so an unset field reads as Pendente.
/// </summary>
public enum EstadoEtapa
{
    Pendente,
    Executando,
    Concluida,
    Pulada,
    Falhou,
}

public enum EstadoTelaNfe
{
    Carregando,
    ErroContexto,
    Editando,
    AtualizandoContexto,
    Emitindo,
}

public enum RateioOs
{
    TotalGeral,
    Produtos,
    Servicos,
}

/// <summary>
/// An unset SituacaoCarga reads as EmAndamento, its zero member.
/// </summary>
public enum SituacaoCarga
{
    EmAndamento,
    Concluida,
    Falhou,
    Cancelada,
}

public enum TipoCarga
{
    ProdutoParcial,
    ProdutoCompleta,
    ClienteParcial,
    ClienteCompleta,
    Configuracao,
    Balanca,
}

public enum TipoCreditoTroca
{
    Troca,
    Haver,
    Sangria,
}

public enum TipoPendencia
{
    Recusa,
    Aviso,
    Tela,
}

/// <summary>
/// An unset VereditoQuitacao reads as Ok, its zero member.
/// </summary>
public enum VereditoQuitacao
{
    Ok,
    TrocoAlto,
    Invalido,
}
