/*
 * Immutable record holding transport fields as strings, except PesoL and PesoB, which are nullable
 * decimals; equality compares every field by value.
 */
namespace Pdv.Perifericos;

public sealed record TransporteDanfe(
    string ModFrete,
    string Nome,
    string Documento,
    string Ie,
    string Endereco,
    string Municipio,
    string Uf,
    string Rntc,
    string Placa,
    string UfVeiculo,
    string QVol,
    string Especie,
    string Marca,
    string NVol,
    decimal? PesoL,
    decimal? PesoB);
