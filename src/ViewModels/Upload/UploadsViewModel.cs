/*
 * Turns per-folder upload overviews into an attention list, a month and year archive and an
 * interrupted-folders banner, and sends row commands to the upload queue. Runtime, settings and
 * text events mark folder paths, or everything, dirty under a lock and ask a coalescing refresher
 * to run RefreshAsync. RefreshAsync reads overviews off the UI thread and posts ApplyAll or
 * ApplySome back, and both update the shared _folders map and call Derive. Derive reuses row,
 * month and year items by key, so one row instance can sit in both lists. Commands run on the
 * thread pool and, once started, mark their folder dirty and request an immediate refresh.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Navigation;
using Valdazo.Services.Upload;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdazo.ViewModels.Upload;

/// <summary>The Uploads page.</summary>
public sealed partial class UploadsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Month items are cached by (year, month) so Derive reuses the same instances, and
    /// DeriveMonths drops entries for months that leave the archive.
    /// </summary>
    private readonly Dictionary<(int Year, int Month), ArchiveMonthItem> _months = [];
    /// <summary>
    /// Year items are cached by year and pruned in DeriveYears.
    /// </summary>
    private readonly Dictionary<int, YearItem> _years = [];
    /// <summary>
    /// Guards _dirtyPaths and _dirtyAll, which event handlers and ReadEachAsync write from
    /// whichever thread they run on, and which RefreshAsync drains.
    /// </summary>
    private readonly object _dirtyLock = new();
    /// <summary>
    /// Paths waiting for a per-path re-read, compared ordinally so paths differing only by case
    /// stay separate.
    /// </summary>
    private readonly HashSet<string> _dirtyPaths = new(StringComparer.Ordinal);

    /// <summary>
    /// Set by CloseBanner and never cleared on this instance, so the banner stays hidden for the
    /// life of the view model.
    /// </summary>
    private bool _bannerClosed;

    /// <summary>
    /// True only while the banner is not closed and at least one folder is interrupted.
    /// </summary>
    [ObservableProperty]
    private bool _showBanner;

    /// <summary>
    /// Left null by the parameterless constructor, which also creates no refresher, so RefreshAsync
    /// never reads through it there.
    /// </summary>
    private readonly UploadOverviewService _overview = null!;
    /// <summary>
    /// Null in the designer instance, where RunCommandAsync returns before doing anything.
    /// </summary>
    private readonly UploadQueueService? _queue;
    /// <summary>
    /// Derive returns at once while this is null.
    /// </summary>
    private readonly UploadRuntime? _runtime;
    /// <summary>
    /// Null only in the designer instance, which Dispose checks for.
    /// </summary>
    private readonly StockConnectionStore _store = null!;
    private readonly IFolderWorkspace? _workspace;
    private readonly IFolderPicker? _picker;
    private readonly INotificationService? _notifications;
    private readonly TimeProvider _time = null!;
    private readonly IUiTextSource _texts = null!;
    private readonly ILogger<UploadsViewModel> _logger = null!;
    /// <summary>
    /// Runs a callback on the UI thread; the designer constructor runs it inline.
    /// </summary>
    private readonly Action<Action> _postToUi = null!;
    /// <summary>
    /// Null in the designer instance, so every Request goes through a null-conditional call.
    /// </summary>
    private readonly CoalescingRefresher? _refresher;

    /// <summary>
    /// Stays null until SelectYear and is passed to UploadArchive.Build together with the current
    /// local year.
    /// </summary>
    private int? _selectedYear;
    private bool _disposed;
    /// <summary>
    /// A full re-list request, which takes precedence over _dirtyPaths in RefreshAsync.
    /// </summary>
    private bool _dirtyAll;

    /// <summary>Folders that still need attention.</summary>
    [ObservableProperty]
    private int _attentionCount;

    /// <summary>
    /// Mirrors AttentionCount &gt; 0 for bindings.
    /// </summary>
    [ObservableProperty]
    private bool _hasAttention;

    /// <summary>
    /// The highest StateTone among attention rows, or Normal when there are none, taken from the
    /// enum's ordering.
    /// </summary>
    [ObservableProperty]
    private StatusTone _attentionTone;

    /// <summary>Whether any folder has ever been uploaded to.</summary>
    [ObservableProperty]
    private bool _hasArchive;

    /// <summary>The dismissable banner.</summary>
    [ObservableProperty]
    private string _bannerText = string.Empty;

    // The all-folders map is the single authority on what exists, so reconciliation after a per-path
    // refresh can tell "deleted" from "not read this time" without a second query.
    private Dictionary<string, FolderOverview> _folders = new(StringComparer.Ordinal);

    // Every folder's tree, once — the attention list and the archive draw from the same instances,
    // which is what lets a folder relocate carry between the two.
    private readonly Dictionary<string, UploadFolderRowItem> _rows = new(StringComparer.Ordinal);

    /// <summary>The folders that still need attention.</summary>
    public ObservableCollection<UploadFolderRowItem> Attention { get; } = [];

    /// <summary>The calendar months with uploads.</summary>
    public ObservableCollection<ArchiveMonthItem> Months { get; } = [];

    /// <summary>The years one month can be scoped to.</summary>
    public ObservableCollection<YearItem> Years { get; } = [];

    /// <summary>Resume every interrupted folder.</summary>
    [RelayCommand]
    private async Task ResumeInterruptedAsync()
    {
        // The paths are snapshotted before any await because ApplySome changes _folders in place
        // and would break a live enumeration.
        foreach (var path in InterruptedFolders().Select(f => f.FolderPath).ToList())
        {
            // Folders resume one at a time, each through its own command and refresh request.
            await RunCommandAsync(path, (queue, folderPath) =>
                queue.ResumeAsync(folderPath));
        }
    }

    /// <summary>Close the banner for this visit only.</summary>
    [RelayCommand]
    private void CloseBanner()
    {
        // Derive keeps recomputing ShowBanner from this flag, so setting it is what keeps the
        // banner shut.
        _bannerClosed = true;
        // Re-derives from the current map rather than only clearing ShowBanner, so the text stays
        // in step.
        DeriveBanner([.. InterruptedFolders()], _texts.Text);
    }

    private void DeriveBanner(IReadOnlyList<FolderOverview> interrupted, UiText text)
    {
        ShowBanner = !_bannerClosed && interrupted.Count > 0;
        // The text is updated even while hidden.
        BannerText = UploadOverviewText.Banner(interrupted, text);
    }

    /// <summary>The interrupted folders, name first so the banner's list never reorders between visits.</summary>
    private IOrderedEnumerable<FolderOverview> InterruptedFolders() =>
        _folders.Values
            .Where(f => f.Attention == FolderAttention.Interrupted)
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.FolderPath, StringComparer.Ordinal);

    /// <summary>Pause or Resume, from whichever list the row is in.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task PauseOrResumeAsync(UploadFolderRowItem? row)
    {
        // Ignores clicks on disabled rows, and an action that is neither Pause nor Resume falls to
        // the default arm and does nothing.
        if (row == null || !row.IsActionEnabled) return Task.CompletedTask;

        return row.Action switch
        {
            UploadActionKind.Pause =>
                RunCommandAsync(row.Path, (queue, path) => queue.PauseAsync(path)),
            UploadActionKind.Resume =>
                RunCommandAsync(row.Path, (queue, path) => queue.ResumeAsync(path)),
            _ => Task.CompletedTask,
        };
    }

    /// <summary>
    /// Concurrent executions let a retry on one row run while another row's command is still in
    /// flight, and ShowRetry filters out stale clicks.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task RetryAsync(UploadFolderRowItem? row) =>
        row != null && row.ShowRetry
            ? RunCommandAsync(row.Path, (queue, path) => queue.RetryUndismissedAsync(path))
            : Task.CompletedTask;

    /// <summary>
    /// Follows the same pattern as Retry, gated by ShowDismiss.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task DismissAsync(UploadFolderRowItem? row) =>
        row != null && row.ShowDismiss
            ? RunCommandAsync(row.Path, (queue, path) => queue.DismissAsync(path))
            : Task.CompletedTask;

    [RelayCommand]
    private async Task OpenAsync(UploadFolderRowItem? row)
    {
        if (row == null || _disposed) return;
        var path = row.Path;
        // The existence probe runs on the thread pool, off the UI thread.
        if (await Task.Run(() => Directory.Exists(path)))
        {
            // An existing folder closes any open relocate prompt on its row before opening.
            _postToUi(row.CloseRelocate);
            await OpenInWorkspaceAsync(path);
            return;
        }

        // A missing folder puts the row into asking for a new location instead.
        _postToUi(() => row.AskForLocation(_texts.Text));
    }

    [RelayCommand]
    private async Task ChooseLocationAsync(UploadFolderRowItem? row)
    {
        // Captured once so the null check and the call use the same reference.
        var picker = _picker;
        if (row == null || picker == null || _disposed) return;
        var path = row.Path;
        // The picker starts at the closest ancestor of the old path that still exists.
        var start = await Task.Run(() => UploadPaths.NearestExistingAncestor(path));
        string? chosen;
        try
        {
            chosen = await picker.PickFolderAsync(_texts.Text.Format("Uploads_PickerTitleFormat", row.Name), start);
        }
        catch (Exception ex) // No window in a test host, or the platform refused: offer Retry, not a crash.
        {
            ReportFailure(ex);
            return;
        }
        if (chosen == null) return; // Cancelled: whatever the row offered before is still on offer.

        // A previous, declined attempt should not linger behind this answer.
        _postToUi(() => row.WithdrawLinkAnyway(_texts.Text));
        // The first attempt is unconfirmed, and a NoMatchingFiles answer leads the user on to
        // ConfirmRelinkAsync.
        await RelinkAsync(row, chosen, confirmed: false);
    }

    [RelayCommand]
    private Task ConfirmRelinkAsync(UploadFolderRowItem? row)
    {
        // A null pending path means the row has nothing waiting to be confirmed.
        var chosen = row?.PendingRelinkPath;
        return chosen == null ? Task.CompletedTask : RelinkAsync(row!, chosen, confirmed: true);
    }

    [RelayCommand]
    private void CancelRelocate(UploadFolderRowItem? row) => row?.CloseRelocate();

    private async Task RelinkAsync(UploadFolderRowItem row, string chosen, bool confirmed)
    {
        // Stays null when the queue is absent, the view model is disposed, or the call threw or
        // was cancelled, and RunCommandAsync has already reported any failure.
        RelinkResult? result = null;
        await RunCommandAsync(row.Path, async (queue, path) =>
            result = await queue.RelinkFolderAsync(path, chosen, confirmed));
        switch (result)
        {
            case null:
                return;
            case RelinkResult.NoMatchingFiles:
                // Offers to link anyway, handing the row the chosen path.
                _postToUi(() => row.AskToLinkAnyway(chosen, _texts.Text));
                break;
            // Each of these refusals reopens the location prompt with its reason.
            case RelinkResult.TargetMissing or RelinkResult.TargetHasHistory or RelinkResult.Busy:
                var reason = RefusalOf(result.Value);
                _postToUi(() => row.AskForLocation(_texts.Text, reason));
                break;
            // Every other result counts as success, and the chosen path is opened rather than the
            // old one.
            default:
                // Close the relocate on this folder's tree.
                _postToUi(row.CloseRelocate);
                await OpenInWorkspaceAsync(chosen);
                break;
        }
    }

    /// <summary>
    /// Only the three refusal results are mapped, and any other value throws.
    /// </summary>
    private static RelinkRefusal RefusalOf(RelinkResult result) => result switch
    {
        RelinkResult.TargetMissing => RelinkRefusal.TargetMissing,
        RelinkResult.TargetHasHistory => RelinkRefusal.TargetHasHistory,
        RelinkResult.Busy => RelinkRefusal.Busy,
        _ => throw new ArgumentOutOfRangeException(nameof(result), result, "Not a refusal."),
    };

    private async Task OpenInWorkspaceAsync(string folderPath)
    {
        var workspace = _workspace;
        // Returns quietly without a workspace or after disposal.
        if (workspace == null || _disposed) return;
        try
        {
            await workspace.OpenAsync(folderPath, WorkspaceStage.Upload);
        }
        catch (Exception ex) // A busy title queue or similar: say why rather than going nowhere.
        {
            ReportFailure(ex);
        }
    }

    /// <summary>Narrow the archive to one year.</summary>
    [RelayCommand]
    private void SelectYear(int year)
    {
        _selectedYear = year;
        // Only re-derives from the current map, without reading any folder.
        Derive();
    }

    private async Task RunCommandAsync(string folderPath, Func<UploadQueueService, string, Task> command)
    {
        var queue = _queue;
        // With no queue or after disposal, nothing runs and no refresh is requested.
        if (queue == null || _disposed) return;

        try
        {
            // The service persists and blocks, so never do this on the event loop.
            await Task.Run(() => command(queue, folderPath));
        }
        catch (OperationCanceledException)
        {
            // Leaving the screen while a command ran; the next visit re-reads state.
        }
        catch (Exception ex)
        {
            // Other failures are logged and shown, and the finally block still marks the folder
            // dirty.
            ReportFailure(ex);
        }
        finally
        {
            // The service changed this folder's state whatever that state is now.
            MarkDirty(folderPath);
            // Re-read at once, unlike the event handlers, which let the refresher coalesce.
            _refresher?.Request(immediate: true);
        }
    }

    /// <summary>
    /// Logs only the exception type name, and shows the notification on the UI thread; without a
    /// notification service nothing is shown.
    /// </summary>
    private void ReportFailure(Exception ex)
    {
        _logger.LogWarning("Upload command failed ({ExceptionType})", ex.GetType().Name);
        _postToUi(() =>
        {
            var text = _texts.Text;
            _notifications?.Show(
                text["Upload_CommandFailedTitle"],
                text["Upload_CommandFailed"],
                NotificationType.Error);
        });
    }

    /// <summary>For the designer and for tests that build without services.</summary>
    public UploadsViewModel()
    {
        // Designer setup with no services, subscriptions or refresher, so the page stays empty and
        // Derive returns at once.
        _time = TimeProvider.System;
        _texts = LocalizationService.Instance;
        _logger = NullLogger<UploadsViewModel>.Instance;
        _postToUi = action => action();
    }

    /// <summary>Reads the library once and keeps it fresh from then on.</summary>
    public UploadsViewModel(
        UploadOverviewService overview,
        UploadQueueService queue,
        UploadRuntime runtime,
        StockConnectionStore store,
        IFolderWorkspace workspace,
        IFolderPicker picker,
        INotificationService notifications,
        TimeProvider time,
        IUiTextSource texts,
        ILogger<UploadsViewModel> logger)
        : this(
            overview,
            queue,
            runtime,
            store,
            workspace,
            picker,
            notifications,
            time,
            texts,
            logger,
            UiThread.Run,
            TimeSpan.FromMilliseconds(500))
    {
    }

    /// <summary>
    /// The public constructor passes UiThread.Run and a 500 ms delay here.
    /// </summary>
    internal UploadsViewModel(
        UploadOverviewService overview,
        UploadQueueService queue,
        UploadRuntime runtime,
        StockConnectionStore store,
        IFolderWorkspace workspace,
        IFolderPicker? picker,
        INotificationService? notifications,
        TimeProvider time,
        IUiTextSource texts,
        ILogger<UploadsViewModel> logger,
        Action<Action> postToUi,
        TimeSpan refreshDelay)
    {
        _overview = overview;
        _queue = queue;
        _runtime = runtime;
        _store = store;
        _workspace = workspace;
        _picker = picker;
        _notifications = notifications;
        _time = time;
        _texts = texts;
        _logger = logger;
        _postToUi = postToUi;
        // The refresher runs RefreshAsync and sends its errors to OnRefreshError.
        _refresher = new CoalescingRefresher(RefreshAsync, refreshDelay, OnRefreshError);

        runtime.FolderChanged += OnFolderChanged;
        runtime.AccountStopsChanged += OnAccountStopsChanged;
        store.Changed += OnSettingsChanged;
        texts.TextChanged += OnTextChanged;
        // The first read lists every folder and is requested immediately rather than after the
        // delay.
        MarkAllDirty();
        _refresher.Request(true);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        if (_runtime != null)
        {
            _runtime.FolderChanged -= OnFolderChanged;
            _runtime.AccountStopsChanged -= OnAccountStopsChanged;
        }
        // The store is null only in the designer instance.
        if (_store != null) _store.Changed -= OnSettingsChanged;
        _texts.TextChanged -= OnTextChanged;
        // Stops further refreshes, and posted Apply calls that land later return on _disposed.
        _refresher?.Dispose();
    }

    private void OnFolderChanged(object? sender, string folderPath)
    {
        // Handlers can run on any thread, so the path is added under the lock, and Request(false)
        // lets a burst of changes collapse into one refresh.
        lock (_dirtyLock) _dirtyPaths.Add(folderPath);
        _refresher?.Request(false);
    }

    private void OnSettingsChanged(object? sender, UploadSettingsChange change)
    {
        // The page's only stored setting; transfer work settings cannot change a count here.
        if (!change.DestinationsChanged) return;
        MarkAllDirty();
        _refresher?.Request(false);
    }

    /// <summary>
    /// Account stops only change how existing rows render, so Derive runs without reading anything.
    /// </summary>
    private void OnAccountStopsChanged(object? sender, EventArgs e) => _postToUi(Derive);

    private void OnTextChanged(object? sender, UiTextChange change) =>
        _postToUi(() => Derive(change.After));

    private void MarkAllDirty()
    {
        lock (_dirtyLock) _dirtyAll = true;
    }

    private void MarkDirty(string folderPath)
    {
        lock (_dirtyLock) _dirtyPaths.Add(folderPath);
    }

    private async Task RefreshAsync(CancellationToken ct)
    {
        bool dirtyAll;
        string[] dirty;
        // Takes and clears the dirty state in one locked step, so changes arriving during the read
        // wait for the next refresh.
        lock (_dirtyLock)
        {
            dirtyAll = _dirtyAll;
            dirty = _dirtyPaths.ToArray();
            _dirtyAll = false;
            _dirtyPaths.Clear();
        }

        // A full re-list covers every path dirtied at the same time, so those paths are not read
        // twice.
        if (dirtyAll)
        {
            IReadOnlyList<string> paths;
            try
            {
                paths = await _overview.ListFolderPathsAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // A failed listing restores the full re-read request before the error goes back to
                // the refresher.
                MarkAllDirty();
                throw;
            }

            // Failed reads are passed on so ApplyAll can keep their previous overview.
            var (read, failed) = await ReadEachAsync(paths, ct).ConfigureAwait(false);
            _postToUi(() => ApplyAll(read, failed));
            return;
        }
        if (dirty.Length == 0) return;

        // Per-path failures are ignored here because ReadEachAsync has already re-marked them
        // dirty.
        var (some, _) = await ReadEachAsync(dirty, ct).ConfigureAwait(false);
        _postToUi(() => ApplySome(some));
    }

    /// <summary>Read one folder at a time so a folder whose row just went is not read at all.</summary>
    private async Task<(List<(string Path, FolderOverview? Row)> Read, List<string> Failed)> ReadEachAsync(
        IEnumerable<string> paths, CancellationToken ct)
    {
        var read = new List<(string, FolderOverview?)>();
        var failed = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                // A null overview means the folder no longer exists, which ApplySome treats as a
                // deletion.
                read.Add((path, await _overview.GetAsync(path, ct).ConfigureAwait(false)));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Cancellation is not caught, so a cancelled refresh stops the loop and
                // propagates.
                failed.Add(path);
                _logger.LogWarning("Could not read a folder's upload overview ({ExceptionType})", ex.GetType().Name);
            }
        }
        // Failed paths are re-queued; if two of five reads fail, only those two are read on the
        // next refresh.
        if (failed.Count > 0) lock (_dirtyLock) _dirtyPaths.UnionWith(failed);
        return (read, failed);
    }

    private void OnRefreshError(Exception ex) =>
        _logger.LogWarning("Could not refresh the Uploads page ({ExceptionType})", ex.GetType().Name);

    private void ApplyAll(
        List<(string Path, FolderOverview? Row)> read,
        List<string> failed)
    {
        // A post can land after Dispose, so disposal is checked again here.
        if (_disposed) return;
        // A fresh map replaces _folders, so folders missing from the listing disappear.
        var map = new Dictionary<string, FolderOverview>(StringComparer.Ordinal);
        foreach (var (_, row) in read) { if (row != null) map[row.FolderPath] = row; }
        // A folder that failed this time keeps what it had, so one bad read does not blank its tree.
        foreach (var p in failed)
        {
            // A failed path with no earlier overview is left out.
            if (_folders.TryGetValue(p, out var row))
                map[p] = row;
        }
        _folders = map;
        Derive();
    }

    private void ApplySome(List<(string Path, FolderOverview? Row)> read)
    {
        if (_disposed) return;
        foreach (var (path, row) in read)
        {
            // Removes a folder whose read found nothing, for example one deleted after its change
            // event.
            if (row == null) _folders.Remove(path);
            else _folders[row.FolderPath] = row;
        }
        Derive();
    }

    /// <summary>Re-derive everything from the current map, in the active language.</summary>
    private void Derive() => Derive(_texts.Text);

    private void Derive(UiText text)
    {
        if (_disposed || _runtime == null) return;
        // Account stops are copied into a set so each row can check them.
        var stops = _runtime.AccountStops.Keys.ToHashSet(StringComparer.Ordinal);
        var zone = _time.LocalTimeZone;

        // Row items for folders that are gone are dropped first, so _rows keys always match
        // _folders.
        foreach (var path in _rows.Keys.Where(p => !_folders.ContainsKey(p)).ToList())
            _rows.Remove(path);
        foreach (var (path, overview) in _folders)
        {
            // Existing rows are updated in place, so a row that is open in relocate keeps its
            // state across refreshes.
            if (!_rows.TryGetValue(path, out var row)) _rows[path] = row = new UploadFolderRowItem(path);
            row.Apply(overview, stops, text, zone);
        }

        // Sorted by name ignoring case, then by path, so equal names still order stably.
        var attention = _folders.Where(p => p.Value.NeedsAttention)
            .OrderBy(p => p.Value.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => _rows[p.Key])
            .ToList();
        // Syncing the collection rather than replacing it keeps the bound list's items in place.
        CollectionSync.Apply(Attention, attention);

        // The archive is built from the same map, so each of its folders has a row in _rows.
        var archive = UploadArchive.Build(_folders.Values, _selectedYear, _time.GetLocalNow().Year, zone);
        DeriveMonths(archive, text);
        DeriveYears(archive);

        AttentionCount = attention.Count;
        HasAttention = attention.Count > 0;
        // Max relies on the StatusTone ordering to choose the most severe tone.
        AttentionTone = attention.Count > 0 ? attention.Max(r => r.StateTone) : StatusTone.Normal;
        // Uses the map just applied, so the banner matches the attention list.
        var interrupted = InterruptedFolders().ToList();
        HasArchive = archive.Years.Count > 0;
        DeriveBanner(interrupted, text);
    }

    private void DeriveMonths(ArchiveView archive, UiText text)
    {
        var months = new List<ArchiveMonthItem>(archive.Months.Count);
        foreach (var month in archive.Months)
        {
            var key = (month.Year, month.Month);
            if (!_months.TryGetValue(key, out var item)) _months[key] = item = new ArchiveMonthItem(month.Year, month.Month);
            // Month entries hold the shared row instances, so a relocate started in one list shows
            // in the other.
            item.Apply(
                UploadOverviewText.MonthName(month, text),
                UploadOverviewText.MonthCounts(month, text),
                month.Folders.Select(f => _rows[f.FolderPath]).ToList());
            months.Add(item);
        }

        // Month items not produced by this archive are dropped from the cache.
        var keep = months.Select(m => (m.Year, m.Month)).ToHashSet();
        foreach (var key in _months.Keys.Where(k => !keep.Contains(k)).ToList()) _months.Remove(key);
        CollectionSync.Apply(Months, months);
    }

    private void DeriveYears(ArchiveView archive)
    {
        var years = new List<YearItem>(archive.Years.Count);
        foreach (var year in archive.Years)
        {
            if (!_years.TryGetValue(year, out var item)) _years[year] = item = new YearItem(year);
            // Selection follows the year the archive settled on, not _selectedYear directly.
            item.IsSelected = year == archive.Year;
            years.Add(item);
        }
        // Cached years that no longer appear in the archive are removed before syncing.
        foreach (var year in _years.Keys.Where(y => !archive.Years.Contains(y)).ToList()) _years.Remove(year);
        CollectionSync.Apply(Years, years);
    }
}
