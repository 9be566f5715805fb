/*
 * Checks that switching the shared LocalizationService to German raises TextChanged with the old
 * and new language codes, and that a TextBlock bound through LocalizeExtension re-reads its text.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Valdazo.Markup;
using Valdazo.Models;
using Valdazo.Services;
using Xunit;

namespace Valdazo.Tests.Localization;

public class LocalizationServiceTests
{
    [AvaloniaFact]
    public void SetLanguage_RaisesTextChangedAndUpdatesLocalizedBindings()
    {
        // Instance is shared across tests, so the finally block puts English back whatever the
        // outcome.
        var service = LocalizationService.Instance;
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, (IBinding)new LocalizeExtension("Common_Cancel").ProvideValue(null!));
        var window = new Window { Content = label };
        // The window is shown so the binding is attached to a live control tree before the
        // language changes.
        window.Show();
        UiTextChange? change = null;
        service.TextChanged += (_, c) => change = c;
        try
        {
            Assert.Equal("Cancel", label.Text);

            service.SetLanguage("de");

            Assert.Equal(("en", "de"), (change?.Before.LanguageCode, change?.After.LanguageCode));
            Assert.Equal("Abbrechen", label.Text);
        }
        finally
        {
            service.SetLanguage("en");
            window.Close();
        }
    }
}
