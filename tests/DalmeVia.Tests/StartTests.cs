/*
 * Two start-up checks: a headless main window shows the version, writes its launch line to the
 * journal and opens the left panel on the current section's left source; and the bundled
 * PowerShell returns a script's exit code along with its output.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DalmeVia.Core;
using DalmeVia.Views;
using Xunit;

namespace DalmeVia.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void MainWindowOpensWithVersionPanelsAndJournal()
    {
        var window = new MainWindow();
        window.Show();
        Assert.Equal("DALMEVIA " + Paths.Version, window.FindControl<TextBlock>("VersionText")!.Text);
        Assert.NotEqual("", Paths.Version);
        // The journal line arrives through posted work, so the dispatcher queue is drained before
        // the journal is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Contains("запуск", Log(window));
        Assert.Equal(Sources.SectionOf(Settings.Current.Section).Left, window.FindControl<FilePanel>("LeftPanel")!.SourceKey);
        window.Close();
    }

    [Fact]
    public void BundledPowerShellHandsBackTheExitCode()
    {
        var script = Path.Combine(Path.GetTempPath(), $"exit3-{Guid.NewGuid():N}.ps1");
        // A GUID-named temporary script that prints one line and then exits with code 3.
        File.WriteAllText(script, "Write-Output 'said'\nexit 3\n");
        try
        {
            Assert.NotNull(Paths.Ps);
            var (code, output) = Scripts.Capture(script, [], true);
            Assert.Equal(3, code);
            Assert.Contains("said", output);
        }
        finally { File.Delete(script); }
    }
}
