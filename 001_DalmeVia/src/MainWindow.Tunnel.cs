namespace DalmeVia;

public partial class MainWindow
{
    void External(string cmdFile, string title, string[] args) { }

    void PaintPower(string power) { }
}
