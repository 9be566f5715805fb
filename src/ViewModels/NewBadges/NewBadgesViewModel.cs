/*
 * Exposes whether each upload-related badge should appear, based on the badge store's seen state
 * and the running app version. Each property finds its badge by its own member name in the Labels
 * table. When the store reports a badge as seen, change notifications are raised for the matching
 * properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Services;
using Valdazo.Services.NewBadges;
using System.Runtime.CompilerServices;

namespace Valdazo.ViewModels.NewBadges;

public sealed class NewBadgesViewModel : ObservableObject
{
    private readonly INewBadgeStore _store;
    private readonly string _runningVersion;

    /// <summary>
    /// Design-time constructor, backed by a design-time store and the current app version.
    /// </summary>
    public NewBadgesViewModel()
        : this(new DesignTimeNewBadgeStore(), new RunningAppVersion(AppVersion.Current)) { }

    public NewBadgesViewModel(INewBadgeStore store, RunningAppVersion version)
    {
        _store = store;
        _runningVersion = version.Value;
        store.Seen += OnSeen;
    }

    public bool IsUploadsPageNew => IsNew();

    public bool IsUploadStageNew => IsNew();

    public void MarkSeen(NewBadge badge) => _store.MarkSeen(badge.Id);

    private bool IsNew([CallerMemberName] string property = "")
    {
        // Single throws if a property that calls IsNew has no entry in Labels, so every such
        // property must be listed there exactly once.
        var badge = Labels.Single(l => l.Property == property).Badge;
        return badge.IsVisible(_store.IsSeen(badge.Id), _runningVersion);
    }

    private void OnSeen(object? sender, NewBadgeSeenEventArgs e)
    {
        foreach (var (badge, property) in Labels)
            if (badge.Id == e.Id)
                OnPropertyChanged(property);
    }

    private static readonly (NewBadge Badge, string Property)[] Labels =
    [
        (NewBadgeCatalog.UploadsPage, nameof(IsUploadsPageNew)),
        (NewBadgeCatalog.UploadStage, nameof(IsUploadStageNew)),
    ];
}
