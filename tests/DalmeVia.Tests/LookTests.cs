/*
 * Checks the look and language of the window. It covers the theme menu repainting resources, file
 * colours and journal runs; the language button and Lang.Walk switching control texts and back;
 * Lang.T, Lang.F and Lang.Follow; toned journal lines with copy and clear; and the order of the
 * rules in Journal.Tone. Language and theme are program-wide settings, so the collection runs
 * without parallelism, and tests put the Vault theme and Russian back in finally.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using DalmeVia.Core;
using DalmeVia.Views;
using Xunit;

namespace DalmeVia.Tests;

/// <summary>Alone: the language and theme it switches are the whole program's.</summary>
[CollectionDefinition(DisableParallelization = true)]
public class LookAlone;

[Collection(typeof(LookAlone))]
public class LookTests
{
    /// <summary>
    /// This cast assumes a solid brush and throws on null or any other brush kind. The inks
    /// compared here are all expected to be solid.
    /// </summary>
    static Color Colour(IBrush? brush) => ((ISolidColorBrush)brush!).Color;

    [AvaloniaFact]
    public void ThemeMenuRepaintsWindowRowsAndJournal()
    {
        var window = Shown();
        try
        {
            Click(window.FindControl<MenuItem>("ThemeLight")!);
            Assert.Equal("light", Settings.Current.Look);
            Assert.True(window.FindControl<MenuItem>("ThemeLight")!.IsChecked);
            Assert.False(window.FindControl<MenuItem>("ThemeVault")!.IsChecked);
            // App.Ink reads the current resource, so right after the switch it must return the
            // light background.
            Assert.Equal(Color.Parse("#F3F1EE"), Colour(App.Ink("AppBg")));
            Assert.Equal(Color.Parse("#137A63"), Colour(FilePanel.Palette.For("report.pdf", false, new DateTime(2001, 1, 1))));
            var run = window.FindControl<SelectableTextBlock>("LogBox")!.Inlines!.OfType<Run>().First();
            // A journal run's brush must be the very resource for its tone, so the check uses
            // Assert.Same rather than comparing colours.
            Assert.Same(App.Ink("Log" + Journal.Tone(run.Text!)), run.Foreground);
        }
        finally
        {
            // Switching back in finally restores the shared theme even when an assert failed, and
            // the check after the block confirms the dark background is back.
            Click(window.FindControl<MenuItem>("ThemeVault")!);
            window.Close();
        }
        Assert.Equal(Color.Parse("#0E1317"), Colour(App.Ink("AppBg")));
    }

    [AvaloniaFact]
    public void LangButtonTurnsTheWindowIntoEnglishAndBack()
    {
        var window = Shown();
        var lang = window.FindControl<Button>("LangButton")!;
        var copy = window.FindControl<Button>("CopyLogButton")!;
        // This searches every logical TextBlock, so it finds a label wherever the window has
        // placed it.
        bool Shows(string text) => window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);
        try
        {
            Click(lang);
            Assert.Equal("EN", lang.Content);
            Assert.Equal("COPY", copy.Content);
            Assert.Equal("Clear the log panel. The log file in logs stays.", ToolTip.GetTip(window.FindControl<Button>("ClearLogButton")!));
            Assert.True(Shows("F5 COPY") && Shows("LOG"));
            Click(lang);
            Assert.Equal("RU", lang.Content);
            Assert.Equal("КОПИРОВАТЬ", copy.Content);
            Assert.True(Shows("F5 КОПИРОВАТЬ") && Shows("ЖУРНАЛ"));
        }
        finally
        {
            // The setting is reset directly, not through the button, so the next test starts in
            // Russian whatever the clicks left behind.
            Settings.Current.Language = "ru";
            window.Close();
        }
    }

    [AvaloniaFact]
    public void WalkKeepsOriginalsOfEveryKindAndTakesUpTextsTheCodeChanged()
    {
        // Each kind of control keeps its text in a different place: content, tooltip, placeholder,
        // menu header and column header. The last block holds a text that has no translation.
        var button = new Button { Content = "СТОП" };
        ToolTip.SetTip(button, "Закрыть раздел (Esc).");
        var box = new TextBox { PlaceholderText = "найти в панели" };
        var item = new MenuItem { Header = "ЗАКРЫТЬ" };
        var grid = new DataGrid();
        grid.Columns.Add(new DataGridTextColumn { Header = "ИМЯ" });
        var block = new TextBlock { Text = "мой файл.txt" };
        var root = new StackPanel { Children = { button, box, new Menu { Items = { item } }, grid, block } };
        try
        {
            Settings.Current.Language = "en";
            // A second walk in a row must neither translate twice nor lose the stored originals.
            Lang.Walk(root);
            Lang.Walk(root);
            Assert.Equal(("STOP", "Close the section (Esc)."), (button.Content, ToolTip.GetTip(button)));
            Assert.Equal(("find in panel", "CLOSE", "NAME", "мой файл.txt"), (box.PlaceholderText, item.Header, grid.Columns[0].Header, block.Text));
            // The code sets a new Russian text, and another already translated, between two walks.
            button.Content = "ОЧИСТИТЬ";
            // Here block gets a text that is already English through Lang.T. A later walk must
            // still recognise it and turn it back into Russian.
            block.Text = Lang.T("СОСТОЯНИЕ");
            Lang.Walk(root);
            Assert.Equal(("CLEAR", "STATUS"), (button.Content, block.Text));
            Settings.Current.Language = "ru";
            Lang.Walk(root);
            // Back in Russian, every control returns to its original, including the button whose
            // text the code changed between walks.
            Assert.Equal(("ОЧИСТИТЬ", "Закрыть раздел (Esc).", "СОСТОЯНИЕ"), (button.Content, ToolTip.GetTip(button), block.Text));
            Assert.Equal(("найти в панели", "ЗАКРЫТЬ", "ИМЯ"), (box.PlaceholderText, item.Header, grid.Columns[0].Header));
        }
        finally { Settings.Current.Language = "ru"; }
    }

    [AvaloniaFact]
    public void TAndFTranslateOnlyKnownTextsOffRussianAndFollowKeepsUp()
    {
        var status = new TextBlock();
        try
        {
            // In Russian, T returns its input unchanged.
            Assert.Equal("СТОП", Lang.T("СТОП"));
            Settings.Current.Language = "en";
            // In English, a text with no entry passes through unchanged.
            Assert.Equal(("STOP", "нет такого текста"), (Lang.T("СТОП"), Lang.T("нет такого текста")));
            Assert.Equal("ITEMS: 5", Lang.F("ОБЪЕКТОВ: {0}", 5));
            // Follow makes later Text assignments translate at once, with no further walk.
            Lang.Follow(status);
            status.Text = "читаю…";
            Assert.Equal("reading…", status.Text);
            Settings.Current.Language = "ru";
            // A walk in Russian brings back the Russian text the code assigned.
            Lang.Walk(status);
            Assert.Equal("читаю…", status.Text);
        }
        finally { Settings.Current.Language = "ru"; }
    }

    [AvaloniaFact]
    public async Task JournalLinesLandTonedThenCopyAndClear()
    {
        var window = Shown();
        var log = window.FindControl<SelectableTextBlock>("LogBox")!;
        (string Line, LogTone Tone)[] lines = [("ОШИБКА: диск не найден", LogTone.Bad), ($"строка {Guid.NewGuid():N}", LogTone.Plain)];
        Journal.AddMany(lines.Select(l => l.Line).ToList());
        // RunJobs drains pending UI-thread work so the added runs are in the log before they are
        // read.
        Dispatcher.UIThread.RunJobs();
        var runs = log.Inlines!.OfType<Run>().ToList();
        // Each run ends with a newline. The Guid keeps the plain line unique, and Last takes the
        // newest match in case earlier tests logged similar lines.
        foreach (var (line, tone) in lines)
            Assert.Same(App.Ink("Log" + tone), runs.Last(r => r.Text == line + "\n").Foreground);

        Click(window.FindControl<Button>("CopyLogButton")!);
        Dispatcher.UIThread.RunJobs();
        var copied = await window.Clipboard!.TryGetTextAsync();
        // The copy is every run joined in display order, newlines included.
        Assert.Equal(string.Concat(runs.Select(r => r.Text)), copied);

        Click(window.FindControl<Button>("ClearLogButton")!);
        Assert.Empty(log.Inlines!);
        // Clearing empties only the panel; the log file named by today's date still holds the
        // line.
        Assert.Contains(lines[^1].Line, File.ReadAllText(Path.Combine(Paths.Logs, $"gui-{DateTime.Now:yyyyMMdd}.log")));
        window.Close();
    }

    /// <summary>
    /// The rows are ordered to pin down precedence: a head line with a result is judged by that
    /// result, a failure word outweighs the rest of the line, and a line of only spaces stays
    /// plain.
    /// </summary>
    [Theory]
    [InlineData("===== СБОРКА: готово", LogTone.Good)]
    [InlineData("===== СБОРКА: код -1", LogTone.Bad)]
    [InlineData("===== СБОРКА", LogTone.Head)]
    [InlineData("written, then failed", LogTone.Bad)]
    [InlineData("уже на месте: положено", LogTone.Warn)]
    [InlineData("нечего копировать", LogTone.Warn)]
    [InlineData("  положено 3 файла", LogTone.Good)]
    [InlineData("source : local", LogTone.Muted)]
    [InlineData("[окно] открыто", LogTone.Muted)]
    [InlineData("   ", LogTone.Plain)]
    [InlineData("обычная строка", LogTone.Plain)]
    public void ToneFollowsItsOrderOfRules(string line, LogTone tone) => Assert.Equal(tone, Journal.Tone(line));
}
