/*
 * Mutable-free class holding one imported installment row, with its dates as text, its amounts,
 * status flags, notes and company, store and user codes. Every property is init-only, so values
 * are fixed once the object is built.
 */
using Dapper;

namespace Pdv.Dados.Repositorios
{
    public sealed class TituloImportado
    {
        public long    Id                { get; init; }
        public long    IdTituloCapa      { get; init; }
        public int     NumParcela        { get; init; }
        public int     QtdParcela        { get; init; }
        /// <summary>
        /// Dates are nullable strings, not DateTime, so they must be parsed before any date
        /// arithmetic.
        /// </summary>
        public string? DtaCadastro       { get; init; }
        public string? DtaAlteracao      { get; init; }
        public string? DtaEmissao        { get; init; }
        public string? DtaVencimento     { get; init; }
        public string? DtaQuitacao       { get; init; }
        public string? DtaUltimoPagamento { get; init; }
        public string  TpoTitulo         { get; init; }
        /// <summary>
        /// Amounts are decimal and default to 0 when left unset.
        /// </summary>
        public decimal ValRecebido       { get; init; }
        public decimal ValParcela        { get; init; }
        public decimal ValDescontoTotal  { get; init; }
        public decimal ValJurosTotal     { get; init; }
        public decimal ValTaxaCartaoTotal { get; init; }
        public decimal ValRestante       { get; init; }
        /// <summary>
        /// Flags default to false when left unset.
        /// </summary>
        public bool    FlgQuitado        { get; init; }
        public bool    FlgStatus         { get; init; }
        public string? DesObs            { get; init; }
        public int     Empresa           { get; init; }
        public int     Loja              { get; init; }
        public int     IdUsuarioCadastro { get; init; }
        public int     IdUsuarioAlteracao { get; init; }
    }
}
