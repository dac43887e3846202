using System.Text.Json;

namespace DalmeVia;

public partial class MainWindow
{
    void SetDot(string dot, string state, string tip) { }

    string Ok(JsonElement setup, string cardKey, string proofKey) => "idle";

    IReadOnlyList<string> SummaryLines(JsonElement state) => [];

    Task<bool> PrepareData() => Task.FromResult(false);

    /// <summary>SETTINGS → ПАПКА ДАННЫХ → ВЫБРАТЬ: pick another data folder.</summary>
    void ChooseDataFolder() { }
}
