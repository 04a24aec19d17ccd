using Avalonia.Controls;

namespace Pdv.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Para onde o foco vai ao sair de uma célula da grade (MainWindow.ConstrutorMainViewModel, fora da compilação, tinha a mesma).</summary>
    private enum DestinoDaCelula
    {
        Padrao = 0,
        Quantidade = 1,
        Desconto = 2,
        LinhaDeBaixo = 3,
    }
}
