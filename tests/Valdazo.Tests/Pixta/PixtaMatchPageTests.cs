/*
 * Drives the Pixta match page against two scanned folders whose file content comes from a
 * dictionary, not from the files. A Pixta upload CSV is loaded, the one ambiguous row is resolved
 * by checking a radio button in the shown view, and the filled CSV is written next to the input. A
 * second test checks the error shown, and that export is disabled, for a CSV that cannot be
 * matched.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Tests.Data;
using Valdazo.ViewModels;
using Xunit;

namespace Valdazo.Tests.Pixta;

public sealed class PixtaMatchPageTests : IDisposable
{
    private readonly TestDb _db;
    /// <summary>
    /// The reader holds this same dictionary, so paths added after it is registered are still
    /// found.
    /// </summary>
    private readonly Dictionary<string, MediaContentInfo> _content = [];
    private readonly string _shoot1;
    private readonly string _shoot2;

    /// <summary>
    /// Two scanned folders: sea.jpg in both with different metadata (ambiguous), same.jpg in both
    /// with the same metadata, sky.jpg only in the first.
    /// </summary>
    public PixtaMatchPageTests()
    {
        // The database is built first so its root can hold the shoot folders.
        _db = new(services => services.AddSingleton<IMediaContentReader>(new ContentReader(_content)));
        _shoot1 = Directory.CreateDirectory(Path.Combine(_db.Root, "shoot1")).FullName;
        _shoot2 = Directory.CreateDirectory(Path.Combine(_db.Root, "shoot2")).FullName;
        var content = new Dictionary<string, MediaContentInfo>
        {
            [Path.Combine(_shoot1, "sea.jpg")] = new(null, "Sea at dawn", "", ["sea", "dawn"]),
            [Path.Combine(_shoot2, "sea.jpg")] = new(null, "Sea at dusk", "", ["sea", "dusk"]),
            [Path.Combine(_shoot1, "same.jpg")] = new(null, "Pier", "", ["pier"]),
            [Path.Combine(_shoot2, "same.jpg")] = new(null, "Pier", "", ["pier"]),
            [Path.Combine(_shoot1, "sky.jpg")] = new(null, "Sky", "", ["sky"]),
        };
        foreach (var (path, info) in content)
        {
            _content.Add(path, info);
            File.WriteAllBytes(path, [1, 2, 3]);
        }
        // The constructor cannot await, so each folder's sync is waited on synchronously, and both
        // folders are in the catalog before any test runs.
        foreach (var folder in new[] { _shoot1, _shoot2 })
            _db.Get<IMediaCatalogService>().SyncFolderAsync(folder, MediaProcessor.ScanMediaFiles(folder)).GetAwaiter().GetResult();
    }

    public void Dispose() => _db.Dispose();

    [AvaloniaFact]
    public async Task APixtaCsvWithAnAmbiguousRowLoadsResolvesAndExportsTheChosenValues()
    {
        var csv = Path.Combine(_db.Root, "upload_form.csv");
        // Four rows: sea.jpg has two candidates with different metadata, sky.jpg has one, same.jpg
        // has two with identical metadata and counts as matched, and gone.jpg was never scanned.
        // That gives 2 matched, 1 not found and 1 ambiguous.
        File.WriteAllText(csv, "file_id,file_name,title,tags,comment\n,sea.jpg,,,\n,sky.jpg,,,\n,same.jpg,,,\n,gone.jpg,,,\n");
        var vm = _db.Get<PixtaMatchViewModel>();
        var window = new Window { DataTemplates = { new ViewLocator() }, Content = vm };
        window.Show();

        await vm.LoadAsync(csv);
        // Running queued UI work lets the view build the candidate radio buttons before the test
        // looks for them.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(("2", "1", "1"), (vm.MatchedCountText, vm.NotFoundCountText, vm.AmbiguousCountText));
        var options = window.GetVisualDescendants().OfType<RadioButton>().ToList();
        Assert.Equal(2, options.Count);
        // Picking the shoot2 candidate resolves sea.jpg, so nothing is left unresolved and the
        // matched count becomes 3.
        options.Single(o => ((PixtaCandidateViewModel)o.DataContext!).SourcePath.StartsWith(_shoot2)).IsChecked = true;
        Assert.False(vm.HasUnresolved);
        Assert.Equal("3", vm.MatchedCountText);

        // The output goes beside the input with "_filled" added to its name. Keywords are joined
        // with ", " and quoted, and the row for gone.jpg stays empty.
        await vm.ExportCommand.ExecuteAsync(null);

        Assert.Equal(
            "file_id,file_name,title,tags,comment\n,sea.jpg,Sea at dusk,\"sea, dusk\",\n,sky.jpg,Sky,sky,\n,same.jpg,Pier,pier,\n,gone.jpg,,,\n",
            File.ReadAllText(Path.Combine(_db.Root, "upload_form_filled.csv")));
        window.Close();
    }

    /// <summary>
    /// A header with no file name column, and a file that is never written because the text is
    /// null.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("name,title\nsea.jpg,\n", "The Pixta CSV has no file name column.")]
    [InlineData(null, "The Pixta CSV could not be read.")]
    public async Task ACsvThatCannotBeMatchedShowsWhyAndCannotBeExported(string? text, string error)
    {
        var csv = Path.Combine(_db.Root, "form.csv");
        if (text is not null)
            File.WriteAllText(csv, text);
        var vm = _db.Get<PixtaMatchViewModel>();

        await vm.LoadAsync(csv);

        Assert.Equal(error, vm.ErrorMessage);
        Assert.False(vm.ExportCommand.CanExecute(null));
    }

    private sealed class ContentReader(IReadOnlyDictionary<string, MediaContentInfo> content) : IMediaContentReader
    {
        /// <summary>
        /// The dictionary indexer throws for a path it does not hold, so every scanned path must be
        /// in the content map.
        /// </summary>
        public Task<IReadOnlyList<MediaContentInfo>> ReadFullMetadataBatchAsync(IReadOnlyList<string> mediaPaths, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<MediaContentInfo>>([.. mediaPaths.Select(p => content[p])]);
    }
}
