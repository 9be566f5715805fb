using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Valdazo.Tests.TestAppBuilder))]

namespace Valdazo.Tests;

/// <summary>
/// The headless Avalonia application the [AvaloniaFact] tests run in, with the Fluent theme so
/// controls get their templates.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .AfterSetup(builder => builder.Instance!.Styles.Add(new FluentTheme()));
}
