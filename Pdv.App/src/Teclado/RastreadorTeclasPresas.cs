using Avalonia.Input;

namespace Pdv.App.Teclado;

/// <summary>
/// As teclas apertadas e ainda não soltas, com o instante do último aperto de cada uma.
/// Um novo aperto de tecla que não foi solta, dentro de <see cref="TeclasPresas.Expiracao"/>
/// do anterior, é o auto-repeat; passado esse tempo, o soltar foi perdido e o aperto vale.
/// </summary>
internal sealed class RastreadorTeclasPresas
{
    private readonly Dictionary<Key, DateTime> _apertadas = new();

    /// <summary><c>true</c> quando o aperto é repetição de uma tecla que não foi solta.</summary>
    public bool Apertou(Key tecla, DateTime agora)
    {
        bool repeticao = _apertadas.TryGetValue(tecla, out var anterior) && agora - anterior < TeclasPresas.Expiracao;
        _apertadas[tecla] = agora;
        return repeticao;
    }

    public void Soltou(Key tecla) => _apertadas.Remove(tecla);

    public void Esquecer() => _apertadas.Clear();
}
