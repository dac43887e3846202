using System.Collections.Concurrent;

namespace DalmeVia.Core;

/// <summary>Location availability is checked in the background; the UI never waits for SMB or SSH.</summary>
public static class Sources
{
    /// <summary>
    /// Route names returned by RouteName; the empty string means the home/LAN road through the
    /// source's plain Remote.
    /// </summary>
    public const string RouteMain = "SSH MAIN VPS";
    public const string RouteCf = "SSH MAIN VPS CF";
    public const string RouteVia = "SSH SECOND VPS";

    /// <summary>
    /// Rebuilt wholesale by Rebuild, so readers must go through All or Get rather than hold an old
    /// dictionary.
    /// </summary>
    private static Dictionary<string, Source> _all = Build();
    public static IReadOnlyDictionary<string, Source> All => _all;

    private static readonly string[] Machines = ["base", "laptop", "work", "home", "dad", "server", "second", "local"];

    public static readonly Section[] Sections =
    [
        new("setup", "SETUP", "первая настройка", ["profile", "rclone", "store", "kit", "data", "local"], "profile", "rclone"),
        new("keys", "SSH KEYS", "ключи машины", ["store", "kit", "profile", "rclone"], "store", "profile"),
        new("tunnel", "TUNNEL", "настройка связи", Machines, "base", "local"),
        new("transport", "REMOTE", "терминал и RDP", Machines, "base", "local"),
        new("mirror", "STORAGE", "снимки и R2",
            ["daily", "data", "backup", "releases", "share", "media", "vault", "server", "second", "local"], "daily", "data"),
        new("clouds", "CLOUDS", "облачные диски", ["base", "laptop", "work", "home", "dad", "local"], "local", "local"),
    ];

    /// <summary>Home-network reachability, per prefix. Probed in the background.</summary>
    public static Dictionary<string, bool> LanUp { get; } = [];

    /// <summary>Routes that failed recently, "source|route" -> time. A visible red is not enough: this is what keeps a
    /// machine that just dropped off the LAN from instantly being replaced by a 7-second tunnel retry.</summary>
    public static Dictionary<string, DateTime> RouteFail { get; } = [];

    /// <summary>Routes picked this session by measuring: the one that answered first.</summary>
    public static Dictionary<string, string> Picked { get; set; } = [];

    /// <summary>First successful ssh at at home per source, milliseconds. This is the direct leg only: a helper relay does
    /// not measure the remote's reachability from home (it is the same box, behind the same LAN).</summary>
    public static Dictionary<string, double> RoadMs { get; } = [];

    /// <summary>Keys that change the physical path. BatchMode, timeouts and ordinary login settings stay in ssh_config.</summary>
    private static readonly string[] RoadKeys = ["ssh", "host", "port", "user", "key_file", "known_hosts_file"];

    /// <summary>Start over, next task. A failure has to be re-checkable, or the panel stays the way the machine once was.</summary>
    public static void Rebuild()
    {
        // Clouds can be added or removed independently of core source definitions.
        var clouds = _all.Values.Where(s => s.Cloud).ToList();
        // Rebuild keeps only cloud sources; every other entry is recreated, so changes made to a
        // core Source object are lost here.
        _all = Build();
        foreach (var cloud in clouds) _all[cloud.Key] = cloud;
        // Clearing the same-machine cache lets a machine that once answered "no" be asked again
        // after the rebuild.
        lock (Asked) Asked.Clear();
    }

    /// <summary>
    /// Replaces every cloud source in one pass, so a drive that no longer loads disappears instead
    /// of lingering beside the new list.
    /// </summary>
    public static void SetClouds(IEnumerable<Source> clouds)
    {
        foreach (var key in _all.Values.Where(s => s.Cloud).Select(s => s.Key).ToList())
            _all.Remove(key);
        foreach (var cloud in clouds) _all[cloud.Key] = cloud;
    }

    /// <summary>
    /// Keys compare case-insensitively, so "Base" and "base" reach the same source.
    /// </summary>
    private static Dictionary<string, Source> Build()
    {
        var root = DataRoot.Path_;
        return new[]
        {
            new Source { Key = "local", Label = "LOCAL", Tip = "Диски этой машины." },
            new Source
            {
                Key = "base", Label = "BASE", Remote = "base:", RemoteDirect = "base-direct:", RemoteCf = "base-cf:",
                RemoteVia = "base-via:", Probe = "base", Root = "/",
                Tip = "Стационар BASE по ssh, ключом этой машины. Дома идём по домашней сети, издалека — через jump host SECOND VPS. Верхний уровень — диски машины.",
            },
            new Source
            {
                Key = "home", Label = "HOME", Remote = "home:", RemoteVia = "home-via:", Probe = "home", Root = "/",
                Tip = "HOME по SSH/SFTP: напрямую по LAN или через SECOND VPS.",
            },
            new Source
            {
                Key = "dad", Label = "DAD", Remote = "dad:", RemoteVia = "dad-via:", Probe = "dad", Root = "/",
                Tip = "DAD по SSH/SFTP: напрямую по LAN или через SECOND VPS. На целевой машине достаточно службы sshd.",
            },
            new Source
            {
                Key = "work", Label = "WORK", Remote = "work:", Probe = "work", Root = "/",
                Tip = "Рабочий компьютер по ssh, ключом этой машины. Панель ходит прямо по его адресу из targets.json и отвечает, когда этот адрес виден отсюда.",
            },
            new Source
            {
                Key = "laptop", Label = "LAPTOP", Remote = "laptop:", RemoteDirect = "laptop-direct:", RemoteCf = "laptop-cf:",
                RemoteVia = "laptop-via:", Probe = "laptop", Root = "/",
                Tip = "Лэптоп LAPTOP по SSH. Дома напрямую, издалека — через явно настроенный SSH TUN и VPS. Постоянный туннель работает без окна Sync Tools и выключается повторным нажатием SSH TUN. На ноутбуке должен работать sshd.",
            },
            new Source
            {
                Key = "server", Label = "MAIN VPS", Remote = "server:", RemoteCf = "server-cf:", Probe = "direct", Root = "/",
                Tip = "MAIN VPS по ssh, под учётной записью root. Панель показывает его файловую систему целиком: файлы туда и обратно возятся как между папками, без scp и без консоли. Маршрут прямой по имени, а если имя перестанет отвечать - тем же ssh поверх cloudflared.",
            },
            new Source
            {
                Key = "second", Label = "SECOND VPS", Remote = "second:", RemoteCf = "second-cf:", Probe = "second", Root = "/",
                Tip = "SECOND VPS по ssh. Из дома маршрут прямой, из сетей с фильтрацией его ssh рвут — тогда работает запасной поверх cloudflared. Отсюда файл уходит и на машины, и в R2.",
            },
            new Source { Key = "backup", Label = "R2 BACKUP", Remote = "r2:briterel-backup",
                Tip = "R2 bucket резервов: ночные снимки MAIN VPS в daily и PRIVATE BACKUP в Projects." },
            new Source { Key = "releases", Label = "R2 RELEASES", Remote = "r2:briterel-releases",
                Tip = "R2 bucket релизов: то, что отдаёт dl.briterel.example." },
            new Source { Key = "share", Label = "R2 SHARE", Remote = "r2:briterel-share",
                Tip = "Временные публичные ссылки и видео-хостинг share.briterel.example." },
            new Source { Key = "media", Label = "R2 MEDIA", Remote = "r2:briterel-media",
                Tip = "R2 bucket с видео и картинками — то, что показывают страницы и заметки." },
            new Source { Key = "vault", Label = "R2 VAULT", Remote = "r2:briterel-vault",
                Tip = "Общее хранилище заметок портала vault.briterel.example — то, что портал показывает без ключа v в адресе." },
            new Source { Key = "daily", Label = "СНИМКИ", Remote = "r2:briterel-backup/daily",
                Tip = "Ночные снимки MAIN VPS по датам — источник для зеркала." },
            new Source { Key = "data", Label = "ДАННЫЕ", Root = root, Tip = "Папка данных: снимки, библиотека репозиториев, ключи Tunnel\\SSH." },
            new Source { Key = "store", Label = "GOLDEN COPY", Root = Path.Combine(root, "Tunnel", "SSH"),
                Tip = "Golden copy ключей - Tunnel\\SSH. EXPORT KEYS в неё не пишет никогда." },
            new Source { Key = "kit", Label = "EXPORT KEYS", Root = Path.Combine(root, "Tunnel", "Export"),
                Tip = "Export Keys - ключи, собранные с живой машины: их предпочитает IMPORT KEYS." },
            new Source { Key = "profile", Label = "ПРОФИЛЬ", Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"),
                Tip = "Профиль пользователя — место, где ключи ищет ssh." },
            new Source { Key = "rclone", Label = "КЛЮЧИ R2", Root = Path.Combine(root, "config", "rclone"),
                Tip = "Ключи к R2 bucket в папке данных." },
        }.ToDictionary(s => s.Key, s => s, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An unknown section key falls back to the fourth section, the REMOTE one.
    /// </summary>
    public static Section SectionOf(string key) =>
        Sections.FirstOrDefault(s => s.Key == key) ?? Sections[3];

    /// <summary>The ring for a section. Clouds is not an enumeration: it is whatever loaded, so it is a query over the
    /// running sources rather than a fixed list that would go stale the moment drives change.</summary>
    public static string[] Of(Section section) => section.Key == "clouds"
        ? _all.Values.Where(s => s.Cloud).Select(s => s.Key).Concat(section.Sources).ToArray()
        : section.Sources;

    /// <summary>
    /// An unknown key yields the local source, never null, so callers treating a stale key still
    /// get a browsable place.
    /// </summary>
    public static Source Get(string key) => _all.TryGetValue(key, out var s) ? s : _all["local"];

    private static string Has(string remote) => Rclone.Configured(remote) ? remote : "";

    /// <summary>Which road THIS machine takes to reach a machine.</summary>
    public static string RouteName(string key)
    {
        var s = Get(key);
        if (s.Probe.Length == 0) return "";
        // A route that failed within the last 15 minutes is left out of measuring, so a machine
        // that just dropped off the LAN does not bounce straight back onto it.
        bool Fresh(string route)
        {
            return !RouteFail.TryGetValue(key + "|" + route, out var failed)
                || (DateTime.Now - failed).TotalMinutes > 15;
        }

        // A measured pick is used only when this source still offers that road; an unrecognised
        // pick yields null and falls through to the checks below.
        if (Picked.TryGetValue(key, out var pinned) && pinned.Length > 0)
        {
            // Trust the measured road only while it is still one this group offers.
            var route = pinned switch
            {
                "home" => "",
                "direct" => s.RemoteSsh.Length > 0 || s.RemoteDirect.Length > 0 ? RouteMain : "",
                "cf" => s.RemoteCf.Length > 0 ? RouteCf : "",
                "via" => s.RemoteVia.Length > 0 ? RouteVia : "",
                _ => null,
            };
            if (route != null) return route;
        }

        var ssh = Has(s.RemoteSsh);
        var direct = Has(s.RemoteDirect);
        var cf = Has(s.RemoteCf);
        var via = Has(s.RemoteVia);

        // An unprobed prefix counts as reachable, so a source is treated as at home until a probe
        // says otherwise.
        var home = !LanUp.TryGetValue(s.Probe, out var up) || up;
        if (home) return "";
        var cloud = !LanUp.TryGetValue("cloud", out var c) || c;
        // Unlike the others, the direct leg counts only once a probe has reported it up.
        var directUp = LanUp.TryGetValue("direct", out var l) && l;
        var secondUp = !LanUp.TryGetValue("second", out var second) || second;
        var hasLan = ssh.Length > 0 || direct.Length > 0;

        // Measured ssh first-banner is the most direct test of the client's current reachability. It prevents
        // stale LAN declarations from overriding retries that already succeeded.
        var roads = new List<(string Route, double? Ms)>();
        if (directUp && hasLan && Fresh(RouteMain))
            roads.Add((RouteMain, RoadMs.TryGetValue("direct", out var mc) ? mc : null));
        if (cloud && cf.Length > 0 && Fresh(RouteCf)) roads.Add((RouteCf, null));
        if (secondUp && via.Length > 0 && Fresh(RouteVia)) roads.Add((RouteVia, RoadMs.TryGetValue("second", out var sv) ? sv : null));
        // Order matters: the first road added stays chosen unless a timed road beats it, so the
        // LAN road wins ties over CF and the relay.
        var picked = Fastest(roads);
        if (picked != null && picked.Length > 0) return picked;

        // Nothing measurable is left, so fall back in the order relay, LAN, CF even for roads that
        // recently failed.
        if (via.Length > 0) return RouteVia;
        if (hasLan) return RouteMain;
        return cf.Length > 0 ? RouteCf : "";
    }

    /// <summary>The road that answered first. The first candidate stands until a timed road is clearly faster; an
    /// untimed road never displaces it.</summary>
    public static string Fastest(IReadOnlyList<(string Route, double? Ms)> roads)
    {
        var best = "";
        double? bestMs = null;
        foreach (var (route, ms) in roads)
        {
            // The first road is taken whatever its time, including none.
            if (best.Length == 0) { best = route; bestMs = ms; continue; }
            if (ms == null) continue;
            // A road must be faster by the larger of 5 ms or a tenth of the current time. Example:
            // against 80 ms a road needs under 72 ms; against 30 ms, under 25 ms.
            if (bestMs != null && ms >= bestMs - Math.Max(5, bestMs.Value / 10)) continue;
            best = route; bestMs = ms;
        }
        return best;
    }

    /// <summary>The full path on this side. Direct, Cloudflare, and through-jump routes can be different hosts of one group.</summary>
    public static string RemotePath(string key, string path)
    {
        var s = Get(key);
        if (!s.IsRemote) return path;

        var remote = RouteName(key) switch
        {
            RouteMain => Rclone.Configured(s.RemoteSsh) ? s.RemoteSsh : s.RemoteDirect,
            RouteCf => s.RemoteCf,
            RouteVia => s.RemoteVia,
            _ => s.Remote,
        };

        // Remotes ending in ':' are host roots and get an absolute path ("base:" + "C:/x" becomes
        // "base:/C:/x"); bucket remotes like "r2:briterel-backup" get a joined subpath.
        var rest = path.Replace('\\', '/');
        if (rest == "/") return remote + "/";
        if (remote.EndsWith(':'))
        {
            if (!rest.StartsWith('/')) rest = "/" + rest;
            return rest == "/" ? remote + "/" : remote + rest;
        }
        rest = rest.TrimStart('/');
        return rest.Length == 0 ? remote : $"{remote}/{rest}";
    }

    /// <summary>The rest of the road, written how the machine's own remote reads it. When the route goes through a
    /// different remote, returns the machine's remote path plus the RCLONE_CONFIG_* overrides that point it along
    /// that route.</summary>
    public static (string Remote, Dictionary<string, string> Env) SteadyPath(string key, string path)
    {
        var env = new Dictionary<string, string>();
        var remote = RemotePath(key, path);
        var s = Get(key);
        if (!s.IsRemote || s.Probe.Length == 0 || !s.Remote.EndsWith(':'))
            return (remote, env);
        // The prefix before the first colon names the remote actually used; when it is the
        // machine's own remote, no override is needed.
        var colon = remote.IndexOf(':');
        var on = colon > 0 ? remote[..colon] : "";
        var tail = s.Remote.TrimEnd(':');
        if (on.Length == 0 || string.Equals(on, tail, StringComparison.OrdinalIgnoreCase))
            return (remote, env);

        // Swap the jump host's reading for the machine's own — and only the parts that differ, so every OTHER key the
        // machine sets stays authoritative.
        var tr = Rclone.Transports();
        if (!tr.TryGetValue(tail, out var asOther) || !tr.TryGetValue(on, out var asExit)) return (remote, env);
        // Non-alphanumeric characters in the remote name become '_' to form the
        // environment-variable prefix, e.g. "base-via" gives RCLONE_CONFIG_BASE_VIA_.
        var prefix = "RCLONE_CONFIG_" + new string(tail.ToUpperInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray()) + "_";
        foreach (var k in RoadKeys)
        {
            var mine = asExit.GetValueOrDefault(k, "");
            // Only keys whose values differ are overridden; a key the exit route lacks is set to
            // empty, which clears the machine's own value.
            if (mine != asOther.GetValueOrDefault(k, "")) env[prefix + k.ToUpperInvariant()] = mine;
        }
        // The path keeps the machine's own remote name, so the listing reads the same whatever
        // road carries it.
        return (s.Remote + remote[(colon + 1)..], env);
    }

    /// <summary>True when [key] names the machine running this — the name is there, but the route isn't.</summary>
    public static bool IsThisMachine(string key)
    {
        var s = Get(key);
        // Only a source currently taking the home road can be this machine; a remote route means
        // the name is reached elsewhere.
        if (s.Probe.Length == 0 || RouteName(key).Length > 0) return false;
        if (!Rclone.Transports().TryGetValue(s.Remote.TrimEnd(':'), out var kv)) return false;
        if (!kv.TryGetValue("host", out var host) || host.Length == 0) return false;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;
        // A host name other than localhost or the machine name is not resolved; only literal IP
        // addresses are matched against local interfaces.
        return System.Net.IPAddress.TryParse(host, out var ip)
            && (System.Net.IPAddress.IsLoopback(ip) || OwnAddresses().Contains(ip));
    }

    private static HashSet<System.Net.IPAddress> OwnAddresses()
    {
        var set = new HashSet<System.Net.IPAddress>();
        // Interface enumeration can throw; an empty set then simply means no address matches.
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (var a in ni.GetIPProperties().UnicastAddresses)
                    set.Add(a.Address);
            }
        }
        catch { }
        return set;
    }

    /// <summary>Marks THIS installation with a random id stored beside it, so that a mount of this
    /// machine's disk answers with this machine's signature: reachable by another route is no longer
    /// local. Nothing is read from or written to the machine being browsed.</summary>
    private static (string Path, string Mark)? OwnMark()
    {
        try
        {
            var id = Path.Combine(Paths.State, "this-machine.id");
            var name = Environment.MachineName;
            if (File.Exists(id))
            {
                var existing = File.ReadAllText(id).Trim();
                // A valid mark is the machine name, '|', and a 32-character GUID, so its length is
                // the name length plus 33; anything else is rewritten.
                if (existing.Length == name.Length + 33 && existing.StartsWith(name + "|", StringComparison.OrdinalIgnoreCase))
                    return (id, existing);
            }
            // A new mark replaces a missing or malformed one, so a renamed machine gets a fresh
            // signature.
            var mark = $"{name}|{Guid.NewGuid():N}";
            File.WriteAllText(id, mark);
            return (id, mark);
        }
        catch { return null; }
    }

    /// <param name="Silent">Could not be compared (CIFS down, ssh timed out): keep what the current view says rather than flipping it on a guess.</param>
    public enum Same { Yes, No, Silent, Unasked }

    /// <summary>Both answers are remembered for a few minutes per mountpoint. Without this every listing re-asked: a
    /// CIFS mount takes ~20s to confirm "no", and while that answer is missing the view sits out on LAN:\ — which is
    /// not writable from home, so every paste follows with an access error.</summary>
    private static readonly Dictionary<string, (bool Yes, DateTime At)> Asked
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether [key] is the machine running this one, found by running this one.</summary>
    public static async Task<Same> SameMachine(string key, CancellationToken cancel)
    {
        if (Get(key).Probe.Length == 0) return Same.No;       // LOCAL IS LOCAL
        if (IsThisMachine(key)) return Same.Yes;

        if (OwnMark() is not { } known) return Same.Unasked;
        // The mark path must start with a drive letter and colon to be turned into the remote form
        // "/C:/...".
        if (known.Path.Length < 3 || !char.IsLetter(known.Path[0]) || known.Path[1] != ':') return Same.Unasked;
        var probe = RemotePath(key, "/" + known.Path[..2] + known.Path[2..].Replace('\\', '/'));

        // CIFS serves the remote's directory listing from the client side, so a read still answered after
        // the mounted machine turns up is this installation's own handwriting. A timeout or no route at
        // all is "I do not know", so it never counts as a mismatch either.
        var remote = probe[..probe.IndexOf(':')];
        lock (Asked)
            if (Asked.TryGetValue(remote, out var said) && (DateTime.Now - said.At).TotalMinutes < 5)
                return said.Yes ? Same.Yes : Same.No;

        var read = await Rclone.Run(["cat", probe], 30, cancel);
        // A readable file that holds a different mark belongs to another installation.
        if (read.Code == 0) return read.Output.Trim() == known.Mark ? Same.Yes : Same.No;
        // Exit 3 and 4 are rclone's directory and file not found: the mark is not there, so it is another machine.
        // Any other failure means the machine could not be asked just then.
        var verdict = read.Code is 3 or 4 ? Same.No : Same.Silent;
        // Silent is never cached, so a machine that could not be asked is asked again on the next
        // listing.
        if (verdict is Same.Yes or Same.No)
            lock (Asked)
                Asked[remote] = (verdict == Same.Yes, DateTime.Now);
        return verdict;
    }

    /// <summary>A remote path of the form `/C:/Music` seen as this machine's own drive path, or null when it isn't one.</summary>
    public static string? AsLocal(string path)
    {
        var p = path.Replace('\\', '/');
        // Only paths shaped like "/C:..." map to a drive; "/C:" gives "C:\" and "/C:/Music" gives
        // "C:\Music".
        if (p.Length < 3 || p[0] != '/' || !char.IsLetter(p[1]) || p[2] != ':') return null;
        var rest = p[3..].Trim('/');
        return rest.Length == 0 ? $"{p[1]}:\\" : $"{p[1]}:\\{rest.Replace('/', '\\')}";
    }

    /// <summary>The path on THIS machine. SFTP is remote even for its current mount index.</summary>
    public static string? LocalPath(string key, string path)
    {
        var s = Get(key);
        if (!s.IsRemote) return path.Length > 0 ? path : null;
        return IsThisMachine(key) ? AsLocal(path) : null;
    }

    public static string? Parent(string key, string path)
    {
        var s = Get(key);
        // The root and an empty path have no parent; null tells the caller to stop going up.
        if (path.Length == 0 || path == s.Root) return null;
        var t = path.TrimEnd('/', '\\');
        var cut = Math.Max(t.LastIndexOf('/'), t.LastIndexOf('\\'));
        var up = cut > 0 ? t[..cut] : s.Root;
        // A bare drive letter becomes "C:\" and a bare remote like "base:" becomes "base:/", so
        // the parent stays a listable root.
        if (up.Length == 2 && char.IsLetter(up[0]) && up[1] == ':') up += "\\";
        else if (up.EndsWith(':')) up += "/";
        return up;
    }

    public static string Child(string path, string name)
    {
        // At the top of a REMOTE, the entries shown are the remote's own roots; "C:" is a legal root REMOTELY (the host's C),
        // so it must not be rewrapped as this machine's drive here — that is how DATA became C:\C:.
        if (path.Length == 0 && name.Length == 2 && char.IsLetter(name[0]) && name[1] == ':') return name + "\\";
        return path.Length > 0 ? path.TrimEnd('/', '\\') + "/" + name : name;
    }

    public static List<(string Name, string Path)> Crumbs(string key, string path)
    {
        var s = Get(key);
        var crumbs = new List<(string, string)> { (s.Label, s.Root) };
        if (path.Length == 0 || path == s.Root) return crumbs;

        // Local sources under their root get crumbs relative to that root, so the first crumb is
        // the source label, not the drive.
        if (!s.IsRemote && s.Root.Length > 0 && path.StartsWith(s.Root, StringComparison.OrdinalIgnoreCase))
        {
            var at = s.Root;
            foreach (var part in path[s.Root.Length..].Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
            {
                at = at.TrimEnd('/', '\\') + "/" + part;
                crumbs.Add((part, at));
            }
            return crumbs;
        }

        var acc = path.StartsWith('/') || path.StartsWith('\\') ? "/" : "";
        foreach (var part in path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            acc = acc.Length > 0 && !acc.EndsWith('/') && !acc.EndsWith('\\') ? acc + "/" + part : acc + part;
            // A drive crumb gets a trailing slash, so clicking "C:" opens the drive root rather
            // than a relative path.
            var click = acc.Length == 2 && char.IsLetter(acc[0]) && acc[1] == ':' ? acc + "/" : acc;
            crumbs.Add((part, click));
        }
        return crumbs;
    }
}
