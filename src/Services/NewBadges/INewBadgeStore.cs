namespace Valdazo.Services.NewBadges;

/// <summary>Stores seen-state for "NEW" markers.</summary>
public interface INewBadgeStore
{
    /// <summary>
    /// Ids marked seen stay seen until FlushAsync saves them.
    /// </summary>
    bool IsSeen(string id);
    void MarkSeen(string id);
    event EventHandler<NewBadgeSeenEventArgs>? Seen;
    Task FlushAsync();
}
