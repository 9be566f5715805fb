using System.Collections.ObjectModel;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Export;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdazo.ViewModels;

/// <summary>
/// Backs the Pixta CSV match console: takes a Pixta upload-form CSV, matches each row's
/// <c>file_name</c> against Valdazo's own file library and prepares the filled CSV.
/// </summary>
public partial class PixtaMatchViewModel : ObservableObject
{
    private readonly IMediaCatalogService _catalog;
    private readonly INotificationService _notifications;
    private readonly IUiTextSource _texts;
    private readonly ILogger<PixtaMatchViewModel> _logger;
    private string? _sourcePath;
    private string? _outputCsv;
    private string? _csvText;
    private IReadOnlyDictionary<string, IReadOnlyList<PixtaSourceMetadata>>? _lookup;
    private readonly Dictionary<string, string?> _choices = new(StringComparer.Ordinal);

    /// <summary>One picker row per ambiguous file name; empty when there are no ambiguities.</summary>
    public ObservableCollection<PixtaAmbiguityViewModel> AmbiguousItems { get; } = new();
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasResult))]
    [NotifyPropertyChangedFor(nameof(HasNotFound))][NotifyPropertyChangedFor(nameof(HasAmbiguous))]
    [NotifyPropertyChangedFor(nameof(MatchedCountText))][NotifyPropertyChangedFor(nameof(NotFoundCountText))]
    [NotifyPropertyChangedFor(nameof(AmbiguousCountText))][NotifyPropertyChangedFor(nameof(TotalText))]
    [NotifyPropertyChangedFor(nameof(UnresolvedCount))][NotifyPropertyChangedFor(nameof(HasUnresolved))]
    [NotifyPropertyChangedFor(nameof(AllResolved))]
    [NotifyPropertyChangedFor(nameof(RemainingText))]
    [NotifyPropertyChangedFor(nameof(UnresolvedWarningText))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private PixtaMatchSummary? _summary;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    /// <summary>Just the opened CSV's file name (with extension), for the file card — never the full path.</summary>
    [ObservableProperty] private string? _sourceFileName;
    /// <summary>The written filled CSV's full path once exported, else null — the filled card's live state.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ShowInFolderCommand))]
    [NotifyPropertyChangedFor(nameof(HasExported))]
    private string? _exportedPath;

    public bool HasResult => Summary is not null;
    public bool HasNotFound => Summary is not null && Summary.NotFound.Count > 0;
    public bool HasAmbiguous => Summary is not null && Summary.Ambiguous.Count > 0;
    public bool HasAmbiguityPicker => AmbiguousItems.Count > 0;

    /// <summary>Ambiguous rows still without a chosen file (0 when there are none).</summary>
    public int UnresolvedCount => Summary?.Ambiguous.Count ?? 0;

    /// <summary>True when at least one ambiguous row has no chosen file yet.</summary>
    public bool HasUnresolved => UnresolvedCount > 0;

    /// <summary>True when a picker is active and every ambiguous row has a chosen file.</summary>
    public bool AllResolved => AmbiguousItems.Count > 0 && UnresolvedCount == 0;

    /// <summary>e.g. "3 remaining" — how many ambiguous rows have no chosen file yet.</summary>
    public string RemainingText => _texts.Text.Format("PixtaMatch_ResolveRemaining", Count(UnresolvedCount));

    /// <summary>e.g. "3 unresolved" — the Pixta console's ambiguity notice (zero-safe).</summary>
    public string UnresolvedWarningText
        => _texts.Text.Plural("PixtaMatch_Unresolved", ("count", UnresolvedCount));

    // Number-formatted counts for the card labels ("matched" / "not found" / "ambiguous").
    public string MatchedCountText => Count(Summary?.Matched ?? 0);
    public string NotFoundCountText => Count(Summary?.NotFound.Count ?? 0);
    public string AmbiguousCountText => Count(Summary?.Ambiguous.Count ?? 0);
    public string TotalText => Summary is null ? "" : _texts.Text.Format("PixtaMatch_OfTotal", Count(Summary.TotalRows));

    /// <summary>
    /// The count is formatted in the UI language, so 1234 shows as "1,234" under English.
    /// </summary>
    private string Count(int count) => count.ToString("N0", _texts.Text.Language);

    /// <summary>True once a filled CSV has been written — drives the Export-vs-Redo footer swap.</summary>
    public bool HasExported => ExportedPath is not null;

    /// <summary>
    /// This parameterless constructor is used by the designer. It uses a design-time catalog and
    /// discards log output.
    /// </summary>
    public PixtaMatchViewModel()
        : this(new DesignTimeMediaCatalogService(),
               new NotificationService(),
               LocalizationService.Instance,
               NullLogger<PixtaMatchViewModel>.Instance)
    {
    }

    public PixtaMatchViewModel(IMediaCatalogService catalog, INotificationService notifications,
        IUiTextSource texts, ILogger<PixtaMatchViewModel> logger)
    {
        _catalog = catalog;
        _notifications = notifications;
        _texts = texts;
        _logger = logger;
    }

    /// <summary>
    /// Loads the Pixta CSV at <paramref name="path"/>, looks its file names up in the
    /// catalog and produces the filled CSV (held in memory until <see cref="ExportAsync"/>).
    /// Reentrant calls while a load is running are ignored; a new load replaces any
    /// previous result (and any unexported CSV).
    /// </summary>
    public async Task LoadAsync(string path)
    {
        // A second call during a load returns at once without touching the current state.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        // Everything is reset before the read, so a failed load leaves no stale summary or output,
        // and Export stays disabled until a new result arrives.
        Summary = null;
        _outputCsv = null;
        _sourcePath = path;
        SourceFileName = Path.GetFileName(path);
        ExportedPath = null;
        _csvText = null;
        _lookup = null;
        _choices.Clear();
        AmbiguousItems.Clear();
        // AmbiguousItems is not an observable property, so the picker's visibility has to be
        // raised by hand whenever the collection changes.
        OnPropertyChanged(nameof(HasAmbiguityPicker));
        try
        {
            var text = await File.ReadAllTextAsync(path);
            var names = ExtractFileNames(text);
            var snapshots = await _catalog.FindByFileNamesAsync(names);
            // Library files sharing one name (ordinal, case-sensitive) end up in the same group,
            // and a group of two or more is what makes a row ambiguous. A missing title becomes an
            // empty string.
            var lookup = snapshots
                .GroupBy(s => s.FileName, StringComparer.Ordinal)
                .ToDictionary(
                    g => g.Key,
                    g => (IReadOnlyList<PixtaSourceMetadata>)g.Select(s =>
                        new PixtaSourceMetadata(s.FilePath, s.Title ?? "", s.Keywords)).ToList(),
                    StringComparer.Ordinal);

            // The first pass has no user choices, so every file name with more than one library
            // match is reported as ambiguous.
            var result = PixtaCsvMatcher.Match(text, lookup, null);
            _csvText = text;
            _lookup = lookup;
            _outputCsv = result.OutputCsv;
            // _outputCsv is set before Summary on purpose: setting Summary re-queries
            // ExportCommand's CanExecute, which reads _outputCsv.
            Summary = result.Summary;
            // Picker rows are built only here. Later re-matches update Summary but keep these
            // rows, so the user's selections stay in place.
            foreach (var ambiguity in result.Summary.Ambiguous)
            {
                AmbiguousItems.Add(new PixtaAmbiguityViewModel(ambiguity, OnAmbiguityResolved));
            }
            OnPropertyChanged(nameof(HasAmbiguityPicker));
            // AllResolved also depends on AmbiguousItems, which Summary's notifications do not
            // cover.
            OnPropertyChanged(nameof(AllResolved));
        }
        catch (PixtaCsvFormatException ex)
        {
            // A format error from the matcher gets its own message, separate from the general read
            // failure below.
            _logger.LogWarning(ex, "Pixta CSV format error");
            ErrorMessage = _texts.Text["PixtaMatch_ErrorNoFileName"];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read Pixta CSV {Path}", path);
            ErrorMessage = _texts.Text["PixtaMatch_ErrorParse"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanShowInFolder() => ExportedPath is not null;

    /// <summary>OS file-manager reveal of the saved filled CSV. Buttons only exist once <c>HasExported</c>.</summary>
    [RelayCommand(CanExecute = nameof(CanShowInFolder))]
    private void ShowInFolder()
    {
        var path = ExportedPath;
        if (path is null)
        {
            return;
        }
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // Passing an argument list keeps paths with spaces as one argument. -R selects the
                // file in Finder.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open", new[] { "-R", path }));
            }
            else if (OperatingSystem.IsWindows())
            {
                // Explorer wants the whole path quoted after /select, for the file to be
                // highlighted.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\""));
            }
            else
            {
                // Elsewhere only the containing folder is opened through the shell, without
                // selecting the file.
                var directory = Path.GetDirectoryName(path);
                if (directory is not null)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(directory) { UseShellExecute = true });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reveal the exported CSV at {Path}", path);
        }
    }

    private void OnAmbiguityResolved(string fileName, string? sourcePath)
    {
        // The choice is recorded even without a loaded CSV. A null path is kept as an explicit
        // entry, not removed.
        _choices[fileName] = sourcePath;
        if (_csvText is null || _lookup is null)
        {
            return;
        }
        try
        {
            var result = PixtaCsvMatcher.Match(_csvText, _lookup, _choices);
            _outputCsv = result.OutputCsv;
            Summary = result.Summary;
            // The output just changed, so any earlier export is stale. Clearing the path swaps the
            // footer back to Export and disables the reveal.
            ExportedPath = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to re-match Pixta CSV after a disambiguation choice");
            ErrorMessage = _texts.Text["PixtaMatch_ErrorParse"];
        }
    }

    /// <summary>
    /// Non-empty values of the data rows in the header's <c>file_name</c> column
    /// (header name "file_name", case-insensitive), de-duplicated. An empty result when
    /// that column is absent from the header.
    /// </summary>
    private static IReadOnlyCollection<string> ExtractFileNames(string text)
    {
        var rows = CsvReading.Parse(text);
        if (rows.Count == 0)
        {
            return [];
        }
        var header = rows[0];
        var column = -1;
        // There is no break, so when several header cells are named file_name, the last one wins.
        for (var i = 0; i < header.Length; i++)
        {
            if (string.Equals(header[i].Trim(), "file_name", StringComparison.OrdinalIgnoreCase))
            {
                column = i;
            }
        }
        if (column < 0)
        {
            return [];
        }
        // Ordinal comparison keeps names that differ only in case as separate lookups, matching
        // the catalog grouping.
        var set = new HashSet<string>(StringComparer.Ordinal);
        for (var row = 1; row < rows.Count; row++)
        {
            // Rows shorter than the header and empty cells are skipped. An empty name never
            // reaches the catalog lookup.
            if (column < rows[row].Length && rows[row][column].Length > 0)
            {
                set.Add(rows[row][column]);
            }
        }
        return set;
    }

    /// <summary>
    /// CanExport only turns true after a successful load, because _sourcePath is set even when the
    /// read fails.
    /// </summary>
    private bool CanExport() => _outputCsv is not null && _sourcePath is not null;

    /// <summary>
    /// Writes the filled CSV next to the source as "&lt;name&gt;_filled.csv" (UTF-8, no
    /// BOM). Stays enabled after a successful export — doing it again just overwrites.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        if (_outputCsv is null || _sourcePath is null)
        {
            return;
        }
        try
        {
            // A path with no directory part falls back to the current directory.
            var directory = Path.GetDirectoryName(_sourcePath) ?? ".";
            var name = Path.GetFileNameWithoutExtension(_sourcePath);
            // For example, "upload_form.csv" becomes "upload_form_filled.csv" in the same folder.
            // An existing file there is overwritten.
            var outPath = Path.Combine(directory, name + "_filled.csv");
            await File.WriteAllTextAsync(outPath, _outputCsv, Utf8NoBom);

            // The path is set only after the write succeeds, so a failed export leaves HasExported
            // false.
            ExportedPath = outPath;
            var t = _texts.Text;
            _notifications.Show(t["AppTitle"], t.Format("PixtaMatch_ExportedFormat", outPath), NotificationType.Success);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write filled Pixta CSV");
            var t = _texts.Text;
            _notifications.Show(t["AppTitle"], t["PixtaMatch_ErrorExport"], NotificationType.Error);
        }
    }

    /// <summary>
    /// false means no byte-order mark is written at the start of the file.
    /// </summary>
    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);
}
