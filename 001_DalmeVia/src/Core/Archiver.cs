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

/// <summary>7-Zip and the formats it packs.</summary>
public static class Archiver
{
    public sealed record Kind(string Id, string Label, string Ext);

    public static readonly Kind[] Formats = [new("7z", "7Z", ".7z"), new("zip", "ZIP", ".zip")];
    public static readonly string[] Levels = ["0", "1", "5", "9"];
    public static readonly (string id, string label, string desc)[] SfxEnvs = [];
    public static readonly (string id, string label)[] SfxWrappers = [];
    public static string? Lz4 => null;
    public static string? Zstd => null;

    public static string BaseName(string path) => Path.GetFileNameWithoutExtension(path.TrimEnd('/', '\\'));
    public static string DisabledReason(string formatId, string encryption) => "";
    public static string DisplayName(string baseName, PackOptions o, int number) => o.Prefix + baseName + o.Suffix;
    public static string? SfxInstallPath(string env, string path, string baseName) => null;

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
