using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DalmeVia.Views;

/// <summary>
/// One choice offered on a route row: its key, label, tip, an optional note, and whether it is available.
/// </summary>
public sealed record RouteOption(string Key, string Label, string Tip, string Note = "", bool Live = true);

/// <summary>A routing panel and the wirings it can carry, for <see cref="RouteBoardDialog"/>.</summary>
public sealed record RouteRow(string Key, string Label, string Picked, string Note,
    IReadOnlyList<RouteOption> Options);

/// <summary>The picks made on a <see cref="RouteBoardDialog"/>.</summary>
public sealed record RouteBoardAnswer(Dictionary<string, string> Picked, RouteBoardKind Kind);
