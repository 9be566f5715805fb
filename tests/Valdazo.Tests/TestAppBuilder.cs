using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Valdazo.Tests.TestAppBuilder))]

namespace Valdazo.Tests;

/// <summary>
/// The headless Avalonia app that [AvaloniaFact] tests run in.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
