using System.Text.RegularExpressions;
using Avalonia.Media;

namespace DalmeVia.Core;

/// <summary>A file the search found: its path under the searched folder, name, size and time.</summary>
public sealed record Found(string Rel, string Name, long Size, DateTime? Modified);

/// <summary>A row of the search grid.</summary>
public sealed class FoundRow
{
    public Found File { get; init; } = new("", "", 0, null);
    public IBrush Ink { get; init; } = Brushes.Gray;
    public string Rel => File.Rel;
    public long Size => File.Size;
    public DateTime? Modified => File.Modified;
    public string SizeText => Format.ExactBytes ? Format.Exact(File.Size) : Format.Size(File.Size);
    public string DateText => File.Modified is { } m ? m.ToString("dd.MM.yyyy HH:mm") : "";
}

/// <summary>What to search for.</summary>
public sealed class SearchQuery
{
    public string Text { get; init; } = "";
    public List<string> Groups { get; init; } = [];
    public AgeLimit Age { get; init; } = AgeLimit.None;

    public sealed record SearchKeys(List<string> Types, List<string> Names, List<string> Regexes);

    public static SearchKeys Keys(string text) => new([], [], []);
    public static IEnumerable<string> NameMasks(IEnumerable<string> names) => names;
    public static Regex Expression(string pattern) => new(pattern);
    public static string? RegexError(string pattern) => null;
}

/// <summary>How a search run stands.</summary>
public sealed record SearchProgress(TimeSpan Elapsed, int Found, int Folders, int Files, bool Done, string Trouble, bool Cut);

public static class SearchRun
{
    public const int Cap = 50000;

    public static void Run(string target, SearchQuery query, Action<IReadOnlyList<Found>> onBatch,
        Action<SearchProgress> onProgress, CancellationToken cancel) =>
        onProgress(new SearchProgress(TimeSpan.Zero, 0, 0, 0, true, "", false));
}
