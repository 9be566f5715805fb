/*
 * Backs the edit form for one stock connection row, whether that row is a saved connection, a
 * preset not yet set up, or a copy. LoadAsync fills the observable fields once, from the stored
 * connection or from a blank one tied to the preset, and reads credentials through the credential
 * queue. CommitAsync writes the fields back through the editor, or creates the connection from the
 * preset draft, and then saves credentials through the queue. Most commands set a field and then
 * commit, and the test command commits before it tests. Store and credential changes come in
 * through OnStoreChanged and OnCredentialStateChanged, which re-raise derived properties and
 * recompute the title and hint through RefreshStatus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Services;
using Valdazo.Services.Upload;
using Microsoft.Extensions.Logging;

namespace Valdazo.ViewModels.Upload;

public sealed partial class StockConnectionFormViewModel : ObservableObject
{
    private readonly StockConnectionStore _store;
    private readonly StockPresetCatalog _catalog;
    private readonly StockConnectionEditor _editor;
    private readonly StockCredentialQueue _queue;
    private readonly IStockConnectionTester _tester;
    private readonly ILogger _logger;
    private readonly Action<Guid> _select;
    private readonly INotificationService? _notifications;

    /// <summary>
    /// Preset defaults are resolved once here and supply every field that has no override. Custom
    /// rows open with the settings editor shown and preset rows open with it closed. RefreshStatus
    /// runs last so the title and hint already hold values before the first load.
    /// </summary>
    internal StockConnectionFormViewModel(
        StockConnectionListItem row,
        StockConnectionStore store,
        StockPresetCatalog catalog,
        StockConnectionEditor editor,
        StockCredentialQueue queue,
        IStockConnectionTester tester,
        ILogger logger,
        Action<Guid> select,
        INotificationService? notifications = null)
    {
        Row = row;
        _notifications = notifications;
        _store = store;
        _catalog = catalog;
        _editor = editor;
        _queue = queue;
        _tester = tester;
        _logger = logger;
        _select = select;
        _defaults = ConnectionSettingsResolver.DefaultsOf(Preset);
        IsEditingSettings = IsCustom;
        RefreshStatus();
    }

    internal StockConnectionListItem Row { get; }

    public Guid? ConnectionId => Row.ConnectionId;
    private StockPreset? Preset => Row.Preset;
    public bool IsCustom => Row.IsCustom;
    /// <summary>
    /// Only custom rows carry a name of their own, and CommitAsync writes Name only when this is
    /// true.
    /// </summary>
    public bool HasOwnName => IsCustom;
    public bool IsCopy => Row.IsCopy;
    /// <summary>
    /// This is looked up in the store on every read, so it turns false as soon as the connection is
    /// removed. OnStoreChanged re-raises it when the entry appears or vanishes.
    /// </summary>
    public bool HasConnection => Current() is not null;
    public bool IsRetired => Preset is { Retired: true };

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _kindTag = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _accountName = "";
    [ObservableProperty] private string _login = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _showInDestinations = true;
    [ObservableProperty] private bool _canToggleShow;
    [ObservableProperty] private bool _isConfirmingRemove;
    [ObservableProperty] private string _hint = "";

    /// <summary>
    /// AreCredentialsReady stays true in every state except Loading. A change also re-raises
    /// CredentialError because Unreadable shows a read error.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AreCredentialsReady), nameof(CredentialError))]
    private CredentialsLoadState _credentialsLoad;

    public bool AreCredentialsReady => CredentialsLoad != CredentialsLoadState.Loading;
    /// <summary>
    /// Picks between the clear and remove wording when a removal is refused.
    /// </summary>
    public bool IsClear => !IsCustom && !IsCopy;

    [ObservableProperty] private bool _hasLogin;
    [ObservableProperty] private bool _hintIsError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CredentialError))]
    private TestConnectionError _testError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CredentialError))]
    private bool _removeRefused;

    /// <summary>
    /// Returns the first error that applies, in a fixed order: a refused credential save in the
    /// queue, an unreadable credential load, a refused removal, then the last test error. A
    /// LoginRequired test error is shown only while the stored connection has no credentials, so it
    /// disappears once a login is saved even though TestError is not reset.
    /// </summary>
    public string? CredentialError
    {
        get
        {
            var t = LocalizationService.Instance.Text;
            if (ConnectionId is { } saveId && _queue.GetSaveState(saveId) == CredentialSaveState.Refused)
                return t["Stocks_KeychainError"];
            if (CredentialsLoad == CredentialsLoadState.Unreadable)
                return t["Stocks_KeychainReadError"];
            if (RemoveRefused)
                return t[IsClear ? "Stocks_ClearRefused" : "Stocks_RemoveRefused"];
            return TestError switch
            {
                TestConnectionError.CredentialsUnreadable => t["Stocks_KeychainReadError"],
                TestConnectionError.LoginRequired when Current() is not { HasCredentials: true }
                    => t["Stocks_LoginRequired"],
                _ => null,
            };
        }
    }

    [ObservableProperty] private string? _sameAccountWarning;

    [ObservableProperty] private bool _isEditingSettings;
    [ObservableProperty] private bool _isEdited;
    [ObservableProperty] private bool _isFromPreset;
    [ObservableProperty] private string _settingsSummary = "";
    [ObservableProperty] private UploadProtocol _protocol;
    [ObservableProperty] private string _host = "";
    [ObservableProperty] private string _portText = "";
    [ObservableProperty] private string _portPlaceholder = "";
    [ObservableProperty] private bool _isModeVisible;
    [ObservableProperty] private bool _activeMode;
    [ObservableProperty] private string _photoDir = "";
    [ObservableProperty] private string _videoDir = "";

    /// <summary>
    /// Each format flag re-raises the editorial relevance, warning and summary properties, since
    /// all of them depend on DraftFormats.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsEditorialPhotosRelevant),
        nameof(IsEditorialVideosRelevant),
        nameof(ShowsEditorialPhotosWarning),
        nameof(ShowsEditorialVideosWarning),
        nameof(EditorialSummary))]
    private bool _formatJpg;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsEditorialPhotosRelevant),
        nameof(IsEditorialVideosRelevant),
        nameof(ShowsEditorialPhotosWarning),
        nameof(ShowsEditorialVideosWarning),
        nameof(EditorialSummary))]
    private bool _formatPng;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsEditorialPhotosRelevant),
        nameof(IsEditorialVideosRelevant),
        nameof(ShowsEditorialPhotosWarning),
        nameof(ShowsEditorialVideosWarning),
        nameof(EditorialSummary))]
    private bool _formatSvg;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsEditorialPhotosRelevant),
        nameof(IsEditorialVideosRelevant),
        nameof(ShowsEditorialPhotosWarning),
        nameof(ShowsEditorialVideosWarning),
        nameof(EditorialSummary))]
    private bool _formatMp4;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsEditorialPhotosRelevant),
        nameof(IsEditorialVideosRelevant),
        nameof(ShowsEditorialPhotosWarning),
        nameof(ShowsEditorialVideosWarning),
        nameof(EditorialSummary))]
    private bool _formatMov;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEditorialPhotosWarning), nameof(EditorialSummary))]
    private bool _editorialPhotos;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEditorialVideosWarning), nameof(EditorialSummary))]
    private bool _editorialVideos;

    /// <summary>
    /// Folds the five checkboxes into one flag set. With only Jpg and Mp4 checked it is Jpg | Mp4,
    /// and with none checked it is None.
    /// </summary>
    private UploadFormats DraftFormats =>
        (FormatJpg ? UploadFormats.Jpg : UploadFormats.None)
        | (FormatPng ? UploadFormats.Png : UploadFormats.None)
        | (FormatSvg ? UploadFormats.Svg : UploadFormats.None)
        | (FormatMp4 ? UploadFormats.Mp4 : UploadFormats.None)
        | (FormatMov ? UploadFormats.Mov : UploadFormats.None);

    /// <summary>
    /// Editorial choices matter only when a checked format belongs to the matching media kind, as
    /// judged by HasKind.
    /// </summary>
    public bool IsEditorialPhotosRelevant => DraftFormats.HasKind(MediaKind.Photo);
    public bool IsEditorialVideosRelevant => DraftFormats.HasKind(MediaKind.Video);

    /// <summary>
    /// Combines the preset default for editorial photos with the current checkbox. The warning
    /// below is shown when the result is AcceptedAgainstStock.
    /// </summary>
    private EditorialAcceptance EditorialPhotosState =>
        EditorialAcceptanceRule.Of(_defaults.AcceptsEditorialPhotos, EditorialPhotos);

    private EditorialAcceptance EditorialVideosState =>
        EditorialAcceptanceRule.Of(_defaults.AcceptsEditorialVideos, EditorialVideos);

    public bool ShowsEditorialPhotosWarning =>
        IsEditorialPhotosRelevant
        && EditorialPhotosState == EditorialAcceptance.AcceptedAgainstStock;

    public bool ShowsEditorialVideosWarning =>
        IsEditorialVideosRelevant
        && EditorialVideosState == EditorialAcceptance.AcceptedAgainstStock;

    /// <summary>
    /// Counts a kind only when a checked format is of that kind and its acceptance state lets
    /// editorial through. For example, photos let through with no video format checked gives
    /// PhotosOnly.
    /// </summary>
    public EditorialSummary EditorialSummary
    {
        get
        {
            var photos = IsEditorialPhotosRelevant && EditorialAcceptanceRule.LetsThrough(EditorialPhotosState);
            var videos = IsEditorialVideosRelevant && EditorialAcceptanceRule.LetsThrough(EditorialVideosState);
            return photos
                ? (videos ? EditorialSummary.PhotosAndVideos : EditorialSummary.PhotosOnly)
                : (videos ? EditorialSummary.VideosOnly : EditorialSummary.None);
        }
    }

    [ObservableProperty] private string _timeoutText = "";
    [ObservableProperty] private string? _settingsError;

    private readonly ConnectionDefaults _defaults;
    private Task? _load;

    /// <summary>
    /// The form loads at most once per instance, because later calls return the same cached task,
    /// finished or not.
    /// </summary>
    public Task LoadAsync() => _load ??= LoadCoreAsync();

    /// <summary>
    /// Rows with no connection id ignore store changes. The entry for this id is taken from both
    /// snapshots. Copy status is compared as well, since it is judged against the whole settings
    /// and can change while the entry itself stays equal. When neither has changed, nothing is
    /// raised.
    /// </summary>
    public void OnStoreChanged(UploadSettingsChange change)
    {
        if (ConnectionId is not { } id) return;
        var before = change.Before.Connections.FirstOrDefault(c => c.Id == id);
        var after = change.After.Connections.FirstOrDefault(c => c.Id == id);
        var copyChanged = IsCopyIn(change.Before, before) != IsCopyIn(change.After, after);
        if (before == after && !copyChanged) return;
        if (copyChanged)
        {
            OnPropertyChanged(nameof(IsCopy));
            OnPropertyChanged(nameof(IsClear));
        }
        // The entry appeared or vanished, so HasConnection and the availability of Duplicate and
        // Remove, which depend on it, are re-raised. ConnectionId is re-raised only when the entry
        // is new.
        if (before is null || after is null)
        {
            if (before is null) OnPropertyChanged(nameof(ConnectionId));
            OnPropertyChanged(nameof(HasConnection));
            DuplicateCommand.NotifyCanExecuteChanged();
            RemoveCommand.NotifyCanExecuteChanged();
        }
        RefreshStatus();
    }

    /// <summary>
    /// Only changes for this row's id matter. When CredentialError is raised, it re-reads the save
    /// state from the queue.
    /// </summary>
    public void OnCredentialStateChanged(CredentialStateChange change)
    {
        if (change.ConnectionId != ConnectionId) return;
        OnPropertyChanged(nameof(CredentialError));
    }

    /// <summary>
    /// Without an id there is nothing to read, so credentials count as read and a typed login will
    /// be written on commit. A failed read marks credentials Unreadable and logs only the exception
    /// type. It still goes on to compute the same-account warning.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        var connection = Current() ?? NewConnection();
        Name = connection.Name ?? "";
        AccountName = connection.AccountName ?? "";
        ShowInDestinations = connection.ShowInDestinations;
        FillSettings(connection.Overrides);
        if (ConnectionId is not { } id)
        {
            CredentialsLoad = CredentialsLoadState.Read;
            return;
        }
        try
        {
            var credentials = await _queue.GetCredentialsForEditingAsync(id, CancellationToken.None);
            Login = credentials?.Login ?? "";
            Password = credentials?.Password ?? "";
            CredentialsLoad = CredentialsLoadState.Read;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not read a stock login from the keychain ({ExceptionType}).", ex.GetType().Name);
            CredentialsLoad = CredentialsLoadState.Unreadable;
        }
        await UpdateSameAccountWarningAsync();
    }

    /// <summary>
    /// Returns ConnectionGone when the row's connection has left the store, and null when no
    /// credential save was attempted. Invalid settings leave drafted null: the other fields are
    /// still written, the settings are not, and SettingsError shows why.
    /// </summary>
    public async Task<CredentialSaveOutcome?> CommitAsync()
    {
        if (ConnectionId is not null && Current() is null)
            return CredentialSaveOutcome.ConnectionGone;
        var drafted = BuildOverrides(out var error);
        SettingsError = error;
        var stored = StockCredentials.FromInput(Login, Password);
        // Credentials are written after a successful read, or after a failed read only if a login
        // was typed, so an entry that could not be read is not overwritten with blanks. In any
        // other state, including Loading, credentials are left as they are.
        var writeCredentials = CredentialsLoad == CredentialsLoadState.Read
            || (CredentialsLoad == CredentialsLoadState.Unreadable && stored.HasLogin);
        // For a stored connection each field is written through the editor inside Try, so one
        // failure is logged and the rest still run. A preset row with no connection is created
        // from the draft instead, and the editor is told whether a login will follow. A null id
        // means nothing was created, and the commit returns null.
        Guid targetId;
        if (ConnectionId is { } id)
        {
            if (HasOwnName) Try(() => _editor.SetName(id, Name));
            Try(() => _editor.SetAccountName(id, AccountName));
            Try(() => _editor.SetShowInDestinations(id, ShowInDestinations));
            if (drafted is not null) Try(() => _editor.SetOverrides(id, drafted));
            targetId = id;
        }
        else if (SavePresetDraft(drafted, writeCredentials && stored.HasLogin) is { } createdId)
        {
            targetId = createdId;
        }
        else
        {
            return null;
        }
        if (!writeCredentials) return null;
        // Marking credentials read before the save clears an earlier Unreadable error once a typed
        // login is written.
        CredentialsLoad = CredentialsLoadState.Read;
        var saved = await _queue.SaveCredentialsAsync(targetId, stored.Login, stored.Password);
        // The warning is recomputed only while the connection still exists.
        if (saved != CredentialSaveOutcome.ConnectionGone) await UpdateSameAccountWarningAsync();
        return saved;
    }

    /// <summary>
    /// Concurrent executions are allowed so a commit can start while an earlier one is still
    /// awaiting its credential save.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task Commit() => CommitAsync();

    /// <summary>
    /// Setting Protocol also refreshes the port placeholder and mode visibility through
    /// OnProtocolChanged before the commit runs.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task SetProtocol(UploadProtocol protocol)
    {
        Protocol = protocol;
        return CommitAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task SetActiveMode(bool active)
    {
        ActiveMode = active;
        return CommitAsync();
    }

    private async Task UpdateSameAccountWarningAsync() => SameAccountWarning = await FindSameAccountAsync();

    /// <summary>
    /// Returns null unless this row has stored credentials, a non-empty server identity, and
    /// another connection on the same server whose account key matches. The other connections are
    /// read one after another before any comparison. The store is then read again, so a connection
    /// removed during those awaits is skipped. The first match found is named by its title, plus
    /// its account name when that is not blank.
    /// </summary>
    private async Task<string?> FindSameAccountAsync()
    {
        if (ConnectionId is not { } id) return null;
        if (await ReadStoredAsync(id) is null) return null;
        var others = _store.Current.Connections
            .Select(c => c.Id)
            .Where(other => other != id)
            .ToList();
        var storedOthers = new List<(Guid Id, StockCredentials? Credentials)>(others.Count);
        foreach (var other in others)
            storedOthers.Add((other, await ReadStoredAsync(other)));
        if (await ReadStoredAsync(id) is not { } mine) return null;
        var connections = _store.Current.Connections;
        if (connections.FirstOrDefault(c => c.Id == id) is not { } current) return null;
        var server = ConnectionSettingsResolver.ServerIdentity(current);
        if (server.Length == 0) return null;
        var mineKey = ConnectionSettingsResolver.ComputeAccountKey(server, mine.Login);
        foreach (var (otherId, otherCredentials) in storedOthers)
        {
            if (otherCredentials is null) continue;
            if (connections.FirstOrDefault(c => c.Id == otherId) is not { } other) continue;
            if (ConnectionSettingsResolver.ServerIdentity(other) != server) continue;
            if (ConnectionSettingsResolver.ComputeAccountKey(server, otherCredentials.Login) != mineKey) continue;
            var t = LocalizationService.Instance.Text;
            var title = ConnectionPresentation.Title(other, _catalog.PresetOf(other), t);
            // For a title T and account name A the text is "T · A". With a blank account name it
            // is just T.
            var account = string.IsNullOrWhiteSpace(other.AccountName) ? title : title + " · " + other.AccountName;
            return t.Format("Stocks_SameAccountWarningFormat", account);
        }
        return null;
    }

    /// <summary>
    /// Any read failure is logged by type and treated as no credentials, so that connection is left
    /// out of the comparison.
    /// </summary>
    private async Task<StockCredentials?> ReadStoredAsync(Guid id)
    {
        try { return await _queue.GetStoredCredentialsAsync(id, CancellationToken.None); }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not read a stock login to compare ({ExceptionType}).", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// The validator reports one invalid field, which is turned into a localized message. A null
    /// result tells CommitAsync not to write settings.
    /// </summary>
    private StockConnectionOverrides? BuildOverrides(out string? error)
    {
        var draft = DraftedOverrides();
        if (OverridesValidator.FindInvalidInput(draft) is { } invalid)
        {
            error = LocalizationService.Instance.Text[ErrorKey(invalid)];
            return null;
        }
        error = null;
        return draft.Values;
    }

    /// <summary>
    /// The unreadable flags go to the validator along with the parsed values, so text that is not a
    /// number is reported instead of being saved as no value.
    /// </summary>
    private OverridesInput DraftedOverrides()
    {
        var port = ReadNumber(PortText);
        var timeout = ReadNumber(TimeoutText);
        return new OverridesInput(
            new StockConnectionOverrides(
                Protocol,
                Host,
                port.Value,
                ActiveMode,
                PhotoDir,
                VideoDir,
                DraftFormats,
                EditorialPhotos,
                EditorialVideos,
                timeout.Value),
            port.Unreadable,
            timeout.Unreadable);
    }

    /// <summary>
    /// Empty or blank text means no value and is not an error. NumberStyles.None accepts digits
    /// only: " 21 " gives 21, while "-1", "2,100" or a value above int.MaxValue give (null, true).
    /// </summary>
    private static (int? Value, bool Unreadable) ReadNumber(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return (null, false);
        return int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? (value, false) : (null, true);
    }

    /// <summary>
    /// Only port, timeout and formats have messages; any other field throws.
    /// </summary>
    private static string ErrorKey(OverridesField field) => field switch
    {
        OverridesField.Port => "Stocks_PortError",
        OverridesField.Timeout => "Stocks_TimeoutError",
        OverridesField.Formats => "Stocks_FormatsError",
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, null),
    };

    /// <summary>
    /// Every field falls back to the preset default when its override is null, except the port. The
    /// port text stays empty and its default appears as the placeholder instead. The timeout text
    /// always holds a number, and any earlier settings error is cleared.
    /// </summary>
    private void FillSettings(StockConnectionOverrides overrides)
    {
        var formats = overrides.Formats ?? _defaults.Formats;
        Protocol = overrides.Protocol ?? _defaults.Protocol;
        Host = overrides.Host ?? _defaults.Host;
        PortText = overrides.Port?.ToString(CultureInfo.InvariantCulture) ?? "";
        ActiveMode = overrides.ActiveMode ?? _defaults.ActiveMode;
        PhotoDir = overrides.PhotoDir ?? _defaults.PhotoDir;
        VideoDir = overrides.VideoDir ?? _defaults.VideoDir;
        FormatJpg = formats.HasFlag(UploadFormats.Jpg);
        FormatPng = formats.HasFlag(UploadFormats.Png);
        FormatSvg = formats.HasFlag(UploadFormats.Svg);
        FormatMp4 = formats.HasFlag(UploadFormats.Mp4);
        FormatMov = formats.HasFlag(UploadFormats.Mov);
        EditorialPhotos = overrides.AcceptsEditorialPhotos ?? _defaults.AcceptsEditorialPhotos;
        EditorialVideos = overrides.AcceptsEditorialVideos ?? _defaults.AcceptsEditorialVideos;
        TimeoutText = (overrides.TimeoutSeconds ?? _defaults.TimeoutSeconds).ToString(CultureInfo.InvariantCulture);
        // Called directly because the Protocol setter raises OnProtocolChanged only when the value
        // differs. Without this call the dependents would stay stale when the protocol is
        // unchanged.
        RefreshProtocolDependents();
        SettingsError = null;
    }

    private void RefreshProtocolDependents()
    {
        PortPlaceholder = ConnectionSettingsResolver.DefaultPort(_defaults, Protocol).ToString(CultureInfo.InvariantCulture);
        // The mode choice is hidden for SFTP and shown for every other protocol.
        IsModeVisible = Protocol != UploadProtocol.Sftp;
    }

    partial void OnProtocolChanged(UploadProtocol value) => RefreshProtocolDependents();

    [RelayCommand(CanExecute = nameof(CanTestConnection))]
    private async Task TestConnectionAsync()
    {
        TestError = TestConnectionError.None;
        // Commit first so a typed login or own details are stored under this row's own
        // key rather than being carried along as unsaved drafts for the next account.
        CredentialSaveOutcome? outcome;
        // A commit that throws ends the test after logging, including exceptions of types that Try
        // does not catch.
        try { outcome = await CommitAsync(); }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not commit a stock connection before its test ({ExceptionType}).", ex.GetType().Name);
            return;
        }
        // A refused credential save ends the test here without setting a test error. Any other
        // outcome goes on, and a removed connection or one without credentials gets LoginRequired.
        if (outcome == CredentialSaveOutcome.Refused) return;
        if (Current() is not { HasCredentials: true } current)
        {
            TestError = TestConnectionError.LoginRequired;
            return;
        }
        try
        {
            var result = await _tester.TestAsync(current.Id, CancellationToken.None);
            // Show a toast notification summarizing the connection test result
            _notifications?.Show(
                Title,
                ConnectionTestText.ToastMessage(result, LocalizationService.Instance.Text),
                result.Outcome switch
                {
                    ConnectionTestOutcome.Ok => Avalonia.Controls.Notifications.NotificationType.Success,
                    ConnectionTestOutcome.Warning => Avalonia.Controls.Notifications.NotificationType.Warning,
                    _ => Avalonia.Controls.Notifications.NotificationType.Error,
                });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Cancellation is ignored above. Any other failure is logged by type and shown as an
            // unreadable-credentials error.
            _logger.LogWarning("Stock connection test could not run ({ExceptionType}).", ex.GetType().Name);
            TestError = TestConnectionError.CredentialsUnreadable;
        }
    }

    /// <summary>
    /// Retired presets cannot be tested, duplicated or have preset settings edited. Custom rows
    /// have no preset settings to edit, and duplicating needs a stored connection.
    /// </summary>
    private bool CanTestConnection() => !IsRetired;
    private bool CanEditPresetSettings() => !IsCustom && !IsRetired;
    private bool CanDuplicate() => HasConnection && !IsRetired;

    [RelayCommand(CanExecute = nameof(CanEditPresetSettings))]
    private void EditSettings() => IsEditingSettings = true;

    [RelayCommand(CanExecute = nameof(CanEditPresetSettings))]
    private async Task ResetToPresetAsync()
    {
        // Repeats the CanExecute check so a direct call on a custom row does nothing.
        if (IsCustom) return;
        // All-null overrides make FillSettings load every field from the preset defaults, leaving
        // the port text empty. The editor is then closed and the result committed.
        FillSettings(new StockConnectionOverrides(null, null, null, null, null, null, null, null, null, null));
        IsEditingSettings = false;
        await CommitAsync();
    }

    [RelayCommand(CanExecute = nameof(CanDuplicate))]
    private async Task DuplicateAsync()
    {
        // The commit is started without awaiting. Its editor writes run before its first await, so
        // the duplicate copies the row's current name, account and settings. The copy is selected
        // only if Duplicate succeeded, and the commit is awaited last so its failure still
        // surfaces.
        var pending = CommitAsync();
        if (ConnectionId is { } id)
        {
            var copy = Guid.Empty;
            var t = LocalizationService.Instance.Text;
            if (Try(() => copy = _editor.Duplicate(id, n => t.Format("Stocks_DefaultAccountNameFormat", n))))
                _select(copy);
        }
        await pending;
    }

    /// <summary>
    /// Only opens the confirmation; ConfirmRemove does the removal.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasConnection))]
    private void Remove() => IsConfirmingRemove = true;

    [RelayCommand]
    private void CancelRemove() => IsConfirmingRemove = false;

    [RelayCommand]
    private async Task ConfirmRemoveAsync()
    {
        // The confirmation is closed first, and the connection is checked again because it may
        // have been removed meanwhile. A failed removal sets RemoveRefused, which shows through
        // CredentialError.
        IsConfirmingRemove = false;
        if (!HasConnection || ConnectionId is not { } id) return;
        RemoveRefused = false;
        try { await _queue.RemoveAsync(id, CancellationToken.None); }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not remove a stock connection ({ExceptionType}).", ex.GetType().Name);
            RemoveRefused = true;
        }
    }

    /// <summary>
    /// Reads the store on each call, so callers see the latest snapshot. Returns null without an id
    /// or after removal.
    /// </summary>
    private StockConnection? Current() => ConnectionId is { } id
        ? _store.Current.Connections.FirstOrDefault(c => c.Id == id) : null;

    /// <summary>
    /// A missing entry never counts as a copy.
    /// </summary>
    private static bool IsCopyIn(UploadSettings settings, StockConnection? connection)
        => connection is not null && StockConnectionOrdering.IsCopy(settings, connection);

    /// <summary>
    /// Used only to fill the form for a preset not yet set up; it is not stored here.
    /// </summary>
    private StockConnection NewConnection() => new() { PresetId = Preset?.Id };

    /// <summary>
    /// Rows without a preset cannot be created here and return null. The result also stays null
    /// when the editor throws one of the exceptions Try catches.
    /// </summary>
    private Guid? SavePresetDraft(StockConnectionOverrides? drafted, bool hasLogin)
    {
        if (Preset is not { } preset) return null;
        Guid? created = null;
        Try(() => created = _editor.SavePresetDraft(
            preset.Id, new PresetDraft(AccountName, ShowInDestinations, drafted, hasLogin)));
        return created;
    }

    /// <summary>
    /// Only key-not-found, invalid-operation and argument exceptions are caught; they are logged by
    /// type and the method returns false. Any other exception reaches the caller.
    /// </summary>
    private bool Try(Action action)
    {
        try { action(); return true; }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            _logger.LogWarning("Could not save a stock connection change ({ExceptionType}).", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// The hint is chosen in order. A retired preset gets the retired hint. A row with a login, or
    /// a row without a preset, shows its last test, flagged as an error only when that test failed.
    /// A preset never set up shows the copy hint or the first-login hint.
    /// </summary>
    private void RefreshStatus()
    {
        var connection = Current();
        var hasLogin = connection?.HasCredentials ?? false;
        var t = LocalizationService.Instance.Text;
        var look = ConnectionPresentation.Describe(connection, Preset, IsCopy, t);
        Title = look.Title;
        KindTag = look.FormKindTag;
        // Showing in destinations can be toggled only with a stored login and a preset that
        // ConnectionSettingsResolver judges to accept uploads.
        CanToggleShow = hasLogin && ConnectionSettingsResolver.AcceptsUploads(Preset);
        HasLogin = hasLogin;
        if (Preset is { Retired: true } retired)
        {
            Hint = t.Format("Stocks_RetiredHint", retired.Name);
            HintIsError = false;
        }
        else if (hasLogin || Preset is null)
        {
            Hint = ConnectionTestText.Format(connection?.LastTest, t);
            HintIsError = connection?.LastTest?.Outcome == ConnectionTestOutcome.Failed;
        }
        // A preset that was never set up.
        else
        {
            Hint = IsCopy ? t.Format("Stocks_CopyHintFormat", Preset.Name) : t["Stocks_FirstLoginHint"];
            HintIsError = false;
        }
        IsEdited = look.IsEdited;
        // This depends on IsEdited being set on the line above, so the two lines must stay in this
        // order.
        IsFromPreset = Preset is not null && !IsEdited;
        SettingsSummary = look.Summary;
        // Re-raised because LoginRequired is shown only while the connection has no credentials,
        // and that may just have changed.
        OnPropertyChanged(nameof(CredentialError));
    }
}
