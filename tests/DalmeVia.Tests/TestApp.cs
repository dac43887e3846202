using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(DalmeVia.Tests.TestApp))]

namespace DalmeVia.Tests;

/// <summary>The program's own App, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
