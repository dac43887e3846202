/*
 * Tests the SETTINGS and ABOUT pages and the tool update logic. Answered writes the update cache
 * directly with every known tool at 1.0.0 unless changed, and each test ends with
 * Updates.Invalidate so the next one starts clean. Click sends real mouse events to the centre of
 * a control after a layout pass. The theories check version parsing, version comparison and how
 * long LatestAsync trusts its cache.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using DalmeVia.Core;
using Xunit;

namespace DalmeVia.Tests;

/// <summary>The update cache and PATH are shared: these tests run alone.</summary>
[CollectionDefinition("pages", DisableParallelization = true)]
public class PagesCollection;

/// <summary>SETTINGS, ABOUT, versions and tool updates.</summary>
[Collection("pages")]
public class PageTests
{
    static string CacheFile => System.IO.Path.Combine(Paths.State, "updates.json");

    /// <summary>Upstream numbers as if the sources had answered at the given time: no test needs the network.</summary>
    static Dictionary<string, string> Answered(DateTime? at = null, bool answered = true, Action<Dictionary<string, string>>? change = null)
    {
        var latest = Updates.Known.ToDictionary(k => k.Id, _ => "1.0.0");
        change?.Invoke(latest);
        // Checked, Answered and Latest are the fields read back from the cache. The test at the
        // end shows that Checked decides freshness.
        File.WriteAllText(CacheFile, JsonSerializer.Serialize(new { Checked = at ?? DateTime.Now, Answered = answered, Latest = latest }));
        return latest;
    }

    static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// This looks only inside SettingsBody and compares Content exactly, so the caption must match
    /// the displayed text.
    /// </summary>
    static T Captioned<T>(Window window, string caption) where T : ContentControl =>
        Named<Panel>(window, "SettingsBody").GetLogicalDescendants().OfType<T>().First(c => Equals(c.Content, caption));

    static void Click(Window window, Control control)
    {
        // Layout runs first so that Bounds and TranslatePoint reflect a page that has just been
        // shown.
        window.UpdateLayout();
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // RunJobs lets the work that the click queued on the UI thread finish before the test
        // asserts.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void SettingsPageListsTheKnownToolsWithTheirVersions(bool behind)
    {
        var have = Updates.Installed()["rclone"];
        Assert.NotNull(have); // Tools/rclone/rclone.exe is Debian's rclone
        // With behind, the upstream rclone is set far above the installed one; otherwise it equals
        // the installed version.
        Answered(change: latest => latest["rclone"] = behind ? "99.0.0" : have!);
        try
        {
            var window = Shown();
            Click(window, Named<ToggleButton>(window, "SettingsButton"));
            Assert.True(Named<Border>(window, "SettingsHost").IsVisible);
            // A name counts only as a TextBlock sitting directly in a Grid whose text equals a
            // tool's Asked, which skips other mentions of the same word.
            var names = Named<Panel>(window, "SettingsBody").GetLogicalDescendants().OfType<TextBlock>()
                .Where(t => Updates.Known.Any(k => k.Asked == t.Text) && t.Parent is Grid).ToList();
            Assert.Equal(Updates.Known.Select(k => k.Asked), names.Select(t => t.Text));
            (string Text, object? Tip, IBrush? Dot) Row(string name)
            {
                // Children[0] is taken as the dot and Children[2] as the version text, so this
                // helper depends on the row's child order.
                var line = (Grid)names.First(t => t.Text == name).Parent!;
                var runs = ((TextBlock)line.Children[2]).Inlines!.OfType<Run>();
                return (string.Concat(runs.Select(r => r.Text)), ToolTip.GetTip(line), ((Ellipse)line.Children[0]).Fill);
            }
            // The tooltip holds a pending text until the version lookup ends, so the test waits
            // until it changes.
            Until(() => Row("rclone").Tip is string tip && !tip.StartsWith("Узнаю"));
            var rclone = Row("rclone");
            // A tool that is behind shows the installed number, an arrow and the upstream number,
            // with the Tangerine dot; a current tool shows only its number with DotOk.
            Assert.Equal(behind ? have + "  →  99.0.0" : have, rclone.Text);
            Assert.Equal(behind ? "Доступна версия 99.0.0. Кнопка ОБНОВИТЬ поставит её." : "Стоит свежая версия.", rclone.Tip);
            Assert.Same(App.Ink(behind ? "Tangerine" : "DotOk"), rclone.Dot);
            var cloudflared = Row("cloudflared");
            // cloudflared is not installed in either case, so its row shows an absent marker
            // before the arrow.
            Assert.Equal("нет  →  1.0.0", cloudflared.Text);
            Assert.Equal("Не установлен. Кнопка ОБНОВИТЬ поставит версию 1.0.0.", cloudflared.Tip);
            // UpdateDot is expected in both cases, since at least cloudflared is missing.
            Assert.True(Named<Ellipse>(window, "UpdateDot").IsVisible);
            window.Close();
        }
        finally { Updates.Invalidate(); }
    }

    [AvaloniaFact]
    public void AboutPageOpensADocumentWithTheSystemOpener()
    {
        Answered();
        // A recorder named xdg-open, placed first on PATH, catches the opener call; PATH and the
        // recorder folder are restored in finally.
        var bin = System.IO.Path.GetDirectoryName(Recorder("xdg-open", out var said))!;
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var window = Shown();
            var about = Named<ToggleButton>(window, "AboutButton");
            Click(window, about);
            Assert.True(about.IsChecked);
            Click(window, Captioned<Button>(window, "РУКОВОДСТВО"));
            Until(() => File.Exists(said));
            // The guide expected is the one for the current language code.
            var guide = System.IO.Path.Combine(Paths.Root, "Docs", "USER_GUIDE_" + (Lang.Code == "ru" ? "RU" : "EN") + ".md");
            // The recorded line must end with a bar followed by the guide path.
            Assert.EndsWith("|" + guide, File.ReadAllText(said).Trim());
            Assert.True(File.Exists(guide));
            // A second click on ABOUT closes the page host.
            Click(window, about);
            Assert.False(Named<Border>(window, "SettingsHost").IsVisible);
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, true);
            Updates.Invalidate();
        }
    }

    [AvaloniaFact]
    public void EditorChoiceAndHintsSwitchHold()
    {
        Answered();
        var settings = Settings.Current;
        // Keeps the two settings this test changes so that finally can restore and save them.
        var (editor, hide) = (settings.Editor, settings.HideHints);
        settings.HideHints = false;
        try
        {
            var window = Shown();
            Click(window, Named<ToggleButton>(window, "SettingsButton"));
            Click(window, Captioned<ToggleButton>(window, "micro"));
            Click(window, Captioned<ToggleButton>(window, "ПОДПИСИ ПОД КНОПКАМИ"));
            // Settings.Load reads back from storage, which shows the clicks were saved at once.
            Assert.Equal(("micro", true), (Settings.Load().Editor, Settings.Load().HideHints));
            // Editor choices exclude each other: picking micro leaves the other editor unchecked.
            Assert.False(Captioned<ToggleButton>(window, "Microsoft Edit").IsChecked);
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.False(Named<Border>(window, "SettingsHost").IsVisible);
            Assert.False(Named<ToggleButton>(window, "SettingsButton").IsChecked);
            window.Close();
            // The next start keeps the hints hidden.
            var next = Shown();
            // The hint labels in ActionRow are the ones the switch hides, and the new window must
            // start with them hidden.
            var hints = Named<Panel>(next, "ActionRow").GetLogicalDescendants().OfType<TextBlock>().Where(t => t.Classes.Contains("hint")).ToList();
            Assert.NotEmpty(hints);
            Assert.All(hints, t => Assert.False(t.IsVisible));
            next.Close();
        }
        finally
        {
            (settings.Editor, settings.HideHints) = (editor, hide);
            settings.Save();
            Updates.Invalidate();
        }
    }

    [AvaloniaFact]
    public void UpdateButtonRunsTheScriptAndTheJournalShowsItsEnd()
    {
        Answered();
        // The cache's write time before the run lets a later rewrite prove that the job asked
        // again.
        var written = File.GetLastWriteTime(CacheFile);
        var window = Shown();
        Click(window, Named<ToggleButton>(window, "SettingsButton"));
        Click(window, Captioned<Button>(window, "ОБНОВИТЬ"));
        // The longer limit passed to Until leaves room for the update script to run.
        Until(() => Log(window).Contains("===== ОБНОВЛЕНИЕ ИНСТРУМЕНТОВ: "), 120);
        // Here the sources do not answer (or the builds are Windows ones): it says what did not come.
        Assert.Contains("Не скачалось: rclone, cloudflared, Windows Terminal, PeaZip, Microsoft Edit, micro", Log(window));
        Assert.Contains("ОБНОВЛЕНИЕ ИНСТРУМЕНТОВ: код 1", Log(window));
        // The job's end dropped the cached answer and asked again.
        Until(() => File.Exists(CacheFile) && File.GetLastWriteTime(CacheFile) > written);
        window.Close();
        Updates.Invalidate();
    }

    [Theory]
    [InlineData("rclone v1.60.1-DEV", "1.60.1")]
    [InlineData("build 22", null)]
    [InlineData(null, null)]
    public void NumberTakesTheDottedNumberOnly(string? said, string? number) => Assert.Equal(number, Updates.Number(said));

    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.2.3.4.5", "1.2.3.4.6", true)]
    public void IsNewerComparesPartsAsNumbers(string latest, string installed, bool newer) =>
        Assert.Equal(newer, Updates.IsNewer(latest, installed));

    /// <summary>
    /// An answered cache is kept at 60 minutes but refreshed at 7 hours. An unanswered one is kept
    /// at 10 minutes but refreshed at 20. A cache missing a known tool, or a forced call, is
    /// refreshed even at 1 minute.
    /// </summary>
    [Theory]
    [InlineData(60, true, true, false, true)]
    [InlineData(7 * 60, true, true, false, false)]
    [InlineData(10, false, true, false, true)]
    [InlineData(20, false, true, false, false)]
    [InlineData(1, true, false, false, false)]
    [InlineData(1, true, true, true, false)]
    public async Task LatestKeepsItsCacheOnlyWhileFresh(int minutes, bool answered, bool complete, bool force, bool kept)
    {
        var at = DateTime.Now.AddMinutes(-minutes);
        var latest = Answered(at, answered, latest => { if (!complete) latest.Remove("micro"); });
        try
        {
            var got = await Updates.LatestAsync(force);
            // If Checked still equals the written time within a second, the cache was kept;
            // otherwise it was rewritten.
            var stamped = JsonDocument.Parse(File.ReadAllText(CacheFile)).RootElement.GetProperty("Checked").GetDateTime();
            Assert.Equal(kept, Math.Abs((stamped - at).TotalSeconds) < 1);
            if (kept) Assert.Equal(latest, got);
        }
        finally { Updates.Invalidate(); }
    }
}
