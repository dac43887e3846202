using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

/// <summary>The window's start: its parts are made here and every control is wired to its job.</summary>
public partial class MainWindow : Window
{
    /// <summary>Keys the window answers, by key and modifiers; each part of the window adds its own.</summary>
    readonly Dictionary<(Key, KeyModifiers), Action> _hotKeys = [];

    public MainWindow()
    {
        _settings = Settings.Current;
        _jobs = new JobRunner();
        _sectionButtons = [];
        _dots = [];
        _dotWords = [];
        _barButtons = [];
        _logRuns = [];
        _proven = [];
        _lanMs = [];
        _dotStates = [];
        _probeAgain = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _networkSettled = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _maskFlyout = new Flyout();
        InitializeComponent();

        VersionText.Text = "DALMEVIA " + Paths.Version;
        Journal.Lines += lines => Dispatcher.UIThread.Post(() => Paint(lines));
        Journal.Add(Lang.F("DalmeVia {0}: запуск; программа: {1}", Paths.Version, Paths.Root));
        AddHandler(KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) => _mods = e.KeyModifiers, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, (_, e) => _mods = e.KeyModifiers, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        foreach (var panel in Panels)
            panel.Activated += SetActive;
        SetActive(LeftPanel);

        WireLook();
        WirePanels();
        WireQueue();
        WireSearch();
        WirePack();
        WireEdit();
        WireState();
        WireTunnel();
        WirePages();
        WireRoutes();
        // The pinned section opens once the routes are picked and SETUP's bar is wired, as from its button.
        OpenSection(_settings.Section);
    }

    partial void WireLook();
    partial void WirePanels();
    partial void WireQueue();
    partial void WireSearch();
    partial void WirePack();
    partial void WireEdit();
    partial void WireState();
    partial void WireTunnel();
    partial void WirePages();
    partial void WireRoutes();

    /// <summary>The panel last pressed, and the one across from it.</summary>
    FilePanel Active => _active ?? LeftPanel;
    FilePanel Other => Active == LeftPanel ? RightPanel : LeftPanel;

    void SetActive(FilePanel panel)
    {
        _active = panel;
        LeftPanel.SetActive(panel == LeftPanel);
        RightPanel.SetActive(panel == RightPanel);
    }

    void OnKey(object? sender, KeyEventArgs e)
    {
        _mods = e.KeyModifiers;
        if (_hotKeys.TryGetValue((e.Key, e.KeyModifiers), out var act))
        {
            act();
            e.Handled = true;
        }
    }

    /// <summary>Ctrl is held right now.</summary>
    bool Ctrl => (_mods & KeyModifiers.Control) != 0;

    /// <summary>The busy cursor while a setup step is open; disposing the last one puts the arrow back.</summary>
    IDisposable Pending()
    {
        if (_pending++ == 0) Cursor = new Cursor(StandardCursorType.AppStarting);
        return new Done(() => { if (--_pending == 0) Cursor = Cursor.Default; });
    }

    sealed class Done(Action act) : IDisposable
    {
        Action? _act = act;
        public void Dispose() { _act?.Invoke(); _act = null; }
    }

    void SetStatus(string text) => StatusText.Text = text;

    /// <summary>Open a folder, a file or an address with the system's own opener.</summary>
    static void Shell(string target)
    {
        try
        {
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else Process.Start(new ProcessStartInfo("xdg-open", [target]) { UseShellExecute = false });
        }
        catch (Exception error) { Journal.Add(Lang.F("[окно] не открылось: {0} - {1}", target, error.Message)); }
    }

    /// <summary>Queue one of the program's scripts as a job.</summary>
    void Engine(string script, string title, string[] args) => RunSetup(title, script, args);

    /// <summary>Read both panels again, after the sources changed.</summary>
    public void RefreshPanels()
    {
        foreach (var panel in Panels)
        {
            panel.Refresh();
            panel.ReloadNow();
        }
    }

    /// <summary>Journal lines into the journal column, toned.</summary>
    void Paint(IReadOnlyList<(string Text, LogTone Tone)> lines)
    {
        var inlines = LogBox.Inlines ??= new InlineCollection();
        foreach (var (text, tone) in lines)
        {
            var run = new Run(text + "\n") { Foreground = App.Ink("Log" + tone) };
            _logRuns.Add((run, tone));
            inlines.Add(run);
            _logLines++;
        }
        // After layout has grown the text, or the newest lines stay below the end.
        Dispatcher.UIThread.Post(LogScroll.ScrollToEnd, DispatcherPriority.Background);
    }
}
