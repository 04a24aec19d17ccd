namespace Pdv.Fiscal.Nfe;

// A autorização encontrada localmente: a chave da nota e o caminho do arquivo de onde ela saiu.
public sealed record NfeAutorizadaLocal(string Chave, string Caminho);
