namespace Pdv.Nucleo.Licenca;

public static class ConsolidadorMarcadores
{
    /// <summary>
    /// Junta as fontes num único MarcadoresLicenca. Com pelo menos uma
    /// parseável, Último-Online pega o menor válido e Marca-D'Água pega o
    /// maior válido; campo que não decifra ou não tem data válida liga
    /// Adulterado, sem descartar a leitura das outras fontes. Sem
    /// Último-Online válido, Existe fica falso.
    /// </summary>
    public static MarcadoresLicenca Consolidar(int codEmpresa, params FonteMarcadores[] fontes)
    {
        ArgumentNullException.ThrowIfNull(fontes);

        DateOnly? menorUltimaOnline = null;
        DateOnly? maiorMarcaDagua = null;
        var algumaFormatoInvalido = false;

        foreach (var fonte in fontes)
        {
            // A blank field means absent. It is skipped and does not set Adulterado.
            if (!string.IsNullOrWhiteSpace(fonte.UltimaValidacaoCifrada))
            {
                if (CofreLicenca.TentarDecifrar(fonte.UltimaValidacaoCifrada, codEmpresa, out var texto)
                    && FormatoDataLicenca.TentarLerDia(texto!, out var data))
                {
                    // The smallest date wins, so one source holding a later date than the others
                    // cannot shorten the offline count.
                    if (menorUltimaOnline is null || data < menorUltimaOnline)
                        menorUltimaOnline = data;
                }
                else
                {
                    algumaFormatoInvalido = true;
                }
            }

            if (!string.IsNullOrWhiteSpace(fonte.MarcaDaguaCifrada))
            {
                if (CofreLicenca.TentarDecifrar(fonte.MarcaDaguaCifrada, codEmpresa, out var texto)
                    && FormatoDataLicenca.TentarLerDia(texto!, out var data))
                {
                    // The largest watermark wins, so the backwards-clock check uses the latest day
                    // any source recorded.
                    if (maiorMarcaDagua is null || data > maiorMarcaDagua)
                        maiorMarcaDagua = data;
                }
                else
                {
                    algumaFormatoInvalido = true;
                }
            }
        }

        var existe = menorUltimaOnline is not null;
        // With no watermark, the last-online day stands in. With neither, both are default and
        // Existe is false.
        var marcaDagua = maiorMarcaDagua ?? (existe ? menorUltimaOnline!.Value : default);

        return new MarcadoresLicenca(existe, algumaFormatoInvalido, menorUltimaOnline ?? default, marcaDagua);
    }
}
