/*
 * Parses the data folder's rclone.conf into named sections of keys, and runs the rclone program
 * against that same file. Configured looks up an address's remote name in a fresh parse of the
 * config on every call. Run appends --config to the caller's arguments, reads both output streams
 * while it waits, and stops the run at a time limit tied to the caller's token.
 */
using System.Diagnostics;
using System.Text;

namespace DalmeVia.Core;

/// <summary>rclone, with the data folder's rclone.conf.</summary>
public static class Rclone
{
    /// <summary>TimedOut: the time limit ended the run, not rclone.</summary>
    public sealed record Answer(int Code, string Output, bool TimedOut = false);

    /// <summary>The data folder's rclone.conf, written by Build-Transport.ps1.</summary>
    public static string ConfigFile => DataRoot.File_(Path.Combine("config", "rclone", "rclone.conf"));

    /// <summary>Whether the config holds the remote a "name:" or "name:path" address names.</summary>
    public static bool Configured(string remote)
    {
        // The part before the first colon: "base:dir/x" gives "base", a bare "base" gives itself,
        // and ":dir" gives an empty name, which is refused.
        var name = remote.Split(':')[0];
        return name.Length > 0 && Transports().ContainsKey(name);
    }

    /// <summary>Every remote of the config with its keys.</summary>
    public static Dictionary<string, Dictionary<string, string>> Transports()
    {
        // Case-insensitive, so "[Base]" answers for "base:"; a section repeated later replaces the
        // earlier one.
        var all = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(ConfigFile)) return all;
        Dictionary<string, string>? section = null;
        foreach (var raw in File.ReadAllLines(ConfigFile))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            // Key lines before the first header are dropped because section is still null. A key
            // needs at least one character before "=", and the value keeps any later "=", so
            // "pass=a=b" stores "a=b".
            if (line.StartsWith('[') && line.EndsWith(']'))
                all[line[1..^1].Trim()] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            else if (section != null && line.IndexOf('=') is > 0 and var at)
                section[line[..at].Trim()] = line[(at + 1)..].Trim();
        }
        return all;
    }

    /// <summary>Run rclone on the data folder's config; code -1 when it did not start or ran out of time.</summary>
    public static async Task<Answer> Run(IEnumerable<string> args, int timeoutSeconds, CancellationToken cancel,
        IReadOnlyDictionary<string, string>? env = null)
    {
        if (Paths.Rclone is not { } exe) return new Answer(-1, Lang.T("rclone не найден"));
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Added after the caller's arguments, so every run uses the data folder's config.
        start.ArgumentList.Add("--config");
        start.ArgumentList.Add(ConfigFile);
        foreach (var (key, value) in env ?? new Dictionary<string, string>()) start.Environment[key] = value;
        using var process = new Process { StartInfo = start };
        try { process.Start(); }
        catch (Exception error) { return new Answer(-1, error.Message); }
        // Both streams are drained from the start, before waiting, so a full pipe cannot stall
        // rclone; they take no token, so they end when the process ends or is killed.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { }
            // A cancel from the caller surfaces as an exception; only the time limit comes back as
            // a TimedOut answer.
            cancel.ThrowIfCancellationRequested();
            return new Answer(-1, Lang.T("вышло время") + "\n" + await errors, true);
        }
        var said = await output;
        var trouble = await errors;
        // On failure the error text comes first, then stdout.
        return new Answer(process.ExitCode, process.ExitCode == 0 ? said : trouble + said);
    }
}
