/*
 * Builds row brushes from a named theme in colors/themes.json and the mask families in
 * mask-groups.json. Load turns each usable theme rule into an ordered Rule with a brush and, for
 * mask rules, compiled patterns. For checks the rules in that order against a row's name, folder
 * flag and modification time.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Media;

namespace DalmeVia.Core;

/// <summary>
/// Row colours from a theme: rules by modification age, folders and named mask
/// families, checked in order; the first matching rule wins, otherwise the plain colour.
/// </summary>
public sealed class RowPalette
{
    /// <summary>
    /// Case-insensitive lookup; returns null for an id that no mask rule referenced.
    /// </summary>
    public Avalonia.Media.IBrush? FamilyColour(string id)
        => _families.GetValueOrDefault(id);

    enum Kind { Hour, Day, Week, Month, Dir, Mask }
    sealed record Rule(Kind Kind, Avalonia.Media.IBrush Colour, System.Text.RegularExpressions.Regex[] Masks);
    readonly List<Rule> _rules = [];
    /// <summary>
    /// Colour per mask family id.
    /// </summary>
    readonly Dictionary<string, Avalonia.Media.IBrush> _families
        = new(StringComparer.OrdinalIgnoreCase);
    public Avalonia.Media.IBrush Plain { get; private set; }
        = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#c9d6de"));

    static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    sealed class Group { public List<string> Masks { get; set; } = []; }
    sealed class Family
    {
        public string Id { get; set; } = "";
        public List<Group> Groups { get; set; } = [];
    }
    sealed class Families_ { public List<Family> Families { get; set; } = []; }

    /// <summary>
    /// Reads the theme's side from colors/themes.json and the mask families from
    /// mask-groups.json.
    /// </summary>
    public static RowPalette Load(string theme)
    {
        var p = new RowPalette();
        try
        {
            var side = ColourThemes.Load(Paths.Data(Path.Combine("colors", "themes.json"))).Side(theme);
            var families = new List<Family>();
            string fam = Paths.Data("mask-groups.json");
            if (File.Exists(fam))
                families = JsonSerializer.Deserialize<Families_>(File.ReadAllText(fam), Json)?.Families ?? families;
            if (Avalonia.Media.Color.TryParse(side.Plain, out var fc)) p.Plain = new Avalonia.Media.SolidColorBrush(fc);
            foreach (var rule in side.Rules)
                if (Avalonia.Media.Color.TryParse(rule.Colour, out var c))
                {
                    // "system" rules are dropped. Any kind name not listed is treated as a mask
                    // rule that names its family in rule.Family.
                    Kind? k = rule.Kind.ToLowerInvariant() switch {
                        "hour" => Kind.Hour, "day" => Kind.Day, "week" => Kind.Week,
                        "month" => Kind.Month, "folders" => Kind.Dir, "system" => null,
                        _ => Kind.Mask };
                    if (k is not { } kind) continue;
                    var masks = Array.Empty<Regex>();
                    if (kind == Kind.Mask)
                    {
                        // A mask rule whose family is not in mask-groups.json is skipped entirely.
                        // Rules with an unparseable colour are skipped as well.
                        Family? f = families.FirstOrDefault(f => string.Equals(f.Id, rule.Family, StringComparison.OrdinalIgnoreCase));
                        if (f is null) continue;
                        masks = Mask.Compile(f.Groups.SelectMany(g => g.Masks));
                        // TryAdd keeps the first rule's colour when two rules name the same
                        // family.
                        p._families.TryAdd(f.Id, new Avalonia.Media.SolidColorBrush(c));
                    }
                    p._rules.Add(new Rule(kind, new Avalonia.Media.SolidColorBrush(c), masks));
                }
        }
        catch { /* colours unreadable: plain rows, nothing else lost */ }
        return p;
    }

    /// <summary>
    /// Modification times in 1990 or earlier count as unknown and match no age rule. A
    /// zero-or-positive check excludes future times.
    /// </summary>
    public Avalonia.Media.IBrush For(string name, bool isDir, DateTime? modified)
    {
        DateTime now = DateTime.Now;
        foreach (var rule in _rules)
            switch (rule.Kind)
            {
                // Hour compares exact elapsed time. The other age rules compare calendar dates, so
                // a file saved at 23:50 yesterday matches Day (1 day) at 00:10 today, and it also
                // matches Hour (20 minutes).
                case Kind.Hour when modified is { Year: > 1990 } m
                                    && (now - m).TotalHours is >= 0 and < 1: return rule.Colour;
                case Kind.Day when modified is { Year: > 1990 } m
                                    && (now.Date - m.Date).Days is >= 0 and <= 1: return rule.Colour;
                case Kind.Week when modified is { Year: > 1990 } m
                                    && (now.Date - m.Date).Days is >= 0 and <= 7: return rule.Colour;
                case Kind.Month when modified is { Year: > 1990 } m
                                    && (now.Date - m.Date).Days is >= 0 and <= 31: return rule.Colour;
                case Kind.Dir when isDir: return rule.Colour;
                case Kind.Mask when !isDir && Mask.Matches(name, rule.Masks): return rule.Colour;
            }
        return Plain;
    }
}
