/*
 * Backs the settings window: it loads the current language, export, tray and cache values from the
 * injected services, and applies them only when Save runs. A pending navigation request, taken
 * once in the constructor, can preselect a section and a stock connection. Section selection
 * drives the visibility flags and the Stocks page binding through change notifications. Cache size
 * is measured at construction and after clearing, and is formatted in the active UI language.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Services;
using Valdazo.Services.Navigation;
using Valdazo.ViewModels.Upload;

namespace Valdazo.ViewModels;

public partial class SettingsWindowViewModel : ObservableObject
{
    private readonly INotificationService _notifications;
    private readonly INavigationService _navigation;
    private readonly QueueViewModel _queue;
    private readonly IThumbnailService _thumbnails;
    private readonly PreviewDiskCache _previewCache;
    private readonly ITrayController _tray;
    private readonly IUiTextSource _texts;
    private readonly ILanguageSwitcher _languages;
    private readonly IAboutDialog _about;
    private readonly ManualUpdateCheck _updateCheck;

    [ObservableProperty]
    private LanguageOption _selectedLanguage;

    [ObservableProperty]
    private bool _includeFolderNameInExport;

    /// <summary>
    /// Shows or hides the tray icon.
    /// </summary>
    [ObservableProperty]
    private bool _showTrayIcon;

    /// <summary>
    /// Cached sum of the thumbnail and preview disk caches; only the constructor and ClearCache
    /// measure it again.
    /// </summary>
    private long _cacheBytes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneralSection), nameof(IsStocksSection), nameof(StocksPage))]
    private SettingsSection _selectedSection;

    public string CacheSizeDisplay => ByteSizeFormatter.Format(_cacheBytes, _texts.Text.Language);

    /// <summary>
    /// Design-time constructor; LocalizationService.Instance serves as both the text source and the
    /// language switcher.
    /// </summary>
    public SettingsWindowViewModel()
        : this(
            new NotificationService(),
            new DesignTimeNavigationService(),
            new QueueViewModel(),
            new DesignTimeThumbnailService(),
            new PreviewDiskCache(),
            new DesignTimeTrayController(),
            new StockConnectionsViewModel(),
            new SettingsNavigator(new DesignTimeNavigationService()),
            LocalizationService.Instance,
            LocalizationService.Instance,
            new DesignTimeAboutDialog(),
            new ManualUpdateCheck(new UpdateService(Microsoft.Extensions.Logging.Abstractions.NullLogger<UpdateService>.Instance, System.Threading.CancellationToken.None), new NotificationService(), LocalizationService.Instance))
    {
    }

    /// <summary>Every UI language the app currently supports — the source of the Language picker.</summary>
    public IReadOnlyList<LanguageOption> AvailableLanguages { get; } =
    [
        new("en", "English"),
        new("ru", "Русский"),
        new("uk", "Українська"),
        new("de", "Deutsch"),
        new("pl", "Polski")
    ];

    /// <summary>
    /// Fields are written directly instead of through the generated properties, so no change
    /// notifications fire while the window is being built.
    /// </summary>
    public SettingsWindowViewModel(
        INotificationService notifications,
        INavigationService navigation,
        QueueViewModel queue,
        IThumbnailService thumbnails,
        PreviewDiskCache previewCache,
        ITrayController tray,
        StockConnectionsViewModel stocks,
        ISettingsNavigator navigator,
        IUiTextSource texts,
        ILanguageSwitcher languages,
        IAboutDialog about,
        ManualUpdateCheck updateCheck)
    {
        _texts = texts;
        _languages = languages;
        _about = about;
        _updateCheck = updateCheck;
        _notifications = notifications;
        _navigation = navigation;
        _queue = queue;
        _thumbnails = thumbnails;
        _previewCache = previewCache;
        _tray = tray;
        Stocks = stocks;

        var current = texts.Text.LanguageCode;
        // An unlisted current code, for example "fr", falls back to the first option, English.
        _selectedLanguage = AvailableLanguages.FirstOrDefault(l => l.Code == current) ?? AvailableLanguages[0];
        _includeFolderNameInExport = queue.IncludeFolderNameInExport;
        _showTrayIcon = tray.IsVisible;
        _cacheBytes = GetTotalCacheBytes();

        // Taking the pending request uses it up; with none, the section stays at the enum's
        // default value and no connection is selected.
        var pending = navigator.TakePending();
        if (pending is not null)
        {
            _selectedSection = pending.Section;
            // The connection is selected only when the request carries an id, whichever section
            // was requested.
            if (pending.ConnectionId is { } connectionId)
            {
                Stocks.Select(connectionId);
            }
        }
    }

    public StockConnectionsViewModel Stocks { get; }

    public bool IsGeneralSection => SelectedSection == SettingsSection.General;

    public bool IsStocksSection => SelectedSection == SettingsSection.Stocks;

    /// <summary>
    /// The Stocks page while the Stocks section is selected; otherwise null.
    /// </summary>
    public StockConnectionsViewModel? StocksPage => IsStocksSection ? Stocks : null;

    [RelayCommand]
    private void SelectSection(SettingsSection section) => SelectedSection = section;

    private long GetTotalCacheBytes()
        => _thumbnails.GetDiskCacheSizeBytes() + _previewCache.GetSizeBytes();

    [RelayCommand]
    private void Save()
    {
        // Language is switched first, and the notification text is read only after the switch.
        _languages.SetLanguage(SelectedLanguage.Code);
        // The byte count is not measured again here; only its formatting changes.
        OnPropertyChanged(nameof(CacheSizeDisplay)); // file-size formatting follows the active language

        // Export and tray settings reach their services only on Save, so leaving through Cancel
        // discards edits to them.
        _queue.IncludeFolderNameInExport = IncludeFolderNameInExport;
        _tray.SetVisible(ShowTrayIcon);

        var text = _texts.Text;
        _notifications.Show(text["AppTitle"], text["Settings_SavedNotification"], NotificationType.Success);
    }

    /// <summary>
    /// Navigates back to the queue without applying any pending edits.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _navigation.NavigateTo<QueueViewModel>();

    [RelayCommand]
    private void ClearCache()
    {
        // Both caches are cleared before the total is measured again, so the label reflects
        // whatever each cache still reports afterward.
        _thumbnails.ClearDiskCache();
        _previewCache.Clear();

        // Re-measure so the label reflects the actual cache size.
        _cacheBytes = GetTotalCacheBytes();
        OnPropertyChanged(nameof(CacheSizeDisplay));

        var text = _texts.Text;
        _notifications.Show(text["AppTitle"], text["Settings_CacheClearedNotification"], NotificationType.Success);
    }

    [RelayCommand]
    private void ShowAbout() => _about.Show();

    /// <summary>
    /// Returning the task lets the generated async command track the update check while it runs.
    /// </summary>
    [RelayCommand]
    private Task CheckForUpdatesAsync() => _updateCheck.RunAsync();
}

public record LanguageOption(string Code, string Name);
