global using static DalmeVia.Tests.Ui;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DalmeVia.Tests.TestApp))]
// The tests share the program's statics (settings, sources, language), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DalmeVia.Tests;

/// <summary>The program's own App, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>What every window test does: wait on posted work, read the journal, press a button.</summary>
public static class Ui
{
    /// <summary>Let posted work (and background jobs) run until the condition holds.</summary>
    public static void Until(Func<bool> done, int seconds = 60)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(20))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Dispatcher.UIThread.RunJobs();
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The journal's text as the window shows it.</summary>
    public static string Log(Window window) =>
        string.Concat(window.FindControl<SelectableTextBlock>("LogBox")!.Inlines!.OfType<Run>().Select(run => run.Text));

    public static void Click(Control control) =>
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>A program that writes its folder and arguments into said.txt beside it.</summary>
    public static string Recorder(string name, out string said)
    {
        var dir = Directory.CreateTempSubdirectory("dv-tool-").FullName;
        said = Path.Combine(dir, "said.txt");
        File.WriteAllText(Path.Combine(dir, name), $"#!/bin/sh\necho \"$PWD|$*\" > '{said}'\n");
        File.SetUnixFileMode(Path.Combine(dir, name), (UnixFileMode)0b111_101_101);
        return Path.Combine(dir, name);
    }

    /// <summary>A new main window, shown, its first posted work done.</summary>
    public static MainWindow Shown()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }
}
