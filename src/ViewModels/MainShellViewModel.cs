/*
 * Acts as the application shell. It holds the queue, uploads, account and update view-models, and
 * tracks which page is shown. The navigation host reports page changes through a setter callback,
 * and those changes drive the four Is*Selected flags. When an auth service is supplied, its
 * property changes are mirrored into bindable sign-in properties, command enablement, the queue
 * and the account panel. Sign-in runs with a cancellable token that the cancel command can trip.
 */
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Services;
using Valdazo.Services.Auth;
using Valdazo.Services.Navigation;
using Valdazo.ViewModels.NewBadges;
using Valdazo.ViewModels.Upload;
using Microsoft.Extensions.Logging;

namespace Valdazo.ViewModels;

public partial class MainShellViewModel : ObservableObject
{
    private readonly INotificationService _notifications;
    private readonly IClipboardService _clipboard;
    private readonly IFolderPicker _folderPicker;
    private readonly IExternalLauncher _launcher;
    private readonly INavigationService _navigation;
    private readonly IUiTextSource _texts;
    private readonly ILogger<MainShellViewModel> _logger;
    private readonly IAuthService? _auth;
    /// <summary>
    /// Belongs to the latest LoginAsync call. A new attempt cancels and disposes the previous
    /// source first, and CancelSignIn cancels whichever source is current.
    /// </summary>
    private CancellationTokenSource? _signInCts;

    public QueueViewModel Queue { get; }

    public UpdateService Update { get; }

    public AccountViewModel Account { get; }

    public UploadsViewModel Uploads { get; }

    /// <summary>
    /// This is the same instance the queue exposes, not a separate badges view-model, so badge
    /// state stays shared between queue and shell.
    /// </summary>
    public NewBadgesViewModel Badges => Queue.Badges;

    public StatusBarViewModel StatusBar { get; } = new();

    /// <summary>
    /// Every assignment to CurrentPage raises all four Is*Selected notifications, so the navigation
    /// highlight follows the host callback and not the command that was clicked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQueueSelected))]
    [NotifyPropertyChangedFor(nameof(IsUploadsSelected))]
    [NotifyPropertyChangedFor(nameof(IsSettingsSelected))]
    [NotifyPropertyChangedFor(nameof(IsPixtaMatchSelected))]
    private ObservableObject _currentPage;

    public bool IsQueueSelected => CurrentPage is QueueViewModel;
    public bool IsUploadsSelected => CurrentPage is UploadsViewModel;
    public bool IsSettingsSelected => CurrentPage is SettingsWindowViewModel;
    public bool IsPixtaMatchSelected => CurrentPage is PixtaMatchViewModel;

    /// <summary>
    /// With no auth service, these properties report logged out, not busy, no user and no pending
    /// deletion. Because CanLogin and CanLogout also need an auth service, both commands stay
    /// disabled in that case.
    /// </summary>
    public bool IsLoggedIn => _auth?.IsLoggedIn ?? false;
    public UserInfo? User => _auth?.User;
    public bool IsSigningIn => _auth?.IsBusy ?? false;
    public bool IsPendingDeletion => _auth?.User?.IsPendingDeletion ?? false;
    /// <summary>
    /// Recomputed whenever the UI language changes (TextChanged) and whenever the auth user or
    /// login state changes, so the banner text always follows both.
    /// </summary>
    public string DeletionBannerMessage => DeletionBannerText.Format(_auth?.User?.DeletionDate, _texts.Text);

    /// <summary>
    /// Exposes the shell's notification service so child view models can show notifications.
    /// </summary>
    public INotificationService Notifications => _notifications;

    /// <summary>
    /// Exposes the shell's clipboard service so child view models can offer copy actions.
    /// </summary>
    public IClipboardService Clipboard => _clipboard;

    /// <summary>
    /// Exposes the folder picker so child view models can let the user pick a folder.
    /// </summary>
    public IFolderPicker FolderPicker => _folderPicker;

    /// <summary>
    /// The parameterless constructor is used for design-time previews. It passes no auth service,
    /// so everything tied to sign-in stays inert.
    /// </summary>
    public MainShellViewModel()
        : this(new NotificationService(), new ClipboardService(new NotificationService(), Microsoft.Extensions.Logging.Abstractions.NullLogger<ClipboardService>.Instance), new QueueViewModel(), new DesignTimeNavigationService(), new DesignTimeNavigationHost(), new UpdateService(Microsoft.Extensions.Logging.Abstractions.NullLogger<UpdateService>.Instance, CancellationToken.None), new AccountViewModel(), new UploadsViewModel(), new FolderPicker(), new ExternalLauncher(Microsoft.Extensions.Logging.Abstractions.NullLogger<ExternalLauncher>.Instance), LocalizationService.Instance, Microsoft.Extensions.Logging.Abstractions.NullLogger<MainShellViewModel>.Instance)
    {
    }

    public MainShellViewModel(
        INotificationService notifications,
        IClipboardService clipboard,
        QueueViewModel queue,
        INavigationService navigation,
        INavigationHost navigationHost,
        UpdateService update,
        AccountViewModel account,
        UploadsViewModel uploads,
        IFolderPicker folderPicker,
        IExternalLauncher launcher,
        IUiTextSource texts,
        ILogger<MainShellViewModel> logger,
        IAuthService? auth = null)
    {
        _notifications = notifications;
        _clipboard = clipboard;
        _folderPicker = folderPicker;
        _launcher = launcher;
        _navigation = navigation;
        _texts = texts;
        _logger = logger;
        _auth = auth;
        Queue = queue;
        Update = update;
        Account = account;
        Uploads = uploads;
        // The backing field is set directly, so construction raises no change notifications and
        // the queue is the starting page.
        _currentPage = queue;
        // After this call, the host sets CurrentPage with each view-model it navigates to.
        navigationHost.Bind(vm => CurrentPage = vm);
        texts.TextChanged += (_, _) => OnPropertyChanged(nameof(DeletionBannerMessage));

        if (_auth is not null)
        {
            // Auth changes are relayed in two groups. Login or user changes refresh the
            // account-related state, and IsBusy changes refresh the sign-in progress state.
            _auth.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(IAuthService.IsLoggedIn) or nameof(IAuthService.User))
                {
                    OnPropertyChanged(nameof(IsLoggedIn));
                    OnPropertyChanged(nameof(User));
                    OnPropertyChanged(nameof(IsPendingDeletion));
                    OnPropertyChanged(nameof(DeletionBannerMessage));
                    LoginCommand.NotifyCanExecuteChanged();
                    LogoutCommand.NotifyCanExecuteChanged();
                    Queue.NotifyAuthChanged();
                    // The refresh is started without being awaited, so the handler returns at
                    // once. On logout, the account panel is reset instead of refreshed.
                    if (_auth.IsLoggedIn)
                    {
                        _ = Account.RefreshAsync();
                    }
                    else
                    {
                        Account.Reset();
                    }
                }

                if (e.PropertyName == nameof(IAuthService.IsBusy))
                {
                    OnPropertyChanged(nameof(IsSigningIn));
                    // Login is disabled while a sign-in is running; cancelling is only possible then.
                    LoginCommand.NotifyCanExecuteChanged();
                    CancelSignInCommand.NotifyCanExecuteChanged();
                }
            };

            // This branch runs only once, at construction time. It refreshes both the account and
            // the user, whereas the login handler refreshes only the account.
            if (_auth.IsLoggedIn)
            {
                // App restart with an already-persisted session: account details aren't loaded yet.
                _ = RefreshAccountAsync();
            }
        }

        UploadBadgeTriggers.Watch(this, Badges);
    }

    /// <summary>
    /// Refreshes the account details and the signed-in user's data in parallel.
    /// </summary>
    public async Task RefreshAccountAsync()
    {
        // Without an auth service, this falls back to an already completed task, so only the
        // account refresh is actually awaited. If either task fails, awaiting WhenAll rethrows the
        // failure.
        var userRefresh = _auth?.RefreshUserAsync() ?? Task.CompletedTask;
        await Task.WhenAll(Account.RefreshAsync(), userRefresh);
    }

    [RelayCommand]
    private void RestartToApplyUpdate() => Update.ApplyPendingAndRestart();

    [RelayCommand]
    private void OpenChangelog() => _launcher.Open(SiteUrls.Changelog(_texts.Text.LanguageCode, Update.AvailableVersion));

    [RelayCommand]
    private void NavigateToQueue() => _navigation.NavigateTo<QueueViewModel>();

    [RelayCommand]
    private void NavigateToUploads() => _navigation.NavigateTo<UploadsViewModel>();

    [RelayCommand]
    private void NavigateToSettings() => _navigation.NavigateTo<SettingsWindowViewModel>();

    [RelayCommand]
    private void NavigateToPixtaMatch() => _navigation.NavigateTo<PixtaMatchViewModel>();

    [RelayCommand]
    private void OpenStats() => _launcher.Open(SiteUrls.Page(_texts.Text.LanguageCode, "/account"));

    /// <summary>The deletion banner's button: an account pending deletion is restored on the site's account page.</summary>
    [RelayCommand]
    private void RestoreAccount() => _launcher.Open(SiteUrls.Page(_texts.Text.LanguageCode, "/account"));

    /// <summary>
    /// Login needs an auth service, no current session and no sign-in in progress. The IsBusy
    /// branch re-evaluates this when a sign-in starts or ends.
    /// </summary>
    private bool CanLogin() => !IsLoggedIn && !IsSigningIn && _auth is not null;

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        if (_auth is null) return;
        // Any earlier token source is cancelled before it is replaced, so a sign-in still using it
        // is told to stop rather than left running against a discarded source.
        _signInCts?.Cancel();
        _signInCts?.Dispose();
        _signInCts = new CancellationTokenSource();
        try
        {
            await _auth.SignInAsync(_signInCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the user or superseded by a new sign-in attempt; nothing to show.
        }
        catch (Exception ex)
        {
            var texts = _texts.Text;
            // Failures other than cancellation appear as an error notification that includes the
            // exception message. No exception escapes the command.
            _notifications.Show(texts["AppTitle"], texts.Format("MainShell_SignInFailedMessageFormat", ex.Message), NotificationType.Error);
        }
    }

    /// <summary>
    /// Cancelling is enabled only while the auth service reports busy, and it is refreshed together
    /// with the login command whenever IsBusy changes.
    /// </summary>
    private bool CanCancelSignIn() => IsSigningIn;

    [RelayCommand(CanExecute = nameof(CanCancelSignIn))]
    private void CancelSignIn() => _signInCts?.Cancel();

    /// <summary>
    /// Logout is enabled only with a current session. The login-state branch of the handler
    /// re-queries this after the session ends.
    /// </summary>
    private bool CanLogout() => IsLoggedIn && _auth is not null;

    [RelayCommand(CanExecute = nameof(CanLogout))]
    private async Task LogoutAsync()
    {
        if (_auth is not null)
        {
            await _auth.LogoutAsync();
        }
    }
}
