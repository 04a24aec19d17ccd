/*
 * Writes one AppUserModel string property through a window's IPropertyStore, then releases that
 * store. Gravar calls SetValue and Commit directly from the COM vtable. FecharPropriedades
 * releases the interface and calls CoUninitialize only when inicializouCom is true.
 */
using System.Runtime.InteropServices;

namespace Pdv.Inicializacao;

/// <summary>Escrita e fechamento do IPropertyStore da janela (chamados só no Windows).</summary>
internal static unsafe partial class BarraDeTarefasWindows
{
    private const int PosicaoSetValue = 6;
    private const int PosicaoCommit = 7;

    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(ref PropVariant valor);

    /// <summary>Grava o texto na chave de AppUserModel; <c>null</c> apaga a chave.</summary>
    private static bool Gravar(nint propriedades, uint chave, string? valor)
    {
        var chaveDaPropriedade = new PropertyKey { Formato = IdPropriedades, Numero = chave };
        var variante = new PropVariant();
        if (valor != null)
        {
            variante.Tipo = TextoUnicode;
            variante.Ponteiro = Marshal.StringToCoTaskMemUni(valor);
        }
        try
        {
            // A COM object's first field points to its vtable, whose slots 6 and 7 are used here
            // as SetValue and Commit.
            var tabela = *(nint**)propriedades;
            var setValue = (delegate* unmanaged[Stdcall]<nint, PropertyKey*, PropVariant*, int>)tabela[PosicaoSetValue];
            var commit = (delegate* unmanaged[Stdcall]<nint, int>)tabela[PosicaoCommit];
            // Commit runs only if SetValue returned a non-negative HRESULT.
            return setValue(propriedades, &chaveDaPropriedade, &variante) >= 0 && commit(propriedades) >= 0;
        }
        finally
        {
            // Frees the string copied by StringToCoTaskMemUni; with a null value the variant stays
            // empty.
            PropVariantClear(ref variante);
        }
    }

    private static void FecharPropriedades(nint propriedades, bool inicializouCom)
    {
        if (propriedades != 0) Marshal.Release(propriedades);
        if (inicializouCom) CoUninitialize();
    }
}
