/*
 * Drives packing and unpacking through the main window and checks the archiving helpers directly.
 * Open points the right panel at the target and the left at the source, waits for rows and marks
 * them all. Accept clicks a toolbar button and then the default button of the dialog that opens.
 * The real 7z program builds the inputs and verifies the results, so it must be on PATH. Folder,
 * Until, Log and Click come from SearchTests.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using DalmeVia.Core;
using DalmeVia.Views;
using Xunit;
using static DalmeVia.Tests.SearchTests;

namespace DalmeVia.Tests;

public class PackTests
{
    static (MainWindow, FilePanel) Open(string from, string to)
    {
        var window = new MainWindow();
        window.Show();
        var (left, right) = (window.FindControl<FilePanel>("LeftPanel")!, window.FindControl<FilePanel>("RightPanel")!);
        // The right panel is the other panel, where packing and unpacking write their output.
        right.Open("local", to);
        left.Open("local", from);
        Until(() => left.Rows.Count > 0);
        // Marking every row makes the action cover all items in the source.
        left.SetMarks(true);
        return (window, left);
    }

    static void Accept<T>(MainWindow window, string button) where T : Window
    {
        Click(window.FindControl<Button>(button)!);
        Until(() => window.OwnedWindows.OfType<T>().Any());
        // This picks the first button with IsDefault, which in a ChoiceWindow dialog is OK.
        Click(window.OwnedWindows.OfType<T>().Single().GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault));
    }

    static int SevenZip(params string[] args)
    {
        // Only the exit code is returned to callers.
        using var run = Process.Start(new ProcessStartInfo("7z", args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        run.WaitForExit();
        return run.ExitCode;
    }

    [AvaloniaFact]
    public void PackMakesEachArchiveNamedAndTestedInTheOtherPanel()
    {
        var (from, to) = (Folder("docs.2024/a.txt", "b.txt"), Folder());
        // LZ4 and the ZSTD wrapper, kept from a machine with their tools, drop out where they are not found.
        Settings.Current.Pack = new PackOptions { Formats = ["lz4", "7z", "sfx"], SfxWrappers = ["zstd"], Encryption = "names", Password = "pw", Prefix = "N_" };
        var (window, _) = Open(from, to);
        Accept<PackDialog>(window, "PackButton");
        // Two items times two formats give four tested archives.
        Until(() => Log(window).Split('\n').Count(line => line.Contains(to) && line.Contains("проверен")) == 4);
        // The prefix N_ numbers items in order: 1 for the folder and 2 for b.txt. The .2024 part
        // of the folder name stays in the stem.
        Assert.Equal(["1_docs.2024.7z", "1_docs.2024.exe", "2_b.7z", "2_b.exe"], Directory.GetFiles(to).Select(Path.GetFileName).Order());
        // A listing with an empty password must fail, which shows that the names are encrypted.
        Assert.NotEqual(0, SevenZip("l", "-p", Path.Combine(to, "1_docs.2024.7z")));
        // After the run the password is cleared from the options, and formats and wrappers whose
        // tools are missing are dropped.
        Assert.Equal("", Settings.Current.Pack.Password);
        Assert.Equal(["7z", "sfx"], Settings.Current.Pack.Formats);
        Assert.Empty(Settings.Current.Pack.SfxWrappers);
        window.Close();
    }

    [AvaloniaFact]
    public void UnpackSmartTakesFirstVolumesIntoTheOtherPanel()
    {
        // part.7z.002 is a later volume and must be skipped, so only two archives get unpacked.
        var (from, to) = (Folder("one/x.txt", "y.txt", "z.txt", "part.7z.002"), Folder());
        SevenZip("a", Path.Combine(from, "one.zip"), Path.Combine(from, "one"));
        SevenZip("a", Path.Combine(from, "many.7z"), Path.Combine(from, "y.txt"), Path.Combine(from, "z.txt"));
        // The source folder is removed so that only the archive can bring it back.
        Directory.Delete(Path.Combine(from, "one"), true);
        Settings.Current.Unpack = new UnpackOptions { Target = "other", Mode = "smart" };
        var (window, _) = Open(from, to);
        Accept<UnpackDialog>(window, "UnpackButton");
        Until(() => Log(window).Split('\n').Count(line => line.Contains("распакован: ") && line.Contains(to)) == 2);
        // In smart mode the zip whose single top entry is "one" unpacks straight into the target.
        // The archive holding two loose files gets a folder named after itself.
        Assert.True(File.Exists(Path.Combine(to, "one", "x.txt")));
        Assert.True(File.Exists(Path.Combine(to, "many", "z.txt")));
        window.Close();
    }

    /// <summary>
    /// N in the prefix or suffix becomes the number, and Underscore turns spaces into underscores:
    /// a two-word stem with suffix _vN and number 1 becomes word_word_v1.
    /// </summary>
    [Theory]
    [InlineData("N_", "", false, "Отчёт 2026", "1_Отчёт 2026")]
    [InlineData("", "_vN", true, "Отчёт 2026", "Отчёт_2026_v1")]
    [InlineData("NEW ", " N", false, "a", "NEW a 1")]
    public void DisplayNameNumbersAStandingN(string prefix, string suffix, bool underscore, string stem, string name) =>
        Assert.Equal(name, Archiver.DisplayName(stem, new PackOptions { Prefix = prefix, Suffix = suffix, Underscore = underscore }, 1));

    /// <summary>
    /// Any encryption other than none is refused for zip, and an empty reason means the combination
    /// is allowed.
    /// </summary>
    [Theory]
    [InlineData("7z", "names", true)]
    [InlineData("zip", "password", false)]
    [InlineData("zip", "none", true)]
    public void OnlySevenZipAndSfxEncrypt(string format, string encryption, bool allowed) =>
        Assert.Equal(allowed, Archiver.DisabledReason(format, encryption) == "");

    /// <summary>
    /// The target already holds "taken" and folder "a". In smart mode, a single top "only" goes
    /// straight into the target, while a clash with "taken" or two tops gives folder a. Folder mode
    /// gives a, or "a (2)" when rename is on. Flat mode always unpacks into the target.
    /// </summary>
    [Theory]
    [InlineData("smart", "only", false, "")]
    [InlineData("smart", "taken", false, "a")]
    [InlineData("smart", "only,two", false, "a")]
    [InlineData("folder", "only", true, "a (2)")]
    [InlineData("folder", "only", false, "a")]
    [InlineData("flat", "only,two", true, "")]
    public void UnpackLayout(string mode, string tops, bool rename, string into)
    {
        var target = Folder("taken", "a/x");
        Assert.Equal(Path.Combine(target, into).TrimEnd('/'), Archiver.UnpackInto(mode, target, "a", tops.Split(','), rename));
    }

    /// <summary>
    /// The first volume counts as 1, the .002 part and a .z01 part count as 2, and a file that is
    /// not an archive gives 0.
    /// </summary>
    [Theory]
    [InlineData("a.7z", 1)]
    [InlineData("a.7z.002", 2)]
    [InlineData("a.part1.rar", 1)]
    [InlineData("a.z01", 2)]
    [InlineData("a.txt", 0)]
    public void FirstVolumesOnly(string name, int volume) => Assert.Equal(volume, Archiver.Volume(name));
}
