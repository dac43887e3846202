/*
 * Builds a form dialog in code from optional parts (heading, status badges, text lines, a labelled
 * table of text cells, keyed fields, an editable list of IPv4 address/mask routes and radio
 * choices), shows it and returns what was entered. Each part is stacked into one vertical panel in
 * the order the parameters are handled. The boxes, toggles and radios are kept in local lists that
 * the nested Collect and Routes functions read when apply is clicked. Route rows share the
 * routeLines list with a summary line, which Say refreshes after every edit, mask click, add or
 * remove.
 */
namespace DalmeVia.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using DalmeVia.Core;

public static class FormDialog
{
    public static string? DevAnswer { get; set; }

    /// <summary>Покажет диалог и вернёт ответ, либо null, когда его закрыли без кнопки
    /// применения (крестик, Esc, ОТМЕНА). okText: надпись на кнопке применения.</summary>
    public static async Task<FormAnswer?> Ask(Window? owner, string head, string okText,
        IEnumerable<string>? lines = null, IReadOnlyList<FormBadge>? badges = null,
        IReadOnlyList<FormRow>? table = null, IReadOnlyList<FormField>? fields = null,
        IReadOnlyList<Choice>? choices = null, string? picked = null, IReadOnlyList<string>? routes = null)
    {
        // Only the apply handler assigns this, so closing by any other way leaves the returned
        // value null.
        FormAnswer? result = null;
        var plate = new StackPanel();
        // The heading goes through Lang.T like most labels; badge texts and plain lines below are
        // shown as given.
        plate.Children.Add(new TextBlock { Text = Lang.T(head), FontSize = 15, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 12) });
        if (badges is { Count: > 0 })
        {
            var flow = new FlowRow { LineSpacing = 4, Margin = new Avalonia.Thickness(0, 0, 0, 10) };
            foreach (var badge in badges)
            {
                var dot = new Ellipse { Width = 8, Height = 8, Margin = new Avalonia.Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center };
                // Bound as a dynamic resource so the dot follows theme changes; any state other
                // than ok, warn or bad falls back to DotIdle.
                dot[!Shape.FillProperty] = new DynamicResourceExtension(badge.State switch
                {
                    "ok" => "DotOk",
                    "warn" => "DotWarn",
                    "bad" => "DotBad",
                    _ => "DotIdle",
                });
                flow.Children.Add(new Border { Classes = { "probe" }, Margin = new Avalonia.Thickness(0, 0, 6, 0),
                    Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { dot,
                        new TextBlock { Text = badge.Text, Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center } } } });
            }
            plate.Children.Add(flow);
        }
        // An empty line is replaced by a single space so the blank entry still shows as a text
        // line.
        foreach (var line in lines ?? [])
            plate.Children.Add(new TextBlock { Text = line.Length == 0 ? " " : line, Classes = { "plain" },
                TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 3) });
        // One entry per table cell as (row key, cell key, box), in table order; Collect groups
        // them by row key, and the first entry gets focus when the window opens.
        var cells = new List<(string, string, TextBox)>();
        if (table is { Count: > 0 })
        {
            var grid = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
            foreach (var row in table)
            {
                // Fixed 150-pixel label column; the cells take the rest of the width.
                var line = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*") };
                var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 10, 0) };
                label.Children.Add(new TextBlock { Text = Lang.T(row.Label), FontWeight = FontWeight.SemiBold });
                if (row.Note.Length > 0) ToolTip.SetTip(label, Lang.T(row.Note));
                line.Children.Add(label);
                var cellsPanel = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (var cell in row.Cells)
                {
                    var box = new TextBox { Text = cell.Value, Width = cell.Width,
                        PlaceholderText = Lang.T(cell.Hint), Margin = new Avalonia.Thickness(0, 0, 6, 0) };
                    cells.Add((row.Key, cell.Key, box));
                    cellsPanel.Children.Add(box);
                }
                Grid.SetColumn(cellsPanel, 1);
                line.Children.Add(cellsPanel);
                grid.Children.Add(line);
            }
            plate.Children.Add(grid);
        }
        // Pairs each field key with its box; Collect writes the box text under that key.
        var inputs = new List<(string, TextBox)>();
        foreach (var field in fields ?? [])
        {
            plate.Children.Add(new TextBlock { Text = Lang.T(field.Label), Classes = { "caption" }, Margin = new Avalonia.Thickness(0, 10, 0, 3) });
            var box = new TextBox { Text = field.Value };
            // Only the display is masked; Collect still returns the plain text.
            if (field.Secret) box.PasswordChar = '•';
            inputs.Add((field.Key, box));
            plate.Children.Add(box);
        }
        // One entry per visible route row: its four octet boxes and its four mask toggles. Rows
        // are added by RoutePanel and removed by the row's remove button.
        var routeLines = new List<(TextBox[], ToggleButton[])>();
        var routesSaid = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(12, 0, 0, 0) };

        // Полные строки адресов с маской, без повторов; неполные и неверные пропускаются.
        List<string> Routes()
        {
            var list = new List<string>();
            foreach (var (octs, masks) in routeLines)
            {
                // Octets are trimmed; a row is skipped if any octet is empty, not all ASCII
                // digits, or above 255.
                var parts = octs.Select(box => (box.Text ?? "").Trim()).ToList();
                if (parts.Any(part => part.Length == 0 || !part.All(char.IsAsciiDigit) || int.Parse(part) > 255))
                    continue;
                // The prefix length comes from the checked toggle's Tag, or 32 if none is checked.
                int mask = masks.FirstOrDefault(toggle => toggle.IsChecked == true)?.Tag is int tagged ? tagged : 32;
                string route = $"{string.Join(".", parts.Select(part => int.Parse(part)))}/{mask}";
                if (!list.Contains(route)) list.Add(route);
            }
            return list;
        }

        // Rebuilds the summary from the current rows; called after every change that can alter the
        // route list.
        void Say()
        {
            var list = Routes();
            routesSaid.Text = list.Count > 0
                ? Lang.F("в туннель: {0}", string.Join(", ", list))
                : Lang.T("в туннель: пока ничего");
        }

        // A null list hides the whole section. An empty list still shows the heading, the add
        // button and the summary.
        if (routes != null)
        {
            var box = new StackPanel { Margin = new Avalonia.Thickness(0, 2, 0, 0) };

            Control RoutePanel(string value)
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 0, 0, 6) };
                string address = ""; int mask = 32;
                var parts = value.Trim().Split('/');
                if (parts.Length > 0) address = parts[0].Trim();
                if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out int typed)) mask = typed;
                if (mask is not (8 or 16 or 24 or 32)) mask = 32;
                var octLines = address.Split('.');
                // Четыре клетки адреса, по одному числу в каждой.
                var octs = new TextBox[4];
                for (int octet = 0; octet < 4; octet++)
                {
                    if (octet > 0) line.Children.Add(new TextBlock { Text = ".", Classes = { "caption" }, FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(3, 0) });
                    var cell = new TextBox { Width = 46, MinWidth = 46, Height = 24, MinHeight = 24, Padding = new Avalonia.Thickness(2, 0), MaxLength = 3, TextAlignment = Avalonia.Media.TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                        Text = octet < octLines.Length && octLines[octet].Length > 0 && octLines[octet].All(char.IsAsciiDigit) ? octLines[octet] : "" };
                    // A copy of the loop variable, because lambdas capturing the for variable
                    // itself would all see its final value.
                    int at = octet;
                    // Только цифры: буквы и знаки в клетку не попадают.
                    cell.AddHandler(Avalonia.Input.InputElement.TextInputEvent, (_, e) =>
                        { if (e.Text != null && !e.Text.All(char.IsAsciiDigit)) e.Handled = true; }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
                    // Точка не вписывается, а переводит в следующую клетку.
                    cell.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
                        {
                        // Both the numpad and main-keyboard period count. The key is always
                        // handled so no dot is typed; in the last box it is simply swallowed.
                        if (e.Key == Avalonia.Input.Key.Decimal || e.Key == Avalonia.Input.Key.OemPeriod)
                            {
                            e.Handled = true;
                            if (at < 3)
                                {
                                // The array is fully filled by the time any key event arrives, so
                                // the next box exists.
                                octs[at + 1].Focus();
                                octs[at + 1].SelectAll();
                                }
                            }
                        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
                    cell.TextChanged += (_, _) =>
                        {
                        var text = cell.Text ?? "";
                        // A value over 255 is clamped to "255" with the caret at the end; the
                        // handler returns early here and Say is not called in this pass.
                        if (int.TryParse(text, out int number) && number > 255)
                        { cell.Text = "255"; cell.CaretIndex = 3; return; }
                        // Полная клетка сама сдвигает фокус в соседнюю.
                        if (text.Length >= 3 && cell.CaretIndex >= 3 && cell.IsFocused && at < 3)
                        { octs[at + 1].Focus(); octs[at + 1].SelectAll(); }
                        // Each edit refreshes the summary, so it matches what Routes would return
                        // at that moment.
                        Say();
                        };
                    octs[octet] = cell;
                    line.Children.Add(cell);
                    if (octet == 3) line.Children.Add(new TextBlock { Text = "/", Classes = { "caption" }, FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(10, 0, 8, 0) });
                }
                // Four mask toggles, each carrying its prefix length in Tag. The one matching the
                // parsed mask starts checked, so a new row always has exactly one checked.
                var masks = new List<ToggleButton>();
                foreach (var (maskValue, label, tip) in new (int, string, string)[]
                {
                    (32, "ОДИН АДРЕС", "Только эта машина. Так ведут отдельный компьютер, принтер или сам роутер."),
                    (24, "254 АДРЕСА", "Все, у кого совпадают первые три числа: от .1 до .254. Обычная домашняя сеть."),
                    (16, "65 ТЫСЯЧ", "Все, у кого совпадают первые два числа. Так устроены большие сети на работе."),
                    (8, "16 МЛН", "Все, у кого совпадает первое число. Нужно очень редко."),
                })
                {
                    var toggle = new ToggleButton { Content = Lang.T(label), Classes = { "switch" }, Tag = maskValue, IsChecked = maskValue == mask,
                        VerticalAlignment = VerticalAlignment.Center };
                    ToolTip.SetTip(toggle, Lang.T(tip));
                    masks.Add(toggle);
                    line.Children.Add(toggle);
                }
                foreach (var toggle in masks)
                    toggle.Click += (_, _) =>
                        {
                        // Rechecks the clicked toggle and unchecks the rest, so exactly one stays
                        // checked even when the already-checked toggle is clicked again.
                        foreach (var item in masks) item.IsChecked = item == toggle;
                        Say();
                        };
                // The same tuple is added to routeLines and captured by the remove handler. Tuple
                // equality compares the array references, so Remove finds this row's entry.
                var entry = (octs, masks.ToArray());
                var remove = new Button { Classes = { "tool" }, Content = Icons.Sign("x"), Margin = new Avalonia.Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(remove, Lang.T("Убрать этот адрес из списка"));
                remove.Click += (_, _) =>
                    {
                    // The row must leave both the data list and the panel; otherwise Routes would
                    // still report a row no longer visible.
                    routeLines.Remove(entry);
                    box.Children.Remove(line);
                    Say();
                    };
                line.Children.Add(remove);
                routeLines.Add(entry);
                return line;
            }

            plate.Children.Add(new TextBlock { Text = Lang.T("ЧТО ВЕСТИ В ТУННЕЛЬ"), Classes = { "caption" },
                Margin = new Avalonia.Thickness(0, 10, 0, 6) });
            foreach (string value in routes) box.Children.Add(RoutePanel(value));
            plate.Children.Add(box);
            var add = new Button { Content = Lang.T("ЕЩЁ АДРЕС"), Classes = { "small" }, MinWidth = 110 };
            ToolTip.SetTip(add, Lang.T("Добавить в список ещё одну строку"));
            // RoutePanel appends its entry last, so routeLines[^1] is the new row and its first
            // octet box takes focus.
            add.Click += (_, _) => { box.Children.Add(RoutePanel("")); routeLines[^1].Item1[0].Focus(); Say(); };
            plate.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                Children = { add, routesSaid } });
            // Fills the summary for the rows built from the initial values.
            Say();
        }
        // Выбор одного варианта из нескольких: радио-кнопки.
        var radios = new List<RadioButton>();
        if (choices is { Count: > 0 })
        {
            var radioPanel = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
            foreach (var choice in choices)
            {
                var body = new StackPanel { Children =
                {
                    new TextBlock { Text = Lang.T(choice.Label), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                } };
                if (choice.Note.Length > 0)
                    body.Children.Add(new TextBlock { Text = Lang.T(choice.Note), Classes = { "caption" }, TextWrapping = TextWrapping.Wrap });
                // With no picked key the first choice is checked. If a picked key matches none,
                // nothing is checked and the returned Choice is "".
                var radio = new RadioButton { GroupName = "choice", Content = body, Tag = choice.Key,
                    IsChecked = picked == null ? radios.Count == 0 : choice.Key == picked };
                radios.Add(radio);
                radioPanel.Children.Add(radio);
            }
            plate.Children.Add(radioPanel);
        }
        // IsCancel lets Esc trigger this button and IsDefault lets Enter trigger apply.
        var cancel = new Button { Content = Lang.T("ОТМЕНА"), MinWidth = 118, MinHeight = 30, Margin = new Avalonia.Thickness(0, 0, 9, 0), IsCancel = true };
        var apply = new Button { Content = Lang.T(okText), MinWidth = 118, MinHeight = 30, Margin = new Avalonia.Thickness(0), IsDefault = true, Classes = { "run" } };
        plate.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 18, 0, 0), Children = { cancel, apply } });
        // Tables and route rows get the wider 760-pixel window, other forms 620; the height
        // follows the content.
        var dialog = new Window { Title = "DalmeVia", Width = (table is { Count: > 0 } || routes != null) ? 760 : 620,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false, ShowInTaskbar = false,
            Content = new Border { Margin = new Avalonia.Thickness(10), Padding = new Avalonia.Thickness(18, 15), CornerRadius = new Avalonia.CornerRadius(8),
                BorderThickness = new Avalonia.Thickness(1), Child = plate } };
        // Colours and font are dynamic resources looked up by key, so the dialog uses the current
        // theme.
        dialog[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("AppBg");
        dialog[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextMain");
        dialog[!TemplatedControl.FontFamilyProperty] = new DynamicResourceExtension("FontUi");
        // The content is cast back to the Border built above so its brushes can be bound too.
        var inner = (Border)dialog.Content!;
        inner[!Border.BackgroundProperty] = new DynamicResourceExtension("PanelBg");
        inner[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSoft");
        cancel.Click += (_, _) => dialog.Close();
        // Collect runs before Close, so result is set by the time the await below resumes.
        apply.Click += (_, _) => { result = Collect(); dialog.Close(); };
        // первое поле сразу готово к вводу.
        dialog.Opened += (_, _) =>
        {
            // Focus goes to the first table cell, else the first field, else nowhere; route boxes
            // and radios are not considered.
            var first = cells.Count > 0 ? cells[0].Item3 : inputs.Count > 0 ? inputs[0].Item2 : null;
            first?.Focus();
        };
        // Without an owner there is nothing to be modal over: the dialog shows on its own and
        // its closing ends the wait.
        if (owner != null) await dialog.ShowDialog(owner);
        else
        {
            // Closed completes this task. TrySetResult does not throw if it is ever completed
            // twice.
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }
        return result;

        // Reads every kept control into a new answer at the moment apply is clicked.
        FormAnswer Collect()
        {
            var answer = new FormAnswer();
            foreach (var (key, box) in inputs)
                answer.Fields[key] = box.Text ?? "";
            foreach (var (rowKey, cellKey, box) in cells)
            {
                // Cells that share a row key go into one inner dictionary. A repeated cell key
                // within a row keeps the later box's text.
                if (!answer.Table.TryGetValue(rowKey, out var row))
                    answer.Table[rowKey] = row = new Dictionary<string, string>();
                row[cellKey] = box.Text ?? "";
            }
            // The checked radio's key, or "" when none is checked.
            answer.Choice = radios.FirstOrDefault(radio => radio.IsChecked == true)?.Tag as string ?? "";
            // Applies the same filtering and de-duplication as the summary line, so the returned
            // routes match what the summary showed.
            answer.Routes.AddRange(Routes());
            return answer;
        }
    }
}
