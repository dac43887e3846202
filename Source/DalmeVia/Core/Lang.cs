using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;

namespace DalmeVia.Core;

/// <summary>
/// The window's language. Texts are written in Russian; another language looks them up in a table
/// in config beside the program.
/// </summary>
public static class Lang
{
    public static string Code => Settings.Current.Language;

    static Dictionary<string, string>? _table;
    /// <summary>English back to its Russian, filled with the table.</summary>
    static readonly Dictionary<string, string> Back = [];

    /// <summary>config\lang-en.json: one Russian text to its English, read at first use; no file, no translation.</summary>
    static Dictionary<string, string> Table
    {
        get
        {
            if (_table != null) return _table;
            try { _table = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Paths.Data("lang-en.json"))) ?? []; }
            catch { _table = []; }
            foreach (var (ru, en) in _table) Back.TryAdd(en, ru);
            return _table;
        }
    }

    public static string T(string text) => Code == "ru" ? text : Table.GetValueOrDefault(text, text);

    public static string F(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(format), args);

    /// <summary>Per control and property: the Russian original and what was last shown for it.</summary>
    static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, (string Original, string Shown)>> Seen = new();

    /// <summary>Show one text property in the current language, keeping its original.</summary>
    static void Put(AvaloniaObject target, AvaloniaProperty property)
    {
        if (target.GetValue(property) is not string now || now.Length == 0) return;
        var seen = Seen.GetOrCreateValue(target);
        _ = Table;   // fills Back
        // A text changed by the code since the last look is the new original; one the code already
        // translated is found back through the table.
        var original = seen.TryGetValue(property, out var was) && was.Shown == now ? was.Original : Back.GetValueOrDefault(now, now);
        var shown = T(original);
        seen[property] = (original, shown);
        if (shown != now) target.SetValue(property, shown);
    }

    /// <summary>Translate again the texts, contents, headers, tips and placeholders under a control.</summary>
    public static void Walk(Control root)
    {
        Put(root, ToolTip.TipProperty);
        if (root is TextBlock block && block.Inlines is not { Count: > 0 }) Put(root, TextBlock.TextProperty);
        if (root is TextBox) Put(root, TextBox.PlaceholderTextProperty);
        if (root is ContentControl) Put(root, ContentControl.ContentProperty);
        if (root is HeaderedContentControl) Put(root, HeaderedContentControl.HeaderProperty);
        if (root is HeaderedItemsControl) Put(root, HeaderedItemsControl.HeaderProperty);
        if (root is HeaderedSelectingItemsControl) Put(root, HeaderedSelectingItemsControl.HeaderProperty);
        if (root is DataGrid grid)
        {
            // The rows are data, not texts of the window.
            foreach (var column in grid.Columns) Put(column, DataGridColumn.HeaderProperty);
            return;
        }
        if (root.ContextMenu is { } menu) Walk(menu);
        foreach (var flyout in new[] { (root as Button)?.Flyout, root.ContextFlyout })
            if (flyout is MenuFlyout items)
                foreach (var item in items.Items.OfType<Control>()) Walk(item);
        foreach (var child in root.GetLogicalChildren().OfType<Control>().ToList()) Walk(child);
    }

    /// <summary>Keep one TextBlock in the current language whenever the code changes its text.</summary>
    public static void Follow(TextBlock block)
    {
        block.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) Put(block, TextBlock.TextProperty); };
        Put(block, TextBlock.TextProperty);
    }
}
