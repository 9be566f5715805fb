namespace Valdazo.Services;

/// <summary>
/// Fans each change out to every subscriber in turn, isolating failures so one subscriber cannot
/// stop the rest.
/// </summary>
public sealed class MediaMetadataEvents : IMediaMetadataEvents
{
    public event EventHandler<MediaMetadataChange>? Changed;

    public void Raise(MediaMetadataChange change)
    {
        // Copying the delegate first keeps a concurrent unsubscribe from nulling it between the
        // check and the loop.
        var handlers = Changed;
        if (handlers is null)
            return;

        // A slow or broken subscriber must not make a successful local or
        // remote mutation look failed after the caller has already committed
        // it.
        foreach (var one in handlers.GetInvocationList())
        {
            try
            {
                ((EventHandler<MediaMetadataChange>)one)(this, change);
            }
            catch (Exception)
            {
                // Deliberately contained per subscriber; see comment above.
            }
        }
    }
}
