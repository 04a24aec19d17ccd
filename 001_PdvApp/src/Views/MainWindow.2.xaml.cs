using Avalonia.Controls;

namespace Pdv.App.Views;

public partial class MainWindow : Window
{
}
