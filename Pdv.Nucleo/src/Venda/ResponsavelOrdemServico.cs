/*
 * Immutable record pairing a person code with name, CPF and Fantasia strings.
 */
namespace Pdv.Nucleo.Venda;

public sealed record ResponsavelOrdemServico(long CodPessoa, string Nome, string Cpf, string Fantasia);
