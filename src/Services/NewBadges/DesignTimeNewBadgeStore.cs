/*
 * No-op badge store for design time: IsSeen reports every id unseen, MarkSeen discards the mark,
 * Seen subscriptions are dropped, FlushAsync completes at once.
 */
using System;
using System.Threading.Tasks;

namespace Valdazo.Services.NewBadges;

/// <summary>Design-time substitute: badges always show.</summary>
internal sealed class DesignTimeNewBadgeStore : INewBadgeStore
{
    public bool IsSeen(string id) => false;

    public void MarkSeen(string id)
    {
    }

    public event EventHandler<NewBadgeSeenEventArgs>? Seen
    {
        add { }
        remove { }
    }

    public Task FlushAsync() => Task.CompletedTask;
}
