namespace Pdv.Perifericos;


// Dados do cabecalho da loja impresso nos comprovantes. Complemento, nome-fantasia e
// telefones sao opcionais: linhas vazias nao sao impressas.
public sealed record CabecalhoLoja(
    string RazaoSocial,
    string Cnpj,
    string Endereco,
    string Numero,
    string Complemento,
    string Bairro,
    string Cep,
    string Cidade,
    string Uf,
    string Fantasia = "",
    string Telefone = "",
    string Celular = "");
