using System.Threading.Tasks;
using Avalonia.Controls;

namespace Pdv.App.Views;
public partial class AguardeWindow : Window
{
    // Janela modal com indicador giratorio que aguarda uma operacao do sistema.
    // Chamador decide quando fechar.
    bool _podeFechar;     // controla se a janela esta autorizada a fechar
    bool _fechada;        // evita chamar Close varias vezes na mesma janela

    public AguardeWindow()
    {
        InitializeComponent();
        Closing += Fechando;
        Closed += Fechada;
    }

    /// <summary>
    /// Abre janela modal com mensagem. Retorna a instancia e mostra de forma nao bloqueante.
    /// Chamador chama <see cref="Fechar"/> quando a operacao terminar.
    /// </summary>
    public static AguardeWindow Mostrar(Window dono, string mensagem, out Task fechou)
    {
        var w = new AguardeWindow();
        w.Mensagem.Text = mensagem;
        fechou = DialogoModal.MostrarAsync(w, dono);
        return w;
    }

    /// <summary>Libera o fechamento. Seguro chamar multiplas vezes.</summary>
    public void Fechar()
    {
        // Once the window has closed, later calls return here without calling Close again.
        if (_fechada) return;
        // The flag must be set before Close, because the Closing handler cancels any close while
        // it is still false.
        _podeFechar = true;
        Close();
    }

    /// <summary>
    /// Every close attempt that does not come through Fechar, such as the title bar button or
    /// Alt+F4, is cancelled.
    /// </summary>
    private void Fechando(object? s, WindowClosingEventArgs e)
    {
        // Bloqueia fechamento manual ate Fechar() ser chamado.
        if (!_podeFechar) e.Cancel = true;
    }

    private void Fechada(object? s, System.EventArgs e)
    {
        _fechada = true;
    }
}
