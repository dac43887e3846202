using System.Text.Json;

namespace DalmeVia.Core;

/// <summary>
/// The window's own settings, kept in config\settings.json beside the program. What differs between
/// machines lives in the data folder, not here.
/// </summary>
public sealed class Settings
{
    static Settings? _current;
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The one set of settings of this run, read at first use.</summary>
    public static Settings Current { get => _current ??= Load(); set => _current = value; }

    public static string File_ => Path.Combine(Paths.Config, "settings.json");

    /// <summary>The data folder; empty until one is chosen.</summary>
    public string DataFolder { get; set; } = "";
    public string Language { get; set; } = "ru";
    /// <summary>The theme: vault, dark, code or light.</summary>
    public string Look { get; set; } = "vault";
    /// <summary>The pinned section the window opens on.</summary>
    public string Section { get; set; } = "";
    /// <summary>Parallel transfers handed to rclone.</summary>
    public int Streams { get; set; } = 4;
    /// <summary>The F4 editor: edit, micro, notepad or own.</summary>
    public string Editor { get; set; } = "edit";
    public string EditorPath { get; set; } = "";
    public bool HideHints { get; set; }
    public string ClientName { get; set; } = "";
    public string ArchiveRoot { get; set; } = "";
    public double[]? SearchBounds { get; set; }
    public List<MaskSet> MaskSets { get; set; } = [];
    /// <summary>Default route per machine: home, direct, cf or via.</summary>
    public Dictionary<string, string> Routes { get; set; } = [];
    public PackOptions Pack { get; set; } = new();
    public UnpackOptions Unpack { get; set; } = new();

    public static Settings Load()
    {
        try
        {
            if (File.Exists(File_))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(File_)) ?? new Settings();
        }
        catch { /* unreadable settings: start from the defaults */ }
        return new Settings();
    }

    public void Save()
    {
        try { File.WriteAllText(File_, JsonSerializer.Serialize(this, Json)); }
        catch (Exception error) { Journal.Add(Lang.F("[окно] настройки не сохранились: {0}", error.Message)); }
    }
}

/// <summary>A saved set of masks for marking rows.</summary>
public sealed class MaskSet
{
    public string Name { get; set; } = "";
    public string Masks { get; set; } = "";
    public AgeLimit Age { get; set; } = AgeLimit.Off;
}

/// <summary>The data folder this machine works with, as chosen in the settings.</summary>
public static class DataRoot
{
    public static string Path_ => Settings.Current.DataFolder;
    public static bool Chosen => Path_.Length > 0 && Directory.Exists(Path_);
    public static string File_(string relative) => Path.Combine(Path_, relative);
}
