/*
 * Drives the Settings and stock connections pages through real clicks and typed fields over a
 * TestDb. It covers saving the language, adding a custom server with its login, duplicating a
 * stock account, tag layout on failed rows in five languages, and a connection test against a
 * local FTP server. Click, ButtonWith and Field find controls the way a user sees them, by visible
 * English text and form labels. Field therefore relies on each label sharing a Panel with exactly
 * one TextBox. Tests that save credentials remove them at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valdazo.Services;
using Valdazo.Services.Upload;
using Valdazo.Tests.Data;
using Valdazo.ViewModels;
using Valdazo.ViewModels.Upload;
using Valdazo.Views;
using Valdazo.Views.Upload;
using Xunit;

namespace Valdazo.Tests.Settings;

/// <summary>
/// The Settings page as a user drives it, over the program's services (TestDb). The stock logins
/// go to the Secret Service (run inside .ci/run's D-Bus session).
/// </summary>
public sealed class SettingsPageTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own database and services, which Dispose releases after the
    /// test.
    /// </summary>
    private readonly TestDb _db = new();

    public void Dispose() => _db.Dispose();

    private static Window Show(Control page)
    {
        var window = new Window { Width = 1200, Height = 1600, Content = page };
        window.Show();
        // RunJobs after Show lets pending layout and bindings run, so the page's controls are in
        // the visual tree before any lookup.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static void Click(Window window, Control target)
    {
        // Clicks at the target's centre translated into window coordinates; RunJobs runs the
        // handlers posted to the dispatcher before the test goes on.
        var centre = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Only visible buttons whose Content is exactly the given string count, and the first in tree
    /// order is used when several share a caption.
    /// </summary>
    private static Button ButtonWith(Control page, string text)
        => page.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.Content as string == text);

    /// <summary>The input beside a form label.</summary>
    private static TextBox Field(Control page, string label)
        => page.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Text == label && t.Classes.Contains("key"))
            .Select(t => ((Panel)t.Parent!).Children.OfType<TextBox>().Single()).Single();

    [AvaloniaFact]
    public void LanguageSavedInThePage_ChangesTheText()
    {
        var page = new SettingsView { DataContext = _db.Get<SettingsWindowViewModel>() };
        var window = Show(page);
        try
        {
            // Index 3 is the entry the assertions below expect to be German ("de",
            // "Einstellungen").
            page.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = 3;
            Click(window, ButtonWith(page, "Save"));

            // App saves CurrentLanguage to settings.json on exit and applies it at the next start.
            Assert.Equal("de", LocalizationService.Instance.CurrentLanguage);
            Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Einstellungen");
        }
        finally
        {
            // English is restored in finally because other tests find controls by English text.
            LocalizationService.Instance.SetLanguage("en");
            window.Close();
        }
    }

    /// <summary>Adds a custom server in the page's form and saves it with the Save button.</summary>
    private static async Task AddCustomServer(
        Window window, StockConnectionsView page, string host, string port, string directory, string login, string password)
    {
        // The add-row button opens an empty form, whose fields are then found by their English
        // labels.
        Click(window, page.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("add-row")));
        Field(page, "Name").Text = "Local FTP";
        Field(page, "Host").Text = host;
        Field(page, "Port").Text = port;
        Field(page, "Photo folder").Text = directory;
        Field(page, "Video folder").Text = directory;
        Field(page, "Login").Text = login;
        Field(page, "Password").Text = password;
        Click(window, ButtonWith(page, "Save"));
        // Awaiting the commit command's running task makes sure the save has finished before the
        // caller reads the store or the credential store.
        await ((StockConnectionsViewModel)page.DataContext!).Form!.CommitCommand.ExecutionTask!;
    }

    [AvaloniaFact]
    public async Task CustomServerAddedInTheForm_IsStoredWithItsLoginInTheKeyring()
    {
        var page = new StockConnectionsView { DataContext = _db.Get<StockConnectionsViewModel>() };
        var window = Show(page);
        try
        {
            await AddCustomServer(window, page, "ftp.example.org", "2121", "/photos", "valdazo", "valdazo-upload");

            // A custom server has no preset id, and the port text "2121" is expected to be stored
            // as the number 2121; the login itself is read from the credential store below.
            var saved = _db.Get<StockConnectionStore>().Current.Connections.Single();
            Assert.Equal((null, "Local FTP", "ftp.example.org", 2121, "/photos", true),
                (saved.PresetId, saved.Name, saved.Overrides.Host, saved.Overrides.Port, saved.Overrides.PhotoDir, saved.HasCredentials));
            var login = await _db.Get<IStockCredentialStore>().GetAsync(saved.Id);
            Assert.Equal(("valdazo", "valdazo-upload"), (login?.Login, login?.Password));
            // Removing the login through StockCredentialQueue keeps it from staying in the
            // session's credential store after the test.
            await _db.Get<StockCredentialQueue>().RemoveAsync(saved.Id);
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task DuplicatingAStock_TagsTheCopyWithItsAccountNameOnce()
    {
        var connections = _db.Get<StockConnectionsViewModel>();
        var page = new StockConnectionsView { DataContext = connections };
        var window = Show(page);
        try
        {
            // Clicking the stock preset by its name opens its form, where a login is saved before
            // duplicating.
            Click(window, page.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Shutterstock"));
            Field(page, "Login").Text = "valdazo";
            Field(page, "Password").Text = "valdazo-upload";
            Click(window, ButtonWith(page, "Save"));
            await connections.Form!.CommitCommand.ExecutionTask!;
            // The form in place before the click is kept so that its DuplicateCommand task can be
            // awaited, whatever Form refers to afterwards.
            var original = connections.Form!;
            Click(window, ButtonWith(page, "Duplicate"));
            await original.DuplicateCommand.ExecutionTask!;
            Dispatcher.UIThread.RunJobs();

            // The copy is expected to be shown once as "Copy: Account 2".
            Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == "Copy: Account 2");
            // Credentials are removed for every stored connection, the original and the copy.
            foreach (var connection in _db.Get<StockConnectionStore>().Current.Connections)
                await _db.Get<StockCredentialQueue>().RemoveAsync(connection.Id);
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// Edited second Shutterstock accounts whose login or connection failed: in every language
    /// their rows show the account and Edited tags whole beside the status, the name giving way.
    /// </summary>
    [AvaloniaFact]
    public void StockRows_ShowTheirTagsWholeBesideAFailedTest()
    {
        // Builds a connection of the same preset with a given account name and a host override;
        // the three rows below use an empty name and two numbered accounts.
        StockConnection Shutterstock(string account) => new()
        {
            Id = Guid.NewGuid(), PresetId = "shutterstock", Name = "Shutterstock", AccountName = account,
            HasCredentials = true, Overrides = new(Host: "127.0.0.1")
        };
        var store = _db.Get<StockConnectionStore>();
        store.Update(settings => settings with { Connections = [Shutterstock(""), Shutterstock("Account 2"), Shutterstock("Account 3")] });
        // Each connection gets a failed last test, Account 2 failing at login and the others at
        // connect, passed with the connection's current test revision.
        foreach (var connection in store.Current.Connections)
            store.TrySetLastTest(connection.Id, new StockConnectionTest(DateTimeOffset.Now, ConnectionTestOutcome.Failed,
                connection.AccountName == "Account 2" ? ConnectionTestStep.Login : ConnectionTestStep.Connect, null), store.TestRevision(connection.Id));
        try
        {
            foreach (var language in new[] { "en", "de", "pl", "ru", "uk" })
            {
                LocalizationService.Instance.SetLanguage(language);
                // A new page is built for each language, so its rows are laid out with that
                // language's text.
                var page = new StockConnectionsView { DataContext = _db.Get<StockConnectionsViewModel>() };
                var window = Show(page);
                var tags = page.GetVisualDescendants().OfType<ListBox>().SelectMany(list => list.GetVisualDescendants()).OfType<TextBlock>()
                    .Where(t => t.IsEffectivelyVisible && t.Parent is Border border && border.Classes.Contains("tag")).ToList();

                // Five visible tag texts across three rows fits an Edited tag on every row plus an
                // account tag on the two rows that have a name.
                Assert.Equal(5, tags.Count);
                // A tag counts as cut when its text layout is wider than its bounds; the half
                // pixel of slack absorbs rounding.
                Assert.All(tags, t => Assert.True(t.TextLayout.Width <= t.Bounds.Width + 0.5, $"{language}: {t.Text} is cut"));
                window.Close();
            }
        }
        finally
        {
            LocalizationService.Instance.SetLanguage("en");
        }
    }

    /// <summary>
    /// Tests the server against the local FTP server of .ci/servers.sh: the form's test line says
    /// how the test went, naming the step a failure stopped at.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("", ": OK", false)]
    [InlineData("-wrong", ": failed at signing in. ", true)]
    public async Task TestingTheConnection_ShowsTheResultInTheForm(string passwordSuffix, string expected, bool failed)
    {
        // Server settings are read as KEY=VALUE lines from the file that VALDAZO_SERVERS_ENV
        // names, or from the default temp path; splitting at the first '=' keeps any '=' inside a
        // value.
        var server = File.ReadAllLines(Environment.GetEnvironmentVariable("VALDAZO_SERVERS_ENV") ?? "/tmp/valdazo-servers.env")
            .Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        var connections = _db.Get<StockConnectionsViewModel>();
        var page = new StockConnectionsView { DataContext = connections };
        var window = Show(page);
        try
        {
            // The failing case appends "-wrong" to the real password, so the expected failure is
            // at the signing-in step.
            await AddCustomServer(window, page, server["VALDAZO_SERVER_HOST"], server["VALDAZO_FTP_PORT"], server["VALDAZO_FTP_DIR"],
                server["VALDAZO_UPLOAD_LOGIN"], server["VALDAZO_UPLOAD_PASSWORD"] + passwordSuffix);
            Click(window, ButtonWith(page, "Test connection"));
            await connections.Form!.TestConnectionCommand.ExecutionTask!;
            Dispatcher.UIThread.RunJobs();

            var testLine = page.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Classes.Contains("test-line"));
            // The text check and the failed class are compared as one tuple.
            Assert.Equal((true, failed), (testLine.Text!.Contains(expected), testLine.Classes.Contains("failed")));
            // The ConnectionId of the form just saved identifies the credentials to remove.
            await _db.Get<StockCredentialQueue>().RemoveAsync(connections.Form.ConnectionId!.Value);
        }
        finally
        {
            window.Close();
        }
    }
}
