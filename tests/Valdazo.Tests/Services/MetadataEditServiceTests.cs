/*
 * Checks that SaveEditAsync writes an edit into a real JPEG through ExifTool and passes the same
 * MediaMetadata instance to the catalog's edited-metadata update. It must also raise exactly one
 * Edited change event. The catalog is a recorder that accepts only UpdateEditedMetadataAsync.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Valdazo.Models;
using Valdazo.Services;
using Xunit;

namespace Valdazo.Tests.Services;

public class MetadataEditServiceTests
{
    [Fact]
    public async Task SaveEditAsync_writes_the_edit_into_the_file_and_the_catalog_and_announces_it()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var photo = Path.Combine(dir, "photo.jpg");
        // A 64x48 red still made by ffmpeg; awaiting its exit makes sure the file exists before
        // ExifTool reads it.
        using (var ffmpeg = Process.Start("ffmpeg",
            ["-v", "error", "-f", "lavfi", "-i", "color=c=red:s=64x48", "-frames:v", "1", photo]))
            await ffmpeg.WaitForExitAsync();
        await using var exifTool = new ExifToolService(NullLogger<ExifToolService>.Instance);
        var catalog = new RecordingCatalog();
        var events = new MediaMetadataEvents();
        var changes = new List<MediaMetadataChange>();
        events.Changed += (_, change) => changes.Add(change);
        var edits = new MetadataEditService(catalog, exifTool, new MetadataWriteGate(), events);
        // The keywords include non-ASCII letters, so the read-back checks that they survive the
        // round trip through the file.
        var edit = new MediaMetadata { Title = "Red square", Description = "Ein rotes Quadrat", Keywords = ["red", "square", "łódź"] };

        await edits.SaveEditAsync(dir, photo, isVideo: false, edit);

        // Reading the values back from the file through ExifTool, not from the catalog, shows they
        // were written into the file itself.
        var read = (await exifTool.ReadFullMetadataBatchAsync([photo]))[0]!;
        Assert.Equal(("Red square", "Ein rotes Quadrat"), (read.Title, read.Description));
        Assert.Equal(edit.Keywords, read.Keywords);
        Assert.Same(edit, catalog.Edited);
        Assert.Equal(MediaMetadataChangeKind.Edited, Assert.Single(changes).Kind);
    }

    private sealed class RecordingCatalog : ICatalogMetadataWrites
    {
        public MediaMetadata? Edited { get; private set; }

        /// <summary>
        /// Throws, so the test fails if the edit path records written metadata instead of calling
        /// the edited-metadata update.
        /// </summary>
        public Task RecordWrittenMetadataAsync(string folderPath, string filePath, MediaMetadata metadata,
            IReadOnlyDictionary<string, IReadOnlyList<string>> categories, bool? isEditorial,
            string? country = null, string? city = null, string? shootingDate = null,
            CancellationToken ct = default) => throw new NotSupportedException();

        public Task UpdateEditedMetadataAsync(string folderPath, string filePath, MediaMetadata metadata,
            CancellationToken ct = default)
        {
            Edited = metadata;
            return Task.CompletedTask;
        }
    }
}
