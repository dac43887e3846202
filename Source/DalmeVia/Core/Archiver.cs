using System.Text.RegularExpressions;

namespace DalmeVia.Core;

/// <summary>What PackDialog chose; kept in the settings between runs.</summary>
public sealed class PackOptions
{
    public List<string> Formats { get; set; } = ["7z"];
    public string Level { get; set; } = "5";
    /// <summary>none, password or names.</summary>
    public string Encryption { get; set; } = "none";
    /// <summary>each or one.</summary>
    public string Scope { get; set; } = "each";
    /// <summary>flat or per_folder.</summary>
    public string Layout { get; set; } = "flat";
    public string SfxEnv { get; set; } = "";
    public List<string> SfxWrappers { get; set; } = [];
    public bool Underscore { get; set; }
    public bool Verify { get; set; } = true;
    public bool DeleteSource { get; set; }
    public string Password { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string SfxPath { get; set; } = "";
}

/// <summary>What UnpackDialog chose; kept in the settings between runs.</summary>
public sealed class UnpackOptions
{
    /// <summary>other or here.</summary>
    public string Target { get; set; } = "other";
    /// <summary>smart, folder or flat.</summary>
    public string Mode { get; set; } = "smart";
    /// <summary>rename, overwrite or skip.</summary>
    public string Overwrite { get; set; } = "rename";
    public string Password { get; set; } = "";
    public bool DeleteArchives { get; set; }
}

/// <summary>7-Zip and the formats it packs; zstd and lz4 squeeze a tar that 7-Zip makes.</summary>
public static class Archiver
{
    public sealed record Kind(string Id, string Label, string Ext);

    /// <summary>7z, zip and a self-extracting 7z always; ZSTD and LZ4 only where their tool is found.</summary>
    public static readonly Kind[] Formats = new Kind[]
        { new("7z", "7Z", ".7z"), new("zip", "ZIP", ".zip"), new("sfx", "SFX", ".exe"), new("zstd", "ZSTD", ".tar.zst"), new("lz4", "LZ4", ".tar.lz4") }
        .Where(k => k.Id switch { "zstd" => Zstd != null, "lz4" => Lz4 != null, _ => true }).ToArray();
    public static readonly string[] Levels = ["0", "1", "3", "5", "7", "9"];
    /// <summary>Where an SFX offers to unpack: a variable of the machine it runs on, before the path.</summary>
    public static readonly (string id, string label, string desc)[] SfxEnvs =
    [
        ("", "КАК ЕСТЬ", ""),
        ("%USERPROFILE%\\Desktop", "РАБОЧИЙ СТОЛ", "На рабочий стол того, кто запустит архив."),
        ("%USERPROFILE%", "ПАПКА ПОЛЬЗОВАТЕЛЯ", "В папку пользователя, кто запустит архив."),
        ("%TEMP%", "TEMP", "Во временную папку запустившего."),
    ];
    /// <summary>Formats that carry a ready SFX unsqueezed.</summary>
    public static readonly (string id, string label)[] SfxWrappers = [("zip", "ZIP"), ("7z", "7Z"), ("zstd", "ZSTD")];

    public static string? SevenZip => Find([Path.Combine("Tools", "PeaZip", "res", "bin", "7z", "7z.exe"), Path.Combine("Tools", "7-Zip", "7z.exe")], ["7z.exe"]);
    public static string? Lz4 => Find([Path.Combine("Tools", "PeaZip", "res", "bin", "lz4", "lz4.exe")], ["lz4.exe"]);
    public static string? Zstd => Find([Path.Combine("Tools", "PeaZip", "res", "bin", "zstd", "zstd.exe")], ["zstd.exe"]);

    /// <summary>The archive's name from its source: a file loses its extension, a folder keeps its whole name.</summary>
    public static string BaseName(string path) => Directory.Exists(path)
        ? Path.GetFileName(path.TrimEnd('/', '\\')) : Path.GetFileNameWithoutExtension(path.TrimEnd('/', '\\'));

    /// <summary>Why the format cannot be chosen with this encryption; empty when it can.</summary>
    public static string DisabledReason(string formatId, string encryption) =>
        encryption == "none" || formatId is "7z" or "sfx" ? "" : "Шифрование с паролем есть только у 7Z и SFX.";

    /// <summary>Prefix, name, suffix; an N standing alone (not after a capital, not before a letter)
    /// becomes the number; with Underscore spaces become _.</summary>
    public static string DisplayName(string baseName, PackOptions o, int number)
    {
        string Numbered(string part) => Regex.Replace(part, @"(?<!\p{Lu})N(?![\p{L}\d])", number.ToString());
        var name = Numbered(o.Prefix) + baseName + Numbered(o.Suffix);
        return o.Underscore ? name.Replace(' ', '_') : name;
    }

    /// <summary>The folder an SFX offers: the variable, then the path with {name}; null when neither is set.</summary>
    public static string? SfxInstallPath(string env, string path, string baseName)
    {
        var rest = path.Replace("{name}", baseName).Trim().TrimStart('\\', '/');
        if (env.Length == 0) return rest.Length > 0 ? path.Replace("{name}", baseName).Trim() : null;
        return env + "\\" + (rest.Length > 0 ? rest : baseName);
    }

    /// <summary>1 for a single archive or the first volume, 2 for a later volume, 0 for no archive.</summary>
    public static int Volume(string name)
    {
        var n = name.ToLowerInvariant();
        if (Regex.Match(n, @"\.(?:part(\d+)\.rar|(\d{3}))$") is { Success: true } v) return int.Parse(v.Groups[1].Value + v.Groups[2].Value) == 1 ? 1 : 2;
        if (Regex.IsMatch(n, @"\.z\d\d$")) return 2;
        return Regex.IsMatch(n, @"\.(7z|zip|rar|tar|gz|tgz|bz2|xz|cab|iso|wim|exe)$") ? 1 : 0;
    }

    /// <summary>The archive's name without volume number and archive extensions.</summary>
    public static string Stem(string name) =>
        Regex.Replace(name, @"(\.part\d+\.rar|\.\d{3}|\.(7z|zip|rar|tar|gz|tgz|bz2|xz|cab|iso|wim|exe))+$", "", RegexOptions.IgnoreCase);

    /// <summary>Where an archive unpacks: flat into the target; smart into the target when the archive
    /// holds one top entry not there yet; else a folder named after the archive ("name (2)" on rename).</summary>
    public static string UnpackInto(string mode, string target, string stem, IReadOnlyCollection<string> tops, bool rename)
    {
        if (mode == "flat" || mode == "smart" && tops.Count == 1 && !Path.Exists(Path.Combine(target, tops.First()))) return target;
        var folder = Path.Combine(target, stem);
        for (int n = 2; rename && Path.Exists(folder); n++) folder = Path.Combine(target, $"{stem} ({n})");
        return folder;
    }

    /// <summary>The archive with all its volumes in its folder: x.7z.001…, x.part1.rar…, x.zip with x.z01….</summary>
    public static List<string> Volumes(string archive)
    {
        var name = Path.GetFileName(archive);
        var pattern = Regex.IsMatch(name, @"\.\d{3}$") ? Regex.Escape(name[..^3]) + @"\d{3}"
            : Regex.Match(name, @"^(.*)\.part\d+\.rar$", RegexOptions.IgnoreCase) is { Success: true } rar ? Regex.Escape(rar.Groups[1].Value) + @"\.part\d+\.rar"
            : name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? Regex.Escape(name[..^4]) + @"\.(zip|z\d\d)" : Regex.Escape(name);
        return Directory.EnumerateFiles(Path.GetDirectoryName(archive)!)
            .Where(file => Regex.IsMatch(Path.GetFileName(file), "^" + pattern + "$", RegexOptions.IgnoreCase)).ToList();
    }

    /// <summary>A tool under the program root, or one on PATH; null when neither is there.</summary>
    public static string? Find(string[] relativePaths, string[] exeNames)
    {
        foreach (var relative in relativePaths)
            if (File.Exists(Paths.Script(relative))) return Paths.Script(relative);
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var exe in exeNames)
                if (File.Exists(Path.Combine(dir, exe))) return Path.Combine(dir, exe);
        return null;
    }
}
