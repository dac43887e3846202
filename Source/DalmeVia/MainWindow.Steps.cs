using System.Text.Json;
using DalmeVia.Core;

namespace DalmeVia;

/// <summary>The SETUP steps' helpers: router notes, the addresses the rclone.conf build shows, and what
/// follows the build.</summary>
public partial class MainWindow
{
    /// <summary>Router key of targets.json → where the router stands, shown when picking one.</summary>
    static readonly IReadOnlyDictionary<string, string> RouterNotes = new Dictionary<string, string>
    {
        ["router-base"] = "сеть BASE: на нём WG-сервер",
        ["router-dad"] = "сеть DAD",
    };

    /// <summary>A machine's address as Build-Transport -Describe gave it.</summary>
    string TransportAddress(JsonElement state, string machine) =>
        Text(state, machine) is { Length: > 0 } address ? address : Lang.T(NoAddress);

    /// <summary>The machines are read through the new rclone.conf from now on.</summary>
    void TransportBuilt(JsonElement state)
    {
        Sources.Rebuild();
        RefreshPanels();
    }
}
