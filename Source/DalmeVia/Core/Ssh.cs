using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace DalmeVia.Core;

/// <summary>The names `Host` in ~/.ssh/config declare, read once: Files-side menus offer "open through SSH" only for a machine ssh itself knows how to reach.</summary>
public static class Ssh
{
    public static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "config");

    /// <summary>Host names this ssh config declares. Wildcard entries are not hosts: `Host *` would make every name "known" and defeat the check.</summary>
    public static HashSet<string> Names()
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Include files nested deeper than 16 levels are ignored, which also stops an Include
        // cycle from recursing forever.
        Collect(ConfigPath, names, 0);
        return names;
    }

    private static void Collect(string path, HashSet<string> names, int depth)
    {
        if (depth > 16 || !File.Exists(path)) return;
        string[] lines;
        try { lines = File.ReadAllLines(path); } catch { return; }
        // Relative Include paths resolve against the main config's folder even inside included
        // files, as ssh does for user configs.
        var folder = Path.GetDirectoryName(ConfigPath)!;
        foreach (var line in lines)
        {
            if (line.TrimStart().StartsWith('#')) continue;
            var host = HostLine.Match(line);
            if (host.Success)
            {
                // Negated and wildcard patterns are skipped; only literal names count as hosts.
                foreach (var name in host.Groups[1].Value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
                    if (!name.Contains('*') && !name.Contains('?') && !name.StartsWith('!')) names.Add(name.Trim('"'));
                continue;
            }
            // ssh's own `Include`: its targets (projects.conf, personal.conf…) declare hosts too.
            var include = IncludeLine.Match(line);
            if (!include.Success) continue;
            foreach (var raw in include.Groups[1].Value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            {
                var pattern = raw.Trim('"').Replace('/', '\\');
                if (pattern.StartsWith("~\\"))
                    pattern = Path.Combine(Path.GetDirectoryName(folder)!, pattern[2..]);
                else if (!Path.IsPathRooted(pattern)) pattern = Path.Combine(folder, pattern);
                try
                {
                    var dir = Path.GetDirectoryName(pattern);
                    if (dir == null || !Directory.Exists(dir)) continue;
                    // Files are visited in name order so a duplicate host is recorded the same way
                    // on every run.
                    foreach (var file in Directory.GetFiles(dir, Path.GetFileName(pattern)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                        Collect(file, names, depth + 1);
                }
                catch { }
            }
        }
    }

    private static readonly Regex HostLine = new(@"^\s*Host\s+(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex IncludeLine = new(@"^\s*Include\s+(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool Knows(string name)
    {
        if (name.Length == 0) return false;
        if (Names().Contains(name)) return true;
        // ssh reads config: a ProxyJump chain, a wildcard Host pattern, or an `Include`d file declares a name here that never appears verbatim above.
        var options = Resolve(name);
        if (options == null) return false;
        foreach (var key in new[] { "proxyjump", "proxycommand" })
            if (options.TryGetValue(key, out var value) && value.Length > 0 && value != "none") return true;
        // A HostName equal to the asked name means ssh only echoed it back, and that alone does
        // not prove the name is configured.
        return options.TryGetValue("hostname", out var target) && target.Length > 0 && target != name;
    }

    /// <summary>The configured HostName, or "" — the checks below ask about a name, and only an address says where it goes.</summary>
    public static string HostNameOf(string name)
    {
        if (name.Length == 0) return "";
        var options = Resolve(name);
        return options != null && options.TryGetValue("hostname", out var target) && target != name ? target : "";
    }

    /// <summary>Ask ssh itself (`ssh -G host`): the only reader that agrees with how ssh will actually treat `Include`, `Host *` and wildcard names. Null keeps an unanswered probe from claiming anything.</summary>
    private static Dictionary<string, string>? Resolve(string name)
    {
        try
        {
            using var ssh = Process.Start(new ProcessStartInfo("ssh.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                ArgumentList = { "-G", name },
            });
            if (ssh == null) return null;
            // Closing stdin keeps ssh from waiting on input that never comes.
            ssh.StandardInput.Close();
            var output = ssh.StandardOutput.ReadToEndAsync();
            // Both pipes are drained so a full stderr buffer cannot block ssh before it exits.
            ssh.StandardError.ReadToEndAsync();
            // An ssh that takes more than 5 seconds is killed and treated as no answer.
            if (!ssh.WaitForExit(5000)) { try { ssh.Kill(); } catch { } return null; }
            if (ssh.ExitCode != 0) return null;
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in output.Result.Split('\n'))
            {
                var pair = line.Trim().Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries);
                // Only the first value for each key is kept, so later repeats in the output do not
                // replace it.
                if (pair.Length == 2 && !options.ContainsKey(pair[0])) options[pair[0]] = pair[1];
            }
            return options;
        }
        catch { return null; }
    }
}
