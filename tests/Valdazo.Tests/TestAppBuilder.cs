using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Valdazo.Tests.TestAppBuilder))]

namespace Valdazo.Tests;

/// <summary>
/// The headless application the view tests run in: Skia drawing, the program's fonts, FluentTheme
/// and the program's own resources and styles at application level, as App.axaml merges them.
/// </summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont()
        .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" });

    private sealed class TestApp : Application
    {
        public override void Initialize()
        {
            var baseUri = new Uri("avares://Valdazo/");
            Resources.MergedDictionaries.Add(new ResourceInclude(baseUri) { Source = new Uri("avares://Valdazo/Themes/Resources.axaml") });
            Resources.MergedDictionaries.Add(new ResourceInclude(baseUri) { Source = new Uri("avares://Valdazo/Themes/TextConverters.axaml") });
            Styles.Add(new FluentTheme());
            Styles.Add(new StyleInclude(baseUri) { Source = new Uri("avares://Valdazo/Themes/Styles.axaml") });
        }
    }
}
