using Valdazo.Models;

namespace Valdazo.Services.Upload;

public static class QueuedFileRule
{
    /// <summary>
    /// The one receivability predicate: a file can be sent only while its status is Saved.
    /// </summary>
    public static bool IsSendable(FileRowStatus status)
    {
        return status == FileRowStatus.Saved;
    }

    public static QueuedFileVerdict Judge(MediaFileSnapshot? snapshot, bool existsOnDisk)
    {
        // When a snapshot exists, its mapped status alone decides, whatever the disk says. Disk
        // presence only matters without a snapshot: a file still on disk is released, and a
        // missing one is gone.
        if (snapshot is not null)
        {
            return IsSendable(MediaStatusMapper.Map(snapshot))
                ? QueuedFileVerdict.Send
                : QueuedFileVerdict.Release;
        }

        return existsOnDisk ? QueuedFileVerdict.Release : QueuedFileVerdict.Gone;
    }
}
