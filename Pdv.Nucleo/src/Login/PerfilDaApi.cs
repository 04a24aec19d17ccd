namespace Pdv.Nucleo.Login;

/// <summary>Permissões do perfil do usuário.</summary>
public sealed record PerfilDaApi(
    int Id,
    string Descricao,
    int CodEmpresa,
    int CodLoja,
    bool Administrador,
    bool Venda,
    bool ContasPagar,
    bool ContasReceber,
    bool PdvVisaoGeral,
    bool PdvVendas,
    bool PdvPreVendas,
    bool PdvConsignado,
    bool PdvOrcamento,
    bool PdvOrdemServico,
    bool PdvRecebimento,
    bool VendaEmEspera,
    bool Pedido);
