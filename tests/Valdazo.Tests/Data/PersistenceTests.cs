/*
 * Round-trips settings and window/layout state through PersistenceService in a temp directory. It
 * also checks that a missing, truncated or null JSON file loads as default objects.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Valdazo.Models;
using Valdazo.Services;
using Xunit;

namespace Valdazo.Tests.Data;

public sealed class PersistenceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("valdazo-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A new service is built for every call, so each load must come from the files on disk and not
    /// from an earlier instance.
    /// </summary>
    private PersistenceService Service() => new(NullLogger<PersistenceService>.Instance, _dir);

    [Fact]
    public void SettingsAndStateComeBackAsSaved()
    {
        var settings = new PersistedSettings
        {
            JobConfig = new JobConfig { TitleLength = 80, KeywordsPosition = KeywordsPosition.Start, City = "Lviv" },
            DreamstimeExport = new DreamstimeExportOptions { Free = true, SrPrice = 5 },
            Ui = new PersistedUi { Language = "de", IncludeFolderNameInCsvExport = true, ShowTrayIcon = false },
        };
        var state = new PersistedState
        {
            Window = new PersistedWindow { Width = 1280, Height = 720, IsMaximized = true },
            Layout = new PersistedLayout { FormCollapsed = true, Stage = WorkspaceStage.Upload },
        };
        Service().SaveSettings(settings);
        Service().SaveState(state);

        // The loaded objects must compare equal to the ones saved, across nested options, enums
        // and strings.
        Assert.Equal(settings, Service().LoadSettings());
        Assert.Equal(state, Service().LoadState());
    }

    /// <summary>
    /// Three cases: no files at all, JSON cut off mid-object, and the JSON literal null. Each must
    /// load as defaults and not throw.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"ui\": ")]
    [InlineData("null")]
    public void AMissingOrBrokenFileLoadsAsDefaults(string? content)
    {
        if (content is not null)
        {
            File.WriteAllText(Path.Combine(_dir, "settings.json"), content);
            File.WriteAllText(Path.Combine(_dir, "state.json"), content);
        }

        Assert.Equal(new PersistedSettings(), Service().LoadSettings());
        Assert.Equal(new PersistedState(), Service().LoadState());
    }
}
