using DalmeVia.Core;

namespace DalmeVia;

public partial class MainWindow
{
    partial void WirePanels()
    {
        foreach (var panel in new[] { LeftPanel, RightPanel })
        {
            panel.SetSources(["local"]);
            panel.Open("local");
        }
    }
}
