/*
 * Exercises the editing and running keys of the main window in the headless Avalonia host. It
 * covers F4 opening a file in the configured editor, Ctrl+Enter running a script in a terminal,
 * the plan Terminal.For builds for each file kind, and F3 putting links to marked R2 files on the
 * clipboard. Outside programs are replaced by recorder scripts, given through settings or PATH,
 * and the tests read back what those scripts recorded. Open, Put, Point, Press, Until and Log come
 * from QueueTests.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using DalmeVia.Core;
using Xunit;
using static System.IO.Path;
using static DalmeVia.Tests.QueueTests;

namespace DalmeVia.Tests;

public class EditTests
{
    [AvaloniaFact]
    public void F4OpensTheCursorFileInTheOwnEditor()
    {
        // The assert below expects the recorder's file to hold the working folder and the
        // arguments, separated by a bar.
        var (window, a, _) = Open(new Settings { Editor = "own", EditorPath = Recorder("editor", out var said) });
        Put(Combine(a, "t.txt"), "text");
        Point(Left(window), 1);
        Press(window, Key.F4);
        // The editor runs as its own process, so the test waits for the record file to appear
        // before reading it.
        Until(() => File.Exists(said));
        Assert.Equal($"{a}|{Combine(a, "t.txt")}", File.ReadAllText(said).Trim());
    }

    [AvaloniaFact]
    public void CtrlEnterRunsTheCursorScriptInATerminalInThePanelsFolderButNotOnARemotePanel()
    {
        var shell = Recorder("powershell.exe", out var said);
        // Putting the recorder's folder first on PATH makes this shell the one that is found; the
        // separator used is the Unix colon.
        Environment.SetEnvironmentVariable("PATH", GetDirectoryName(shell) + ":" + Environment.GetEnvironmentVariable("PATH"));
        var (window, a, _) = Open();
        Put(Combine(a, "go.ps1"), "'hi'");
        var left = Left(window);
        Point(left, 1);
        left.FocusList();
        Press(window, Key.Enter, RawInputModifiers.Control);
        Until(() => File.Exists(said));
        var start = File.ReadAllText(said).Trim().Split('|');
        // The first field is the terminal folder under the state folder. The last argument names
        // the script written there, which must call the file with the PowerShell call operator.
        Assert.Equal(Combine(Paths.State, "terminal"), start[0]);
        Assert.Contains($"& '{Combine(a, "go.ps1")}'", File.ReadAllText(Combine(start[0], start[1].Split(' ')[^1])));

        // After the panel opens base instead of a folder on this machine, the same key must only
        // log a refusal.
        left.Open("base");
        left.FocusList();
        Press(window, Key.Enter, RawInputModifiers.Control);
        Assert.Contains("панель стоит не на диске этой машины", Log(window));
    }

    [Theory]
    [InlineData("x.cmd", "cmd.exe", true, "@\"{0}\"")]
    [InlineData("x.PY", "cmd.exe", true, "@py \"{0}\"")]
    [InlineData("x.ps1", "pwsh.exe", true, "& '{0}'")]
    [InlineData("x.txt", "pwsh.exe", false, "Set-Location -LiteralPath '{1}'")]
    [InlineData("", "pwsh.exe", false, "Set-Location -LiteralPath '{1}'")]
    public void TerminalPlansRunWhatRunsAndOpenTheFolderOtherwise(string name, string file, bool runs, string line)
    {
        var dir = Directory.CreateTempSubdirectory("dv-plan-").FullName;
        // TrimEnd keeps the empty-name case equal to the folder itself, and name.Length == 0 tells
        // For that the target is a folder.
        var path = Combine(dir, name).TrimEnd('/');
        var plan = Terminal.For(path, name.Length == 0, null, "pwsh.exe", Combine(dir, "s"));
        // The rows show .cmd and .PY going through cmd.exe whatever the shell, with the extension
        // matched regardless of case. A file that is not runnable, or a folder, only sets the
        // location to the folder.
        Assert.Equal((file, runs, dir, Combine(dir, "s")), (plan.File, plan.Runs, plan.Dir, plan.Start));
        Assert.EndsWith(GetFileName(plan.Script), plan.Args);
        Assert.Contains(string.Format(line, path, dir), File.ReadAllText(plan.Script));
        // Once a terminal program is given, its arguments start with -d . and then the program the
        // plan would have run directly.
        Assert.StartsWith("-d . " + file + " ", Terminal.For(path, name.Length == 0, "wt.exe", "pwsh.exe", dir).Args);
    }

    [AvaloniaFact]
    public async Task F3PutsLinksOfTheMarkedR2FilesOnTheClipboard()
    {
        // The R2 bucket: every object is there.
        int port = Random.Shared.Next(20000, 60000);
        // A local HttpListener serves as the bucket endpoint. Closing each response without
        // writing sends the default status with an empty body.
        using var bucket = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        bucket.Start();
        _ = Task.Run(async () =>
        {
            while (bucket.IsListening) (await bucket.GetContextAsync()).Response.Close();
        });
        // A CA bundle named for AWS tools keeps rclone's s3 client from starting.
        Environment.SetEnvironmentVariable("AWS_CA_BUNDLE", null);
        var data = Directory.CreateTempSubdirectory("dv-r2-").FullName;
        // This rclone config has an r2 remote whose endpoint is the listener above.
        Put(Combine(data, "config", "rclone", "rclone.conf"),
            $"[r2]\ntype = s3\nprovider = Other\naccess_key_id = k\nsecret_access_key = s\nendpoint = http://127.0.0.1:{port}\n");
        var (window, _, _) = Open(new Settings { DataFolder = data });
        Press(window, Key.F3);
        // Before the panel lists any R2 entries, F3 only logs a refusal.
        Assert.Contains("только файлы R2", Log(window));

        var left = Left(window);
        // ShowFound fills the panel with three entries under share. Marking rows 0 and 2 must
        // yield links for a and c only, in that order.
        left.ShowFound("share", "", "найдено", [new("a", "a", 1, null), new("b", "b", 1, null), new("c", "c", 1, null)]);
        left.Rows[0].Checked = left.Rows[2].Checked = true;
        Press(window, Key.F3);
        Until(() => Log(window).Contains("в буфере ссылок: 2"));
        var links = (await window.Clipboard!.TryGetTextAsync())!.Split(Environment.NewLine);
        Assert.Equal(2, links.Length);
        // Each link carries the bucket path of its object and a query, which is checked only by
        // its question mark.
        Assert.Contains("/briterel-share/a?", links[0]);
        Assert.Contains("/briterel-share/c?", links[1]);
    }
}
