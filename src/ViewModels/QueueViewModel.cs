/*
 * Drives the folder workspace: opening a folder scans its media files, syncs them with the media
 * catalog, and commits sorted rows into Files, keeping each row's checkbox and the focused row by
 * path. Start sends the checked rows' paths and the job settings to the background workflow.
 * Run-status and metadata-edit events then re-read catalog snapshots and patch the existing rows
 * in place. Only one scan owns the cancellation slot at a time through ScanScope, and starting a
 * newer scan cancels the older one. Collection and per-row change events keep the counts,
 * summaries and command availability current.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Data;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Auth;
using Valdazo.Services.Navigation;
using Valdazo.Services.Upload;
using Valdazo.ViewModels.Queue;
using Valdazo.ViewModels.NewBadges;
using Valdazo.ViewModels.Upload;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdazo.ViewModels;

public partial class QueueViewModel : ObservableObject, IFolderWorkspace
{
    /// <summary>
    /// A folder with more media files than this is refused with an error notification, and the open
    /// folder and its rows stay as they were.
    /// </summary>
    private const int MaxFilesPerFolder = 1000;

    private readonly INotificationService _notifications;
    private readonly IMediaCatalogService _catalog;
    private readonly IFolderConfigService _folderConfig;
    private readonly IThumbnailService _thumbnails;
    private readonly BackgroundMediaWorkflowService? _backgroundWorkflow;
    private readonly IDbContextFactory<ValdazoDbContext>? _contextFactory;
    private readonly IGenerationRunApiClient? _apiClient;
    private readonly IRunStatusBroadcaster? _broadcaster;
    private readonly LocalRunService? _localRuns;
    private readonly IAuthService? _auth;
    private readonly INavigationService? _navigation;
    private readonly ILogger<QueueViewModel> _logger;
    private readonly IUiTextSource _texts;
    /// <summary>
    /// Created for each background start and cancelled by Stop, so a start request that is still
    /// awaiting ends in the Stopped progress.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Held by the current ScanScope. A new scope cancels it and replaces it, and only the scope
    /// that still owns it sets it back to null.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    public RecentFoldersViewModel RecentFolders { get; }
    public SelectedFileViewModel Selection { get; }
    public FolderUploadViewModel Upload { get; }
    public NewBadgesViewModel Badges { get; }

    [ObservableProperty]
    private string _imageDirectory = "";

    [ObservableProperty]
    private int _workerCount = 5;

    [ObservableProperty]
    private bool _includeFolderNameInExport;

    public DreamstimeExportOptions DreamstimeExport { get; set; } = new();

    [ObservableProperty]
    private SortColumn _sortColumn = SortColumn.None;

    [ObservableProperty]
    private bool _sortAscending = true;

    [ObservableProperty]
    private string _describedText = "";

    /// <summary>
    /// Progress feeds both the localized text and the bar value, so both are raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText), nameof(ProgressValue))]
    private QueueProgress _progress = QueueProgress.Ready;

    /// <summary>
    /// Any phase other than None counts as scanning. While scanning, ProgressText shows the scan
    /// message instead of Progress.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScanningFiles), nameof(ProgressText))]
    private QueueScanPhase _scanPhase = QueueScanPhase.None;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private int _scannedFileCount;

    [ObservableProperty]
    private FileRowItem? _selectedFile;

    /// <summary>
    /// Changed only through ShowStage, which raises every property derived from it.
    /// </summary>
    public WorkspaceStage Stage { get; private set; } = WorkspaceStage.Metadata;
    public bool IsUploadStage => Stage == WorkspaceStage.Upload;
    /// <summary>
    /// The upload stage hosts the Upload view model; any other stage hosts this one. The side panel
    /// has content only during upload.
    /// </summary>
    public object StageContent => IsUploadStage ? Upload : this;
    public object? StagePanelContent => IsUploadStage ? Upload : null;

    [RelayCommand]
    private async Task SelectStage(WorkspaceStage stage)
    {
        // The upload plan reads the folder's saved config, so the job card's live values are saved first.
        if (stage == WorkspaceStage.Upload) await SaveCurrentFolderConfigAsync();
        ShowStage(stage);
    }

    private void ShowStage(WorkspaceStage stage)
    {
        // Returning on an unchanged stage avoids raising property notifications and calling
        // Upload.SetActive again for nothing.
        if (Stage == stage) return;
        Stage = stage;
        OnPropertyChanged(nameof(Stage));
        OnPropertyChanged(nameof(IsUploadStage));
        OnPropertyChanged(nameof(StageContent));
        OnPropertyChanged(nameof(StagePanelContent));
        Upload.SetActive(IsUploadStage);
    }

    /// <summary>
    /// Counts rows whose status is Saved against all rows. For example, 3 saved rows out of 10 give
    /// "3/10", and an empty list gives "". The invariant culture keeps the digits fixed whatever
    /// the UI language.
    /// </summary>
    private void RecomputeDescribedText()
    {
        var described = 0;
        foreach (var file in Files)
            if (file.Status == FileRowStatus.Saved) described++;
        DescribedText = Files.Count == 0 ? "" : string.Create(CultureInfo.InvariantCulture, $"{described}/{Files.Count}");
    }
    public ObservableCollection<FileRowItem> Files { get; } = [];
    public JobConfigViewModel JobConfig { get; }

    /// <summary>
    /// Unchecks every row. The command is enabled only while at least one row is checked, and
    /// collection and row events refresh that state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ClearSelection()
    {
        foreach (var file in Files)
        {
            file.IsSelected = false;
        }
    }

    [RelayCommand]
    private void SortBy(string column)
    {
        // Column names are parsed case-insensitively. Unknown names and None are ignored, which
        // leaves the order unchanged.
        if (!Enum.TryParse(column, ignoreCase: true, out SortColumn parsed) || parsed is SortColumn.None)
        {
            return;
        }

        // Clicking the active column flips its direction, while a different column always starts
        // ascending. For example, two clicks on the same new column give ascending, then
        // descending.
        if (SortColumn == parsed)
        {
            SortAscending = !SortAscending;
        }
        else
        {
            SortColumn = parsed;
            SortAscending = true;
        }

        ApplySort();
    }

    private void ApplySort()
    {
        // With no sort column, or with zero or one rows, there is nothing to reorder.
        if (SortColumn is SortColumn.None || Files.Count <= 1)
        {
            return;
        }

        // The UI language is passed to the sort. OnTextChanged re-sorts when the active column
        // compares text and the language changes.
        var ordered = FileRowSorting.Sort(Files, SortColumn, SortAscending, _texts.Text.Language);
        // Rows are reordered in place with Move rather than rebuilt, so each row keeps its
        // selection and event subscription. The search for each row makes this quadratic; the
        // per-folder cap keeps it cheap.
        CollectionSync.Apply(Files, ordered);
    }

    public bool IsScanningFiles => ScanPhase is not QueueScanPhase.None;

    /// <summary>
    /// During Scanning or Loading, the scan message replaces the run progress text.
    /// </summary>
    public string ProgressText => ScanPhase switch
    {
        QueueScanPhase.Scanning => _texts.Text["Queue_StatusScanningFiles"],
        QueueScanPhase.Loading => _texts.Text["Queue_StatusLoadingFiles"],
        _ => QueueProgressText.Format(Progress, _texts.Text)
    };

    public double ProgressValue => Progress.Value;

    public bool HasImageDirectory => !string.IsNullOrWhiteSpace(ImageDirectory);
    public bool IsEmptyState => !HasImageDirectory;
    public bool IsContentVisible => HasImageDirectory;

    /// <summary>
    /// Reloads the open folder in place. The command is disabled while a scan runs or when no
    /// folder is open.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRescan))]
    private Task Rescan() => RefreshFilesAsync();

    // Parameterless constructor for design-time use
    public QueueViewModel()
        : this(
            new NotificationService(),
            new SelectedFileViewModel(new PreviewService(new VideoFrameExtractor(NullLogger<VideoFrameExtractor>.Instance), new PreviewDiskCache(), new SvgRasterizer()), new NotificationService(), new ClipboardService(new NotificationService(), NullLogger<ClipboardService>.Instance), new DesignTimeMetadataEditService(), LocalizationService.Instance),
            new ThumbnailService(new SvgRasterizer()),
            new DesignTimeMediaCatalogService(),
            new DesignTimeFolderConfigService(),
            new EmptyRecentFoldersService(),
            NullLogger<QueueViewModel>.Instance,
            LocalizationService.Instance,
            new FolderUploadViewModel(),
            new MediaMetadataEvents(),
            new NewBadgesViewModel())
    {
    }

    /// <summary>
    /// The trailing services are optional. Without the workflow, Start shows an unavailable
    /// notification. Without the context factory, the running state is never read from the
    /// database. Without the run service, Stop only cancels the pending start request.
    /// </summary>
    public QueueViewModel(
        INotificationService notifications,
        SelectedFileViewModel selection,
        IThumbnailService thumbnails,
        IMediaCatalogService catalog,
        IFolderConfigService folderConfig,
        IRecentFoldersService recentFoldersService,
        ILogger<QueueViewModel> logger,
        IUiTextSource texts,
        FolderUploadViewModel upload,
        IMediaMetadataEvents metadataEvents,
        NewBadgesViewModel badges,
        BackgroundMediaWorkflowService? backgroundWorkflow = null,
        IDbContextFactory<ValdazoDbContext>? contextFactory = null,
        IGenerationRunApiClient? apiClient = null,
        IRunStatusBroadcaster? broadcaster = null,
        LocalRunService? localRuns = null,
        IAuthService? auth = null,
        INavigationService? navigation = null)
    {
        _notifications = notifications;
        _thumbnails = thumbnails;
        _catalog = catalog;
        _folderConfig = folderConfig;
        _backgroundWorkflow = backgroundWorkflow;
        _contextFactory = contextFactory;
        _apiClient = apiClient;
        _broadcaster = broadcaster;
        _localRuns = localRuns;
        _auth = auth;
        _navigation = navigation;
        _logger = logger;
        _texts = texts;
        Selection = selection;
        Badges = badges;
        // JobConfig is built here from the text source rather than injected, so every queue has
        // its own job form.
        JobConfig = new JobConfigViewModel(texts);
        Upload = upload;
        // Upload works on the same live Files collection. Its callback sets SelectedFile, so
        // picking a row during upload also updates Selection through OnSelectedFileChanged.
        Upload.Bind(Files, row => SelectedFile = row);
        Upload.SetActive(IsUploadStage);
        // Picking a recent folder opens it through the same path as choosing a folder by hand.
        RecentFolders = new RecentFoldersViewModel(
            recentFoldersService,
            SetImageDirectoryAsync,
            notifications);

        // Files events attach each row's handler and refresh the counts. Job form events update
        // length limits and Start availability.
        Files.CollectionChanged += OnFilesCollectionChanged;
        JobConfig.PropertyChanged += OnJobConfigPropertyChanged;
        texts.TextChanged += OnTextChanged;
        metadataEvents.Changed += OnMetadataChanged;
        if (_broadcaster != null)
        {
            _broadcaster.Changed += OnRunStatusChanged;
        }

        if (_auth != null)
        {
            // CanStart reads IsLoggedIn and User, so changes to either re-evaluate the Start
            // command.
            _auth.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(IAuthService.IsLoggedIn)
                    or nameof(IAuthService.User))
                {
                    StartCommand.NotifyCanExecuteChanged();
                }
            };
        }
    }

    /// <summary>
    /// Lets callers re-evaluate Start after an auth change that the property events did not cover.
    /// </summary>
    public void NotifyAuthChanged() => StartCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// On a language change, every localized string is rebuilt: the progress and summary texts,
    /// each row's formatted size, and the row order when the active column compares text.
    /// </summary>
    private void OnTextChanged(object? sender, UiTextChange change)
    {
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(SelectionSummaryText));
        OnPropertyChanged(nameof(FileSummaryText));

        foreach (var file in Files)
        {
            ApplySize(file, file.FileSize, _texts.Text);
        }

        if (FileRowSorting.ComparesText(SortColumn))
        {
            ApplySort();
        }
    }

    private void OnRunStatusChanged(object? sender, RunStatusChange e)
    {
        // The running flag and terminal progress are refreshed first, then every row is re-read
        // from the catalog. The run id is used only for logging.
        UiThread.Run(async () =>
        {
            await RefreshIsRunningAsync(e.RunId);
            await RefreshFileRowsFromCatalogAsync();
        });
    }

    private void OnMetadataChanged(object? sender, MediaMetadataChange change)
    {
        // Only edits are handled; every other kind of metadata change is ignored.
        if (change.Kind != MediaMetadataChangeKind.Edited) return;
        UiThread.Run(() => RefreshEditedRowsAsync(change));
    }

    private async Task RefreshEditedRowsAsync(MediaMetadataChange change)
    {
        // Both paths are normalized and compared ordinally, so edits made in another folder, or
        // while no folder is open, do nothing.
        if (string.IsNullOrWhiteSpace(ImageDirectory)
            || !string.Equals(UploadPaths.Normalize(change.FolderPath), UploadPaths.Normalize(ImageDirectory), StringComparison.Ordinal))
        {
            return;
        }

        // Only the snapshots for the edited file names are read, not the whole folder.
        await RefreshFileRowsFromCatalogAsync(folder
            => _catalog.GetSnapshotsAsync(folder, change.FileNames, default));
    }

    private Task RefreshFileRowsFromCatalogAsync()
        => RefreshFileRowsFromCatalogAsync(folder => _catalog.GetSnapshotsAsync(folder));

    /// <summary>
    /// The delegate receives the open folder's path. Rows are matched to snapshots by exact path.
    /// Rows with no snapshot keep their values, and a failed read is logged and changes nothing.
    /// The method returns early when no folder is open or there are no rows.
    /// </summary>
    private async Task RefreshFileRowsFromCatalogAsync(
        Func<string, Task<IReadOnlyList<MediaFileSnapshot>>> read)
    {
        if (string.IsNullOrWhiteSpace(ImageDirectory)
            || Files.Count == 0)
        {
            return;
        }

        IReadOnlyList<MediaFileSnapshot> snapshots;
        try
        {
            snapshots = await read(ImageDirectory);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load catalog snapshots for {Folder}", ImageDirectory);
            return;
        }

        // Paths are compared ordinally, so paths that differ only in letter case are separate
        // keys.
        var byPath = snapshots.ToDictionary(s => s.FilePath, StringComparer.Ordinal);
        var text = _texts.Text;

        foreach (var file in Files)
        {
            if (!byPath.TryGetValue(file.FilePath, out var snapshot)) continue;
            ApplySnapshotToRow(file, snapshot, text);
        }
    }

    /// <summary>
    /// Each field is assigned only when it differs, so an unchanged row raises no PropertyChanged
    /// and triggers no recount or export check. CachedExif is assigned every time.
    /// </summary>
    internal static void ApplySnapshotToRow(FileRowItem row, MediaFileSnapshot snapshot, UiText text)
    {
        if (row.FileSize != snapshot.FileSize)
        {
            ApplySize(row, snapshot.FileSize, text);
        }

        // Whether the snapshot counts as having content decides both the status mapping and
        // whether the title is shown.
        var hasContent = MediaStatusMapper.HasContent(snapshot);
        var newStatus = MediaStatusMapper.Map(snapshot, hasContent);
        if (row.Status != newStatus)
        {
            row.Status = newStatus;
        }

        // The title is blanked when the snapshot has no content, while the description is taken as
        // it is.
        var newTitle = hasContent ? snapshot.Title ?? "" : "";
        if (!string.Equals(row.GeneratedTitle, newTitle, StringComparison.Ordinal))
        {
            row.GeneratedTitle = newTitle;
        }

        var newDescription = snapshot.Description ?? "";
        if (!string.Equals(row.Description, newDescription, StringComparison.Ordinal))
        {
            row.Description = newDescription;
        }

        // Keywords are copied into a new list, so the row does not share the snapshot's
        // collection.
        if (!row.Keywords.SequenceEqual(snapshot.Keywords, StringComparer.Ordinal))
        {
            row.Keywords = [.. snapshot.Keywords];
        }

        if (!string.Equals(row.ErrorMessage, snapshot.JobError, StringComparison.Ordinal))
        {
            row.ErrorMessage = snapshot.JobError;
        }

        row.CachedExif = snapshot.Exif;
    }

    /// <summary>
    /// Does nothing if the flag is unchanged. Otherwise it re-evaluates Start and Stop, because
    /// both depend on IsRunning.
    /// </summary>
    private void ShowRunning(bool running)
    {
        if (IsRunning == running) return;
        IsRunning = running;
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reads from the catalog whether the open folder has a run in progress; once none is, the
    /// last run's outcome becomes the progress shown.
    /// </summary>
    private async Task RefreshIsRunningAsync(string runId)
    {
        // Needs a database factory and an open folder; without either, the running state is left
        // as it is.
        if (_contextFactory == null || !HasImageDirectory) return;

        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The folder is looked up by exact full path. A folder not yet in the database counts
            // as not running.
            var folderPath = Path.GetFullPath(ImageDirectory);
            var folder = await ctx.Folders.FirstOrDefaultAsync(f => f.Path == folderPath);
            // The folder counts as running if any of its local runs has a status listed in
            // ActiveRunStatuses.
            var running = folder != null && await ctx.LocalRuns.AnyAsync(r => r.FolderId == folder.Id
                && BackgroundMediaWorkflowService.ActiveRunStatuses.Contains(r.Status));

            ShowRunning(running);
            // Once nothing runs, the progress shows how the latest run ended instead of staying on
            // a running state.
            if (!running && folder != null)
            {
                await ApplyTerminalProgressAsync(ctx, folder.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh the run state after {RunId}", runId);
        }
    }

    /// <summary>
    /// Takes the folder's run with the latest LastActivityAt and projects only its status and its
    /// jobs' statuses. Done counts the jobs whose apply status LocalApplyStatuses reports as done.
    /// No run, or a run with no jobs, shows Ready.
    /// </summary>
    private async Task ApplyTerminalProgressAsync(ValdazoDbContext ctx, int folderId)
    {
        var lastRun = await ctx.LocalRuns
            .Where(r => r.FolderId == folderId)
            .OrderByDescending(r => r.LastActivityAt)
            .Select(r => new
            {
                r.Status,
                Jobs = r.Jobs.Select(j => new { j.UploadStatus, j.ServerStatus, j.ApplyStatus, j.ApplyAttempts }).ToList()
            })
            .FirstOrDefaultAsync();

        if (lastRun == null || lastRun.Jobs.Count == 0)
        {
            Progress = QueueProgress.Ready;
            return;
        }

        var total = lastRun.Jobs.Count;
        var done = lastRun.Jobs.Count(j => LocalApplyStatuses.IsDone(j.ApplyStatus));

        // A completed run whose jobs did not all finish shows its done/total, such as 8/10.
        // Failed and cancelled runs carry no counts.
        Progress = lastRun.Status switch
        {
            LocalRunStatus.Completed => new QueueProgress(QueueProgressKind.Done, done, total),
            LocalRunStatus.Failed => new QueueProgress(QueueProgressKind.Failed, 0, 0),
            LocalRunStatus.Cancelled => new QueueProgress(QueueProgressKind.Cancelled, 0, 0),
            _ => QueueProgress.Ready
        };
    }

    /// <summary>
    /// Title or description length changes push the new limits to every row. An error-state change
    /// re-evaluates Start.
    /// </summary>
    private void OnJobConfigPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(JobConfigViewModel.TitleLength) or nameof(JobConfigViewModel.DescriptionLength))
        {
            RefreshFileLengthLimits();
            return;
        }

        if (e.PropertyName == nameof(JobConfigViewModel.HasErrors))
        {
            StartCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Cancels the current scan's token. The scan's scope then resets the phase when it is
    /// disposed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsScanningFiles))]
    private void CancelScan() => _scanCts?.Cancel();

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // The folder is checked again at start, because it can disappear after it was opened.
        if (!Directory.Exists(ImageDirectory))
        {
            _logger.LogError("Directory not found: {Directory}", ImageDirectory);
            var errorText = _texts.Text;
            _notifications.Show(errorText["Queue_NotificationFolderNotFoundTitle"], errorText.Format("Queue_NotificationFolderNotFoundMessage", ImageDirectory), NotificationType.Error);
            return;
        }

        if (_backgroundWorkflow == null)
        {
            _logger.LogError("Background workflow service is not available");
            var unavailableText = _texts.Text;
            _notifications.Show(unavailableText["Queue_NotificationCannotStartTitle"], unavailableText["Queue_NotificationBackgroundUnavailableMessage"], NotificationType.Error);
            return;
        }

        await StartBackgroundWorkflowAsync();
    }

    private async Task StartBackgroundWorkflowAsync()
    {
        // Only checked rows are sent. With none checked, nothing starts and the progress returns
        // to Ready.
        var filesToProcess = Files.Where(file => file.IsSelected).ToList();

        if (filesToProcess.Count == 0)
        {
            Progress = QueueProgress.Ready;
            return;
        }

        // Marking the queue as running before the first await disables Start, so a second click
        // cannot send a second request while this one is pending.
        ShowRunning(true);
        Progress = new QueueProgress(QueueProgressKind.CreatingBackgroundRun, 0, 0);
        _cts = new CancellationTokenSource();

        try
        {
            await _backgroundWorkflow!.StartAsync(
                ImageDirectory,
                filesToProcess.Select(file => file.FilePath).ToArray(),
                JobConfig.ToJobConfig(),
                _cts.Token);

            // The count of sent files becomes the total, with none done yet.
            Progress = new QueueProgress(QueueProgressKind.StartedInBackground, 0, filesToProcess.Count);
            var startedText = _texts.Text;
            _notifications.Show(
                startedText["Queue_NotificationBackgroundStartedTitle"],
                startedText.Plural("Queue_NotificationBackgroundStarted", ("count", filesToProcess.Count)),
                NotificationType.Information);
            // The rows are re-read so their statuses match what the catalog now holds for the new
            // run.
            await RefreshFileRowsFromCatalogAsync();
        }
        catch (OperationCanceledException)
        {
            Progress = new QueueProgress(QueueProgressKind.Stopped, 0, 0);
        }
        catch (RunAlreadyActiveException)
        {
            var text = _texts.Text;
            _notifications.Show(
                text["Queue_NotificationRunActiveTitle"],
                text["Queue_NotificationRunActiveMessage"],
                NotificationType.Warning);
            Progress = QueueProgress.Ready;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start background processing");
            _notifications.Show(_texts.Text["Queue_NotificationBackgroundFailedTitle"], ex.Message, NotificationType.Error);
            Progress = QueueProgress.Ready;
            ShowRunning(false);
            await RefreshFileRowsFromCatalogAsync();
        }
    }

    /// <summary>
    /// Start needs a folder, a checked row, a valid job form, no scan and no run. With no auth
    /// service, auth is not checked. With one, a logged-out user is blocked, and so is a user
    /// pending deletion. A null user passes the last check.
    /// </summary>
    private bool CanStart()
    {
        if (IsRunning || IsScanningFiles || !HasImageDirectory || !HasSelection || JobConfig.HasErrors)
            return false;
        if (_auth?.IsLoggedIn == false)
            return false;
        return _auth?.User?.IsPendingDeletion != true;
    }

    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopAsync()
    {
        // Cancelling first aborts a start request that is still awaiting, before the stored runs
        // are cancelled.
        _cts?.Cancel();

        // Without the workflow or run service, only that local cancel happens.
        if (_backgroundWorkflow == null || _localRuns == null)
        {
            _logger.LogInformation("Stop requested (foreground)");
            return;
        }

        if (string.IsNullOrWhiteSpace(ImageDirectory))
        {
            return;
        }

        // Active local runs for the folder are cancelled, and their server run ids are returned.
        var cancelledServerRunIds = await _localRuns.CancelActiveForFolderAsync(ImageDirectory);
        foreach (var serverRunId in cancelledServerRunIds)
        {
            // Server cancels are not awaited. FireAndForgetServerCancelAsync catches and logs
            // every failure, so the discarded task does not fault.
            _ = FireAndForgetServerCancelAsync(serverRunId);
        }

        await RefreshFileRowsFromCatalogAsync();
        _logger.LogInformation("Stop requested for background runs ({Count} runs)", cancelledServerRunIds.Count);
    }

    private bool CanStop() => IsRunning;

    private async Task FireAndForgetServerCancelAsync(string serverRunId)
    {
        if (_apiClient == null) return;
        try
        {
            await _apiClient.CancelRunAsync(serverRunId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Best-effort server cancel failed for {ServerRunId}; server-side run may keep processing", serverRunId);
        }
    }

    /// <summary>
    /// The stage is switched only after the folder opens. Switching to Upload first saves the job
    /// settings.
    /// </summary>
    public async Task OpenAsync(string folderPath, WorkspaceStage stage)
    {
        if (await TryOpenDirectoryAsync(folderPath))
        {
            await SelectStage(stage);
        }
    }

    /// <summary>
    /// The success flag is dropped for callers that only need the open attempt.
    /// </summary>
    public Task SetImageDirectoryAsync(string path) => TryOpenDirectoryAsync(path);

    private async Task<bool> TryOpenDirectoryAsync(string path)
    {
        // An invalid path leaves the open folder as it was. The SelectFolder prompt is shown only
        // when no folder is open yet.
        var normalizedPath = DirectoryPathValidator.Normalize(path);
        var error = DirectoryPathValidator.Validate(normalizedPath);
        if (error != null)
        {
            _logger.LogWarning("Invalid folder selected: {Error}", error);
            if (!HasImageDirectory)
            {
                Progress = new QueueProgress(QueueProgressKind.SelectFolder, 0, 0);
            }

            _notifications.Show(_texts.Text["Queue_NotificationInvalidFolderTitle"], error, NotificationType.Error);
            return false;
        }

        _navigation?.NavigateTo<QueueViewModel>();

        // Reopening the same folder rescans it in place, keeping the job settings and refreshing
        // the running state. The empty run id is used only for logging.
        if (string.Equals(ImageDirectory, normalizedPath, StringComparison.Ordinal))
        {
            if (!await RefreshFilesAsync())
            {
                return false;
            }

            await RefreshIsRunningAsync("");
            return true;
        }

        // The scope is disposed when this method returns, after the rows are committed. If a newer
        // scan starts meanwhile, this scope's token is cancelled.
        using var scan = BeginScan();
        var ct = scan.Token;

        IReadOnlyList<ReadRow> rows;
        JobConfig? config;
        try
        {
            // A null result means the folder was too large; the user has already been told.
            var files = await ScanAndValidateAsync(normalizedPath, ct);
            if (files == null) return false;

            rows = await ReadRowsAsync(normalizedPath, files, scan);

            // ImageDirectory still names the previous folder here, so its edited job settings are
            // saved before the new folder's config replaces them.
            config = await LoadFolderConfigAsync(normalizedPath, ct);
            // Checking after each await stops a superseded scan before it commits anything.
            ct.ThrowIfCancellationRequested();
            await SaveCurrentFolderConfigAsync(ct);
            ct.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogInformation("Scan cancelled for {Directory}", normalizedPath);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning directory {Directory}", normalizedPath);
            return false;
        }

        // Rows are committed before ImageDirectory changes. OnSelectedFileChanged first sees the
        // old folder, then OnImageDirectoryChanged passes the new folder with the already-restored
        // row.
        CommitRows(rows);

        ImageDirectory = normalizedPath;
        Progress = QueueProgress.Ready;

        if (config != null)
        {
            // A missing or unreadable config keeps the current job settings.
            JobConfig.Apply(config);
        }

        await RecentFolders.MarkOpenedAsync(normalizedPath);
        await RefreshIsRunningAsync("");
        return true;
    }

    /// <summary>
    /// Failures are logged, not thrown. Cancellation passes through only when this token was
    /// cancelled, while an OperationCanceledException from another source is logged like any other
    /// error.
    /// </summary>
    public async Task SaveCurrentFolderConfigAsync(CancellationToken ct = default)
    {
        if (!HasImageDirectory) return;
        try
        {
            await _folderConfig.SaveAsync(ImageDirectory, JobConfig.ToJobConfig(), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Failed to save folder config for {Folder}", ImageDirectory);
        }
    }

    /// <summary>
    /// Returns null on failure, so the caller keeps its current settings. Cancellation of this
    /// token passes through to the scan's cancel handling.
    /// </summary>
    private async Task<JobConfig?> LoadFolderConfigAsync(string folderPath, CancellationToken ct)
    {
        try
        {
            return await _folderConfig.LoadAsync(folderPath, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Failed to load folder config for {Folder}", folderPath);
            return null;
        }
    }

    public void ApplySettings(PersistedSettings settings)
    {
        // A null settings object, or null parts within it, fall back to default values.
        settings ??= new PersistedSettings();
        JobConfig.Apply(settings.JobConfig ?? new JobConfig());
        DreamstimeExport = settings.DreamstimeExport ?? new DreamstimeExportOptions();
    }

    public PersistedSettings ExtractSettings() => new()
    {
        JobConfig = JobConfig.ToJobConfig(),
        DreamstimeExport = DreamstimeExport
    };

    public void ApplyState(PersistedState state)
    {
        // A null state, or a null layout within it, falls back to the defaults.
        state ??= new PersistedState();
        var layout = state.Layout ?? new PersistedLayout();
        JobConfig.IsCollapsed = layout.FormCollapsed;
        // Any stored stage other than Upload falls back to Metadata.
        ShowStage(layout.Stage == WorkspaceStage.Upload ? WorkspaceStage.Upload : WorkspaceStage.Metadata);
    }

    public PersistedState ExtractState() => new()
    {
        Layout = new PersistedLayout
        {
            FormCollapsed = JobConfig.IsCollapsed,
            Stage = Stage
        }
    };

    private bool CanRescan() => HasImageDirectory && !IsScanningFiles;

    /// <summary>
    /// A vanished folder clears the rows and the focused row but keeps ImageDirectory, so Rescan
    /// stays available once the folder returns.
    /// </summary>
    private async Task<bool> RefreshFilesAsync()
    {
        var directoryPath = ImageDirectory;
        if (!Directory.Exists(directoryPath))
        {
            Files.Clear();
            SelectedFile = null;
            _logger.LogWarning("Folder no longer accessible on rescan: {Directory}", directoryPath);
            var missingText = _texts.Text;
            _notifications.Show(missingText["Queue_NotificationFolderNotFoundTitle"], missingText.Format("Queue_NotificationFolderNotFoundMessage", directoryPath), NotificationType.Warning);
            return false;
        }

        using var scan = BeginScan();
        var ct = scan.Token;

        IReadOnlyList<ReadRow> rows;
        try
        {
            var files = await ScanAndValidateAsync(directoryPath, ct);
            if (files == null) return false;

            // Unlike opening a folder, a rescan loads no config and keeps the job settings.
            rows = await ReadRowsAsync(directoryPath, files, scan);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogInformation("Scan cancelled for {Directory}", directoryPath);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning directory {Directory}", directoryPath);
            return false;
        }

        CommitRows(rows);
        return true;
    }

    /// <summary>
    /// Returns the file paths, or null after notifying when the folder is over the limit.
    /// </summary>
    private async Task<List<string>?> ScanAndValidateAsync(string directoryPath, CancellationToken ct)
    {
        // Cap the scan at one past the allowed maximum so an oversized folder is
        // detected without enumerating every file in it.
        const int ScanLimit = MaxFilesPerFolder + 1;

        // The scan runs on the thread pool so the UI stays responsive, and the token can stop it
        // before or during the enumeration.
        var files = await Task.Run(
            () => MediaProcessor.ScanMediaFiles(directoryPath, ScanLimit, ct), ct);

        if (files.Count > MaxFilesPerFolder)
        {
            _logger.LogWarning("Folder {Directory} exceeds the limit of {Max} media files", directoryPath, MaxFilesPerFolder);
            var tooLargeText = _texts.Text;
            _notifications.Show(tooLargeText["Queue_NotificationFolderTooLargeTitle"], tooLargeText.Format("Queue_NotificationFolderTooLargeMessage", MaxFilesPerFolder), NotificationType.Error);
            return null;
        }

        return files;
    }

    /// <summary>
    /// Sizes are carried beside each row and formatted only at commit, with the language in use at
    /// that moment.
    /// </summary>
    private readonly record struct ReadRow(FileRowItem Row, long FileSize);

    /// <summary>
    /// Switches the scope to Loading with the file count, syncs the folder's file list with the
    /// catalog, and builds rows that are not yet shown.
    /// </summary>
    private async Task<IReadOnlyList<ReadRow>> ReadRowsAsync(
        string path,
        List<string> files,
        ScanScope scope)
    {
        scope.EnterLoading(files.Count);

        var snapshots = await _catalog.SyncFolderAsync(path, files, scope.Token);
        // Checked right after the sync so a cancelled scan builds no rows.
        scope.Token.ThrowIfCancellationRequested();

        var rows = snapshots.Select(snapshot => new ReadRow(CreateFileRowItem(snapshot), snapshot.FileSize)).ToList();

        if (rows.Count == 0)
        {
            _logger.LogInformation("No supported media files found in {Directory}", path);
        }
        else
        {
            _logger.LogInformation("Read {Count} media files from {Directory}", rows.Count, path);
        }

        return rows;
    }

    /// <summary>
    /// Rebuilds Files from the read rows. Checkbox states carry over by path: for example, if a.jpg
    /// was checked and b.jpg was not, a rescan finding a, b and c keeps a checked, b unchecked, and
    /// c at its new-row default.
    /// </summary>
    private void CommitRows(IReadOnlyList<ReadRow> read)
    {
        var text = _texts.Text;
        foreach (var (row, size) in read)
        {
            ApplySize(row, size, text);
        }

        var rows = read.Select(item => item.Row).ToList();
        var previous = Files.ToDictionary(file => file.FilePath, file => file.IsSelected);
        var ordered = FileRowSorting.Sort(rows, SortColumn, SortAscending, text.Language);
        var selectedPath = SelectedFile?.FilePath;

        // Pending thumbnail requests belong to the rows being replaced, so the queue is cleared
        // first.
        _thumbnails.ClearQueue();

        Files.Clear();
        foreach (var row in ordered)
        {
            if (previous.TryGetValue(row.FilePath, out var selected))
            {
                row.IsSelected = selected;
            }

            Files.Add(row);
        }

        // The previously focused path stays focused if it still exists; otherwise the first row is
        // focused. An empty folder gives null.
        SelectedFile = ordered.FirstOrDefault(row =>
            string.Equals(row.FilePath, selectedPath, StringComparison.Ordinal))
            ?? ordered.FirstOrDefault();
    }

    /// <summary>
    /// Creating a scope cancels any scan in flight and sets the phase to Scanning.
    /// </summary>
    private ScanScope BeginScan() => new(this);

    /// <summary>
    /// A scan in flight: pins the token out so teardown can cancel it, and claims
    /// the view-model's single cancellation slot so only the newest scan owns it.
    /// </summary>
    private sealed class ScanScope : IDisposable
    {
        private readonly QueueViewModel _owner;
        private readonly CancellationTokenSource _cts = new();

        public ScanScope(QueueViewModel owner)
        {
            _owner = owner;
            // The previous scan is cancelled before this one takes the slot, so only the newest
            // scan can commit.
            owner._scanCts?.Cancel();
            owner._scanCts = _cts;
            owner.ScanPhase = QueueScanPhase.Scanning;
        }

        public CancellationToken Token => _cts.Token;

        /// <summary>
        /// Compared by reference, so a superseded scope no longer counts as current.
        /// </summary>
        private bool IsCurrent => ReferenceEquals(_owner._scanCts, _cts);

        /// <summary>
        /// A superseded scope does not touch the shown count or the phase.
        /// </summary>
        public void EnterLoading(int fileCount)
        {
            if (!IsCurrent) return;
            _owner.ScannedFileCount = fileCount;
            _owner.ScanPhase = QueueScanPhase.Loading;
        }

        /// <summary>
        /// Only the scope that still owns the slot clears it and resets the phase, so an older
        /// scope ending late leaves a newer scan's state alone. Each scope disposes its own token
        /// source.
        /// </summary>
        public void Dispose()
        {
            if (IsCurrent)
            {
                _owner._scanCts = null;
                _owner.ScanPhase = QueueScanPhase.None;
            }

            _cts.Dispose();
        }
    }

    /// <summary>
    /// A no-op recent-folders store with an empty list, used by the design-time constructor.
    /// </summary>
    private sealed class EmptyRecentFoldersService : IRecentFoldersService
    {
        public Task InitializeAsync() => Task.CompletedTask;

        public Task MarkOpenedAsync(string folderPath) => Task.CompletedTask;

        public Task WaitForIdleAsync() => Task.CompletedTask;

        public ObservableCollection<RecentFolderItemViewModel> Items { get; } = [];
    }

    /// <summary>
    /// Uses the same content gate and status mapping as ApplySnapshotToRow, except for the size, so
    /// the two should change together.
    /// </summary>
    private static FileRowItem CreateFileRowItem(MediaFileSnapshot snapshot)
    {
        var hasContent = MediaStatusMapper.HasContent(snapshot);
        return new FileRowItem
        {
            FilePath = snapshot.FilePath,
            FileName = snapshot.FileName,
            IsVideo = snapshot.IsVideo,
            GeneratedTitle = hasContent ? snapshot.Title ?? "" : "",
            Description = snapshot.Description ?? "",
            Keywords = [.. snapshot.Keywords],
            Status = MediaStatusMapper.Map(snapshot, hasContent),
            ErrorMessage = snapshot.JobError,
            CachedExif = snapshot.Exif
        };
    }

    /// <summary>
    /// The formatted size depends on the UI language, so OnTextChanged calls this again for each
    /// row.
    /// </summary>
    private static void ApplySize(FileRowItem row, long bytes, UiText text) =>
        row.ApplySize(bytes, ByteSizeFormatter.Format(bytes, text.Language));

    /// <summary>
    /// False for an empty list. Setting it checks or unchecks every row; each row's change also
    /// raises this property through the row handler.
    /// </summary>
    public bool AreAllFilesSelected
    {
        get => Files.Count > 0 && Files.All(f => f.IsSelected);
        set
        {
            foreach (var file in Files)
            {
                file.IsSelected = value;
            }
            OnPropertyChanged(nameof(AreAllFilesSelected));
        }
    }

    /// <summary>
    /// New rows get the current length limits and a change handler; removed rows lose the handler.
    /// Every count, summary and command that depends on the rows is then refreshed.
    /// </summary>
    private void OnFilesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
        {
            foreach (var file in e.NewItems.OfType<FileRowItem>())
            {
                ApplyLengthLimits(file);
                file.PropertyChanged += OnFileRowPropertyChanged;
            }
        }

        if (e.OldItems is not null)
        {
            foreach (var file in e.OldItems.OfType<FileRowItem>())
            {
                file.PropertyChanged -= OnFileRowPropertyChanged;
            }
        }

        OnPropertyChanged(nameof(AreAllFilesSelected));
        OnPropertyChanged(nameof(FilesCount));
        OnPropertyChanged(nameof(VideosCount));
        OnPropertyChanged(nameof(FileSummaryText));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionSummaryText));
        OnPropertyChanged(nameof(HasExportableResults));
        RecomputeDescribedText();
        ClearSelectionCommand.NotifyCanExecuteChanged();
        StartCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Counts rows that are not videos.
    /// </summary>
    public int FilesCount => Files.Count(f => !f.IsVideo);

    public int VideosCount => Files.Count(f => f.IsVideo);

    public int SelectedCount => Files.Count(f => f.IsSelected);

    public bool HasSelection => SelectedCount > 0;

    /// <summary>
    /// The summary depends on both the checked count and the total row count.
    /// </summary>
    public string SelectionSummaryText =>
        _texts.Text.Plural("Queue_SelectionSummary", ("count", SelectedCount), ("total", Files.Count));

    public string FileSummaryText
    {
        get
        {
            var text = _texts.Text;
            var images = text.Plural("Queue_SummaryImages", ("count", FilesCount));
            var videos = text.Plural("Queue_SummaryVideos", ("count", VideosCount));
            // The image and video phrases are joined with a middle dot.
            return $"{images} · {videos}";
        }
    }

    private void RefreshFileLengthLimits()
    {
        foreach (var file in Files)
        {
            ApplyLengthLimits(file);
        }
    }

    /// <summary>
    /// Rows take the job form's current title and description length limits.
    /// </summary>
    private void ApplyLengthLimits(FileRowItem file)
    {
        file.TitleLimit = JobConfig.TitleLength;
        file.DescriptionLimit = JobConfig.DescriptionLength;
    }

    /// <summary>
    /// A checkbox change refreshes the selection-driven values and commands. A status change
    /// refreshes the described count and export state. A content change refreshes only the export
    /// state.
    /// </summary>
    private void OnFileRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FileRowItem.IsSelected))
        {
            StartCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(AreAllFilesSelected));
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectionSummaryText));
            ClearSelectionCommand.NotifyCanExecuteChanged();
        }

        if (e.PropertyName == nameof(FileRowItem.Status))
        {
            OnPropertyChanged(nameof(HasExportableResults));
            RecomputeDescribedText();
        }

        if (e.PropertyName is nameof(FileRowItem.GeneratedTitle) or nameof(FileRowItem.Description) or nameof(FileRowItem.Keywords))
        {
            OnPropertyChanged(nameof(HasExportableResults));
        }
    }

    /// <summary>
    /// True when at least one row has a non-blank title, a non-blank description and at least one
    /// keyword.
    /// </summary>
    public bool HasExportableResults =>
        Files.Any(f => !string.IsNullOrWhiteSpace(f.GeneratedTitle) &&
                       !string.IsNullOrWhiteSpace(f.Description) &&
                       f.Keywords.Count > 0);

    partial void OnImageDirectoryChanged(string value)
    {
        OnPropertyChanged(nameof(HasImageDirectory));
        OnPropertyChanged(nameof(IsEmptyState));
        OnPropertyChanged(nameof(IsContentVisible));
        StartCommand.NotifyCanExecuteChanged();
        RescanCommand.NotifyCanExecuteChanged();
        // Selection and Upload are told about the new folder, and an empty or blank path gives
        // Upload null.
        Selection.SetFile(SelectedFile, value);
        Upload.SetFolder(string.IsNullOrWhiteSpace(value) ? null : value);
    }

    partial void OnScanPhaseChanged(QueueScanPhase oldValue, QueueScanPhase newValue)
    {
        // Commands react only when scanning starts or ends. For example, Scanning to Loading
        // changes nothing, while Loading to None re-enables Start and Rescan.
        if ((oldValue is QueueScanPhase.None) == (newValue is QueueScanPhase.None))
        {
            return;
        }

        StartCommand.NotifyCanExecuteChanged();
        RescanCommand.NotifyCanExecuteChanged();
        CancelScanCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The focused row is shared with the preview panel and the upload view, together with the open
    /// folder.
    /// </summary>
    partial void OnSelectedFileChanged(FileRowItem? value)
    {
        Selection.SetFile(value, ImageDirectory);
        Upload.SetSelectedFile(value);
    }
}
