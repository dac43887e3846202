/*
 * Builds the common frame for option dialogs: a titled, bordered plate that holds a body stack,
 * with a cancel button and an OK button aligned to the right under it. Subclasses fill the body in
 * call order with whole rows and dividers. The smaller helpers only create chips, switches, boxes
 * and texts, which the caller then passes into a row. Accepted becomes true only through the OK
 * click, so a caller awaits ShowOver and reads Accepted after the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using DalmeVia.Core;

namespace DalmeVia.Views;

/// <summary>
/// The frame of the option windows (PackDialog, UnpackDialog): rows of a caption and switch chips,
/// with ОТМЕНА and an OK button the subclass names.
/// </summary>
public class ChoiceWindow : Window
{
    /// <summary>
    /// Row and Divider append here, so rows appear in the order the subclass adds them.
    /// </summary>
    readonly StackPanel _body = new() { Spacing = 8 };
    /// <summary>
    /// Content is left empty for the subclass to name. IsDefault lets Enter press it, and that path
    /// also sets Accepted.
    /// </summary>
    protected Button Ok { get; } = new() { MinWidth = 118, MinHeight = 30, IsDefault = true };
    /// <summary>OK was pressed; closing by any other means leaves it false.</summary>
    public bool Accepted { get; private set; }

    /// <summary>
    /// The title goes through Lang.T for both the window title and the heading.
    /// SizeToContent.Height keeps the given width fixed while the height follows the rows.
    /// </summary>
    protected ChoiceWindow(string title, int width)
    {
        Title = "DalmeVia — " + Lang.T(title);
        Width = width;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        ShowInTaskbar = false;
        // IsCancel lets Escape press it. It closes without setting Accepted, so Accepted stays
        // false.
        var cancel = new Button { Content = Lang.T("ОТМЕНА"), MinWidth = 118, MinHeight = 30, IsCancel = true, Margin = new Thickness(0, 0, 9, 0) };
        cancel.Click += (_, _) => Close();
        Ok.Click += (_, _) => { Accepted = true; Close(); };
        var plate = new StackPanel();
        plate.Children.Add(new TextBlock { Text = Lang.T(title), FontSize = 15, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        plate.Children.Add(_body);
        plate.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0), Children = { cancel, Ok } });
        var frame = new Border { Margin = new Thickness(10), Padding = new Thickness(18, 15), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), Child = plate };
        Content = frame;
        // These are resource bindings rather than fixed brushes, so a theme switch also repaints a
        // dialog that is already open.
        this[!BackgroundProperty] = new DynamicResourceExtension("AppBg");
        this[!ForegroundProperty] = new DynamicResourceExtension("TextMain");
        this[!FontFamilyProperty] = new DynamicResourceExtension("FontUi");
        frame[!Border.BackgroundProperty] = new DynamicResourceExtension("PanelBg");
        frame[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSoft");
    }

    /// <summary>
    /// The task completes when the window closes, and only then is Accepted final.
    /// </summary>
    public Task ShowOver(Window owner) => ShowDialog(owner);

    protected ToggleButton Switch(string label, string? tip = null)
    {
        var button = new ToggleButton { Classes = { "switch" }, Content = Lang.T(label) };
        if (tip != null) ToolTip.SetTip(button, Lang.T(tip));
        return button;
    }

    /// <summary>A caption on the left, the content (and an extra line under it) on the right.</summary>
    protected Grid Row(string caption, Control content, Control? extra = null)
    {
        // The fixed 150-pixel first column lines captions up across rows; the star column takes
        // the rest of the width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*") };
        grid.Children.Add(new TextBlock { Text = Lang.T(caption), Classes = { "caption" }, Margin = new Thickness(0, 5, 10, 0) });
        var right = new StackPanel { Spacing = 4 };
        right.Children.Add(content);
        if (extra != null) right.Children.Add(extra);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        _body.Children.Add(grid);
        return grid;
    }

    /// <summary>
    /// FlowRow wraps the chips onto new lines instead of widening the dialog. The result is not
    /// added to the body, so it must be passed to Row.
    /// </summary>
    protected Control Chips(params Control[] items)
    {
        var flow = new FlowRow { LineSpacing = 4 };
        foreach (var item in items) flow.Children.Add(item);
        return flow;
    }

    /// <summary>
    /// Only the caption goes through Lang.T; the value and the note are shown exactly as given.
    /// </summary>
    protected void Info(string caption, string value, string? note = null) =>
        Row(caption, new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap },
            note == null ? null : new TextBlock { Text = note, Classes = { "note" }, TextWrapping = TextWrapping.Wrap });

    protected Border Divider()
    {
        var line = new Border { Height = 1, Margin = new Thickness(0, 4) };
        line[!Border.BackgroundProperty] = new DynamicResourceExtension("BorderSoft");
        _body.Children.Add(line);
        return line;
    }

    /// <summary>
    /// The default char leaves the text unmasked when password is false.
    /// </summary>
    protected TextBox Box(string text, int width, string placeholder, bool password) => new()
    {
        Text = text, Width = width, PlaceholderText = Lang.T(placeholder),
        PasswordChar = password ? '•' : default, Margin = new Thickness(0, 0, 6, 4),
    };

    protected static TextBlock Inline(string text) => new()
    {
        Text = Lang.T(text), Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 4),
    };

    protected static TextBlock Hint(string text) => new() { Text = Lang.T(text), Classes = { "note" }, TextWrapping = TextWrapping.Wrap };

    /// <summary>The first names, and how many more there are.</summary>
    internal static string Names(IReadOnlyList<string> names) => names.Count <= 6
        ? string.Join(", ", names)
        : string.Join(", ", names.Take(6)) + " " + Lang.F("и ещё {0}", names.Count - 6);
}
