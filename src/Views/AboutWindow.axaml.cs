/*
 * Code-behind for an about dialog: it loads its markup, shows the app version, and turns button
 * clicks into opening site pages or a local notices file through a launcher service taken from the
 * app's service container.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Valdazo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Left null in design mode, so every handler checks it before use and then does nothing.
    /// </summary>
    private readonly IExternalLauncher? _launcher;
    private readonly IUiTextSource? _texts;

    public AboutWindow()
    {
        AvaloniaXamlLoader.Load(this);
        this.FindControl<TextBlock>("VersionText")!.Text = AppVersion.Display;
        // The version is filled in before this return, so the previewer still shows it.
        if (Design.IsDesignMode)
            return;

        _launcher = App.Services.GetRequiredService<IExternalLauncher>();
        _texts = App.Services.GetRequiredService<IUiTextSource>();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void OnWhatsNewClick(object? sender, RoutedEventArgs e)
        => Open(language => SiteUrls.Changelog(language, AppVersion.Current));

    private void OnTermsClick(object? sender, RoutedEventArgs e)
        => Open(language => SiteUrls.Page(language, "/terms"));

    private void OnPrivacyClick(object? sender, RoutedEventArgs e)
        => Open(language => SiteUrls.Page(language, "/privacy"));

    /// <summary>Opens a site page in the user's current interface language.</summary>
    private void Open(Func<string, string> url)
    {
        if (_launcher == null || _texts == null)
            return;
        // The language code is read at click time, so the link follows the interface language in
        // use when the button is pressed.
        _launcher.Open(url(_texts.Text.LanguageCode));
    }

    /// <summary>
    /// The notices file is expected beside the application binaries, not on the site.
    /// </summary>
    private void OnLicensesClick(object? sender, RoutedEventArgs e)
        => _launcher?.Open(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"));
}
