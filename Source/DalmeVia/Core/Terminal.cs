using System.Text;

namespace DalmeVia.Core;

/// <summary>
/// How to run the launcher's own files in a terminal window that stays open.
/// </summary>
public static class Terminal
{
    /// <summary>
    /// Shared by every caller. Interlocked keeps two scripts made in the same millisecond from
    /// getting the same name.
    /// </summary>
    private static int _count;

    /// <summary>
    /// Extensions are compared in lower case, so "RUN.PS1" and "x.Bat" count as runnable.
    /// </summary>
    public static bool Runnable(string path) =>
        (Path.GetExtension(path).ToLowerInvariant() is ".ps1" or ".py") ||
        CmdKinds.Contains(Path.GetExtension(path).ToLowerInvariant());

    // Extensions that are run through cmd.exe.
    private static readonly string[] CmdKinds = [".cmd", ".bat", ".exe", ".com"];

    // %% inside a .cmd is the escape for %; a doubled quote is the
    // PowerShell literal escape.
    private static string Cmd(string s) => s.Replace("%", "%%");
    private static string Ps(string s)  => s.Replace("'", "''");

    private static string Script(string scratch, string ext, string body)
    {
        // The folder may not exist yet. This is a no-op when it does.
        Directory.CreateDirectory(scratch);
        // A file that is locked or already gone makes the delete fail. That is ignored, and the
        // next call tries again.
        foreach (string old in Directory.EnumerateFiles(scratch, "run-*"))
            // A script can outlive the window that started it while it waits
            // with Read-Host, so only files older than a day are removed.
            try { if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-1)) File.Delete(old); }
            catch { }
        // Process id, time to the millisecond and counter keep names apart across launcher
        // instances and within one instance. The "run-" prefix is what the cleanup above matches.
        string path = Path.Combine(scratch,
            $"run-{Environment.ProcessId}-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _count)}{ext}");
        // Only .ps1 gets a byte order mark. Windows PowerShell reads a BOM-less file in the ANSI
        // code page, while cmd.exe would read the BOM bytes as part of the first command.
        File.WriteAllText(path, body, new UTF8Encoding(ext == ".ps1"));
        return path;
    }

    private static Plan Via(string? wt, string file, string args, string dir, bool runs, string script)
    {
        // Both branches start in the scratch folder, which is what lets the bare ".\name" and
        // "-File name" arguments resolve.
        string start = Path.GetDirectoryName(script)!;
        // "-d ." makes Windows Terminal open in the working directory it was started with, which
        // is Start.
        return wt != null
            ? new Plan(wt, "-d . " + file + " " + args, dir, runs, script, start)
            : new Plan(file, args, dir, runs, script, start);
    }

    /// <summary>What it takes to run <paramref name="path"/>, in the directory
    /// of a file or in the folder itself, with the terminal staying open
    /// afterwards. The commands go into a scratch script file, which the
    /// terminal then runs.</summary>
    public static Plan For(string path, bool isDir, string? wt, string shell, string scratch)
    {
        // GetDirectoryName is null for a root such as "C:\", and then the path itself is used.
        string dir  = isDir ? path : Path.GetDirectoryName(path) ?? path;
        string kind = isDir ? "" : Path.GetExtension(path).ToLowerInvariant();

        // .py runs through cmd.exe via the py launcher, so it shares the .cmd route.
        if (CmdKinds.Contains(kind) || kind == ".py")
        {
            // Paths are doubled on % so a folder named "100%x" is not expanded as a variable. @
            // keeps the line from being echoed.
            string call = kind == ".py" ? $"@py \"{Cmd(path)}\"" : $"@\"{Cmd(path)}\"";
            // chcp 65001 comes first so the following lines of this BOM-less UTF-8 file are read
            // as UTF-8, keeping non-ASCII paths intact.
            string c = Script(scratch, ".cmd",
                $"@chcp 65001 >nul\r\n@cd /d \"{Cmd(dir)}\"\r\n{call}\r\n");
            // /v:off keeps ! in paths literal. /k leaves the window open after the file runs.
            return Via(wt, "cmd.exe", "/v:off /k .\\" + Path.GetFileName(c), dir, true, c);
        }

        // A folder or any other file only gets Set-Location, so Runs is true only for .ps1.
        string ps1 = "Set-Location -LiteralPath '" + Ps(dir) + "'\r\n"
            + (kind == ".ps1" ? "& '" + Ps(path) + "'\r\n" : "");

        string p = Script(scratch, ".ps1", ps1);
        // -NoExit keeps the window open. Bypass lets the unsigned scratch script run.
        return Via(wt, shell, "-NoLogo -NoExit -ExecutionPolicy Bypass -File " + Path.GetFileName(p),
                   dir, kind == ".ps1", p);
    }

    /// <summary>
    /// <para>Windows Terminal, in order:</para>
    /// <list type="bullet">
    ///   <item><description>
    ///     the portable build, <c>Tools\terminal\wt.exe</c>, or a <c>wt.exe</c>
    ///     that <c>Archiver.Find</c> locates;
    ///   </description></item>
    ///   <item><description>
    ///     the App Execution Alias inside <c>Microsoft\WindowsApps</c>.
    ///   </description></item>
    /// </list>
    /// <para>Null when neither is there, or off Windows.</para>
    /// </summary>
    public static string? WindowsTerminal()
    {
        if (!OperatingSystem.IsWindows()) return null;

        string? named = Archiver.Find(
            [Path.Combine("Tools", "terminal", "wt.exe")],
            ["wt.exe"]);
        // A portable or located copy wins over the WindowsApps alias.
        if (named != null) return named;

        string alias = Path.Combine(Environment.GetFolderPath(
                           Environment.SpecialFolder.LocalApplicationData),
                       "Microsoft", "WindowsApps", "wt.exe");
        return File.Exists(alias) ? alias : null;
    }

    /// <summary>
    /// A file opened in the named editor. Inside Windows Terminal when there
    /// is one, through a scratch .cmd script; otherwise the editor is started
    /// directly on the file.
    /// </summary>
    public static Plan ForEditor(string editor, string file, string? wt, string scratch)
    {
        string dir  = Path.GetDirectoryName(file) ?? "";
        string call = $"@\"{Cmd(editor)}\" \"{Cmd(file)}\"";

        // Without Windows Terminal there is no scratch script: Script is empty and the editor gets
        // the quoted file directly.
        if (wt == null)
            return new Plan(editor, $"\"{file}\"", dir, true, "", dir);

        string c = Script(scratch, ".cmd",
            $"@chcp 65001 >nul\r\n@cd /d \"{Cmd(dir)}\"\r\n{call}\r\n");
        // /c, not /k, so the tab closes when the editor exits. Start is the scratch folder so
        // ".\name" resolves.
        return new Plan(wt, "-d . cmd.exe /v:off /c .\\" + Path.GetFileName(c), dir, true, c, scratch);
    }

    public static string Shell()
    {
        // pwsh (7) if it is on PATH; Windows PowerShell otherwise.
        if (!OnPath("pwsh.exe")) return "powershell.exe";
        return "pwsh.exe";
    }

    public static bool OnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Any(dir =>
            {
                // PATH entries are only trimmed, not unquoted. An entry that cannot be combined or
                // checked counts as not found.
                try { return File.Exists(Path.Combine(dir.Trim(), exe)); }
                catch { return false; }
            });

    /// <summary>
    /// What it will take to run a file or open a folder, in a terminal window
    /// which stays open afterwards. <see cref="File"/> is what to start: when
    /// Windows Terminal is used, that is the terminal, and the workload goes
    /// inside <see cref="Args"/>. <see cref="Script"/> is the scratch script
    /// (empty when there is none), <see cref="Start"/> the working directory
    /// to start in.
    /// </summary>
    public sealed record Plan(string File, string Args, string Dir, bool Runs, string Script, string Start);
}
