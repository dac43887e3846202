using Avalonia.Controls;
using Avalonia.Controls.Shapes;

namespace DalmeVia;

/// <summary>The column a panel is sorted by.</summary>
public enum SortKey { Name, Size, Date }

/// <summary>A tool's line on the SETTINGS page: its dot, its version text and the row for the tooltip.</summary>
public sealed class ToolRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public Control Value { get; init; } = new TextBlock();
    public Shape Dot { get; init; } = new Ellipse();
    public Control Row { get; init; } = new Panel();
}

/// <summary>Which page is open over the panels.</summary>
public static class Logic
{
    public const string None = "";
    public const string Settings = "settings";
    public const string About = "about";
}

/// <summary>The outcome of a restore run.</summary>
public sealed class RecoveryReport
{
}

/// <summary>What a setup step that changed the machines' addresses or transport sets going again.</summary>
public static class Bridge
{
    public static void Refresh(MainWindow window) => window.RefreshPanels();
}
