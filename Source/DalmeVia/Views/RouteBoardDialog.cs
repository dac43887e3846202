using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using DalmeVia.Core;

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

/// <summary>The route board: a row per machine with the roads its source offers and the measured time;
/// the picks hold for this session, or also become the default of the next starts.</summary>
public static class RouteBoardDialog
{
    /// <summary>Null when closed, Esc or ОТМЕНА.</summary>
    public static async Task<RouteBoardAnswer?> Ask(Window owner, IReadOnlyList<RouteRow> rows)
    {
        RouteBoardAnswer? result = null;
        var picked = rows.ToDictionary(r => r.Key, r => r.Picked);
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(new TextBlock { Text = Lang.T("Маршруты по машинам"), FontSize = 15, FontWeight = FontWeight.SemiBold });
        body.Children.Add(new TextBlock { Text = Lang.T("АВТО выбирает проба. Время - до ближайшего узла маршрута; недоступные дороги в rclone.conf не собраны."),
            Classes = { "plain" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        foreach (var row in rows)
        {
            var roads = new WrapPanel { Orientation = Orientation.Horizontal };
            var toggles = new List<ToggleButton>();
            foreach (var option in row.Options)
            {
                var toggle = new ToggleButton { Classes = { "switch" }, Content = Lang.T(option.Label), Tag = row.Key + "|" + option.Key,
                    IsChecked = option.Key == row.Picked, IsEnabled = option.Live || option.Key == row.Picked, Margin = new Thickness(0, 0, 4, 4) };
                ToolTip.SetTip(toggle, option.Note.Length > 0 ? option.Tip + "\n" + option.Note : option.Tip);
                ToolTip.SetShowOnDisabled(toggle, true);
                // One road a row: a click checks only the clicked one, and a checked one stays checked.
                toggle.Click += (_, _) => { foreach (var t in toggles) t.IsChecked = t == toggle; picked[row.Key] = option.Key; };
                toggles.Add(toggle);
                roads.Children.Add(toggle);
            }
            var head = new StackPanel { Children =
            {
                new TextBlock { Text = row.Label, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = row.Note, Classes = { "caption" } },
            } };
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("170,*") };
            Grid.SetColumn(roads, 1);
            line.Children.Add(head);
            line.Children.Add(roads);
            body.Children.Add(line);
        }

        var dialog = new Window { Title = "DalmeVia", Width = 760, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, ShowInTaskbar = false };
        Button Action(string text, RouteBoardKind? kind)
        {
            var button = new Button { Content = Lang.T(text), MinWidth = 118, MinHeight = 30, Margin = new Thickness(9, 0, 0, 0), Tag = kind, IsCancel = kind == null };
            button.Click += (_, _) =>
            {
                if (kind is { } k) result = new RouteBoardAnswer(new Dictionary<string, string>(picked), k);
                dialog.Close();
            };
            return button;
        }
        var always = Action("ПО УМОЛЧАНИЮ", RouteBoardKind.Default);
        ToolTip.SetTip(always, Lang.T("Эти маршруты и на следующие запуски."));
        var session = Action("НА ЭТОТ СЕАНС", RouteBoardKind.Session);
        session.IsDefault = true;
        session.Classes.Add("run");
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0), Children = { Action("ОТМЕНА", null), always, session } });

        var plate = new Border { Margin = new Thickness(10), Padding = new Thickness(18, 15), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), Child = body };
        dialog.Content = plate;
        // Dynamic resources keep the board on the current theme.
        dialog.Bind(Window.BackgroundProperty, new DynamicResourceExtension("AppBg"));
        dialog.Bind(Window.ForegroundProperty, new DynamicResourceExtension("TextMain"));
        dialog.Bind(Window.FontFamilyProperty, new DynamicResourceExtension("FontUi"));
        plate.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PanelBg"));
        plate.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSoft"));
        dialog.Opened += (_, _) => Dispatcher.UIThread.Post(() => session.Focus());
        await dialog.ShowDialog(owner);
        return result;
    }
}
