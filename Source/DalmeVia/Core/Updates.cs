using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalmeVia.Core;

/// <summary>
/// Whether the installed tools are still current: what each installed copy
/// reports, against the newest release upstream.
/// <para>
/// Upstream numbers come from rclone's version.txt and from GitHub's
/// <c>releases/latest</c> redirect (which is a release, not a commit).
/// </para>
/// </summary>
public static class Updates
{
    /// <summary>
    /// One cache for all items, under Paths.State.
    /// </summary>
    private static string CacheFile => Path.Combine(Paths.State, "updates.json");

    /// <summary>Every item checked: its id and the name shown for it.</summary>
    public static readonly (string Id, string Asked)[] Known =
    [
        ("rclone",      "rclone"),
        ("cloudflared", "cloudflared"),
        ("terminal",    "Windows Terminal"),
        ("peazip",      "PeaZip"),
        ("edit",        "Microsoft Edit"),
        ("micro",       "micro"),
    ];

    // The Tools folder and GitHub repo of the items whose installed number
    // is read from a version.txt in that folder.
    private static readonly Dictionary<string, (string Name, string Repo)> Carried = new()
    {
        ["peazip"] = ("PeaZip", "peazip/PeaZip"),
        ["edit"]   = ("edit", "microsoft/edit"),
        ["micro"]  = ("micro", "micro-editor/micro"),
    };

    // An answer is good for hours, a failure for a quarter of an hour.
    // Short enough that the badge lights soon after one goes missing, long
    // enough that opening the tab repeatedly is not one request per item.
    private static readonly TimeSpan Fresh = TimeSpan.FromHours(6);
    /// <summary>
    /// Used instead of Fresh when the last fetch had any failed ask.
    /// </summary>
    private static readonly TimeSpan Retry = TimeSpan.FromMinutes(15);

    /// <summary>
    /// At least one dot is required: "v1.2.3" gives "1.2.3", while a bare "22" or "build 7" gives
    /// nothing.
    /// </summary>
    private static readonly Regex Digits = new(@"\d+(?:\.\d+)+", RegexOptions.Compiled);

    private sealed class Cache
    {
        public DateTime Checked { get; set; }
        /// <summary>
        /// False when any single ask returned no number.
        /// </summary>
        public bool Answered { get; set; }
        public Dictionary<string, string> Latest { get; set; } = new();
    }

    /// <summary>Forget the cached upstream numbers, so the next ask goes to the sources.</summary>
    public static void Invalidate()
    {
        try { File.Delete(CacheFile); } catch { }
    }

    /// <summary>
    /// The number inside some text, and nothing else: "Error: 6.22.19 is
    /// the latest" is still only its number, which is what a comparison
    /// across answers written in different words needs.
    /// </summary>
    public static string? Number(string? said)
    {
        // Null in gives null out, as does text with no dotted number.
        Match? found = said == null ? null : Digits.Match(said);
        return found is { Success: true } ? found.Value : null;
    }

    /// <summary>
    /// Every Known item's installed number, null where nothing of it is
    /// installed.
    /// </summary>
    public static Dictionary<string, string?> Installed() =>
        Known.ToDictionary(k => k.Id, k => Installed(k.Id));

    private static string? Installed(string id)
    {
        try
        {
            // Carried items are read only from version.txt. No executable is run for them.
            if (Carried.TryGetValue(id, out var carried))
            {
                string meta = Path.Combine(Paths.Script(Path.Combine("Tools", carried.Name)), "version.txt");
                return File.Exists(meta) ? Number(File.ReadAllText(meta)) : null;
            }

            switch (id)
            {
                case "rclone":
                    // The first line of "rclone version", such as "rclone v1.2.3", gives "1.2.3".
                    return Paths.Rclone is { } rclone ? Number(FirstLine(rclone, "version")) : null;
                case "cloudflared":
                {
                    string exe = Paths.Script(Path.Combine("Tunnel", "Bin", "cloudflared.exe"));
                    return File.Exists(exe) ? Number(FirstLine(exe, "--version")) : null;
                }
                case "terminal":
                {
                    string folder = Paths.Script(Path.Combine("Tools", "terminal"));

                    // The number written beside the portable build first,
                    // then the file version of its wt.exe.
                    string meta = Path.Combine(folder, ".version");
                    // A .version with no dotted number falls through to the exe's file version.
                    if (File.Exists(meta) && Number(File.ReadAllText(meta)) is { } pinned)
                        return pinned;

                    // Only the portable copy counts here, not the WindowsApps
                    // alias or a copy on PATH.
                    string exe = Path.Combine(folder, "wt.exe");
                    // FileVersion can be null, and Number then returns null, the same as not
                    // installed.
                    return File.Exists(exe)
                        ? Number(FileVersionInfo.GetVersionInfo(exe).FileVersion)
                        : null;
                }
                default: return null;
            }
        }
        catch { return null; }
    }

    // The first line a tool prints. Some version flags print more after it
    // and some wait; that line is still the only thing that counts, and this
    // must never hang.
    private static string FirstLine(string exe, string argument)
    {
        try
        {
            var start = new ProcessStartInfo(exe, argument)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(start);
            if (p == null) return "";

            // Both pipes are read before waiting. Otherwise a child that fills stdout or stderr
            // blocks and WaitForExit only ends at the timeout.
            Task<string> read = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync(); // drained, so nothing waits on a full buffer
            // After six seconds the tool is killed and "" is returned, which Number turns into
            // null.
            if (!p.WaitForExit(6000))
            {
                try { p.Kill(); } catch { }
                return "";
            }
            // The read has completed because the process exited. Trim drops the "\r" of a CRLF
            // line.
            return read.Result.Split('\n').FirstOrDefault()?.Trim() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Upstream's own newest number, for each item. Missing from the result
    /// means there is no answer at all: offline, forge down, no number in
    /// what came back. Answers are cached for six hours, or a quarter of an
    /// hour when some ask failed.
    /// </summary>
    /// <remarks>
    /// Every request goes out at once.
    /// </remarks>
    public static async Task<Dictionary<string, string>> LatestAsync(bool force = false)
    {
        Cache? cache = null;
        try { if (File.Exists(CacheFile)) cache = JsonSerializer.Deserialize<Cache>(File.ReadAllText(CacheFile)); }
        catch { }

        // The cache is used only when it covers every Known id, so an item added to Known forces a
        // fetch.
        if (!force && cache != null && Known.All(k => cache.Latest.ContainsKey(k.Id))
            && DateTime.Now - cache.Checked <= (cache.Answered ? Fresh : Retry))
            return cache.Latest;

        // Checked is stamped before the asks, so the age counts from the start of the fetch.
        var fresh = new Cache { Checked = DateTime.Now, Answered = true };
        // Redirects are not followed because the release number is read from the Location header
        // of releases/latest.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            // Eight seconds per request. Since all requests run at once, the whole fetch takes
            // about that long at most.
            Timeout = TimeSpan.FromSeconds(8),
        };
        // GitHub rejects API-style requests that carry no User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalmeVia");

        // A failed ask marks the whole answer for an earlier retry.
        foreach (var (id, said) in await Task.WhenAll(Known.Select(async k => (k.Id, await AskAsync(client, k.Id)))))
            if (said != null) fresh.Latest[id] = said;
            else fresh.Answered = false;

        // Keep whatever could not be reached this time around.
        if (cache != null) foreach (var (id, number) in cache.Latest) fresh.Latest.TryAdd(id, number);

        // A failed write is ignored. The next call then finds the older cache or none and fetches
        // again.
        try { File.WriteAllText(CacheFile, JsonSerializer.Serialize(fresh, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
        // This can hold numbers carried over from the old cache. Answered is then false, so they
        // are asked for again after fifteen minutes.
        return fresh.Latest;
    }

    private static async Task<string?> AskAsync(HttpClient client, string id)
    {
        try
        {
            if (id == "rclone")
            {
                using HttpResponseMessage answer = await client.GetAsync("https://downloads.rclone.org/version.txt");
                return answer.IsSuccessStatusCode ? Number(await answer.Content.ReadAsStringAsync()) : null;
            }

            // Any id that is neither Carried nor cloudflared falls to microsoft/terminal. Among
            // Known, only "terminal" reaches this.
            string repo = Carried.TryGetValue(id, out var carried) ? carried.Repo
                        : id == "cloudflared" ? "cloudflare/cloudflared"
                        : "microsoft/terminal";

            // The redirect's own number, not the page it points at.
            using HttpResponseMessage go = await client.GetAsync(
                "https://github.com/" + repo + "/releases/latest");
            // A response without Location, such as a repo with no releases, gives "" and so null.
            string to = go.Headers.Location?.ToString() ?? "";
            int at = to.LastIndexOf("/tag/", StringComparison.Ordinal);
            // +5 skips "/tag/": ".../tag/v1.2.3" gives "1.2.3".
            return at >= 0 ? Number(to[(at + 5)..]) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Whether the upstream number is a newer release than what is installed.
    /// A number that does not parse as a version is simply compared as text,
    /// not an error: the tab must not go red over that.
    /// </summary>
    public static bool IsNewer(string latest, string installed)
    {
        // Version.TryParse accepts two to four parts, so "1.2.3.4.5" fails. Then any difference in
        // the text counts as newer.
        if (!Version.TryParse(latest, out Version? asking)
            || !Version.TryParse(installed, out Version? holding))
            return latest != installed;
        // Parts compare as numbers, so 1.10 is newer than 1.9.
        return asking > holding;
    }
}

/// <summary>One item's report: the number installed and the number upstream,
/// null when there is none to give.</summary>
public sealed record UpdateItem(string Id, string Name, string? Installed, string? Latest)
{
    /// <summary>Null when there is no upstream number; true when nothing is
    /// installed or upstream is newer.</summary>
    public bool? Newer => Latest == null ? null : Installed == null || Updates.IsNewer(Latest, Installed);
}
