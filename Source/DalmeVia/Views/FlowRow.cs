/*
 * Lays children out left to right and starts a new line when the next child would pass the
 * available width. Lines builds that grouping from each child's DesiredSize. Measure and arrange
 * both call it after the children are measured, and they agree as long as the width is the same.
 * Hidden children take no space. Each line is as tall as its tallest child, lines are separated by
 * LineSpacing, and CenterLines shifts each line to the middle.
 */
using Avalonia;
using Avalonia.Controls;

namespace DalmeVia.Views;

/// <summary>Children side by side, wrapping onto the next line when the width runs out; lines can be centred.</summary>
public sealed class FlowRow : Panel
{
    public static readonly StyledProperty<bool> CenterLinesProperty =
        AvaloniaProperty.Register<FlowRow, bool>(nameof(CenterLines));
    public static readonly StyledProperty<double> LineSpacingProperty =
        AvaloniaProperty.Register<FlowRow, double>(nameof(LineSpacing));

    /// <summary>
    /// Changing either property re-runs measure, since both change the size the panel asks for.
    /// </summary>
    static FlowRow() => AffectsMeasure<FlowRow>(CenterLinesProperty, LineSpacingProperty);

    public bool CenterLines { get => GetValue(CenterLinesProperty); set => SetValue(CenterLinesProperty, value); }
    public double LineSpacing { get => GetValue(LineSpacingProperty); set => SetValue(LineSpacingProperty, value); }

    /// <summary>The children of each line, with the line's height.</summary>
    List<(List<Control> Items, double Width, double Height)> Lines(double width)
    {
        var lines = new List<(List<Control>, double, double)>();
        var items = new List<Control>();
        double x = 0, height = 0;
        foreach (var child in Children.Where(c => c.IsVisible))
        {
            var size = child.DesiredSize;
            // A line breaks only when it already holds something, so a child wider than the whole
            // width still gets a line of its own. Example: width 100 with children 60, 50 and 30
            // gives the lines [60] and [50, 30].
            if (items.Count > 0 && x + size.Width > width)
            {
                lines.Add((items, x, height));
                items = [];
                x = height = 0;
            }
            items.Add(child);
            x += size.Width;
            height = Math.Max(height, size.Height);
        }
        if (items.Count > 0) lines.Add((items, x, height));
        return lines;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are measured at full width with unbounded height, so each reports its natural
        // size before Lines groups them.
        foreach (var child in Children) child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        var lines = Lines(availableSize.Width);
        double width = lines.Count == 0 ? 0 : lines.Max(line => line.Width);
        // Spacing is counted only between lines: three lines of height 20 with spacing 4 give 68.
        double height = lines.Sum(line => line.Height) + LineSpacing * Math.Max(0, lines.Count - 1);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        foreach (var (items, width, height) in Lines(finalSize.Width))
        {
            // Math.Max keeps a line wider than the panel at the left edge instead of pushing it to
            // negative x.
            double x = CenterLines ? Math.Max(0, (finalSize.Width - width) / 2) : 0;
            foreach (var child in items)
            {
                // Every child gets the full line height, so a shorter child settles inside it by
                // its own vertical alignment.
                child.Arrange(new Rect(x, y, child.DesiredSize.Width, height));
                x += child.DesiredSize.Width;
            }
            y += height + LineSpacing;
        }
        return finalSize;
    }
}
