/*
 * Checks file panels, sections, routes and path helpers against a throwaway data folder. TestData
 * saves the current settings and the settings file's text. It writes rclone.conf and targets.json
 * under a new temporary root, makes that root the data folder and resets the static state in
 * Sources; Dispose restores the settings and the file and resets that state again. Because the
 * state is static, the class sits in the "Sources" xUnit collection, whose classes never run in
 * parallel with each other. UI tests drive a headless MainWindow by control name and wait with
 * Until for results that arrive later.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using DalmeVia.Core;
using DalmeVia.Views;
using Xunit;

namespace DalmeVia.Tests;

/// <summary>A data folder of the test's own, chosen in the settings, with its rclone.conf and targets.json; Dispose puts all back.</summary>
sealed class TestData : IDisposable
{
    readonly Settings _was = Settings.Current;
    /// <summary>
    /// The settings file's text, or null when there was none; on null, Dispose deletes whatever
    /// settings file exists by then instead of rewriting it.
    /// </summary>
    readonly string? _file = File.Exists(Settings.File_) ? File.ReadAllText(Settings.File_) : null;
    /// <summary>
    /// Each instance gets a fresh temporary folder, removed with everything in it on Dispose.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("dalmevia-").FullName;

    public TestData(string rclone, string targets = "{}")
    {
        Write("config/rclone/rclone.conf", rclone);
        Write("Tunnel/RemoteDesktop/config/targets.json", targets);
        // Settings switch before Forget so that Sources is rebuilt with this root already chosen
        // as the data folder.
        Settings.Current = new Settings { DataFolder = Root };
        Forget();
    }

    /// <summary>
    /// Resets what Sources holds between tests: the source list is rebuilt, the cloud list emptied,
    /// route picks dropped, and the LAN, road-time and route-failure maps cleared.
    /// </summary>
    static void Forget()
    {
        Sources.Rebuild();
        Sources.SetClouds([]);
        Sources.Picked = [];
        // The maps are walked as non-generic IDictionary so one loop clears them whatever their
        // value types.
        foreach (var map in new System.Collections.IDictionary[] { Sources.LanUp, Sources.RoadMs, Sources.RouteFail }) map.Clear();
    }

    public string Write(string rel, string text)
    {
        var path = Path.Combine(Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        Settings.Current = _was;
        if (_file == null) File.Delete(Settings.File_); else File.WriteAllText(Settings.File_, _file);
        Forget();
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// Single throws unless exactly one toggle in SourceRow carries the key as its Tag.
    /// </summary>
    public static ToggleButton SourceButton(FilePanel panel, string key) =>
        panel.FindControl<Panel>("SourceRow")!.Children.OfType<ToggleButton>().Single(b => (string?)b.Tag == key);
}

[Collection("Sources")]
public class PanelTests
{
    static (FilePanel, FilePanel) Panels(Window w) => (w.FindControl<FilePanel>("LeftPanel")!, w.FindControl<FilePanel>("RightPanel")!);

    [AvaloniaFact]
    public void SectionSetsRingsOpensDefaultsListsCloudsAndPins()
    {
        using var data = new TestData("[base]\ntype = local\n\n[gdrive]\ntype = drive\n");
        var window = new MainWindow();
        window.Show();
        ToggleButton Section(Window w, string label) => w.FindControl<StackPanel>("SectionRow")!.Children.OfType<ToggleButton>().Single(b => (string?)b.Content == label);
        var (left, right) = Panels(window);
        // Single throws InvalidOperationException when no label matches, so this proves the row
        // has no SETUP toggle.
        Assert.Throws<InvalidOperationException>(() => Section(window, "SETUP"));
        Click(Section(window, "TUNNEL"));
        Assert.Equal(("base", "local"), (left.SourceKey, right.SourceKey));
        Assert.Contains(window.FindControl<FlowRow>("Bar")!.Children, c => c is Button { Content: "PORT 22 TCP PING" });
        Click(Section(window, "CLOUDS"));
        Assert.Contains("Google Drive", ToolTip.GetTip(TestData.SourceButton(left, "gdrive")) as string);
        // The setup toggle is set and clicked, then pinned; a second window must start with
        // SetupButton checked and SetupBar visible, so the pin outlasts the first window.
        var setup = window.FindControl<ToggleButton>("SetupButton")!;
        setup.IsChecked = true;
        Click(setup);
        Click(window.FindControl<Button>("PinButton")!);
        window.Close();
        var again = new MainWindow();
        again.Show();
        Assert.True(again.FindControl<ToggleButton>("SetupButton")!.IsChecked == true && again.FindControl<Grid>("SetupBar")!.IsVisible);
        again.Close();
    }

    [AvaloniaTheory]
    [InlineData("local")]
    [InlineData("base")]
    public void FolderListsSortsFiltersMarksCountsAndShowsSpace(string key)
    {
        using var data = new TestData("[base]\ntype = local\n");
        // Sizes are 10, 3 and 5 bytes, so marking sub must count exactly the 5 bytes of sub/c.bin.
        data.Write("f/b.txt", "0123456789");
        data.Write("f/a.txt", "abc");
        data.Write("f/sub/c.bin", "12345");
        var window = new MainWindow();
        window.Show();
        var panel = window.FindControl<FilePanel>("LeftPanel")!;
        panel.Open(key, Path.Combine(data.Root, "f"));
        Until(() => panel.Rows.Count == 3 && panel.StatusText.Contains("свободно"));
        Assert.Equal(["sub", "a.txt", "b.txt"], panel.Rows.Select(r => r.Name));
        panel.FocusList();
        // Space marks the cursor row, which is sub after sorting; Counted turns non-negative once
        // its size is counted.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Until(() => panel.Rows[0].Counted >= 0);
        Assert.Contains("ОТМЕЧЕНО: 1 · 5 Б", panel.StatusText);
        // F opens the quick filter; after typing b. only b.txt is left, once RunJobs drains the
        // queued UI work.
        window.KeyPress(Key.F, RawInputModifiers.None, PhysicalKey.F, "f");
        Assert.True(panel.QuickOn);
        panel.TypeQuick("b.");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["b.txt"], panel.Rows.Select(r => r.Name));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SwapTradesPlacesAndClipboardGetsNamesOrRclonePaths()
    {
        using var data = new TestData("[base]\ntype = local\n");
        var dir = Path.GetDirectoryName(data.Write("f/a.txt", "a"))!;
        data.Write("f/b.txt", "b");
        var window = new MainWindow();
        window.Show();
        var (left, right) = Panels(window);
        left.Open("local", data.Root);
        right.Open("base", dir);
        Click(window.FindControl<Button>("MidSwap")!);
        Assert.Equal(("base", dir, "local", data.Root), (left.SourceKey, left.Path, right.SourceKey, right.Path));
        Until(() => left.Rows.Count == 2);
        left.SetMarks(true);
        // MidNames yields bare names, MidPaths yields key:folder/name for the base remote; lines
        // are joined with the platform newline, hence the Replace.
        foreach (var (button, said) in new[] { ("MidNames", "a.txt\nb.txt"), ("MidPaths", $"base:{dir}/a.txt\nbase:{dir}/b.txt") })
        {
            Click(window.FindControl<Button>(button)!);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(said.Replace("\n", Environment.NewLine), await window.Clipboard!.TryGetTextAsync());
        }
        window.Close();
    }

    [Theory]
    [InlineData("A:80 B:73", "A")]
    [InlineData("A:80 B:71", "B")]
    [InlineData("A B:500", "B")]
    [InlineData("A:30 B", "A")]
    public void FastestNeedsAClearlyFasterTimedRoad(string roads, string expected) =>
        Assert.Equal(expected, Sources.Fastest(roads.Split(' ').Select(r => r.Split(':'))
            .Select(p => (p[0], p.Length > 1 ? double.Parse(p[1]) : (double?)null)).ToList()));

    [Theory]
    [InlineData(true, 20, false, "")]
    [InlineData(false, 20, false, Sources.RouteVia)]
    [InlineData(false, 48, false, Sources.RouteMain)]
    [InlineData(false, 20, true, Sources.RouteMain)]
    public void RouteNameTakesHomeElseTheFastestFreshRoad(bool home, double secondMs, bool viaFailed, string expected)
    {
        using var data = new TestData("[base-direct]\ntype = local\n\n[base-via]\ntype = local\n");
        Sources.LanUp["base"] = home;
        Sources.LanUp["direct"] = true;
        (Sources.RoadMs["direct"], Sources.RoadMs["second"]) = (50, secondMs);
        if (viaFailed) Sources.RouteFail["base|" + Sources.RouteVia] = DateTime.Now;
        Assert.Equal(expected, Sources.RouteName("base"));
    }

    [Theory]
    [InlineData("base", "/etc", "base:/etc")]
    [InlineData("base", "C:/Music", "base:/C:/Music")]
    [InlineData("daily", "2026", "r2:briterel-backup/daily/2026")]
    [InlineData("local", "/tmp/x", "/tmp/x")]
    public void RemotePathJoinsHostRootsAndBuckets(string key, string path, string expected) =>
        Assert.Equal(expected, Sources.RemotePath(key, path));

    [Fact]
    public void SteadyPathKeepsTheMachinesRemoteAndOverridesOnlyTheRoad()
    {
        using var data = new TestData("[base]\ntype = sftp\nhost = 127.0.0.1\nport = 22\nuser = root\n\n[base-via]\ntype = sftp\nhost = localhost\nuser = root\n");
        Assert.Empty(Sources.SteadyPath("base", "/etc").Env);
        Sources.Picked = new() { ["base"] = "via" };
        var (remote, env) = Sources.SteadyPath("base", "/etc");
        Assert.Equal("base:/etc", remote);
        // Picking via keeps the remote base:/etc and overrides only host and port through rclone's
        // RCLONE_CONFIG_<REMOTE>_<KEY> variables; port is empty because base-via sets none.
        Assert.Equal(new Dictionary<string, string> { ["RCLONE_CONFIG_BASE_HOST"] = "localhost", ["RCLONE_CONFIG_BASE_PORT"] = "" }, env);
    }

    [Fact]
    public void ParentChildAndCrumbsWalkRemoteAndDrivePaths()
    {
        // The root has no parent and C:\x climbs to C:\; Child adds a backslash after a bare drive
        // and does not double a slash; the root's crumb is the key in capitals.
        Assert.Equal([null, "/", "/etc", "C:\\"], new[] { ("base", "/"), ("base", "/etc"), ("base", "/etc/ssh"), ("local", "C:\\x") }.Select(p => Sources.Parent(p.Item1, p.Item2)));
        Assert.Equal(["C:\\", "/etc/ssh", "/etc"], new[] { ("", "C:"), ("/etc/", "ssh"), ("/", "etc") }.Select(p => Sources.Child(p.Item1, p.Item2)));
        Assert.Equal([("BASE", "/"), ("etc", "/etc"), ("ssh", "/etc/ssh")], Sources.Crumbs("base", "/etc/ssh"));
    }
}
