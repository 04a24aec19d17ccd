namespace Pdv.Sync.Carga;

/// <summary>Onde uma etapa da carga está; DadosSistema é o andamento das tabelas do sistema (cidades, NCM…).</summary>
public enum FaseEtapa { Iniciada, Atualizada, Baixando, Gravando, Concluida, Pulada, DadosSistema }

/// <summary>Andamento reportado durante a carga — alimenta a barra de progresso da tela de sincronização.</summary>
public readonly record struct ProgressoCarga(String Etapa, Int32 Registros, FaseEtapa Fase, Int32 Total = 0);

/// <summary>Resultado de uma sincronização completa.</summary>
public readonly record struct ResultadoCarga(
    Boolean Ok,
    Int32 TotalRegistros,
    String Mensagem,
    IReadOnlyList<String> Avisos,
    Int32 ImagensNovas = 0);

/// <summary>
/// Resultado interno de uma carga de bloco — junta o <see cref="ResultadoCarga"/> com a indicação de que
/// a carga foi apenas parcial.
/// </summary>
/// <remarks>
/// A flag é separada e não derivada do texto de <c>Mensagem</c>. Invisível fora do assembly.
/// </remarks>
internal readonly record struct ResultadoBlocoCarga(
    ResultadoCarga Resultado,
    Boolean ParcialEfetiva);

/// <summary>Credenciais usadas para sincronizar.</summary>
public readonly record struct CredenciaisCarga(Int32 CodEmpresa, String Usuario, String SenhaMd5);
