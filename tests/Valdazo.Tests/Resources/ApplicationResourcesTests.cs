/*
 * Checks the application-level resources the views depend on. Every looked-up key must resolve to
 * an instance of its expected type, and the mono font key must load a real glyph typeface. The Btn
 * control theme must render its template with the icon, the sizes and the hover colour. All
 * lookups go through Application.Current of the headless test application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Valdazo.Controls;
using Xunit;
using Path = Avalonia.Controls.Shapes.Path;

namespace Valdazo.Tests.Resources;

public class ApplicationResourcesTests
{
    // Every key the views (StaticResource/DynamicResource) and the code-built views (FindResource,
    // GetResourceObservable) look up, under the type their users set it as.
    private static readonly (Type Type, string Keys)[] KeysByType =
    [
        (typeof(Color), "AccentColor AccentColorHover AccentColorPress VideoPlaceholderTopColor VideoPlaceholderBottomColor"),
        (typeof(IBrush), "AccentBrush AccentInkBrush AccentSoftBrush AccentSoftBorderBrush DangerBrush DangerSoftBrush WarnBrush "
            + "WarnSoftBrush InfoBrush InkBrush Ink2Brush Ink3Brush OnInkBrush LineBrush SideBrush SurfaceBrush HoverBrush "
            + "MutedFillBrush DefaultText DefaultTextDark DefaultTextLight"),
        (typeof(CornerRadius), "RadiusXs RadiusSm RadiusMd RadiusLg RadiusPill RadiusMdTopInner RadiusMdBottomInner"),
        (typeof(Thickness), "PageMargin BarPadding"),
        (typeof(double), "BarHeight"),
        (typeof(FontFamily), "JetBrainsMono"),
        (typeof(ControlTheme), "Btn NavItem SortHeaderButton"),
        (typeof(StreamGeometry), "IconChevronDown IconChevronRight IconChevronUp IconCopy IconExport IconFolder IconFolderFill "
            + "IconFolderOpen IconInfo IconLock IconLogin IconLogout IconMerge IconMergeFill IconNewTab IconPencil IconPlay "
            + "IconRefresh IconRenew IconSettings IconSettingsFill IconStats IconStop IconSuccess IconUpload IconUploadFill "
            + "IconWarning IconXMark IconZoom"),
        (typeof(IValueConverter), "StatusToBackground StatusToForeground LengthSeverityToBackground LengthSeverityToForeground"),
        (typeof(IMultiValueConverter), "SortIndicator StatusToText StatusToTooltip LengthSeverityToTooltip"),
    ];

    [AvaloniaFact]
    public void Every_key_the_views_look_up_resolves_at_application_level_to_its_type()
    {
        // Each group's keys are split on single spaces and paired with the group's type. A key is
        // reported when it is missing or its value is not an instance of that type, so a failure
        // names every offending key. A SolidColorBrush, for example, satisfies IBrush.
        var wrong = KeysByType
            .SelectMany(group => group.Keys.Split(' ').Select(key => (key, group.Type)))
            .Where(entry => !Application.Current!.TryFindResource(entry.key, out var value) || !entry.Type.IsInstanceOfType(value))
            .Select(entry => entry.key)
            .ToList();

        Assert.Empty(wrong);
    }

    [AvaloniaFact]
    public void The_mono_font_key_loads_the_bundled_JetBrains_Mono()
    {
        var family = (FontFamily)Application.Current!.FindResource("JetBrainsMono")!;

        // The family name of the resolved glyph typeface is compared, so a fallback to another
        // font fails the test.
        Assert.True(FontManager.Current.TryGetGlyphTypeface(new Typeface(family), out var glyphs));
        Assert.Equal("JetBrains Mono", glyphs!.FamilyName);
    }

    [AvaloniaFact]
    public void A_primary_small_Btn_renders_its_template_with_the_icon_and_the_hover_colour()
    {
        var app = Application.Current!;
        var button = new Button { Content = "Start", Theme = (ControlTheme)app.FindResource("Btn")!, Classes = { "primary", "sm" } };
        ButtonIcon.SetIcon(button, (Geometry)app.FindResource("IconPlay")!);
        var window = new Window { Width = 200, Height = 100, Content = button };
        window.Show();
        // Capturing a frame runs layout and applies the template, so the named Root border and
        // Icon path exist before they are looked up.
        window.CaptureRenderedFrame();

        var root = button.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "Root");
        var icon = button.GetVisualDescendants().OfType<Path>().Single(p => p.Name == "Icon");
        Assert.Same(app.FindResource("AccentBrush"), root.Background);
        // With the primary and sm classes, the button is expected to take the accent brush, a
        // height of 26 and a 12-wide icon.
        Assert.Equal(26, button.Bounds.Height);
        Assert.True(icon.IsEffectivelyVisible);
        Assert.Equal(12, icon.Bounds.Width);

        // Moving the pointer onto the button gives it the hover state; the background is then
        // compared by colour, not by instance, against AccentColorHover.
        window.MouseMove(button.TranslatePoint(new Point(5, 5), window)!.Value);
        Assert.Equal((Color)app.FindResource("AccentColorHover")!, ((ISolidColorBrush)root.Background!).Color);
    }
}
