namespace Pdv.Sync.Api;

/// <summary>
/// O veículo a cadastrar na API — o equivalente à <c>ListaVeiculos</c> do SP legado
/// de cadastro de veículos (a partir do referencial do veículo + o cliente que o
/// possui). Só os campos que o servidor lê do payload {idProprietario, placa, marca, modelo,
/// cor, chassi, anoModelo, km} — os datas/empresa/loja o chamador deriva da conexão/agora
/// ao montar o payload (ver <c>ServicoVeiculo.MontarPayload</c>).
/// </summary>
public sealed record VeiculoParaCadastrar(
    long IdProprietario,
    string Placa,
    string Marca,
    string Modelo,
    string Cor,
    string Chassi,
    string AnoModelo,
    int Km);
