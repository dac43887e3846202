using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalmeVia.Core;

/// <summary>
/// Name masks as people type them: "*.docx" and "2026-*" are wildcards, "pdf" or ".pdf" is an
/// extension. Case is ignored.
/// </summary>
public static class Mask
{
    public static Regex[] Compile(IEnumerable<string> masks) => masks
        .Select(mask => mask.Trim())
        .Where(mask => mask.Length > 0)
        .Select(mask => new Regex(Pattern(mask), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        .ToArray();

    static string Pattern(string mask)
    {
        // A bare word or ".ext" names an extension.
        if (!mask.Contains('*') && !mask.Contains('?'))
            mask = "*." + mask.TrimStart('.');
        return "^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
    }

    public static bool Matches(string name, Regex[] masks) => masks.Any(mask => mask.IsMatch(name));
}

/// <summary>Extension groups by family, from config\mask-groups.json beside the program.</summary>
public static class MaskGroups
{
    public sealed class Group
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public List<string> Masks { get; set; } = [];
    }

    public sealed class Family
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string ShortTitle { get; set; } = "";
        public List<Group> Groups { get; set; } = [];
    }

    sealed class File_ { public List<Family> Families { get; set; } = []; }

    static List<Family>? _families;

    public static IReadOnlyList<Family> Families => _families ??= Load();

    static List<Family> Load()
    {
        try
        {
            var file = Paths.Data("mask-groups.json");
            if (File.Exists(file))
                return JsonSerializer.Deserialize<File_>(File.ReadAllText(file),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.Families ?? [];
        }
        catch { /* no groups: the switches simply do not show */ }
        return [];
    }
}

/// <summary>How recently an entry was changed. Off, None and All are one value: no limit.</summary>
public enum AgeLimit { Off, None = Off, All = Off, Hour, Day, Week }

public static class AgeFilter
{
    public static bool Fits(AgeLimit age, DateTime? modified, DateTime now) => age switch
    {
        AgeLimit.Hour => modified is { } m && now - m <= TimeSpan.FromHours(1),
        AgeLimit.Day => modified is { } m && now - m <= TimeSpan.FromDays(1),
        AgeLimit.Week => modified is { } m && now - m <= TimeSpan.FromDays(7),
        _ => true,
    };
}
