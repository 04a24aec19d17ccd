/*
 * Positional record pairing a sequence number with CodPlu and a description.
 */
namespace Pdv.Fiscal.Nfe;

public sealed record ServicoVendaNfe(int Seq, long CodPlu, string Descricao);
