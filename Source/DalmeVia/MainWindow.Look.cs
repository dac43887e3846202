using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Styling;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

/// <summary>The look of the window: theme, language and the journal column.</summary>
public partial class MainWindow
{
    partial void WireLook()
    {
        foreach (var (item, look) in new[] { (ThemeVault, "vault"), (ThemeDark, "dark"), (ThemeCode, "code"), (ThemeLight, "light") })
            item.Click += (_, _) =>
            {
                _settings.Look = look;
                _settings.Save();
                ApplyLook();
            };
        // The button stays lit only while its menu is open.
        ThemeButton.Flyout!.Closed += (_, _) => ThemeButton.IsChecked = false;
        LangButton.Click += (_, _) =>
        {
            _settings.Language = Lang.Code == "ru" ? "en" : "ru";
            _settings.Save();
            ApplyLanguage();
        };
        CopyLogButton.Click += async (_, _) =>
        {
            if (Clipboard is { } clipboard) await clipboard.SetTextAsync(string.Concat(_logRuns.Select(r => r.Item1.Text)));
        };
        // Only the panel: the day's file in logs keeps every line.
        ClearLogButton.Click += (_, _) =>
        {
            LogBox.Inlines?.Clear();
            _logRuns.Clear();
            _logLines = 0;
        };
        ApplyLook();
        LangButton.Content = Lang.Code.ToUpperInvariant();
        // What the other parts build after this is translated when the window opens.
        if (Lang.Code != "ru") Lang.Walk(this);
        Opened += (_, _) => { if (Lang.Code != "ru") Lang.Walk(this); };
    }

    /// <summary>The theme of the settings: the window's brushes, the rows' palette, the journal's tones.</summary>
    void ApplyLook()
    {
        var look = _settings.Look;
        var app = Application.Current!;
        foreach (var (key, value) in ColourThemes.Load(Paths.Data(Path.Combine("colors", "themes.json"))).Side(look).Window)
            if (Color.TryParse(value, out var colour)) app.Resources[key] = new SolidColorBrush(colour);
        app.RequestedThemeVariant = look == "light" ? ThemeVariant.Light : ThemeVariant.Dark;
        ThemeVault.IsChecked = look == "vault";
        ThemeDark.IsChecked = look == "dark";
        ThemeCode.IsChecked = look == "code";
        ThemeLight.IsChecked = look == "light";
        FilePanel.Palette = RowPalette.Load(look);
        foreach (var (run, tone) in _logRuns) run.Foreground = App.Ink("Log" + tone);
        LeftPanel.Refresh();
        RightPanel.Refresh();
        // The ABOUT logo follows the theme.
        if (AboutButton.IsChecked == true && SettingsHost.IsVisible) FillAbout();
    }

    /// <summary>The language of the settings over the whole window and the windows it owns.</summary>
    void ApplyLanguage()
    {
        LangButton.Content = Lang.Code.ToUpperInvariant();
        Lang.Walk(this);
        foreach (var window in OwnedWindows) Lang.Walk(window);
        LeftPanel.Refresh();
        RightPanel.Refresh();
    }
}
