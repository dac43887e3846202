/*
 * Reads the rows of a panel and keeps their marks and counts observable. Read sends a remote key
 * through Sources.SteadyPath and a time-limited Rclone.Run of lsjson, and a local path to a
 * thread-pool task. Both paths colour each row through palette.For. On failure they return a
 * Result with null Rows and a short trouble text from Journal.ShortTrouble. FolderSize and Space
 * split local from remote the same way, and Sort orders whatever Read returned.
 */
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Media;

namespace DalmeVia.Core;

/// <summary>One row of a panel. Marks and counts change while the row is on screen, so they notify.</summary>
public sealed class FileRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; init; } = "";
    public bool IsDir { get; init; }
    public long Size { get; init; }
    public DateTime? Modified { get; init; }
    public IBrush Colour { get; set; } = Brushes.Gray;

    bool _checked, _counting;
    /// <summary>
    /// -1 until a count is set; -2 is kept for a failed count.
    /// </summary>
    long _counted = -1;

    public bool Checked { get => _checked; set => Set(ref _checked, value, nameof(Checked)); }
    /// <summary>
    /// SizeText is announced on every set, even when Counting did not change, because its text
    /// depends on Counting.
    /// </summary>
    public bool Counting { get => _counting; set { Set(ref _counting, value, nameof(Counting)); Say(nameof(SizeText)); } }
    /// <summary>A folder's counted size; -1 not counted, -2 the count failed.</summary>
    public long Counted { get => _counted; set { Set(ref _counted, value, nameof(Counted)); Say(nameof(SizeText)); } }

    /// <summary>The size that marks add up: a file's own, a folder's once counted.</summary>
    public long Bytes => IsDir ? Counted : Size;
    public bool ShowFolder => IsDir;
    public string Display => Name;
    /// <summary>
    /// A folder shows "…" while counting, its size once the count is 0 or more, and nothing
    /// otherwise. For example, a 1536-byte file gives 1536/1024 = 1.5 in unit КБ, shown as "1,5
    /// КБ".
    /// </summary>
    public string SizeText => IsDir
        ? Counting ? "…" : Counted >= 0 ? Format.Size(Counted) : ""
        : Format.ExactBytes ? Format.Exact(Size) : Format.Size(Size);
    public string DateText => Modified is { } m ? m.ToString("dd.MM.yyyy HH:mm") : "";

    void Set<T>(ref T field, T value, string name)
    {
        // Equal values raise no event, so rebinding does not churn.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Say(name);
    }

    void Say(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Reading a panel's place: the local file system, or rclone for a remote source.</summary>
public static class Listing
{
    public sealed record Result(List<FileRow>? Rows, string Trouble, bool TimedOut);
    public sealed record SpaceInfo(long Free, long Total);

    /// <summary>Folders first, then by the key; names break ties.</summary>
    public static List<FileRow> Sort(List<FileRow> rows, SortKey key, bool desc)
    {
        int Compare(FileRow a, FileRow b)
        {
            // Folders come before files in both directions, because the desc negation below
            // applies only to the key comparison.
            if (a.IsDir != b.IsDir) return a.IsDir ? -1 : 1;
            int by = key switch
            {
                SortKey.Size => a.Bytes.CompareTo(b.Bytes),
                SortKey.Date => Nullable.Compare(a.Modified, b.Modified),
                _ => 0,
            };
            if (by == 0) by = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            return desc ? -by : by;
        }
        // Sorting a copy leaves the caller's list in its original order.
        var sorted = rows.ToList();
        sorted.Sort(Compare);
        return sorted;
    }

    /// <summary>How long a remote read may take before the road counts as silent.</summary>
    const int ReadSeconds = 30;

    public static Task<Result> Read(string key, string path, RowPalette palette, CancellationToken cancel) =>
        Sources.Get(key).IsRemote ? ReadRemote(key, path, palette, cancel) : Task.Run(() => ReadLocal(path, palette, cancel), cancel);

    /// <summary>`rclone lsjson` on the road Sources.SteadyPath gives, with its env.</summary>
    static async Task<Result> ReadRemote(string key, string path, RowPalette palette, CancellationToken cancel)
    {
        var (remote, env) = Sources.SteadyPath(key, path);
        // Past ReadSeconds the call gives up, and its TimedOut flag is passed on in the Result.
        var answer = await Rclone.Run(["lsjson", "--no-mimetype", remote], ReadSeconds, cancel, env);
        if (answer.Code != 0) return new Result(null, Journal.ShortTrouble(answer.Output, remote), answer.TimedOut);
        var rows = new List<FileRow>();
        try
        {
            using var json = JsonDocument.Parse(answer.Output);
            foreach (var entry in json.RootElement.EnumerateArray())
            {
                var name = entry.GetProperty("Name").GetString() ?? "";
                // A missing IsDir counts as a file.
                bool dir = entry.TryGetProperty("IsDir", out var isDir) && isDir.GetBoolean();
                DateTime? when = entry.TryGetProperty("ModTime", out var mod) && mod.TryGetDateTimeOffset(out var at) ? at.LocalDateTime : null;
                // A missing or negative size becomes 0, and a folder's size is forced to 0 below.
                long size = entry.TryGetProperty("Size", out var bytes) && bytes.TryGetInt64(out var n) ? Math.Max(0, n) : 0;
                rows.Add(new FileRow { Name = name, IsDir = dir, Size = dir ? 0 : size, Modified = when, Colour = palette.For(name, dir, when) });
            }
        }
        catch (Exception error) { return new Result(null, Journal.ShortTrouble(error.Message, remote), false); }
        return new Result(rows, "", false);
    }

    /// <summary>A JSON answer of rclone on the source's road; null when rclone failed or said no JSON.</summary>
    static async Task<JsonElement?> Ask(string verb, string key, string path, int seconds, CancellationToken cancel)
    {
        var (remote, env) = Sources.SteadyPath(key, path);
        var answer = await Rclone.Run([verb, "--json", remote], seconds, cancel, env);
        if (answer.Code != 0) return null;
        // Clone is needed because the document is disposed when the using ends, and the element
        // must outlive it.
        try { using var json = JsonDocument.Parse(answer.Output); return json.RootElement.Clone(); }
        catch { return null; }
    }

    /// <summary>
    /// Null when the property is absent, is not a number, or does not fit a long.
    /// </summary>
    static long? Number(JsonElement? from, string name) =>
        from is { } json && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var n) ? n : null;

    /// <summary>The drives of this machine at the root "", else the folder's entries.</summary>
    static Result ReadLocal(string path, RowPalette palette, CancellationToken cancel)
    {
        var rows = new List<FileRow>();
        // The empty path stands for the machine root, listed as folders without dates.
        if (path.Length == 0)
        {
            foreach (var drive in Drives())
                rows.Add(new FileRow { Name = drive, IsDir = true, Colour = palette.For(drive, true, null) });
            return new Result(rows, "", false);
        }
        try
        {
            foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                // Checked per entry; the rethrow below keeps cancellation from turning into a
                // trouble Result.
                cancel.ThrowIfCancellationRequested();
                bool dir = entry is DirectoryInfo;
                DateTime? when = entry.LastWriteTime;
                // Any entry that is not a DirectoryInfo is cast to FileInfo here.
                rows.Add(new FileRow { Name = entry.Name, IsDir = dir, Size = dir ? 0 : ((FileInfo)entry).Length,
                    Modified = when, Colour = palette.For(entry.Name, dir, when) });
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { return new Result(null, Journal.ShortTrouble(error.Message, path), false); }
        return new Result(rows, "", false);
    }

    /// <summary>Drive roots on Windows, real mount points elsewhere.</summary>
    public static List<string> Drives()
    {
        var drives = new List<string>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady) continue;
                // On Windows, "C:\" is listed as "C:".
                if (OperatingSystem.IsWindows()) { drives.Add(drive.Name.TrimEnd('\\')); continue; }
                // Pseudo file systems have no size and hold no files of the user.
                if (drive.TotalSize > 0 && drive.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network)
                    drives.Add(drive.Name);
            }
            catch { }
        }
        return drives;
    }

    /// <summary>
    /// Remote sizes come from rclone size --json, allowed up to an hour, read from its "bytes"
    /// field. Local sizes sum every file recursively, skipping inaccessible entries.
    /// AttributesToSkip 0 makes hidden and system files count. Any other failure gives null.
    /// </summary>
    public static async Task<long?> FolderSize(string key, string path, CancellationToken cancel) =>
        Sources.Get(key).IsRemote ? Number(await Ask("size", key, path, 3600, cancel), "bytes") : await Task.Run<long?>(() =>
        {
            try
            {
                return new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions
                    { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                    .Sum(file => { cancel.ThrowIfCancellationRequested(); return file.Length; });
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }, cancel);

    public static async Task<SpaceInfo?> Space(string key, string path, CancellationToken cancel)
    {
        if (Sources.Get(key).IsRemote)
        {
            var about = await Ask("about", key, path, ReadSeconds, cancel);
            // A missing free value becomes -1 and a missing total becomes 0.
            return about == null ? null : new SpaceInfo(Number(about, "free") ?? -1, Number(about, "total") ?? 0);
        }
        return await Task.Run(() =>
        {
            // The root "" spans several drives, so it has no single space to report.
            if (path.Length == 0) return null;
            try { var drive = new DriveInfo(path); return new SpaceInfo(drive.AvailableFreeSpace, drive.TotalSize); }
            catch { return (SpaceInfo?)null; }
        }, cancel);
    }
}
