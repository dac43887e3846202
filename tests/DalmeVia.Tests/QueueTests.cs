/*
 * Drives the job queue through the window: copy, move, new folder, rename, delete, one-way and
 * mirror sync, bisync, stopping, stream count and the overlap guard. Open points the left panel at
 * a fresh folder a and the right panel at b. Tests then press keys or named buttons, answer owned
 * dialogs with Answer, and wait with Until until the files change and Idle shows no job running.
 * JobRunner and PathGuard are also called directly.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using DalmeVia.Core;
using DalmeVia.Views;
using Xunit;
using static System.IO.Path;

namespace DalmeVia.Tests;

public class QueueTests
{
    /// <summary>The window on these settings, the left panel on a new folder a, the right on b.</summary>
    internal static (MainWindow, string, string) Open(Settings? settings = null)
    {
        // Each call gets its own temp root, so no two windows share folders.
        var root = Directory.CreateTempSubdirectory("dv-queue-").FullName;
        string a = Directory.CreateDirectory(Combine(root, "a")).FullName, b = Directory.CreateDirectory(Combine(root, "b")).FullName;
        Settings.Current = settings ?? new Settings();
        // A chosen data folder keeps the first-start dialog away.
        if (Settings.Current.DataFolder.Length == 0) Settings.Current.DataFolder = root;
        var window = new MainWindow();
        window.Show();
        Left(window).Go("local", a, "");
        window.FindControl<FilePanel>("RightPanel")!.Go("local", b, "");
        return (window, a, b);
    }

    internal static void Put(string path, string text)
    {
        Directory.CreateDirectory(GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    internal static FilePanel Left(Window window) => window.FindControl<FilePanel>("LeftPanel")!;

    internal static void Click(Window window, string name) =>
        Ui.Click(window.FindControl<Button>(name)!);

    internal static void Point(FilePanel panel, int count) => panel.FindControl<DataGrid>("List")!.SelectedItem = Rows(panel, count)[0];

    /// <summary>
    /// ReloadNow refreshes the listing after files were written behind the panel's back; the wait
    /// on count tells the caller that the new listing is complete.
    /// </summary>
    internal static IReadOnlyList<FileRow> Rows(FilePanel panel, int count)
    {
        panel.ReloadNow();
        Until(() => panel.Rows.Count == count);
        return panel.Rows;
    }

    internal static void Press(Window window, Key key, RawInputModifiers mods = RawInputModifiers.None) =>
        window.KeyPress(key, mods, PhysicalKey.None, null);

    /// <summary>
    /// A running job is read from StopButton: while it is enabled, the queue is not idle.
    /// </summary>
    static bool Idle(Window window) => !window.FindControl<Button>("StopButton")!.IsEnabled;

    /// <summary>The dialog's texts; the text goes into its box and its OK is pressed.</summary>
    internal static string Answer(Window window, string? text = null)
    {
        Until(() => window.OwnedWindows.Count > 0);
        var dialog = window.OwnedWindows[^1];
        // Texts are read before the box is filled or OK is pressed, so callers can check the
        // dialog's wording after it closes.
        var said = string.Join("\n", dialog.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text));
        if (text != null) dialog.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        Ui.Click(dialog.GetVisualDescendants().OfType<Button>().First(button => button.IsDefault));
        Until(() => !window.OwnedWindows.Contains(dialog));
        return said;
    }

    [AvaloniaFact]
    public void CopyAndMoveTheSelectionIntoTheOtherPanelAndRefuseAFolderIntoItself()
    {
        var (window, a, b) = Open();
        Put(Combine(a, "f.txt"), "f");
        Put(Combine(a, "d", "g.txt"), "g");
        foreach (var row in Rows(Left(window), 2)) row.Checked = true;
        Press(window, Key.F5);
        Until(() => File.Exists(Combine(b, "d", "g.txt")) && File.Exists(Combine(b, "f.txt")) && Idle(window));
        // Copy leaves the source in place.
        Assert.True(File.Exists(Combine(a, "d", "g.txt")));

        // New content in a/d/g.txt shows that the move overwrote the copy already in b.
        Put(Combine(a, "d", "g.txt"), "moved");
        foreach (var row in Rows(Left(window), 2)) row.Checked = row.Name == "d";
        Click(window, "MoveButton");
        Until(() => !Directory.Exists(Combine(a, "d")) && Idle(window));
        Assert.Equal("moved", File.ReadAllText(Combine(b, "d", "g.txt")));
        // A folder the other side lacks is moved whole: no emptied folder is left to remove.
        Put(Combine(a, "e", "h.txt"), "h");
        foreach (var row in Rows(Left(window), 2)) row.Checked = row.Name == "e";
        Click(window, "MoveButton");
        Until(() => File.Exists(Combine(b, "e", "h.txt")) && Idle(window));
        Assert.DoesNotContain("ПЕРЕНОС e: код", Log(window));

        Directory.CreateDirectory(Combine(a, "d"));
        window.FindControl<FilePanel>("RightPanel")!.Go("local", Combine(a, "d"), "");
        foreach (var row in Rows(Left(window), 2)) row.Checked = row.Name == "d";
        Press(window, Key.F5);
        // With the right panel inside a/d, the target lies inside the source; F5 is refused at
        // once and no job starts.
        Assert.Contains("приёмник внутри источника", Log(window));
        Assert.True(Idle(window));
    }

    [AvaloniaFact]
    public void MakeRenameAndDeleteInTheActivePanel()
    {
        var (window, a, _) = Open();
        Press(window, Key.F7);
        Answer(window, "new");
        Until(() => Directory.Exists(Combine(a, "new")) && Idle(window));

        Put(Combine(a, "taken"), "kept");
        // Rows sort folders first, so row 0 is new; renaming it onto the existing file is refused
        // and both are kept.
        Point(Left(window), 2);
        Press(window, Key.F2);
        Answer(window, "taken");
        Until(() => Log(window).Contains("taken уже есть"));
        Assert.True(Directory.Exists(Combine(a, "new")) && File.ReadAllText(Combine(a, "taken")) == "kept");
        File.Delete(Combine(a, "taken"));

        Point(Left(window), 1);
        Press(window, Key.F2);
        Answer(window, "old");
        Until(() => Directory.Exists(Combine(a, "old")) && Idle(window));

        Put(Combine(a, "old", "x"), "x");
        Point(Left(window), 1);
        Press(window, Key.F8);
        // Deleting a non-empty folder first asks for confirmation, then shows a second dialog
        // whose text is checked.
        Answer(window);
        Assert.Contains("Корзины здесь нет", Answer(window));
        Until(() => !Directory.Exists(Combine(a, "old")) && Idle(window));
    }

    [AvaloniaFact]
    public void CopyNewMirrorAfterItsPreviewAndBisync()
    {
        var (window, a, b) = Open();
        Put(Combine(a, "x"), "new");
        Put(Combine(a, "y"), "older");
        File.SetLastWriteTime(Combine(a, "y"), DateTime.Now.AddDays(-1));
        Put(Combine(b, "y"), "newer");
        Put(Combine(b, "z"), "extra");
        Rows(Left(window), 2);
        // x exists only in a; a's y is a day older than b's; z exists only in b. F11 copies x,
        // keeps b's newer y and leaves z.
        Press(window, Key.F11);
        Until(() => File.Exists(Combine(b, "x")) && Idle(window));
        Assert.Equal("newer", File.ReadAllText(Combine(b, "y")));
        Assert.True(File.Exists(Combine(b, "z")));

        Press(window, Key.F12);
        // F12 previews the deletion of z; after OK, b mirrors a, even taking the older y.
        Assert.Contains("\nz", Answer(window));
        Until(() => !File.Exists(Combine(b, "z")) && Idle(window));
        Assert.Equal("older", File.ReadAllText(Combine(b, "y")));

        Put(Combine(b, "w"), "right");
        Click(window, "SyncBiButton");
        // Bisync brings w from right to left and gets a longer wait.
        Until(() => File.Exists(Combine(a, "w")) && Idle(window), 60);
        Assert.Contains("BISYNC ⇄: готово", Log(window));
    }

    [AvaloniaFact]
    public void StopEndsTheRunningJobAndClearsTheQueueWhileProgressFollowsIt()
    {
        var runner = new JobRunner();
        var ended = new List<(Job, bool)>();
        int percent = -1;
        runner.Finished += (job, _, stopped) => ended.Add((job, stopped));
        runner.Progress += (_, value) => percent = value;
        // The first job prints one rclone-style stats line at 50% through sh, then sleeps;
        // Progress must report that 50.
        var stats = "echo '2026/12/13 16:00:00 NOTICE:    5 MiB / 10 MiB, 50%, 1 MiB/s, ETA 5s'; sleep 30";
        var running = new Job { Title = "long", File = "sh", Args = ["-c", stats] };
        runner.Enqueue([running, new Job { Title = "next", File = "true" }]);
        Until(() => percent == 50);
        runner.Stop();
        Until(() => ended.Count > 0);
        // The pause and the empty wait give any late Finished event time to arrive; only the
        // stopped job may appear, so next never ran.
        Thread.Sleep(300);
        Until(() => true);
        Assert.Equal([(running, true)], ended);
    }

    [AvaloniaFact]
    public void StreamsHalveAndDoubleWithinBoundsAndAreKept()
    {
        var (window, _, _) = Open();
        // Eight halvings reach the floor of 1; eight doublings from 1 would give 256, so the 64
        // read back is the ceiling, and Load shows the value was saved.
        for (int i = 0; i < 8; i++) Click(window, "StreamsDown");
        Assert.Equal("1", window.FindControl<TextBlock>("StreamsValue")!.Text);
        for (int i = 0; i < 8; i++) Click(window, "StreamsUp");
        Assert.Equal(64, Settings.Load().Streams);
    }

    [Theory]
    [InlineData("/t/a", "/t/a", false, "совпадают")]
    [InlineData("/t/a", "/t/a/b", false, "приёмник внутри источника")]
    [InlineData("/t/a/b", "/t/a", false, null)]
    [InlineData("/t/a/b", "/t/a", true, "источник внутри приёмника")]
    [InlineData("/t/a", "/t/ab", true, null)]
    public void PathGuardRefusesOverlappingFolders(string from, string to, bool mirror, string? problem)
    {
        // Identical paths and a target inside the source are always refused; a source inside the
        // target is refused only for mirror; /t/ab is not inside /t/a. The remote form gives the
        // same answers, and different remotes never overlap.
        var said = PathGuard.Problem(from, to, [], mirror);
        if (problem == null) Assert.Null(said); else Assert.Contains(problem, said);
        said = PathGuard.RemoteProblem("base:" + from, "base:" + to, [], mirror);
        if (problem == null) Assert.Null(said); else Assert.Contains(problem, said);
        Assert.Null(PathGuard.RemoteProblem("base:" + from, "laptop:" + to, [], mirror));
    }
}
