namespace Pdv.Tef.SiTef;

/// <summary>O que <see cref="ParametrosCliSiTef.Montar"/> devolve: a configuração da CliSiTef ou o motivo da recusa.</summary>
public sealed record MontagemCliSiTef(ConfiguracaoCliSiTef? Configuracao, string? Recusa)
{
    public bool Ok => Configuracao is not null;
}

/// <summary>O <c>CliSiTef.ini</c> montado por <see cref="IniCliSiTef.Montar"/>.</summary>
public sealed record IniGeradoCliSiTef(string Conteudo, bool AplicouOverlay, IReadOnlyList<string> Avisos);
