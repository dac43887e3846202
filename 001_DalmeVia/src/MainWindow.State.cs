using System.Text.Json;

namespace DalmeVia;

public partial class MainWindow
{
    void SetDot(string dot, string state, string tip) { }

    string Ok(JsonElement setup, string cardKey, string proofKey) => "idle";

    IReadOnlyList<string> SummaryLines(JsonElement state) => [];

    Task<bool> PrepareData() => Task.FromResult(false);
}
