using Avalonia.Controls;

namespace Pdv.App.Views;

// Excecoes/RecebimentoWindow.axaml.cs — recebimento de títulos em aberto (contas a receber).
public partial class RecebimentoWindow : Window
{
}
