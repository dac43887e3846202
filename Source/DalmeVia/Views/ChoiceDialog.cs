/*
 * Builds a modal window in code that asks the user to pick one of several options shown as radio
 * buttons, and returns the key of the option picked. Ask lays out a heading, optional text lines,
 * the radio list and a Cancel/OK row, binds colours and font to application resources, then awaits
 * ShowDialog. The only shared state is the local result. The OK handler fills it from the checked
 * button's Tag before closing, and any other way of closing leaves it null.
 */
using DalmeVia.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace DalmeVia.Views;

/// <summary>Один вариант окна с выбором (<c>Key</c>, <c>Label</c>, <c>Note</c>).</summary>
public sealed record Choice(string Key, string Label, string Note = "");

/// <summary>Окно с выбором одного варианта из списка радиокнопок.</summary>
public static class ChoiceDialog
{
    /// <summary>Открывает окно и ждет ответа.<br/>
    /// Возвращает <see cref="Choice.Key"/> отмеченного условия или <c>null</c>, если закрыто крестиком, Esc или ОТМЕНА.</summary>
    public static async System.Threading.Tasks.Task<string?> Ask(Window owner, string head,
        System.Collections.Generic.IReadOnlyList<Choice> choices, string okText = "ВЫПОЛНИТЬ",
        System.Collections.Generic.IEnumerable<string>? lines = null)
    {
        string? result = null;

        var list = new StackPanel { Spacing = 8 };
        var buttons = new System.Collections.Generic.List<RadioButton>();
        foreach (Choice c in choices)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = Lang.T(c.Label), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            // The caption line is added only for a non-empty Note, so the default empty Note gives
            // a single-line option.
            if (c.Note.Length > 0)
                content.Children.Add(new TextBlock { Text = Lang.T(c.Note), Classes = { "caption" }, TextWrapping = TextWrapping.Wrap });

            // Only the first option starts checked, because buttons is still empty at that point.
            // OK therefore always has a selection when at least one choice exists; with an empty
            // list, OK returns null.
            RadioButton b = new()
            {
                GroupName = "choice",
                Content = content,
                Tag = c.Key,
                IsChecked = buttons.Count == 0
            };
            buttons.Add(b);
            list.Children.Add(b);
        }

        // IsCancel lets Esc trigger Cancel and IsDefault lets Enter trigger OK, so both keys go
        // through the same click handlers as the mouse.
        var cancel = new Button { Content = Lang.T("ОТМЕНА"), MinWidth = 118, MinHeight = 30, Margin = new Thickness(0, 0, 9, 0), IsCancel = true };
        var ok = new Button { Content = Lang.T(okText), MinWidth = 118, MinHeight = 30, Margin = new Thickness(0), IsDefault = true };
        ok.Classes.Add("run");

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = Lang.T(head),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        // A null lines argument is treated as an empty sequence; an empty line is shown as a
        // single space instead of being passed to Lang.T.
        foreach (string line in lines ?? System.Array.Empty<string>())
            body.Children.Add(new TextBlock { Text = line.Length == 0 ? " " : Lang.T(line), Classes = { "plain" }, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(list);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        body.Children.Add(actions);

        var dialog = new Window
        {
            Title = "DalmeVia",
            Width = 600,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
            Content = new Border
            {
                Margin = new Thickness(10),
                Padding = new Thickness(18, 15),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = body
            }
        };
        // These are dynamic resource bindings rather than fixed values, so the window takes its
        // colours and font from the application's resources and follows changes to those keys
        // while it is open.
        dialog.Bind(Window.BackgroundProperty, new DynamicResourceExtension("AppBg"));
        dialog.Bind(Window.ForegroundProperty, new DynamicResourceExtension("TextMain"));
        dialog.Bind(Window.FontFamilyProperty, new DynamicResourceExtension("FontUi"));
        // The cast cannot fail, since Content was set to a Border just above.
        Border ui = (Border)dialog.Content!;
        ui.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PanelBg"));
        ui.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSoft"));

        cancel.Click += (_, _) => dialog.Close();
        ok.Click += (_, _) =>
        {
            // The Tag holds Choice.Key, and the shared group name keeps at most one button
            // checked, so at most one key is picked up here.
            foreach (RadioButton b in buttons)
                if (b.IsChecked == true)
                    result = b.Tag as string;
            dialog.Close();
        };
        dialog.Opened += (_, _) => ok.Focus();

        // This resumes only after the window has closed, by which point the OK handler has already
        // stored result if OK was used.
        await dialog.ShowDialog(owner);
        return result;
    }
}
