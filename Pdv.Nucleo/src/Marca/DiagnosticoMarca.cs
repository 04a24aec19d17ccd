namespace Pdv.Nucleo.Marca;

/// <summary>Frases de diagnostico do fluxo da marca da revenda.</summary>
public static class DiagnosticoMarca
{
    /// <summary>Origem das mensagens.</summary>
    public const string Origem = "marca";

    /// <summary>ERP nao respondeu / resposta invalida: a marca fica como esta.</summary>
    public static string NaoObtida(int codEmpresa)
    {
        return $"GET da marca da revenda da empresa {codEmpresa} nao devolveu dados: "
               + "a tela fica com a marca que ja estava gravada neste terminal.";
    }

    /// <summary>O GET da logo de cadastro falhou: a que estava em cache e' mantida.</summary>
    public static string LogoDeCadastroNaoObtida()
    {
        // No parameter is used, so the message does not identify the reseller.
        return $"GET da logo de cadastro da revenda nao devolveu dados; a logo em cache foi mantida e a busca sera' repetida na proxima abertura.";
    }

    /// <summary>A revenda respondeu sem logo de cadastro.</summary>
    public static string SemLogoDeCadastroNaRevenda(int codRevenda)
    {
        return $"A revenda {codRevenda} respondeu sem logo de cadastro; "
               + "a tela de acesso fica sem a imagem grande e nada em cache foi apagado.";
    }

    /// <summary>Resposta sem as logos pequenas e sem a confirmacao de leitura: as logos gravadas sao mantidas.</summary>
    public static string SemLogosPequenasNaResposta(int codRevenda)
    {
        return $"A marca da revenda {codRevenda} veio sem logo de barra e sem icone, e sem "
               + "confirmacao de leitura: as logos gravadas neste terminal foram mantidas.";
    }

    /// <summary>A marca chegou, mas nao foi gravada na loja.</summary>
    public static string NaoGravada(int codEmpresa, int codLoja)
    {
        // The message names two possible causes for the row not being written, so support can
        // check the column and the company of the store.
        return $"A marca da revenda chegou mas nao foi gravada na loja {codLoja} da empresa "
               + $"{codEmpresa}: a coluna pode nao existir neste terminal (bloco 265) ou o id da "
               + "loja pertencer a outra empresa.";
    }

    /// <summary>Loja de cliente direto (cod_revenda 0) que guardava cores/logos de revenda, agora apagadas.</summary>
    public static string ArteDeRevendaDescartada(int codEmpresa, int codLoja)
    {
        // cod_revenda 0 identifies a direct customer; any reseller colors or logos stored for that
        // store are not kept.
        return $"A loja {codLoja} da empresa {codEmpresa} e' de cliente direto (cod_revenda 0) e "
               + "guardava cores/logos de revenda: foram apagadas deste terminal.";
    }

    /// <summary>Banco do terminal indisponivel ao gravar a marca da revenda.</summary>
    public static string BancoLocalIndisponivel(string erro)
    {
        return "Banco de dados local do terminal nao respondeu ao gravar a marca da revenda: " + erro;
    }

    /// <summary>Excecao inesperada ao atualizar a marca da revenda.</summary>
    public static string FalhaInesperada(string tipo, string mensagem)
    {
        // The message says access stays allowed, so callers should treat this failure as
        // non-blocking for login.
        return $"Falha ao atualizar a marca da revenda ({tipo}); o acesso segue liberado e a tela "
               + "fica com a marca gravada ou com o tema neutro. " + mensagem;
    }
}
