using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Saves a user's edit of one file's metadata into the file and the catalog, under the metadata
/// write gate, then announces the file as Edited. Failures are thrown to the caller.
/// </summary>
public sealed class MetadataEditService : IMetadataEditService
{
    private readonly ICatalogMetadataWrites _catalog;
    private readonly IMetadataWriter _writer;
    private readonly MetadataWriteGate _gate;
    private readonly IMediaMetadataEvents _events;

    public MetadataEditService(
        ICatalogMetadataWrites catalog,
        IMetadataWriter writer,
        MetadataWriteGate gate,
        IMediaMetadataEvents events)
    {
        _catalog = catalog;
        _writer = writer;
        _gate = gate;
        _events = events;
    }

    public async Task SaveEditAsync(string folderPath, string filePath, bool isVideo, MediaMetadata metadata, CancellationToken ct = default)
    {
        using (await _gate.EnterAsync(ct))
        {
            // The file is written first: a failed write leaves the catalog (and a job still waiting
            // to be applied) as it was, and the catalog records the file's size after the write.
            await _writer.WriteMetadataAsync(filePath, metadata, isVideo, ct);
            await _catalog.UpdateEditedMetadataAsync(folderPath, filePath, metadata, ct);
        }

        _events.Raise(new MediaMetadataChange(folderPath, [Path.GetFileName(filePath)], MediaMetadataChangeKind.Edited));
    }
}
