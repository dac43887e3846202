using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

/// <summary>Sections and their sources, the bar, and the panel helpers of the middle column.</summary>
public partial class MainWindow
{
    /// <summary>rclone backends that are cloud drives, with the name the user knows them by.</summary>
    static readonly Dictionary<string, string> CloudKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["drive"] = "Google Drive", ["onedrive"] = "OneDrive", ["dropbox"] = "Dropbox", ["yandex"] = "Яндекс Диск",
        ["mailru"] = "Облако Mail.ru", ["pcloud"] = "pCloud", ["box"] = "Box", ["mega"] = "MEGA",
    };

    /// <summary>The section the SETUP toggle returns to when it is switched off.</summary>
    string _lastSection = "";

    FilePanel[] Panels => [LeftPanel, RightPanel];

    partial void WirePanels()
    {
        foreach (var section in Sources.Sections.Where(s => s.Key != "setup"))
        {
            var button = new ToggleButton { Classes = { "switch" }, Content = Lang.T(section.Label), Margin = new Thickness(0, 0, 4, 0) };
            ToolTip.SetTip(button, Lang.T(section.Note));
            button.Click += (_, _) => OpenSection(section.Key);
            _sectionButtons[section.Key] = button;
            SectionRow.Children.Add(button);
        }
        SetupButton.Click += (_, _) => OpenSection(SetupButton.IsChecked == true ? "setup" : _lastSection);
        PinButton.Click += (_, _) =>
        {
            _settings.Section = _section ?? "";
            _settings.Save();
            SetStatus(Lang.F("раздел {0} закреплён: окно откроется на нём", Lang.T(Sources.SectionOf(_settings.Section).Label)));
        };
        foreach (var panel in Panels)
        {
            panel.Proven += p => Prove(p.SourceKey);
            // The road a source takes can change between reads (a failed route, a probe), so the captions follow each move.
            panel.Moved += p => p.UpdateSourceCaptions();
            panel.ListArea.AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.F || e.KeyModifiers != KeyModifiers.None) return;
                panel.OpenQuickFilter();
                e.Handled = true;
            }, RoutingStrategies.Tunnel);
        }
        MidUp.Click += (_, _) => { Active.Up(); Active.FocusList(); };
        MidReload.Click += (_, _) => { Active.ReloadNow(); Active.FocusList(); };
        MidSwap.Click += (_, _) => Swap();
        _hotKeys[(Key.U, KeyModifiers.Control)] = Swap;
        MidNames.Click += (_, _) => ToClipboard(row => row.Name);
        MidPaths.Click += (_, _) => ToClipboard(row => Sources.RemotePath(Active.SourceKey, Sources.Child(Active.Path, row.Name)));
        LoadClouds();
    }

    /// <summary>Both panels take the section's ring and open its two default sources.</summary>
    void OpenSection(string key)
    {
        var section = Sources.SectionOf(key);
        if (section.Key != "setup") _lastSection = section.Key;
        _section = section.Key;
        foreach (var (name, button) in _sectionButtons) button.IsChecked = name == section.Key;
        SetupButton.IsChecked = section.Key == "setup";
        if (section.Key == "clouds")
        {
            LoadClouds();
            if (!Sources.All.Values.Any(s => s.Cloud)) Journal.Add(Lang.T(CloudNone));
        }
        var ring = Sources.Of(section);
        foreach (var panel in Panels) panel.SetSources(ring);
        LeftPanel.Open(section.Left);
        RightPanel.Open(section.Right);
        FillBar(section);
    }

    /// <summary>The bar under the section row: what the section is for; TUNNEL adds the port-22 probe.</summary>
    void FillBar(Section section)
    {
        Bar.Children.Clear();
        _barButtons.Remove("ping");
        Bar.IsVisible = section.Key != "setup";
        TextBlock Caption(string text) => new() { Classes = { "caption" }, Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 6) };
        Bar.Children.Add(Caption(Lang.T(section.Note).ToUpperInvariant()));
        if (section.Key != "tunnel") return;
        Bar.Children.Add(Caption("NET"));
        var ping = new Button { Classes = { "small" }, Content = "PORT 22 TCP PING", Margin = new Thickness(0, 0, 0, 6) };
        ToolTip.SetTip(ping, Lang.T(ProbeTip));
        ping.Click += (_, _) => Probe();
        _barButtons["ping"] = ping;
        Bar.Children.Add(ping);
    }

    /// <summary>The cloud drives of the data folder's rclone.conf become the CLOUDS section's sources.</summary>
    static void LoadClouds() => Sources.SetClouds(Rclone.Transports()
        .Where(t => CloudKinds.ContainsKey(t.Value.GetValueOrDefault("type", ""))
            && (!Sources.All.TryGetValue(t.Key, out var known) || known.Cloud))
        .Select(t => new Source
        {
            Key = t.Key, Label = t.Key.ToUpperInvariant(), Remote = t.Key + ":", Root = "/", Cloud = true,
            Tip = Lang.F(CloudTip, CloudKinds[t.Value["type"]], t.Key),
        }).ToList());

    /// <summary>The panels trade source and folder.</summary>
    void Swap()
    {
        var (key, path) = (LeftPanel.SourceKey, LeftPanel.Path);
        LeftPanel.Open(RightPanel.SourceKey, RightPanel.Path);
        RightPanel.Open(key, path);
    }

    /// <summary>One line per marked row of the active panel (else the cursor row) onto the clipboard.</summary>
    async void ToClipboard(Func<FileRow, string> line)
    {
        var lines = Active.Selection().Select(line).ToList();
        if (lines.Count == 0 || Clipboard is not { } clipboard) return;
        try
        {
            await clipboard.SetTextAsync(string.Join(Environment.NewLine, lines));
            SetStatus(Lang.F("в буфере строк: {0}", lines.Count));
        }
        catch (Exception error) { Journal.Add(Lang.F("[окно] не скопировалось: {0}", error.Message)); }
    }
}
