using System.Threading;
using Valdazo.Models;
using Valdazo.Services;

namespace Valdazo.Views.Controls;

/// <summary>
/// Loads a row's preview thumbnail on demand. The loader's <c>DataTemplates</c> bind an
/// item's <c>DataContext</c> lazily, so by the time <c>DataContextChanged</c> fires here the
/// context already points at its container's <b>new</b> item — building one live off the
/// context would decode the wrong file (or none) for every virtualized recycle. Called once a
/// binding has been applied instead, so both halves of the pair are read after the switch.
/// </summary>
public static class RowThumbnailLoader
{
    /// <summary>
    /// Attaches an in-flight load to <paramref name="row"/>, cancelling the previous one. Safe
    /// to call on every <c>DataContextChanged</c>: rows arrive having cleared their
    /// <c>Thumbnail</c> so a recycle reads blank rather than a stale image until the new
    /// request lands.
    /// </summary>
    public static void Attach(FileRowItem row, IThumbnailService? service)
    {
        // A binding may rebuild an equal item in place (topic mutations replace whole entries
        // rather than change one), so a re-attach must not discard an already-decoded image.
        if (row.Thumbnail != null)
            return;

        // Cancelling before disposing makes the earlier callback see cancellation and drop its
        // bitmap rather than overwrite this row.
        row.ThumbCts?.Cancel();
        row.ThumbCts?.Dispose();
        var cts = new CancellationTokenSource();
        row.ThumbCts = cts;
        // A null service leaves the row blank but still holds a fresh token for later
        // cancellation.
        service?.Request(row.FilePath, row.IsVideo, cts.Token,
            bmp =>
            {
                // The callback captures its own source, not row.ThumbCts, so a superseded load is
                // judged by the token it was started with.
                if (!cts.IsCancellationRequested)
                    row.Thumbnail = bmp;
            });
    }

    /// <summary>Cancels and releases <paramref name="row"/>'s in-flight load. Call on detach.</summary>
    public static void Detach(FileRowItem row)
    {
        row.ThumbCts?.Cancel();
        row.ThumbCts?.Dispose();
        // Cleared so a later Attach does not cancel or dispose an already disposed source.
        row.ThumbCts = null;
    }
}
