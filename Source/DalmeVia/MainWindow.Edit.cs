using System.Diagnostics;
using Avalonia.Input;
using Avalonia.Input.Platform;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

public partial class MainWindow
{
    /// <summary>Where the terminal's and the editor's scratch scripts go.</summary>
    static string Scratch => Path.Combine(Paths.State, "terminal");

    partial void WireEdit()
    {
        EditButton.Click += (_, _) => Edit();
        _hotKeys[(Key.F4, KeyModifiers.None)] = Edit;
        ShareLinkButton.Click += (_, _) => ShareLinks();
        _hotKeys[(Key.F3, KeyModifiers.None)] = ShareLinks;
        foreach (var panel in Panels)
            panel.TerminalAsked += OpenTerminal;
    }

    /// <summary>The panel's folder on this machine; null (the journal says so for a remote panel) when it has none.</summary>
    static string? LocalFolder(FilePanel panel)
    {
        var dir = Sources.LocalPath(panel.SourceKey, panel.Path);
        if (dir == null && Sources.Get(panel.SourceKey).IsRemote) Journal.Add(Lang.F("[окно] {0}", Lang.T(NotLocal)));
        return dir;
    }

    /// <summary>F4: the cursor file in the editor chosen in SETTINGS.</summary>
    void Edit()
    {
        if (LocalFolder(Active) is not { } dir || Active.CursorRow is not { IsDir: false } row) return;
        var editor = _settings.Editor switch
        {
            "own" => _settings.EditorPath,
            "notepad" => "notepad.exe",
            var tool => Archiver.Find([Path.Combine("Tools", tool, tool + ".exe")], [tool + ".exe"]) ?? "",
        };
        if (editor.Length == 0) { Journal.Add(Lang.F("[окно] редактор не найден: {0}", _settings.Editor)); return; }
        Start(Terminal.ForEditor(editor, Path.Combine(dir, row.Name), Terminal.WindowsTerminal(), Scratch));
    }

    /// <summary>Ctrl+Enter: a terminal in the panel's folder, running the cursor file when it is one that runs.</summary>
    void OpenTerminal(FilePanel panel)
    {
        if (LocalFolder(panel) is not { } dir) return;
        var file = panel.CursorRow is { IsDir: false } row && Terminal.Runnable(row.Name) ? Path.Combine(dir, row.Name) : null;
        Start(Terminal.For(file ?? dir, file == null, Terminal.WindowsTerminal(), Terminal.Shell(), Scratch));
    }

    /// <summary>Start a terminal plan as it says: its program, its arguments, in its start folder.</summary>
    static void Start(Terminal.Plan plan)
    {
        try
        {
            Process.Start(new ProcessStartInfo(plan.File, plan.Args) { WorkingDirectory = plan.Start, UseShellExecute = false })?.Dispose();
            Journal.Add(Lang.F("[окно] открыто: {0}", plan.Script.Length > 0 ? plan.Script : plan.Args));
        }
        catch (Exception error) { Journal.Add(Lang.F("[окно] не открылось: {0} - {1}", plan.File, error.Message)); }
    }

    /// <summary>F3: public links of the marked files of an R2 panel, one a line, to the clipboard.</summary>
    async void ShareLinks()
    {
        var panel = Active;
        if (!Sources.Get(panel.SourceKey).Remote.StartsWith("r2:", StringComparison.OrdinalIgnoreCase))
        {
            Journal.Add(Lang.T("[ссылки] ссылки дают только файлы R2: откройте R2 в активной панели"));
            return;
        }
        var files = panel.Selection().Where(row => !row.IsDir).ToList();
        if (files.Count == 0) { Journal.Add(Lang.T("[ссылки] отметьте файлы: на папку ссылки нет")); return; }
        var links = new List<string>();
        foreach (var row in files)
        {
            var (remote, env) = Sources.SteadyPath(panel.SourceKey, Sources.Child(panel.Path, row.Name));
            var answer = await Rclone.Run(["link", remote], 60, CancellationToken.None, env);
            if (answer.Code == 0) links.Add(answer.Output.Trim());
            else Journal.Add(Journal.ShortTrouble(answer.Output, "[ссылки] " + row.Name));
        }
        if (links.Count == 0 || Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(string.Join(Environment.NewLine, links));
        Journal.Add(Lang.F("[ссылки] в буфере ссылок: {0}", links.Count));
    }
}
