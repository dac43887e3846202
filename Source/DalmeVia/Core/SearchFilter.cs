/*
 * Decides whether a name with an optional modification time passes a search: the constructor
 * compiles the query's group masks, name keys and expressions once, and Passes checks types,
 * names, expressions, then age, stopping at the first failure.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalmeVia.Core;

// Фильтр поиска, собранный из SearchQuery. Каждый критерий собирается в
// регулярное выражение один раз, при создании фильтра.
public sealed class SearchFilter
{
    private readonly Regex[] _types;
    private readonly Regex[] _names;
    private readonly Regex[] _expressions;
    private readonly AgeLimit _age;
    /// <summary>
    /// Captured once, so every Passes call on this filter measures age against the same moment.
    /// </summary>
    private readonly DateTime _now = DateTime.Now;

    public SearchFilter(SearchQuery query)
    {
        var keys = SearchQuery.Keys(query.Text);
        // ToDictionary throws if two groups share an Id.
        var groups = MaskGroups.Families
            .SelectMany(f => f.Groups)
            .ToDictionary(g => g.Id, g => g.Masks);
        _types = Mask.Compile(query.Groups
            .Where(groups.ContainsKey)
            .SelectMany(id => groups[id])
            .Concat(keys.Types));
        _names = Mask.Compile(SearchQuery.NameMasks(keys.Names));
        _expressions = keys.Regexes.Select<string, Regex>(SearchQuery.Expression).ToArray();
        _age = query.Age;
    }

    // Выражение, не уложившееся в таймаут, считается несовпавшим.
    private static bool Hit(Regex regex, string name)
    {
        try
        {
            return regex.IsMatch(name);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    public bool Passes(string name, DateTime? modified)
    {
        // An empty array means the criterion was not given, so it is skipped rather than rejecting
        // everything.
        if (_types.Length > 0 && !Mask.Matches(name, _types))
            return false;
        if (_names.Length > 0 && !Mask.Matches(name, _names))
            return false;
        // All returns true when there are no expressions.
        if (!_expressions.All(expression => Hit(expression, name)))
            return false;
        return AgeFilter.Fits(_age, modified, _now);
    }
}
