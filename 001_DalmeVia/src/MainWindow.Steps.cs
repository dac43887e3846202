using System.Text.Json;

namespace DalmeVia;

public partial class MainWindow
{
    static readonly IReadOnlyDictionary<string, string> RouterNotes = new Dictionary<string, string>();

    string TransportAddress(JsonElement state, string machine) => "";

    void TransportBuilt(JsonElement state) { }
}
