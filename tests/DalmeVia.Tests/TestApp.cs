using Avalonia;
using Avalonia.Headless;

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
