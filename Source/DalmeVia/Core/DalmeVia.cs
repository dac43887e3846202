/*
 * Checks that a copy or mirror job's source and destination do not overlap, and locates the
 * application's folders and tools. PathGuard turns local paths into real paths with RealPath,
 * which on Windows resolves the nearest existing folder through a file handle so that junctions
 * and symlinks count. Inside and Same compare those real paths, and Problem and RemoteProblem
 * return the first overlap message or null. Remote name:path addresses are compared as
 * slash-separated strings only when both name the same storage. Paths finds the application root
 * by walking up from the exe folder, and Config, Logs and State create their folders on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace DalmeVia.Core;

public static class PathGuard
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share,
        nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle handle, System.Text.StringBuilder path, uint length, uint flags);

    private const uint FILE_READ_ATTRIBUTES = 0x80;
    private const uint SHARE_ALL = 7;
    private const uint OPEN_EXISTING = 3;
    /// <summary>
    /// Backup semantics lets CreateFileW open a directory, which RealPath needs because it mostly
    /// passes folders.
    /// </summary>
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

    // Истинный адрес папки с разыменованием ссылок внутри пути:
    // GetFinalPathNameByHandleW раскрывает junction и symlink.
    public static string RealPath(string path)
    {
        // A drive root such as C:\ trims to C:, and the next line puts the backslash back, since
        // bare C: means the current directory on that drive.
        string full = Path.GetFullPath(path).TrimEnd('\\', '/');
        if (full.Length == 2 && full[1] == ':') full += '\\';
        // On other systems links are not resolved, and the normalized full path is returned as is.
        if (!OperatingSystem.IsWindows()) return full;

        // Раскрывается ближайший существующий каталог, а несуществующий хвост
        // пути дописывается за ним.
        var tail = new Stack<string>();
        string existing = full;
        // Walks up to the nearest existing ancestor. For C:\A\new\sub where only C:\A exists,
        // "sub" and then "new" are pushed and existing becomes C:\A.
        while (!Directory.Exists(existing) && !File.Exists(existing))
        {
            var parent = Path.GetDirectoryName(existing);
            // Only the drive or share root has no parent, so a path on a missing drive comes back
            // unresolved.
            if (parent == null) return full;
            tail.Push(Path.GetFileName(existing));
            existing = parent;
        }

        // Сбой раскрытия не должен обрывать всю проверку с ошибкой -
        // берём исходный путь и идём обычной дорогой.
        string resolved = Resolve(existing) ?? existing;
        // A Stack enumerates the last pushed item first, so the example rebuilds
        // C:\A-resolved\new\sub in the right order.
        foreach (var name in tail) resolved = Path.Combine(resolved, name);
        resolved = resolved.TrimEnd('\\', '/');
        return resolved.Length == 2 && resolved[1] == ':' ? resolved + '\\' : resolved;
    }

    private static string? Resolve(string existing)
    {
        try
        {
            // Attribute-only access with full sharing is enough to query the final path and does
            // not get in the way of other openers.
            using var handle = CreateFileW(existing, FILE_READ_ATTRIBUTES, SHARE_ALL, nint.Zero,
                OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, nint.Zero);
            if (handle.IsInvalid) return null;

            var buffer = new System.Text.StringBuilder(1024);
            uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            if (length == 0) return null;

            // When the buffer is too small, the call returns the size it needs, so it is retried
            // once with a buffer of that size.
            if (length > buffer.Capacity)
            {
                buffer = new System.Text.StringBuilder((int)length + 1);
                length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
                if (length == 0) return null;
            }

            string r = buffer.ToString();
            // Strips the extended-length prefix. \\?\UNC\server\share loses its 8-character prefix
            // and gets \\ back, and \\?\C:\x becomes C:\x.
            if (r.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + r.Substring(8);
            if (r.StartsWith(@"\\?\", StringComparison.Ordinal)) return r.Substring(4);
            return r;
        }
        catch
        {
            // Any failure, including the Win32 call being unavailable, yields null so that
            // RealPath falls back to the unresolved folder.
            return null;
        }
    }

    // Разбор удалённого адреса вида имя:путь на имя хранилища и путь
    // с прямыми слешами без крайних разделителей.
    private static (string Entry, string Path) Address(string address)
    {
        // The name must be non-empty and ends at the first colon. "remote:Music\Rock\" gives
        // ("remote", "Music/Rock"), and text with no colon or a leading colon gives two empty
        // strings.
        int at = address.IndexOf(':');
        return at > 0
            ? (address[..at], address[(at + 1)..].Replace('\\', '/').Trim('/'))
            : ("", "");
    }

    private static string Join(string path, string name)
    {
        string n = name.Replace('\\', '/').Trim('/');
        // An empty path stands for the storage root, so joining it with "Cat" gives "Cat", not
        // "/Cat".
        return path.Length == 0 ? n : path + "/" + n;
    }

    // Лежит ли child в parent или совпадает с ним.
    public static bool Inside(string child, string parent)
    {
        // The trailing separator stops false prefix matches. C:\Music2\ does not start with
        // C:\Music\, while equal paths still match.
        string c = RealPath(child).TrimEnd('\\') + Path.DirectorySeparatorChar;
        string p = RealPath(parent).TrimEnd('\\') + Path.DirectorySeparatorChar;
        return c.StartsWith(p, StringComparison.OrdinalIgnoreCase);
    }

    // Совпадение без учёта регистра: F:\Music и f:\music — одна папка.
    public static bool Same(string a, string b) =>
        string.Equals(RealPath(a).TrimEnd('\\'), RealPath(b).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    // Слева что отдали, справа где пришло. Проверяется каждая папка
    // назначения из зеркальной области, не только корень.
    public static string? Problem(string from, string to,
        IEnumerable<(string Cat, bool Mirror)> scope, bool mirror)
    {
        if (Same(from, to)) return "источник и приёмник совпадают";
        var scoped = scope.ToList();
        // With an empty scope the two roots are compared. Otherwise only mirror-flagged categories
        // are checked, each joined under both roots. If a scope has no mirror entries, only the
        // equality check above applies.
        var pairs = scoped.Count == 0
            ? new List<(string, string)> { (from, to) }
            : scoped.Where(s => s.Mirror)
                .Select(s => (Path.Combine(from, s.Cat), Path.Combine(to, s.Cat))).ToList();
        foreach (var (f, t) in pairs)
        {
            // A destination inside its source is always rejected. A source inside its destination
            // matters only when mirror is true.
            if (Inside(t, f)) return Lang.F("приёмник внутри источника: {0} лежит в {1}", RealPath(t), RealPath(f));
            if (mirror && Inside(f, t))
                return Lang.F("источник внутри приёмника: зеркало удалило бы {0} как лишнее", RealPath(f));
        }
        return null;
    }

    // То же про два удалённых адреса. Разные хранилища друг друга не пересекают.
    public static string? RemoteProblem(string from, string to,
        IEnumerable<(string Cat, bool Mirror)> scope, bool mirror)
    {
        var (fe, fromPath) = Address(from);
        var (te, toPath) = Address(to);
        // A missing storage name or two different storages means no overlap is possible, so no
        // check is done.
        if (fe.Length == 0 || !string.Equals(fe, te, StringComparison.OrdinalIgnoreCase)) return null;
        if (string.Equals(fromPath, toPath, StringComparison.OrdinalIgnoreCase))
            return "источник и приёмник совпадают";
        var scoped = scope.ToList();
        var pairs = scoped.Count == 0
            ? new List<(string, string)> { (fromPath, toPath) }
            : scoped.Where(s => s.Mirror)
                .Select(s => (Join(fromPath, s.Cat), Join(toPath, s.Cat))).ToList();
        foreach (var (f, t) in pairs)
        {
            if (Within(t, f)) return Lang.F("приёмник внутри источника: {0} лежит в {1}", te + ":" + t, fe + ":" + f);
            if (mirror && Within(f, t))
                return Lang.F("источник внутри приёмника: зеркало удалило бы {0} как лишнее", fe + ":" + f);
        }
        return null;
    }

    /// <summary>
    /// An empty parent is the storage root and contains everything. Adding "/" keeps Music2 from
    /// matching Music.
    /// </summary>
    private static bool Within(string child, string parent) =>
        parent.Length == 0 || string.Equals(child, parent, StringComparison.OrdinalIgnoreCase) ||
        child.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);
}

// Папки приложения.
public static class Paths
{
    /// <summary>
    /// The trailing separator is trimmed so that GetDirectoryName and GetFileName in Released refer
    /// to the exe folder itself.
    /// </summary>
    public static string App { get; } = AppContext.BaseDirectory.TrimEnd('\\', '/');
    /// <summary>
    /// Static initializers run in textual order, so App is set before FindRoot uses it, and Root is
    /// set before Released reads it.
    /// </summary>
    public static string Root { get; } = FindRoot();

    // Релизная раскладка: exe лежит в папке App прямо в корне.
    public static bool Released { get; } = string.Equals(Path.GetDirectoryName(App), Root, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Path.GetFileName(App), "App", StringComparison.OrdinalIgnoreCase);

    private static string FindRoot()
    {
        // The first folder, starting with App itself, that holds Engine\DataRoot.ps1 becomes the
        // root. Without one, App is used.
        for (var dir = new DirectoryInfo(App); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "Engine", "DataRoot.ps1")))
                return dir.FullName;
        }
        return App;
    }

    // Папки создаются при обращении.
    public static string Config { get { var p = Path.Combine(Released ? Root : App, "config"); Directory.CreateDirectory(p); return p; } }
    /// <summary>
    /// This always points under Root\config, regardless of Released, and does not create the
    /// folder.
    /// </summary>
    public static string ProfileFile => Path.Combine(Root, "config", "profile.json");
    public static string Logs { get { var p = Path.Combine(Released ? Root : App, "logs"); Directory.CreateDirectory(p); return p; } }
    public static string State { get { var p = Path.Combine(Root, "._runtime"); Directory.CreateDirectory(p); return p; } }

    // Таблицы лежат в config\ рядом с exe.
    public static string Data(string name) => Path.Combine(App, "config", name);
    public static string Script(string relative) => Path.Combine(Root, relative);

    // Exe рантайма. В release он в App\BriterelPs.exe, иначе берётся
    // из папок сборки исходников.
    public static string? Ps
    {
        get
        {
            string[] candidates =
            {
                Path.Combine(App, "BriterelPs.exe"),
                Path.Combine(Root, "App", "BriterelPs.exe"),
                Path.Combine(Root, "Source", "Ps", "bin", "Debug", "net10.0", "BriterelPs.exe"),
                Path.Combine(Root, "Source", "Ps", "bin", "Release", "net10.0", "BriterelPs.exe")
            };
            // The candidates are tried in the order listed, and the first existing file wins. Null
            // means none was found.
            foreach (var candidate in candidates)
                if (File.Exists(candidate)) return candidate;
            return null;
        }
    }

    public static string? Rclone
    {
        // Null when rclone.exe is not present.
        get { var p = Path.Combine(Root, "Tools", "rclone", "rclone.exe"); return File.Exists(p) ? p : null; }
    }

    // Версия из version.json.
    public static string Version
    {
        get
        {
            try
            {
                // A missing file, bad JSON, a missing property or a non-string value all end as an
                // empty string.
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "config", "version.json")));
                return doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            }
            catch { return ""; }
        }
    }
}
