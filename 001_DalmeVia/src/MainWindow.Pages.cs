using Avalonia.Controls;

namespace DalmeVia;

public partial class MainWindow
{
    void Add(Control control) => (_into ?? SettingsBody).Children.Add(control);

    void Open(Panel column, string title) => _into = column;

    void Note(string text) { }

    void Pair(string label, string value, int labelWidth) { }

    void Row(params Control[] items) { }

    Control Action(string caption, string tip, System.Action onClick) => new Button();

    void RefreshVersions() { }
}
