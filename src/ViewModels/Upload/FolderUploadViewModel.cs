/*
 * Drives the upload screen for one open media folder: it mirrors the application's file rows into
 * upload rows for that folder, applies a plan and open session read from the plan and queue
 * services, and turns user commands into queue writes. Runtime, settings, metadata, run-status and
 * language events are posted to the UI thread and mostly end in a request to a
 * CoalescingRefresher, whose RebuildAsync reads the plan off the UI thread and posts Apply back.
 * Apply brings CurrentPlan, the lookup dictionaries, destination rows, slot rows, header texts,
 * filter counts and picks into step, and drops results for a folder that is no longer open. Picks
 * are kept by file name, so they survive row replacement, while commands ignore row instances that
 * are no longer current. Progress events patch slot percentages and destination statuses in place
 * without a rebuild. Bind must be called once before any rows appear, and Dispose detaches the
 * handlers.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Navigation;
using Valdazo.Services.Upload;
using Valdazo.ViewModels.Queue;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdazo.ViewModels.Upload;

/// <summary>Upload screen for the open folder: upload, pause and resume.
/// The plan comes from the upload algorithm.</summary>
public sealed partial class FolderUploadViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Placeholder action used whenever no plan is applied; ApplyAction and ClearState both fall
    /// back to it, and the primary command's enabled state follows its IsEnabled.
    /// </summary>
    private static readonly UploadAction NoAction = new(UploadActionKind.Upload, 0, false, false);

    private readonly UploadPlanService _plans;
    private readonly UploadQueueService _queue;
    private readonly UploadRuntime _runtime;
    private readonly StockConnectionStore _store;
    private readonly IMediaMetadataEvents _metadataEvents;
    private readonly IRunStatusBroadcaster _runStatus;
    private readonly ISettingsNavigator _settings;
    private readonly INotificationService _notifications;
    private readonly IUiTextSource _texts;
    private readonly ILogger<FolderUploadViewModel> _logger;
    private readonly Action<Action> _postToUi;
    private readonly Action<Action> _deferToUi;
    private readonly Func<DateTime> _nowLocal;
    /// <summary>
    /// Runs RebuildAsync with a delay that merges bursts of requests; Request(immediate: true)
    /// skips that delay.
    /// </summary>
    private readonly CoalescingRefresher _refresher;
    private ObservableCollection<FileRowItem>? _files;
    private Action<FileRowItem?>? _selectFile;
    /// <summary>
    /// Maps each bound file row instance to its upload row. Reference equality means two file rows
    /// that compare equal still get separate upload rows, and IsCurrent relies on this map to tell
    /// a live row from a replaced one.
    /// </summary>
    private Dictionary<FileRowItem, UploadRowItem> _rows = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Plan entries by file name, rebuilt by each Apply; ApplyRow and PrunePicks look files up here
    /// instead of scanning the plan.
    /// </summary>
    private Dictionary<string, FileUploadPlan> _planFiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-connection summaries of the applied plan, used to recompute destination statuses between
    /// rebuilds when progress or account stops change.
    /// </summary>
    private Dictionary<Guid, TargetUploadSummary> _summaries = [];
    /// <summary>
    /// Lazy name index over _rows, used by ApplyProgress to find a row from a progress event's file
    /// name; it is rebuilt only when _rowIndexDirty is set.
    /// </summary>
    private readonly Dictionary<string, UploadRowItem> _rowsByName = new(StringComparer.Ordinal);
    private bool _rowIndexDirty = true;
    private FileRowItem? _selectedFile;
    private UploadRowItem? _selectedRow;
    /// <summary>
    /// Set while a deferred visible-row resync is queued, so a burst of collection changes queues
    /// only one resync.
    /// </summary>
    private bool _visibleResyncPending;
    private bool _disposed;
    /// <summary>
    /// Counts RebuildAsync calls still running; changed with Interlocked because rebuilds continue
    /// off the UI thread, and exposed through InFlightRebuilds.
    /// </summary>
    private int _inFlightRebuilds;
    /// <summary>
    /// Volatile because RebuildAsync reads it after awaits that do not return to the UI thread.
    /// </summary>
    private volatile string? _folderPath;
    private volatile bool _isActive;
    /// <summary>
    /// Picked file names. Names rather than row instances are kept, so a pick survives a rebuilt
    /// row map; only rows that are visible and current are counted.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);
    /// <summary>
    /// Names handed to the queue by a successful start; they are removed from _picked by the next
    /// Apply, so the pick stays visible until the new plan shows the files as queued.
    /// </summary>
    private HashSet<string>? _sentPicks;
    /// <summary>
    /// Tri-state header value backing AreAllVisiblePicked; kept in a field so RecomputePicks raises
    /// the change only when the value moves or when asked.
    /// </summary>
    private bool? _areAllVisiblePicked = false;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoDestinations))]
    private bool _hasDestinations;

    /// <summary>True once a plan for the open folder has been applied. Until
    /// then the empty-destinations hint stays hidden, so it cannot flash in
    /// before the plan lands.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoDestinations))]
    private bool _isPlanLoaded;

    [ObservableProperty] private string? _summaryText = "";

    [ObservableProperty] private UploadAction _action = NoAction;

    [ObservableProperty] private string? _actionText = "";

    /// <summary>Why the open session is on hold, one line under the bar.
    /// Null when there is no session or it is not on hold.</summary>
    [ObservableProperty] private string? _pauseReasonText;

    [ObservableProperty] private string? _footerText = "";

    /// <summary>True when the footer offers the inline add-to-upload action.</summary>
    [ObservableProperty] private bool _showAddToUpload;

    [ObservableProperty] private string? _addToUploadText = "";

    [ObservableProperty] private string? _uploadedPercentText;

    [ObservableProperty] private UploadFilter _filter;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPicks))]
    private int _pickedCount;

    [ObservableProperty] private string? _pickedText = "";

    public ObservableCollection<DestinationRowItem> Destinations { get; } = [];

    public ObservableCollection<UploadRowItem> VisibleRows { get; } = [];

    public ObservableCollection<FilterChipItem> FilterChips { get; } = new(
        Enum.GetValues<UploadFilter>().Select(f => new FilterChipItem(f) { IsActive = f == UploadFilter.All }));

    public ObservableCollection<SelectionChipItem> SelectionChips { get; } = [];

    /// <summary>
    /// Without services the refresher, queue and store stay null, so the null-conditional calls
    /// elsewhere turn rebuilds, queue commands and settings reads into no-ops; posting and
    /// deferring run the action inline.
    /// </summary>
    public FolderUploadViewModel()
    {
        _texts = LocalizationService.Instance;
        _logger = NullLogger<FolderUploadViewModel>.Instance;
        _postToUi = a => a();
        _deferToUi = a => a();
        _nowLocal = () => DateTime.Now;
        RefreshFilterLabels(_texts.Text);
    }

    /// <summary>
    /// Production wiring: UiThread.Run posts to the UI thread, DeferOnUiThread queues at background
    /// priority, and rebuild requests are merged over 250 ms.
    /// </summary>
    public FolderUploadViewModel(
        UploadPlanService plans,
        UploadQueueService queue,
        UploadRuntime runtime,
        StockConnectionStore store,
        IMediaMetadataEvents metadataEvents,
        IRunStatusBroadcaster runStatus,
        ISettingsNavigator settings,
        INotificationService notifications,
        IUiTextSource texts,
        ILogger<FolderUploadViewModel> logger)
        : this(plans, queue, runtime, store, metadataEvents, runStatus, settings, notifications, texts, logger,
            UiThread.Run, DeferOnUiThread, TimeSpan.FromMilliseconds(250), () => DateTime.Now)
    {
    }

    /// <summary>Test seam: headless tests have no Avalonia dispatcher, so the
    /// UI posting, the refresh delay and the clock are passed in.</summary>
    internal FolderUploadViewModel(
        UploadPlanService plans,
        UploadQueueService queue,
        UploadRuntime runtime,
        StockConnectionStore store,
        IMediaMetadataEvents metadataEvents,
        IRunStatusBroadcaster runStatus,
        ISettingsNavigator settings,
        INotificationService notifications,
        IUiTextSource texts,
        ILogger<FolderUploadViewModel> logger,
        Action<Action> postToUi,
        Action<Action> deferToUi,
        TimeSpan refreshDelay,
        Func<DateTime> nowLocal)
    {
        _plans = plans;
        _queue = queue;
        _runtime = runtime;
        _store = store;
        _metadataEvents = metadataEvents;
        _runStatus = runStatus;
        _settings = settings;
        _notifications = notifications;
        _texts = texts;
        _logger = logger;
        _postToUi = postToUi;
        _deferToUi = deferToUi;
        _nowLocal = nowLocal;
        // RebuildAsync is the refresher's work item; errors it throws are only logged through
        // OnRefreshError.
        _refresher = new CoalescingRefresher(RebuildAsync, refreshDelay, OnRefreshError);
        RefreshFilterLabels(texts.Text);
        // Each subscription here is removed again in Dispose; the handlers only post work to the
        // UI thread, so they may be raised from any thread.
        runtime.FolderChanged += OnFolderChanged;
        runtime.Progress += OnProgress;
        runtime.TransferEnded += OnTransferEnded;
        runtime.AccountStopsChanged += OnAccountStopsChanged;
        store.Changed += OnSettingsChanged;
        metadataEvents.Changed += OnMetadataChanged;
        runStatus.Changed += OnRunStatusChanged;
        texts.TextChanged += OnTextChanged;
    }

    /// <summary>Shown only once a plan has loaded and it holds no destinations,
    /// so the hint does not flash in before the plan lands.</summary>
    public bool ShowNoDestinations => IsPlanLoaded && !HasDestinations;

    /// <summary>Null when no media folder is open.</summary>
    public string? FolderPath
    {
        get => _folderPath;
        private set
        {
            // Ordinal comparison matches how paths are compared everywhere else in the class, so
            // an equal path raises no change notification.
            if (string.Equals(_folderPath, value, StringComparison.Ordinal)) return;
            _folderPath = value;
            OnPropertyChanged();
        }
    }

    public UploadRowItem? SelectedRow
    {
        get => _selectedRow;
        private set => SetProperty(ref _selectedRow, value);
    }

    internal UploadPlan? CurrentPlan { get; private set; }
    internal UploadSession? OpenSession { get; private set; }
    internal int InFlightRebuilds => Volatile.Read(ref _inFlightRebuilds);
    /// <summary>
    /// Lets callers await the end of pending refresh work; without a refresher there is nothing to
    /// wait for.
    /// </summary>
    internal Task WhenIdleAsync() => _refresher?.WhenIdleAsync() ?? Task.CompletedTask;

    /// <summary>Binds the application's file rows, once. The screen reads the
    /// collection and never edits it.</summary>
    public void Bind(
        ObservableCollection<FileRowItem> files,
        Action<FileRowItem?> selectFile)
    {
        // A second bind would subscribe to another collection while the map still holds rows of
        // the first, so it is refused.
        if (_files is not null) throw new InvalidOperationException("The file rows are bound once.");
        _files = files;
        _selectFile = selectFile;
        files.CollectionChanged += OnFilesChanged;
        // Builds the row map and the visible list right away, so the rows appear before the first
        // plan arrives; rows without a plan show as cleared.
        RebuildRowMap();
        ResyncVisibleRows();
    }

    public void SetFolder(string? folderPath)
    {
        // Blank paths and paths UploadPaths.Normalize rejects both become null, which means no
        // folder is open.
        var next = TryNormalize(folderPath);
        if (string.Equals(next, FolderPath, StringComparison.Ordinal))
        {
            // Reopening the same folder keeps the rows, picks and plan and only asks for a
            // deferred refresh.
            RequestRebuild();
            return;
        }

        // Pending refresh work for the previous folder is reset first, and Apply also compares
        // paths, so a late result for the old folder cannot land on the new one.
        _refresher?.Reset();
        FolderPath = next;
        // ClearState empties _rows before RebuildRowMap runs, so no upload row of the previous
        // folder is reused and every row of the new folder is created afresh.
        ClearState();
        RebuildRowMap();
        ResyncVisibleRows();
        // The first read for a new folder skips the merging delay; with no folder there is nothing
        // to read.
        if (next is not null) _refresher?.Request(immediate: true);
    }

    public void SetActive(bool active)
    {
        // On activation an immediate rebuild runs the full plan read in RebuildAsync; deactivating
        // only sets the flag, so later rebuilds take the percent-only path.
        if (_isActive == active) return;
        _isActive = active;
        if (active) RequestRebuild(immediate: true);
    }

    public void SetSelectedFile(FileRowItem? file)
    {
        _selectedFile = file;
        RefreshSelectedRow();
    }

    /// <summary>Selection goes through the shared file selection, so the file
    /// list and this screen stay in step.</summary>
    public void SelectRow(UploadRowItem? row)
    {
        // A stale row, such as one from a replaced map, is ignored; null passes through and clears
        // the shared selection.
        if (row is not null && !IsCurrent(row)) return;
        _selectFile?.Invoke(row?.File);
    }

    private void RefreshSelectedRow()
    {
        // The selected file is looked up by instance, so the selection is null when that file has
        // no row in this folder's map.
        SelectedRow = _selectedFile is not null && _rows.TryGetValue(_selectedFile, out var row) ? row : null;
    }

    public void Dispose()
    {
        // Repeated calls return here, so handlers are removed and the refresher disposed only
        // once.
        if (_disposed) return;
        _disposed = true;
        if (_runtime is not null)
        {
            _runtime.FolderChanged -= OnFolderChanged;
            _runtime.Progress -= OnProgress;
            _runtime.TransferEnded -= OnTransferEnded;
            _runtime.AccountStopsChanged -= OnAccountStopsChanged;
        }
        if (_store is not null) _store.Changed -= OnSettingsChanged;
        if (_metadataEvents is not null) _metadataEvents.Changed -= OnMetadataChanged;
        if (_runStatus is not null) _runStatus.Changed -= OnRunStatusChanged;
        if (_refresher is not null) _texts.TextChanged -= OnTextChanged;
        if (_files is not null) _files.CollectionChanged -= OnFilesChanged;
        _refresher?.Dispose();
    }

    // ---- commands ---------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanRunPrimaryAction))]
    private Task PrimaryActionAsync()
    {
        // Dispatches on the kind chosen by UploadActionRules in ApplyAction; any kind not listed
        // does nothing.
        switch (Action.Kind)
        {
            case UploadActionKind.Upload:
                return StartUploadAsync();
            case UploadActionKind.Pause:
                return RunCommandAsync(folder => _queue.PauseAsync(folder));
            case UploadActionKind.Resume:
                return RunCommandAsync(folder => _queue.ResumeAsync(folder));
            default:
                return Task.CompletedTask;
        }
    }

    private bool CanRunPrimaryAction() => Action.IsEnabled;

    /// <summary>
    /// The generated command caches its enabled state, so each new Action must tell it to ask
    /// CanRunPrimaryAction again.
    /// </summary>
    partial void OnActionChanged(UploadAction value) => PrimaryActionCommand.NotifyCanExecuteChanged();

    [RelayCommand]
    private Task AddToUploadAsync() => StartUploadAsync();

    private Task StartUploadAsync()
    {
        // The pick is captured before the write, so picks changed while the command runs do not
        // alter what is marked as sent; null when nothing is picked.
        var files = PickedFileNames;
        return RunCommandAsync(
            path => _queue.StartAsync(path, files),
            queued =>
            {
                // Runs on the UI thread through ReadAfterWrite. On failure the outcome is the
                // default 0, so a failed or empty start leaves the picks untouched; for example,
                // queued 3 marks the captured names as sent.
                if (files is not null && queued > 0) MarkPicksSent(files);
            });
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ToggleSlotAsync(UploadSlotItem? slot)
    {
        // Non-clickable slots and null parameters are ignored without reaching the queue.
        if (slot is null || !slot.IsClickable) return Task.CompletedTask;
        var key = new UploadSlotKey(slot.ConnectionId, slot.FileName);
        return RunCommandAsync(folder => _queue.ToggleExcludedAsync(folder, [key]));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task RetrySlotAsync(UploadSlotItem? slot)
    {
        if (slot is null || !slot.CanRetry) return Task.CompletedTask;
        var key = new UploadSlotKey(slot.ConnectionId, slot.FileName);
        return RunCommandAsync<int>(folder => _queue.RetrySlotsAsync(folder, [key]));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task SendAgainSlotAsync(UploadSlotItem? slot)
    {
        if (slot is null || !slot.CanSendAgain) return Task.CompletedTask;
        var key = new UploadSlotKey(slot.ConnectionId, slot.FileName);
        return RunCommandAsync<bool>(folder => _queue.SendAgainAsync(folder, key));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task RetryConnectionFailuresAsync(DestinationRowItem? row)
    {
        var plan = CurrentPlan;
        if (row is null || plan is null) return Task.CompletedTask;

        // Finds the index of the first plan target for this connection; slots in each file plan
        // are indexed in the same order as plan.Targets.
        var index = -1;
        for (var i = 0; i < plan.Targets.Count && index < 0; i++)
            if (plan.Targets[i].ConnectionId == row.ConnectionId) index = i;
        if (index < 0) return Task.CompletedTask;

        var keys = new List<UploadSlotKey>();
        // Collects only the failed slots at that index. Example: with targets A and B and row B,
        // index is 1, and each file whose Slots[1] is Failed adds a key for B.
        foreach (var file in plan.Files)
            if (file.Slots[index].State == SlotState.Failed)
                keys.Add(new UploadSlotKey(row.ConnectionId, file.FileName));

        // No failed slots means no write and no rebuild.
        if (keys.Count == 0) return Task.CompletedTask;
        return RunCommandAsync<int>(folder => _queue.RetrySlotsAsync(folder, keys));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task RetryAccountAsync(DestinationRowItem? row)
    {
        if (row is null) return Task.CompletedTask;
        // The connection id is copied before the write runs off the UI thread; the folder argument
        // is unused, but a folder must be open for the command to run at all.
        var connectionId = row.ConnectionId;
        return RunCommandAsync(_ => _queue.RetryAccountAsync(connectionId));
    }

    [RelayCommand]
    private void OpenStockSettings(DestinationRowItem? row) => _settings?.OpenStocks(row?.ConnectionId);

    /// <summary>The switch flips at once; the plan read after the write
    /// confirms or restores it.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ToggleDestinationEnabledAsync(DestinationRowItem? row)
    {
        if (row is null) return Task.CompletedTask;
        // Values are read before the optimistic flip so the write sends the state the user asked
        // for.
        var connectionId = row.ConnectionId;
        var requested = !row.IsEnabled;
        row.IsEnabled = requested;
        return RunCommandAsync(folder => _queue.SetConnectionEnabledAsync(folder, connectionId, requested));
    }

    /// <summary>Runs a queue write off the UI thread, then reads the plan back
    /// at once. A failure is logged and shown, and never escapes the command.</summary>
    private async Task<T?> RunCommandAsync<T>(Func<string, Task<T>> command, Action<T>? afterWrite = null)
    {
        var folder = FolderPath;
        // Returns the default without posting anything when no folder is open, no queue exists or
        // the screen is disposed.
        if (folder is null || _queue is null || _disposed) return default;

        T? result = default;
        try
        {
            // The write runs on the thread pool so a slow queue call does not block the UI thread.
            result = await Task.Run(() => command(folder));
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is neither logged nor shown; the finally block still reads the plan
            // back.
            return default;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Upload command failed ({ExceptionType})", ex.GetType().Name);
            // The notification is raised on the UI thread, using the language current when it
            // runs.
            _postToUi(() =>
            {
                var text = _texts.Text;
                _notifications?.Show(text["Upload_CommandFailedTitle"], text["Upload_CommandFailed"], NotificationType.Error);
            });
            return default;
        }
        finally
        {
            // The finally block runs after success, cancellation and failure alike; on
            // cancellation and failure result still holds the default.
            var outcome = result;
            // The read-back is posted for every outcome, so an optimistic change such as a flipped
            // switch is corrected even when the write failed.
            _postToUi(() => ReadAfterWrite(folder, afterWrite is null ? null : () => afterWrite(outcome!)));
        }
    }

    private void ReadAfterWrite(string folder, Action? afterWrite)
    {
        // Skipped when the screen closed or the user moved to another folder while the write ran.
        if (_disposed || !IsOpenFolder(folder)) return;
        if (afterWrite is not null)
        {
            // Only StartUploadAsync passes an afterWrite; the refresher is then reset before the
            // immediate request that follows.
            afterWrite();
            _refresher?.Reset();
        }
        _refresher?.Request(immediate: true);
    }

    /// <summary>
    /// Wraps a command without a result so it can share the generic error handling and read-back.
    /// </summary>
    private Task RunCommandAsync(Func<string, Task> command)
        => RunCommandAsync<bool>(async folder =>
        {
            await command(folder);
            return true;
        });

    // ---- scan events ------------------------------------------------------

    private void OnFolderChanged(object? sender, string folderPath)
        => _postToUi(() => { if (IsOpenFolder(folderPath)) _refresher?.Request(immediate: false); });

    private void OnMetadataChanged(object? sender, MediaMetadataChange change)
    {
        var folderPath = TryNormalize(change.FolderPath);
        if (folderPath is null) return;
        // The normalized path is captured before posting, and the open folder is checked on the UI
        // thread, where FolderPath is changed.
        _postToUi(() => { if (IsOpenFolder(folderPath)) _refresher?.Request(immediate: false); });
    }

    private void OnRunStatusChanged(object? sender, RunStatusChange change)
        => _postToUi(RequestRebuild);

    // The open screen reacts at once: the store has already saved the edit,
    // so the settings-bound state follows the change without a rebuild.
    private void OnSettingsChanged(object? sender, UploadSettingsChange change)
        => _postToUi(() =>
        {
            RefreshSettings();
            // A changed connection list changes the plan itself.
            if (change.ConnectionsChanged) RequestRebuild();
        });

    private void OnTextChanged(object? sender, UiTextChange change)
        => _postToUi(() => RefreshLanguage(change.After));

    private void RefreshLanguage(UiText text)
    {
        // A language change can arrive after Dispose because it is posted; nothing is relabelled
        // then.
        if (_disposed) return;
        RefreshFilterLabels(text);
        // The pick text, filter labels and header are relabelled at once; the rebuild relabels the
        // plan-driven texts.
        RecomputePicks(text);
        RequestRebuild();
    }

    /// <summary>Account stops change outside any transfer, so the destination
    /// statuses are recomputed on the UI thread.</summary>
    private void OnAccountStopsChanged(object? sender, EventArgs e)
        => _postToUi(RecomputeStatuses);

    private void OnProgress(object? sender, UploadProgress progress)
        => _postToUi(() => ApplyProgress(progress));

    private void OnTransferEnded(object? sender, string accountKey)
        => _postToUi(() => ApplyTransferEnded(accountKey));

    // ---- rebuild pipeline -------------------------------------------------

    /// <summary>Coalesced and deferred, so frequent callers do not stall the
    /// UI thread with back-to-back reads.</summary>
    private void RequestRebuild() => RequestRebuild(immediate: false);

    /// <summary>An immediate request skips the coalescing delay.</summary>
    private void RequestRebuild(bool immediate)
    {
        // Nothing to read without an open folder, and after Dispose the refresher must not be
        // used.
        if (_disposed || FolderPath is null) return;
        _refresher?.Request(immediate);
    }

    private async Task RebuildAsync(CancellationToken ct)
    {
        Interlocked.Increment(ref _inFlightRebuilds);
        try
        {
            // Read once, so every step of this rebuild and its posted Apply use the same path even
            // if the folder changes meanwhile.
            var path = _folderPath;
            if (path is null) return;

            if (!_isActive)
            {
                // Inactive: only the uploaded percent is refreshed, without
                // disk sizes. The full rebuild runs once the screen is active.
                var planWithoutSizes = await _plans.GetPlanWithoutDiskSizesAsync(path, ct)
                    .ConfigureAwait(false);
                // A cancelled token means a newer request or a reset superseded this read, so its
                // result is discarded.
                _postToUi(() => { if (!ct.IsCancellationRequested) ApplyUploadedPercent(path, planWithoutSizes); });
                return;
            }

            // Plan and session are read one after the other, so Apply receives a session read no
            // earlier than the plan.
            var plan = await _plans.GetPlanAsync(path, ct).ConfigureAwait(false);
            var session = await _queue.GetOpenSessionAsync(path, ct).ConfigureAwait(false);
            // Apply runs on the UI thread and checks the path again, since the open folder may
            // change between the read and the post.
            _postToUi(() => { if (!ct.IsCancellationRequested) Apply(path, plan, session); });
        }
        finally
        {
            // Decremented in finally, so the counter also falls when a read throws or is
            // cancelled.
            Interlocked.Decrement(ref _inFlightRebuilds);
        }
    }

    private void OnRefreshError(Exception ex)
        => _logger.LogWarning("Could not refresh the upload plan ({ExceptionType})", ex.GetType().Name);

    private bool IsOpenFolder(string normalizedPath)
        => string.Equals(normalizedPath, FolderPath, StringComparison.Ordinal);

    private bool IsRowOfOpenFolder(FileRowItem row)
    {
        // Rows are matched to the open folder through their file path's directory, normalized the
        // same way as FolderPath; rows with no path never belong.
        var folder = FolderPath;
        if (folder is null || string.IsNullOrEmpty(row.FilePath)) return false;
        var directory = Path.GetDirectoryName(row.FilePath);
        return string.Equals(TryNormalize(directory), folder, StringComparison.Ordinal);
    }

    private static string? TryNormalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // UploadPaths.Normalize may reject malformed paths; those exceptions become null, so a bad
        // path never opens a folder.
        try { return UploadPaths.Normalize(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
    }

    private static void DeferOnUiThread(Action action) =>
        Dispatcher.UIThread.Post(action, DispatcherPriority.Background);

    // ---- highlighting -----------------------------------------------------

    /// <summary>The destination being inspected: its row lights up and the
    /// slots of every other destination dim.</summary>
    public DestinationRowItem? HighlightedDestination
    {
        get => _highlightedDestination;
        private set
        {
            // Compared by instance, so rebinding to a new row object for the same connection still
            // raises changes and reapplies the highlight.
            if (ReferenceEquals(_highlightedDestination, value)) return;
            _highlightedDestination = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HighlightedConnectionId));
            // Every destination and every slot of every mapped row is updated in place, so no
            // rebuild is needed.
            ApplyHighlights();
        }
    }

    /// <summary>What a file row reads: the connection the user is looking at.</summary>
    public Guid? HighlightedConnectionId => HighlightedDestination?.ConnectionId;

    private DestinationRowItem? _highlightedDestination;

    // ---- picks ------------------------------------------------------------

    public bool HasPicks => PickedCount > 0;

    /// <summary>True when every visible row is picked, false when none is,
    /// null in between.</summary>
    public bool? AreAllVisiblePicked => _areAllVisiblePicked;

    /// <summary>File names of the counted picks, sent as the upload's file
    /// list. Null when nothing is picked.</summary>
    private IReadOnlyList<string>? PickedFileNames
    {
        get
        {
            // Counted in VisibleRows order, so the names sent to the queue follow the visible list
            // order.
            var names = PickedRows.Select(r => r.FileName).ToList();
            return names.Count > 0 ? names : null;
        }
    }

    /// <summary>Counted picks that hold something ready to send. Null when
    /// nothing is picked.</summary>
    private int? PickedReadyFileCount()
    {
        // Tracks whether any pick counts, so an empty pick gives null rather than 0 and
        // UploadActionRules can tell no pick from a pick with nothing ready.
        var any = false;
        var count = 0;
        foreach (var row in PickedRows)
        {
            any = true;
            // Example: three counted picks, two with plans that have ready files, give 2.
            if (row.Plan is { HasReady: true }) count++;
        }

        return any ? count : null;
    }

    /// <summary>Picked rows that are visible and current; a pick whose row is
    /// hidden or was replaced does not count.</summary>
    private IEnumerable<UploadRowItem> PickedRows
        => VisibleRows.Where(IsCountedPick);

    /// <summary>
    /// A pick counts only when its name is picked and the row is the live instance in the map.
    /// </summary>
    private bool IsCountedPick(UploadRowItem row) => _picked.Contains(row.FileName) && IsCurrent(row);

    [RelayCommand]
    private void SetFilter(UploadFilter filter) => Filter = filter;

    partial void OnFilterChanged(UploadFilter value)
    {
        // Exactly one chip is active, the one matching the new filter.
        foreach (var chip in FilterChips) chip.IsActive = chip.Filter == value;
        // Picks the new filter hides are dropped before the visible list is rebuilt.
        PrunePicks();
        ResyncVisibleRows();
    }

    /// <summary>Pure ticking: the header tells the count and nothing else, so
    /// the list does not move while the pick grows, and nothing is fetched.</summary>
    [RelayCommand]
    private void TogglePick(UploadRowItem? row)
    {
        if (row is null || !IsCurrent(row)) return;
        // Toggle by name: Remove fails when the name was not picked, and then the name is added.
        if (!_picked.Remove(row.FileName)) _picked.Add(row.FileName);
        row.IsPicked = _picked.Contains(row.FileName);
        RecomputePicks(_texts.Text);
    }

    /// <summary>Picks every current row from the anchor to the target in the
    /// visible list.</summary>
    public void PickRange(UploadRowItem anchor, UploadRowItem target)
    {
        // RangeSelector walks the visible rows between the two; stale rows in the range are
        // skipped.
        RangeSelector.SelectRange(VisibleRows, anchor, target, row =>
        {
            if (!IsCurrent(row)) return;
            _picked.Add(row.FileName);
            row.IsPicked = true;
        });
        RecomputePicks(_texts.Text);
    }

    /// <summary>When every visible row is picked the tick clears them
    /// instead.</summary>
    [RelayCommand]
    private void ToggleAllVisiblePicks()
    {
        // Select unless the header is already fully ticked; a mixed (null) or empty header
        // selects.
        var select = AreAllVisiblePicked != true;
        foreach (var row in VisibleRows)
        {
            if (!IsCurrent(row)) continue;
            if (select) _picked.Add(row.FileName);
            else _picked.Remove(row.FileName);
            row.IsPicked = select;
        }
        // The header change is raised even when the tri-state value did not move, so a bound
        // checkbox that toggled itself is set back to the computed value.
        RecomputePicks(_texts.Text, raiseHeader: true);
    }

    [RelayCommand]
    private void ClearPicks()
    {
        // Clears every pick, including names whose rows are hidden, and unticks every mapped row,
        // visible or not.
        _picked.Clear();
        foreach (var row in _rows.Values) row.IsPicked = false;
        RecomputePicks(_texts.Text);
    }

    /// <summary>Highlights the destination, or clears the highlight when it is
    /// already the highlighted one.</summary>
    [RelayCommand]
    private void ToggleHighlight(DestinationRowItem? row)
    {
        if (row is null) return;
        // Compared by connection id rather than instance, so a row rebuilt for the same connection
        // still toggles off.
        HighlightedDestination = HighlightedConnectionId == row.ConnectionId ? null : row;
    }

    /// <summary>Rebinds the highlight across a plan rebuild and drops it when
    /// its destination left the plan. Runs ahead of the row refresh, so every
    /// fresh slot is already built against the right highlight.</summary>
    private void RebindHighlight()
    {
        // Nothing to rebind when no destination is highlighted.
        if (HighlightedConnectionId is not { } connectionId) return;

        DestinationRowItem? match = null;
        foreach (var destination in Destinations)
            if (destination.ConnectionId == connectionId) { match = destination; break; }

        // A missing connection gives null and so clears the highlight; a found row triggers
        // ApplyHighlights through the setter.
        HighlightedDestination = match;
    }

    /// <summary>Refreshes the flag on every destination and every slot in place.</summary>
    private void ApplyHighlights()
    {
        foreach (var destination in Destinations) ApplyHighlight(destination);

        foreach (var row in _rows.Values)
            foreach (var slot in row.Slots) ApplyHighlight(slot);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ToggleSelectionChipAsync(SelectionChipItem? chip)
    {
        // Disabled chips ignore their own command.
        if (chip is null || chip.State == ChipState.Disabled) return Task.CompletedTask;

        // Only the editable slots of the picked rows on that destination are
        // toggled.
        var keys = new List<UploadSlotKey>();
        foreach (var row in PickedRows)
        foreach (var slot in row.Slots)
        {
            // Only slots of the chip's connection are collected, and of those only editable ones;
            // a pick with none of them adds nothing.
            if (slot.ConnectionId != chip.ConnectionId) continue;
            var upload = slot.Slot;
            if (upload is not null && upload.IsEditable)
                keys.Add(new UploadSlotKey(slot.ConnectionId, slot.FileName));
        }

        // No editable slot means no write and no read-back.
        if (keys.Count == 0) return Task.CompletedTask;

        return RunCommandAsync(folder => _queue.ToggleExcludedAsync(folder, keys));
    }

    private void ApplyHighlight(DestinationRowItem row)
        => row.IsHighlighted = HighlightedConnectionId is { } id && id == row.ConnectionId;

    // Slots of every other destination dim while one is highlighted.
    private void ApplyHighlight(UploadSlotItem slot)
        => slot.IsDimmed = HighlightedConnectionId is { } id && id != slot.ConnectionId;

    // ---- plan ---------------------------------------------------------

    /// <summary>Applies a rebuilt plan and the folder's open session, unless
    /// the open folder changed in the meantime.</summary>
    private void Apply(string path, UploadPlan plan, UploadSession? session)
    {
        // Results for a folder other than the open one, or after Dispose, are discarded.
        if (_disposed || !string.Equals(path, FolderPath, StringComparison.Ordinal)) return;
        CurrentPlan = plan;
        OpenSession = session;

        var files = new Dictionary<string, FileUploadPlan>(plan.Files.Count, StringComparer.Ordinal);
        // TryAdd keeps the first plan entry for a file name, so a repeated name cannot throw.
        foreach (var file in plan.Files) files.TryAdd(file.FileName, file);
        _planFiles = files;

        var summaries = new Dictionary<Guid, TargetUploadSummary>(plan.Targets.Count);
        for (var i = 0; i < plan.Targets.Count; i++)
            summaries.TryAdd(plan.Targets[i].ConnectionId, plan.TargetSummaries[i]);
        _summaries = summaries;

        // Drop the highlight when its destination left the plan.
        if (HighlightedConnectionId is { } connectionId && !summaries.ContainsKey(connectionId))
            HighlightedDestination = null;

        // Resolved once, so every text below uses the same language.
        var text = _texts.Text;
        // Destination rows are reused per connection before the rows are refreshed, so slot
        // highlights below are computed against the final highlight.
        ApplyDestinations(plan, text);
        // Destination rows may have been replaced, so the highlight is rebound
        // to the new instance.
        RebindHighlight();

        var now = _nowLocal();
        // Every mapped row is refreshed against the new plan, visible or not, so changing the
        // filter later needs no read.
        foreach (var row in _rows.Values) ApplyRow(row, now, text);
        ApplyHeader(plan, session, text);
        ApplyFilterCounts(plan, text);

        // Picks already sent leave the pick once the new plan is in, and
        // picks the filter hides are dropped.
        ReleaseSentPicks();
        PrunePicks();
        ResyncVisibleRows();
        // Set last, so the empty-destinations hint is evaluated against the destinations just
        // applied.
        IsPlanLoaded = true;
    }

    /// <summary>Drops picks whose file left the plan or is hidden by the
    /// filter.</summary>
    private void PrunePicks()
    {
        // An empty pick needs neither a plan lookup nor a row sync.
        if (_picked.Count == 0) return;

        int removed;
        if (CurrentPlan is null)
        {
            // Without a plan every row counts as having no plan; the picks stay only when the
            // filter still shows such rows, that is All or NoMetadata.
            if (Shows(null)) return;
            removed = _picked.Count;
            _picked.Clear();
        }
        else
        {
            // A name is dropped when the plan has no such file or the current filter does not show
            // it.
            removed = _picked.RemoveWhere(name =>
                !_planFiles.TryGetValue(name, out var file) || !Shows(file));
        }

        // Row ticks are synced only when something was removed, which spares a pass over every
        // row.
        if (removed != 0) SyncRowPicks();
    }

    /// <summary>Remembers the sent files; they leave the pick once the next
    /// plan has been applied.</summary>
    private void MarkPicksSent(IReadOnlyCollection<string> files)
        => (_sentPicks ??= new(StringComparer.Ordinal)).UnionWith(files);

    /// <summary>Called once a rebuild has applied the next plan.</summary>
    private void ReleaseSentPicks()
    {
        if (_sentPicks is null) return;
        RemovePicks(_sentPicks);
        // Cleared so the same names are not removed again by later rebuilds.
        _sentPicks = null;
    }

    private bool RemovePicks(IEnumerable<string> names)
    {
        var before = _picked.Count;
        // Removing names that are not picked changes nothing, and then no row sync runs.
        _picked.ExceptWith(names);
        if (_picked.Count == before) return false;
        SyncRowPicks();
        return true;
    }

    private void SyncRowPicks()
    {
        // Covers all mapped rows, so hidden rows lose their tick too.
        foreach (var row in _rows.Values) row.IsPicked = _picked.Contains(row.FileName);
    }

    private void RecomputePicks(UiText text, bool raiseHeader = false)
    {
        var count = 0;
        var allVisible = true;
        // Only visible rows are counted; allVisible turns false at the first visible row that is
        // not a counted pick.
        foreach (var row in VisibleRows)
        {
            if (IsCountedPick(row)) count++;
            else allVisible = false;
        }

        var any = count > 0;
        PickedCount = count;
        PickedText = text.Plural("Upload_Selected", ("count", count));
        // Example: 4 visible rows with 4 counted picks give true, 2 of 4 give null, and no counted
        // pick gives false, including when no row is visible.
        var header = !any ? false : allVisible ? true : (bool?)null;
        var changed = _areAllVisiblePicked != header;
        _areAllVisiblePicked = header;
        if (changed || raiseHeader) OnPropertyChanged(nameof(AreAllVisiblePicked));
        RecomputeSelectionChips(count);
        // The action depends on the ready count of the picks, so it is recomputed with every
        // change to them.
        ApplyAction(text);
    }

    /// <summary>Every destination gets a chip, reused per connection so the
    /// same instance stays bound. Its state follows the picked rows' slots on
    /// that destination; a destination without any gets the empty state.</summary>
    private void RecomputeSelectionChips(int picked)
    {
        var perConnection = new Dictionary<Guid, List<UploadSlot>>();
        // Gathers, per connection, the upload slots of the picked rows; slot items without an
        // upload slot are skipped.
        if (picked > 0)
            foreach (var row in PickedRows)
                foreach (var slot in row.Slots)
                    if (slot.Slot is { } upload)
                        (perConnection.TryGetValue(slot.ConnectionId, out var list)
                            ? list : perConnection[slot.ConnectionId] = []).Add(upload);

        var existing = new Dictionary<Guid, SelectionChipItem>(SelectionChips.Count);
        foreach (var chip in SelectionChips) existing.TryAdd(chip.ConnectionId, chip);

        // The chips follow the destination list and its order, one per destination, including
        // destinations with no picked slots.
        var chips = new List<SelectionChipItem>(Destinations.Count);
        foreach (var destination in Destinations)
        {
            // Same connection keeps the same pill; only its state tracks the
            // checked rows.
            if (!existing.TryGetValue(destination.ConnectionId, out var chip))
                chip = new SelectionChipItem(destination.ConnectionId);
            chip.Initials = destination.Initials;
            chip.Title = destination.Title;
            chip.State = SelectionChipRules.For(
                perConnection.TryGetValue(destination.ConnectionId, out var uploads) ? uploads : []);
            chips.Add(chip);
        }

        // CollectionSync brings the bound collection to the new list, so reused chips keep their
        // bindings.
        CollectionSync.Apply(SelectionChips, chips);
    }

    /// <summary>Counts every file of the plan per filter and relabels the
    /// chips in the language of this refresh.</summary>
    private void ApplyFilterCounts(UploadPlan plan, UiText text)
    {
        // Counted over every file of the plan, not only the visible rows, so each chip shows how
        // many files it would show.
        var counts = UploadFilters.Count(plan.Files);
        foreach (var chip in FilterChips)
        {
            // Each filter value is expected as a key in the counts returned by
            // UploadFilters.Count.
            chip.Count = counts[chip.Filter];
            chip.Label = text[FilterChipItem.LabelKey(chip.Filter)];
        }
    }

    /// <summary>Zeroes the counts so the chips do not keep the previous
    /// folder's.</summary>
    private void ClearFilterCounts()
    {
        foreach (var chip in FilterChips) chip.Count = 0;
    }

    /// <summary>Labels the chips in the given language; they exist before any
    /// plan does.</summary>
    private void RefreshFilterLabels(UiText text)
    {
        foreach (var chip in FilterChips) chip.Label = text[FilterChipItem.LabelKey(chip.Filter)];
    }

    private void ApplyDestinations(UploadPlan plan, UiText text)
    {
        var existing = new Dictionary<Guid, DestinationRowItem>(Destinations.Count);
        foreach (var row in Destinations) existing.TryAdd(row.ConnectionId, row);

        var destinations = new List<DestinationRowItem>(plan.Targets.Count);
        var seen = new HashSet<Guid>();
        for (var i = 0; i < plan.Targets.Count; i++)
        {
            var target = plan.Targets[i];
            // Only the first target of a connection gets a row; its index i is also used for the
            // matching summary.
            if (!seen.Add(target.ConnectionId)) continue;

            // An existing row is reused only while its account key matches; a changed account gets
            // a fresh row.
            if (!existing.TryGetValue(target.ConnectionId, out var row)
                || !string.Equals(row.AccountKey, target.AccountKey, StringComparison.Ordinal))
            {
                row = CreateDestinationRow(target);
            }

            var summary = plan.TargetSummaries[i];
            row.Apply(
                target,
                summary,
                StatusFor(target.AccountKey, summary, TransferFor(target.AccountKey), text),
                text);
            ApplyHighlight(row);
            destinations.Add(row);
        }

        CollectionSync.Apply(Destinations, destinations);
        // The empty-destinations hint reads this together with IsPlanLoaded.
        HasDestinations = Destinations.Count > 0;
    }

    private DestinationRowItem CreateDestinationRow(UploadTarget target)
    {
        return new DestinationRowItem(target.ConnectionId, target.AccountKey);
    }

    private void ApplyRow(UploadRowItem row, DateTime now, UiText text)
    {
        var plan = CurrentPlan;
        // A row whose file is not in the plan, or any row before a plan exists, is cleared of its
        // plan data and slots.
        if (plan is null || !_planFiles.TryGetValue(row.FileName, out var file))
        {
            ClearRow(row);
            return;
        }

        row.ApplyFile(file);
        var targets = plan.Targets;
        var slots = row.Slots;
        // Slot items are rebuilt only when the targets changed; otherwise the same items are
        // updated in place, keeping their bindings.
        if (!HasSameSlots(slots, targets, row.FileName))
        {
            slots.Clear();
            foreach (var target in targets)
                slots.Add(new UploadSlotItem(target.ConnectionId, target.AccountKey, row.FileName));
        }

        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            // Slot i, file.Slots[i] and targets[i] describe the same target; the percent is set
            // only while that account is sending this very file.
            slots[i].Apply(file.Slots[i], target, PercentFor(target.AccountKey, row.FileName), now, text);
            ApplyHighlight(slots[i]);
        }
    }

    private static bool HasSameSlots(
        ObservableCollection<UploadSlotItem> slots,
        IReadOnlyList<UploadTarget> targets,
        string fileName)
    {
        // Same count, and the same connection, account and file name at every index, in order; any
        // difference rebuilds all slots.
        if (slots.Count != targets.Count) return false;
        for (var i = 0; i < targets.Count; i++)
        {
            var slot = slots[i];
            if (slot.ConnectionId != targets[i].ConnectionId
                || !string.Equals(slot.AccountKey, targets[i].AccountKey, StringComparison.Ordinal)
                || !string.Equals(slot.FileName, fileName, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    private static void ClearRow(UploadRowItem row)
    {
        row.ApplyFile(null);
        // Clearing an already empty collection is skipped, so no needless reset notification is
        // raised.
        if (row.Slots.Count > 0) row.Slots.Clear();
    }

    private void ApplyHeader(UploadPlan plan, UploadSession? session, UiText text)
    {
        SummaryText = UploadActionRules.Summary(plan, text);
        // Paused and Interrupted both count as on hold. Any other state, or no session, hides the
        // reason.
        var onHold = session?.State is UploadSessionState.Paused or UploadSessionState.Interrupted;
        PauseReasonText = onHold ? UploadActionRules.PauseReasonText(session!.PauseReason, text) : null;
        UploadedPercentText = UploadedPercent(plan, text);
    }

    private void ApplyAction(UiText text)
    {
        var plan = CurrentPlan;
        if (plan is null)
        {
            Action = NoAction;
            ActionText = "";
            ApplyFooter(text, null);
            return;
        }

        var pickedReady = PickedReadyFileCount();
        // Any target with files uploading counts as uploading for the action rules.
        var uploading = plan.TargetSummaries.Any(s => s.Uploading > 0);
        // The action is chosen from the session state, whether anything uploads, the plan's ready
        // count and the ready count of the picks, which is null with no pick.
        Action = UploadActionRules.For(OpenSession?.State, uploading, plan.ReadyFileCount, pickedReady);
        ActionText = UploadActionRules.ActionText(Action, text);
        ApplyFooter(text, pickedReady);
    }

    private void ApplyUploadedPercent(string path, UploadPlan plan)
    {
        // Same guard as Apply: the percent of a folder no longer open is discarded.
        if (_disposed || !string.Equals(path, FolderPath, StringComparison.Ordinal)) return;
        UploadedPercentText = UploadedPercent(plan, _texts.Text);
    }

    private static string? UploadedPercent(UploadPlan plan, UiText text)
    {
        long done = 0;
        long eligible = 0;
        // Sums over every file of the plan, regardless of the filter.
        foreach (var file in plan.Files)
        {
            done += file.Done;
            eligible += file.Eligible;
        }

        // Integer division rounds down: 3 done of 8 eligible gives 300 / 8 = 37, shown as 37%;
        // with nothing eligible there is no percent text.
        return eligible != 0 ? string.Format(text.Language, "{0}%", done * 100 / eligible) : null;
    }

    /// <summary>
    /// Recomputes the pick's ready count for callers that do not already have it, such as a
    /// settings change.
    /// </summary>
    private void ApplyFooter(UiText text) => ApplyFooter(text, PickedReadyFileCount());

    private void ApplyFooter(UiText text, int? pickedReadyFileCount)
    {
        var plan = CurrentPlan;
        if (plan is null)
        {
            FooterText = "";
            ShowAddToUpload = false;
            AddToUploadText = "";
            return;
        }

        // The footer also depends on the auto-upload setting, which is why a settings change
        // refreshes it without a rebuild.
        var footer = UploadActionRules.Footer(
            plan, OpenSession, _store?.Current.AutoUploadNewFiles ?? false, pickedReadyFileCount, text);
        FooterText = footer.Text;
        ShowAddToUpload = footer.ShowAddToUpload;
        AddToUploadText = footer.AddText;
    }

    private void ClearState()
    {
        // Resets everything tied to the previous folder, so nothing from it shows while the new
        // plan loads.
        CurrentPlan = null;
        OpenSession = null;
        _planFiles = new Dictionary<string, FileUploadPlan>(StringComparer.Ordinal);
        _summaries = [];
        _rowIndexDirty = true;
        Destinations.Clear();
        HasDestinations = false;
        IsPlanLoaded = false;
        SummaryText = "";
        Action = NoAction;
        ActionText = "";
        PauseReasonText = null;
        FooterText = "";
        ShowAddToUpload = false;
        AddToUploadText = "";
        UploadedPercentText = null;
        // A fresh map, so ApplyHighlights below and RebuildRowMap that follows see no rows of the
        // old folder.
        _rows = new Dictionary<FileRowItem, UploadRowItem>(ReferenceEqualityComparer.Instance);
        _picked.Clear();
        _sentPicks = null;
        HighlightedDestination = null;
        ClearFilterCounts();
        // If the filter was not All, this runs OnFilterChanged, which prunes picks and resyncs the
        // visible rows.
        Filter = UploadFilter.All;
    }

    // ---- rows -------------------------------------------------------------

    private void OnFilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_disposed || _files is null) return;

        // A Move changes only the order, so the map stays and only the visible order is resynced.
        if (e.Action != NotifyCollectionChangedAction.Move)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A Reset carries no item lists, so the whole map is rebuilt from the bound
                // collection.
                RebuildRowMap();
            }
            else
            {
                if (e.OldItems is not null)
                    foreach (FileRowItem file in e.OldItems) _rows.Remove(file);

                if (e.NewItems is not null)
                {
                    var now = _nowLocal();
                    // Added files get rows only when they belong to the open folder and are not
                    // already mapped.
                    foreach (FileRowItem file in e.NewItems) AddRow(file, now);
                }

                // The name index is rebuilt on the next progress event rather than here.
                _rowIndexDirty = true;
                RefreshSelectedRow();
            }

            // Files came or went, so the plan is read again after the merging delay.
            RequestRebuild();
        }

        // The visible list is resynced later on the UI thread, so a burst of changes costs one
        // resync.
        ScheduleVisibleResync();
    }

    private void RebuildRowMap()
    {
        var rows = new Dictionary<FileRowItem, UploadRowItem>(ReferenceEqualityComparer.Instance);
        if (_files is not null)
        {
            var now = _nowLocal();
            foreach (var file in _files)
            {
                // The same file instance listed twice keeps one row, and files of other folders
                // are left out.
                if (rows.ContainsKey(file) || !IsRowOfOpenFolder(file)) continue;
                // An existing row for the same file instance is reused, so bound views and
                // IsCurrent checks keep working across the rebuild.
                if (!_rows.TryGetValue(file, out var row)) row = CreateRow(file, now);
                rows[file] = row;
            }
        }

        _rows = rows;
        _rowIndexDirty = true;
        // The selected file may have gained or lost its row.
        RefreshSelectedRow();
    }

    private void AddRow(FileRowItem file, DateTime now)
    {
        if (!_rows.ContainsKey(file) && IsRowOfOpenFolder(file))
            _rows[file] = CreateRow(file, now);
    }

    private UploadRowItem CreateRow(FileRowItem file, DateTime now)
    {
        // The tick is restored from the picked names, so a file that comes back keeps its pick.
        var row = new UploadRowItem(file) { IsPicked = _picked.Contains(file.FileName) };
        // The row is filled from the current plan right away; without a plan it starts cleared.
        ApplyRow(row, now, _texts.Text);
        return row;
    }

    private bool IsCurrent(UploadRowItem row)
        => _rows.TryGetValue(row.File, out var current) && ReferenceEquals(current, row);

    private void ScheduleVisibleResync()
    {
        // One deferred resync at a time; further requests before it runs are merged into it.
        if (_visibleResyncPending) return;
        _visibleResyncPending = true;
        _deferToUi(() =>
        {
            // The flag is cleared before resyncing, so a change during the resync can queue
            // another.
            _visibleResyncPending = false;
            // The deferred work may run after Dispose, when nothing is touched.
            if (!_disposed) ResyncVisibleRows();
        });
    }

    private void ResyncVisibleRows()
    {
        var visible = new List<UploadRowItem>(_rows.Count);
        if (_files is not null)
        {
            // Visible rows follow the order of the bound file collection, filtered by the current
            // filter.
            foreach (var file in _files)
                if (_rows.TryGetValue(file, out var row) && IsVisible(row)) visible.Add(row);
        }

        CollectionSync.Apply(VisibleRows, visible);
        // Counts and header depend on which rows are visible, so they are recomputed after each
        // resync.
        RecomputePicks(_texts.Text);
    }

    private bool IsVisible(UploadRowItem row) => Shows(row.Plan);

    private bool Shows(FileUploadPlan? file)
    {
        // All shows every row; a row without plan data shows only under NoMetadata; other filters
        // ask UploadFilters.Matches.
        if (Filter == UploadFilter.All) return true;
        if (file is null) return Filter == UploadFilter.NoMetadata;
        return UploadFilters.Matches(file, Filter);
    }

    private void EnsureRowIndex()
    {
        // Rebuilt at most once per change to the map.
        if (!_rowIndexDirty) return;
        _rowIndexDirty = false;
        _rowsByName.Clear();
        // TryAdd keeps the first row for a repeated file name, and progress for that name reaches
        // only that row.
        foreach (var row in _rows.Values) _rowsByName.TryAdd(row.FileName, row);
    }

    // ---- settings ---------------------------------------------------------

    public bool IsFtpInfoVisible => !(_store?.Current.FtpInfoDismissed ?? false);

    public bool AutoUploadNewFiles => _store?.Current.AutoUploadNewFiles ?? false;

    [RelayCommand]
    private void ToggleAutoUpload()
    {
        // The toggle is written to the store; the screen follows once the store raises Changed,
        // through OnSettingsChanged.
        _store?.Update(s => s with { AutoUploadNewFiles = !s.AutoUploadNewFiles });
    }

    [RelayCommand]
    private void DismissFtpInfo()
    {
        // No write when there is no store or the info is already dismissed.
        if (_store is null || _store.Current.FtpInfoDismissed) return;
        _store.Update(s => s with { FtpInfoDismissed = true });
    }

    private void RefreshSettings()
    {
        // These getters read the store directly, so only change notifications and the footer need
        // refreshing.
        OnPropertyChanged(nameof(IsFtpInfoVisible));
        OnPropertyChanged(nameof(AutoUploadNewFiles));
        ApplyFooter(_texts.Text);
    }

    // ---- progress ---------------------------------------------------------

    private void ApplyProgress(UploadProgress progress)
    {
        // Progress is ignored before a plan is applied and for folders other than the open one.
        if (CurrentPlan is null || !string.Equals(progress.FolderPath, FolderPath, StringComparison.Ordinal)) return;

        // One percent for the event, applied to the matching row's slots and used in the account's
        // destination status.
        var percent = DestinationStatusRules.Percent(progress);
        var text = _texts.Text;
        // The name index may be stale after map changes and is rebuilt here on demand.
        EnsureRowIndex();
        if (_rowsByName.TryGetValue(progress.FileName, out var row))
        {
            var now = _nowLocal();
            var slots = row.Slots;
            // A row may have several slots for the same account, one per target; each of them gets
            // the percent.
            for (var i = 0; i < slots.Count; i++)
                if (string.Equals(slots[i].AccountKey, progress.AccountKey, StringComparison.Ordinal))
                    slots[i].ApplyPercent(percent, now, text);
        }

        for (var i = 0; i < Destinations.Count; i++)
        {
            var destination = Destinations[i];
            // Destinations without a summary in the applied plan keep their status; the event
            // itself is passed as the transfer.
            if (string.Equals(destination.AccountKey, progress.AccountKey, StringComparison.Ordinal)
                && _summaries.TryGetValue(destination.ConnectionId, out var summary))
                destination.ApplyStatus(StatusFor(destination.AccountKey, summary, progress, text));
        }
    }

    private void ApplyTransferEnded(string accountKey)
    {
        // Before a plan is applied there are no slots or statuses to reset.
        if (CurrentPlan is null) return;

        var text = _texts.Text;
        var now = _nowLocal();
        // Clears the percent on every slot of that account in every mapped row, since the event
        // carries no file name.
        foreach (var row in _rows.Values)
        {
            var slots = row.Slots;
            for (var i = 0; i < slots.Count; i++)
                if (string.Equals(slots[i].AccountKey, accountKey, StringComparison.Ordinal))
                    slots[i].ApplyPercent(null, now, text);
        }

        // Statuses are recomputed after the slots, with the ended transfer no longer found as
        // active.
        RecomputeStatuses(text);
    }

    private void RecomputeStatuses() => RecomputeStatuses(_texts.Text);

    private void RecomputeStatuses(UiText text)
    {
        // No summaries exist before a plan is applied, so there is nothing to recompute.
        if (CurrentPlan is null) return;
        foreach (var destination in Destinations)
            if (_summaries.TryGetValue(destination.ConnectionId, out var summary))
                destination.ApplyStatus(StatusFor(
                    destination.AccountKey, summary, TransferFor(destination.AccountKey), text));
    }

    private DestinationStatus StatusFor(string accountKey, TargetUploadSummary summary, UploadProgress? transfer, UiText text)
    {
        UploadError? stop = null;
        // An account stop recorded in the runtime for this account key is passed on to the status
        // rules.
        if (_runtime is not null && _runtime.AccountStops.TryGetValue(accountKey, out var found)) stop = found;
        // Paused and Interrupted count as on hold here too, matching the pause reason in
        // ApplyHeader.
        var onHold = OpenSession?.State is UploadSessionState.Paused or UploadSessionState.Interrupted;
        return DestinationStatusRules.For(summary, stop, transfer, onHold, text);
    }

    private UploadProgress? TransferFor(string accountKey)
    {
        // A transfer counts only when the runtime has one for the account and it belongs to the
        // open folder.
        if (_runtime is null
            || !_runtime.ActiveTransfers.TryGetValue(accountKey, out var transfer)
            || !string.Equals(transfer.FolderPath, FolderPath, StringComparison.Ordinal))
            return null;
        return transfer;
    }

    private int? PercentFor(string accountKey, string fileName)
    {
        var transfer = TransferFor(accountKey);
        // A percent is reported only while the account is sending this very file.
        if (transfer is null || !string.Equals(transfer.FileName, fileName, StringComparison.Ordinal)) return null;
        return DestinationStatusRules.Percent(transfer);
    }
}
