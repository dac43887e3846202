using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Media;

namespace DalmeVia.Core;

/// <summary>A file the search found: its path under the searched folder, name, size and time.</summary>
public sealed record Found(string Rel, string Name, long Size, DateTime? Modified);

/// <summary>A row of the search grid.</summary>
public sealed class FoundRow
{
    public Found File { get; init; } = new("", "", 0, null);
    public IBrush Ink { get; init; } = Brushes.Gray;
    public string Rel => File.Rel;
    public long Size => File.Size;
    public DateTime? Modified => File.Modified;
    public string SizeText => Format.ExactBytes ? Format.Exact(File.Size) : Format.Size(File.Size);
    public string DateText => File.Modified is { } m ? m.ToString("dd.MM.yyyy HH:mm") : "";
}

/// <summary>What to search for.</summary>
public sealed class SearchQuery
{
    public string Text { get; init; } = "";
    public List<string> Groups { get; init; } = [];
    public AgeLimit Age { get; init; } = AgeLimit.None;

    public sealed record SearchKeys(List<string> Types, List<string> Names, List<string> Regexes);

    /// <summary>The comma list split into its keys: ".dwg" is an extension, /…/ an expression (commas
    /// inside it stay its own), anything else a word or a mask of the name.</summary>
    public static SearchKeys Keys(string text)
    {
        var keys = new SearchKeys([], [], []);
        foreach (Match part in Regex.Matches(text, @"\s*/(?:\\.|[^\\/])+/(?=\s*(?:,|$))|[^,]+"))
        {
            var key = part.Value.Trim();
            if (key.Length > 2 && key[0] == '/' && key[^1] == '/') keys.Regexes.Add(key[1..^1]);
            else if (key.Length > 1 && key[0] == '.' && key.IndexOfAny(['*', '?']) < 0) keys.Types.Add(key);
            else if (key.Length > 0) keys.Names.Add(key);
        }
        return keys;
    }

    /// <summary>A plain word is any part of the name; a mask with * or ? stays as it is.</summary>
    public static IEnumerable<string> NameMasks(IEnumerable<string> names) =>
        names.Select(name => name.IndexOfAny(['*', '?']) < 0 ? "*" + name + "*" : name);

    public static Regex Expression(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>Why the expression does not read, or null when it does.</summary>
    public static string? RegexError(string pattern)
    {
        try { Expression(pattern); return null; }
        catch (ArgumentException error) { return error.Message; }
    }
}

/// <summary>How a search run stands.</summary>
public sealed record SearchProgress(TimeSpan Elapsed, int Found, int Folders, int Files, bool Done, string Trouble, bool Cut);

public static class SearchRun
{
    public const int Cap = 50000;

    /// <summary>Walk the target down: a local folder by the file system, a "name:path" remote by
    /// `rclone lsjson -R`. Found files come in batches, the counts with them; a stop keeps what was found.</summary>
    public static void Run(string target, SearchQuery query, Action<IReadOnlyList<Found>> onBatch,
        Action<SearchProgress> onProgress, CancellationToken cancel)
    {
        var filter = new SearchFilter(query);
        var clock = Stopwatch.StartNew();
        var batch = new List<Found>();
        int found = 0, folders = 0, files = 0;
        bool cut = false;
        string trouble = "";
        var said = TimeSpan.Zero;
        void Say(bool done)
        {
            if (batch.Count > 0) { onBatch(batch); batch = []; }
            said = clock.Elapsed;
            onProgress(new SearchProgress(said, found, folders, files, done, trouble, cut));
        }
        // False ends the walk: stopped, or the cap is reached.
        bool Take(string rel, string name, bool dir, long size, DateTime? modified)
        {
            if (cancel.IsCancellationRequested) return false;
            if (dir) folders++;
            else
            {
                files++;
                if (filter.Passes(name, modified))
                {
                    if (found == Cap) { cut = true; return false; }
                    found++;
                    batch.Add(new Found(rel, name, size, modified));
                }
            }
            if (batch.Count >= 500 || clock.Elapsed - said > TimeSpan.FromMilliseconds(300)) Say(false);
            return true;
        }
        try
        {
            if (target.Contains(':') && !Path.IsPathRooted(target)) Remote(target, Take, cancel);
            else Local(target, Take);
        }
        catch (Exception error) when (!cancel.IsCancellationRequested) { trouble = error.Message; }
        catch { /* stopped: what was found stays */ }
        Say(true);
    }

    delegate bool Taker(string rel, string name, bool dir, long size, DateTime? modified);

    static void Local(string root, Taker take)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(Lang.F("нет папки {0}", root));
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
        var pending = new Stack<DirectoryInfo>([new DirectoryInfo(root)]);
        while (pending.TryPop(out var folder))
        {
            try
            {
                foreach (var entry in folder.EnumerateFileSystemInfos("*", options))
                {
                    bool dir = entry is DirectoryInfo;
                    // Links to folders are not followed: they can loop back up.
                    if (dir && entry.LinkTarget == null) pending.Push((DirectoryInfo)entry);
                    if (!take(Path.GetRelativePath(root, entry.FullName), entry.Name, dir,
                            dir ? 0 : ((FileInfo)entry).Length, entry.LastWriteTime)) return;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { /* an unreadable folder is passed by */ }
        }
    }

    /// <summary>rclone prints one entry a line; each is taken as it comes.</summary>
    static void Remote(string target, Taker take, CancellationToken cancel)
    {
        var start = new ProcessStartInfo(Paths.Rclone ?? throw new IOException(Lang.T("rclone не найден")))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in new[] { "lsjson", "-R", "--no-mimetype", target, "--config", Rclone.ConfigFile })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var stop = cancel.Register(() => { try { process.Kill(true); } catch { } });
        bool ended = false;
        while (!ended && process.StandardOutput.ReadLine() is { } line)
        {
            line = line.Trim().TrimEnd(',');
            if (!line.StartsWith('{')) continue;
            var item = JsonDocument.Parse(line).RootElement;
            DateTime? modified = item.TryGetProperty("ModTime", out var time) && time.TryGetDateTimeOffset(out var when)
                ? when.LocalDateTime : null;
            bool dir = item.GetProperty("IsDir").GetBoolean();
            ended = !take(item.GetProperty("Path").GetString() ?? "", item.GetProperty("Name").GetString() ?? "", dir,
                dir ? 0 : item.GetProperty("Size").GetInt64(), modified);
        }
        if (ended) { try { process.Kill(true); } catch { } }
        process.WaitForExit();
        if (!ended && !cancel.IsCancellationRequested && process.ExitCode != 0)
            throw new IOException(Journal.ShortTrouble(errors.Result, target));
    }
}
