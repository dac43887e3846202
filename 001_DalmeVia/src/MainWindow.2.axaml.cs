using Avalonia.Controls;

namespace DalmeVia;

public partial class MainWindow : Window
{
}
