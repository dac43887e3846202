/*
 * Covers file search and mask marking. Folder builds a temporary tree. The UI tests open the left
 * panel on that tree and work through the search window or the mask flyout, checking rows, the
 * cursor, the panel path and saved mask sets. The other tests call SearchQuery, Mask, AgeFilter
 * and SearchRun directly with fixed inputs. Where order could vary, names are sorted with Order
 * before comparing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using DalmeVia.Core;
using DalmeVia.Views;
using Xunit;

namespace DalmeVia.Tests;

public class SearchTests
{
    /// <summary>
    /// Each file holds its own relative name, so none is empty; subfolders are created first.
    /// </summary>
    internal static string Folder(params string[] files)
    {
        var dir = Directory.CreateTempSubdirectory("dv-").FullName;
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.WriteAllText(Path.Combine(dir, file), file);
        }
        return dir;
    }

    [AvaloniaFact]
    public void SearchFindsGoesToTheFileAndFeedsThePanelUntilEsc()
    {
        var dir = Folder("sub/Отчёт 2026.docx", "plan.txt");
        var window = new MainWindow();
        window.Show();
        var panel = window.FindControl<FilePanel>("LeftPanel")!;
        panel.Open("local", dir);
        Until(() => panel.Rows.Count == 2);
        Click(window.FindControl<Button>("MidSearch")!);
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F, KeyModifiers = KeyModifiers.Control });
        var search = window.OwnedWindows.OfType<SearchWindow>().Single();
        // A slash-wrapped key is a regex; this one has an unclosed bracket, so Start reports the
        // error instead of searching.
        search.SetKeys("/[/");
        search.Start();
        Assert.Contains("выражение не читается", search.StatusText);
        // The lower-case key finds the capitalised name inside sub.
        search.SetKeys("отчёт");
        search.Start();
        Until(() => !search.Running);
        Assert.Equal(Path.Combine("sub", "Отчёт 2026.docx"), Assert.Single(search.Rows).Rel);
        // GoRow opens the found file's folder in the panel and puts the cursor on the file.
        search.GoRow(0);
        Until(() => panel.CursorRow?.Name == "Отчёт 2026.docx");
        Assert.Equal(dir + "/sub", panel.Path);
        panel.Open("local", dir);
        // FeedPanel shows the results in the panel; Escape in the list returns to the plain
        // two-row listing.
        search.FeedPanel();
        Assert.True(panel.ShowingFound);
        panel.ListArea.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Until(() => !panel.ShowingFound && panel.Rows.Count == 2);
        // ОЧИСТИТЬ while the batches of a search wait for the busy UI thread: they stay out of the grid.
        search.Start();
        // The sleep keeps the UI thread busy while found results queue up.
        Thread.Sleep(2000);
        Click(search.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "ОЧИСТИТЬ"));
        Until(() => !search.Running);
        Assert.Empty(search.Rows);
        window.Close();
    }

    [AvaloniaFact]
    public void MaskWindowMarksAddsAndKeepsTheSet()
    {
        var dir = Folder("a.docx", "b.pdf", "2026-plan.txt", "c.txt");
        var window = new MainWindow();
        window.Show();
        var panel = window.FindControl<FilePanel>("LeftPanel")!;
        panel.Open("local", dir);
        Until(() => panel.Rows.Count == 4);
        var mid = window.FindControl<Button>("MidMask")!;
        Click(mid);
        var body = (Control)((Flyout)FlyoutBase.GetAttachedFlyout(mid)!).Content!;
        Button Named(string text) => body.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == text);
        var box = body.GetLogicalDescendants().OfType<TextBox>().First();
        // Two masks, an extension and a prefix with a wildcard; they mark a.docx and the plan
        // file, and the set is saved.
        box.Text = "docx, 2026-*";
        Click(Named("СОХРАНИТЬ НАБОР"));
        Click(Named("ОТМЕТИТЬ"));
        Assert.Equal(["2026-plan.txt", "a.docx"], panel.Rows.Where(r => r.Checked).Select(r => r.Name).Order());
        Assert.Contains(Settings.Current.MaskSets, set => set.Masks == "docx, 2026-*");
        box.Text = "pdf";
        // Adding pdf keeps the earlier marks, making three.
        Click(Named("ДОБАВИТЬ К ОТМЕТКАМ"));
        Assert.Equal(3, panel.Rows.Count(r => r.Checked));
        Until(() => Log(window).Contains("[маски] pdf: отмечено 1"));
        // A saved set's button puts its masks back into the box.
        Click(Named("docx, 2026-*"));
        Assert.Equal("docx, 2026-*", box.Text);
        Click(Named("УБРАТЬ НАБОР"));
        Assert.DoesNotContain(Settings.Current.MaskSets, set => set.Masks == "docx, 2026-*");
        window.Close();
    }

    [Fact]
    public void KeysSplitWordsExtensionsMasksAndExpressions()
    {
        // Commas split the keys and blanks drop out; a leading dot makes a type, slashes make a
        // regex, the rest are names; a plain word gets * on both sides, while a mask stays as it
        // is.
        var keys = SearchQuery.Keys(" отчёт, .dwg, 2026-*, /^IMG_\\d{1,4}/ ,, ");
        Assert.Equal([".dwg"], keys.Types);
        Assert.Equal(["отчёт", "2026-*"], keys.Names);
        Assert.Equal(["^IMG_\\d{1,4}"], keys.Regexes);
        Assert.Equal(["*отчёт*", "2026-*"], SearchQuery.NameMasks(keys.Names));
        Assert.NotNull(SearchQuery.RegexError("["));
    }

    [Theory]
    [InlineData("Report.DOCX", "*.docx", true)]
    [InlineData("a.pdf", ".pdf", true)]
    [InlineData("a.pdf.bak", "pdf", false)]
    [InlineData("2026-01.txt", "2026-*", true)]
    [InlineData("x2026-01.txt", "2026-*", false)]
    [InlineData("a1.txt", "a?.txt", true)]
    public void MaskMatchesWildcardsAndExtensions(string name, string mask, bool hit) =>
        Assert.Equal(hit, Mask.Matches(name, Mask.Compile([mask, " "])));

    [Theory]
    [InlineData(AgeLimit.Off, null, true)]
    [InlineData(AgeLimit.Hour, null, false)]
    [InlineData(AgeLimit.Hour, 0.5, true)]
    [InlineData(AgeLimit.Day, 25.0, false)]
    [InlineData(AgeLimit.Week, 100.0, true)]
    public void AgeFilterFits(AgeLimit age, double? hoursAgo, bool fits)
    {
        var now = DateTime.Now;
        // Off fits even with no date; Hour rejects a missing date; 25 hours exceeds a day, and 100
        // hours fits within a week.
        Assert.Equal(fits, AgeFilter.Fits(age, hoursAgo is { } h ? now.AddHours(-h) : null, now));
    }

    [Fact]
    public void RemoteRunFindsByGroupAndAgeAndAMissingFolderIsTrouble()
    {
        var dir = Folder("x/a.pdf", "x/b.PDF", "old.pdf", "c.txt");
        File.SetLastWriteTime(Path.Combine(dir, "old.pdf"), DateTime.Now.AddDays(-3));
        var found = new List<Found>();
        SearchProgress? last = null;
        // ":local:" is rclone's on-the-fly local backend. Only the two PDFs under x fit: old.pdf
        // is three days old and c.txt is no PDF; all four files and one folder are counted.
        SearchRun.Run(":local:" + dir, new SearchQuery { Groups = ["pdf"], Age = AgeLimit.Day }, found.AddRange, p => last = p, CancellationToken.None);
        Assert.Equal(["x/a.pdf", "x/b.PDF"], found.Select(f => f.Rel).Order());
        Assert.Equal((2, 1, 4, true, ""), (last!.Found, last.Folders, last.Files, last.Done, last.Trouble));
        // A missing folder ends with a non-empty Trouble.
        SearchRun.Run(Path.Combine(dir, "none"), new SearchQuery(), _ => { }, p => last = p, CancellationToken.None);
        Assert.NotEqual("", last.Trouble);
    }
}
