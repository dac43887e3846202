using System.Text.Json;

namespace DalmeVia.Core;

/// <summary>The row colours of every theme, from config\colors\themes.json beside the program.</summary>
public sealed class ColourThemes
{
    public sealed class Rule
    {
        /// <summary>hour, day, week, month, folders, system; any other kind colours the mask family Family.</summary>
        public string Kind { get; set; } = "";
        public string Colour { get; set; } = "";
        public string Family { get; set; } = "";
    }

    public sealed class ThemeSide
    {
        public string Plain { get; set; } = "";
        public List<Rule> Rules { get; set; } = [];
        /// <summary>The window's brushes by resource key (AppBg, TextMain, Log*, Dot*...), as #RRGGBB.</summary>
        public Dictionary<string, string> Window { get; set; } = [];
    }

    public Dictionary<string, ThemeSide> Themes { get; set; } = [];

    public static ColourThemes Load(string path) =>
        JsonSerializer.Deserialize<ColourThemes>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new ColourThemes();

    /// <summary>The rows of a theme; an unknown theme has none and shows every row plain.</summary>
    public ThemeSide Side(string theme) => Themes.GetValueOrDefault(theme) ?? new ThemeSide();
}
