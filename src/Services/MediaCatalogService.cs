/*
 * Keeps a database catalog of the media files in a folder in step with what is on disk, and serves
 * snapshots of those rows together with their current job and run status. A sync loads the folder
 * with its files, matches each path on disk by its relative path, adds rows for new files, removes
 * rows for files no longer listed, and asks the content reader for metadata only on new or changed
 * files. Separate write paths store metadata written into a file or edited by hand. Each public
 * method opens its own short-lived context from the factory, so no tracked entities are shared
 * between calls.
 */
using System.Text.Json;

using Valdazo.Data;
using Valdazo.Data.Entities;
using Valdazo.Models;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

/// <summary>
/// Мастер‑копия медиа‑файлов в локальной БД (см. <see cref="MediaFile"/>): синхронизация папки с диском
/// (новые файлы, удалённые с диска, чтение/обновление EXIF), учёт записанного/отредактированного контента.
///
/// <para>
/// Матчинг в БД — только по <see cref="MediaFile.RelativePath"/> относительно папки (строгое сравнение Ordinal).
/// </para>
/// </summary>
public sealed class MediaCatalogService : IMediaCatalogService, ICatalogMetadataWrites
{
    /// <summary>
    /// Number of paths sent to the content reader in one call; 120 files to read become reads of
    /// 50, 50 and 20.
    /// </summary>
    private const int ExifBatchSize = 50;

    /// <summary>
    /// Every public method creates and disposes its own context, so calls may run independently of
    /// one another.
    /// </summary>
    private readonly IDbContextFactory<ValdazoDbContext> _contextFactory;
    private readonly IMediaContentReader _reader;
    /// <summary>
    /// Raised once per sync, and only when files appeared on disk or vanished from it.
    /// </summary>
    private readonly IMediaMetadataEvents _events;
    /// <summary>
    /// Notified only when an edit marks a pending job as superseded, and only after the commit.
    /// </summary>
    private readonly IRunStatusBroadcaster _runStatus;
    private readonly ILogger<MediaCatalogService> _logger;

    public MediaCatalogService(
        IDbContextFactory<ValdazoDbContext> contextFactory,
        IMediaContentReader reader,
        IMediaMetadataEvents events,
        IRunStatusBroadcaster runStatus,
        ILogger<MediaCatalogService> logger)
    {
        _contextFactory = contextFactory;
        _reader = reader;
        _events = events;
        _runStatus = runStatus;
        _logger = logger;
    }

    /// <summary>EXIF читается чанками по 50 файлов — только для новых/изменённых файлов.</summary>
    public async Task<IReadOnlyList<MediaFileSnapshot>> SyncFolderAsync(
        string folderPath, IReadOnlyList<string> filesOnDisk, CancellationToken ct = default)
    {
        // The same full-path normalization is used everywhere, so Folders.Path lookups and
        // relative paths agree between sync and later writes.
        var normalizedFolder = NormalizeFolder(folderPath);

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // Jobs and their local runs are loaded with the files so the snapshots returned at the end
        // need no further queries.
        var folder = await ctx.Folders
            .Include(f => f.Files).ThenInclude(f => f.CurrentJob).ThenInclude(j => j.LocalRun)
            .FirstOrDefaultAsync(f => f.Path == normalizedFolder, ct);
        // A folder seen for the first time is saved at once, before any file rows are attached to
        // it.
        if (folder == null)
        {
            folder = new Folder { Path = normalizedFolder };
            ctx.Folders.Add(folder);
            await ctx.SaveChangesAsync(ct);
        }

        // Keys are compared ordinally, so "A.jpg" and "a.jpg" are different rows; two rows with
        // the same relative path would make ToDictionary throw.
        var byRelative = folder.Files.ToDictionary(f => f.RelativePath, StringComparer.Ordinal);
        // A path is marked as seen before the existence check, so a listed file that is missing
        // from disk keeps its row and is not removed as stale.
        var seenRels = new HashSet<string>(StringComparer.Ordinal);
        var toRead = new List<ContentRead>();
        var added = new List<MediaFile>();
        var scannedNames = new List<string>(); // что появилось на диске/пропало — для уже открытых редакторов

        foreach (var full in filesOnDisk)
        {
            var rel = GetRelativePath(normalizedFolder, full);
            seenRels.Add(rel);

            var info = new FileInfo(full);
            // A listed file that no longer exists is neither added nor read.
            if (!info.Exists)
            {
                continue;
            }
            var size = info.Length;
            var mtime = info.LastWriteTimeUtc;

            // An existing row is re-read only when NeedsRead says its size, mtime or content state
            // calls for it.
            if (byRelative.TryGetValue(rel, out var existing))
            {
                if (NeedsRead(existing, size, mtime))
                {
                    toRead.Add(new ContentRead(full, existing, size, mtime));
                }
            }
            else
            {
                // New rows start with only size, mtime and the video flag; content fields are
                // filled from the reader result further down.
                var row = new MediaFile
                {
                    Folder = folder,
                    RelativePath = rel,
                    FileSize = size,
                    LastWriteTimeUtc = mtime,
                    IsVideo = MediaProcessor.IsVideo(full)
                };
                added.Add(row);
                toRead.Add(new ContentRead(full, row, size, mtime));
                scannedNames.Add(Path.GetFileName(rel));
            }
        }

        // Rows whose relative path was not in the list passed in are treated as gone from disk.
        var stale = folder.Files.Where(f => !seenRels.Contains(f.RelativePath)).ToList();
        if (stale.Count > 0)
        {
            foreach (var gone in stale)
            {
                // The job reference is cleared and saved on its own before the rows are marked for
                // removal; the removals are saved by the final SaveChanges inside the transaction.
                gone.CurrentJob = null;
                gone.CurrentJobId = null;
                scannedNames.Add(Path.GetFileName(gone.RelativePath));
            }
            await ctx.SaveChangesAsync(ct);
            foreach (var gone in stale)
            {
                ctx.MediaFiles.Remove(gone);
            }
        }

        // New rows are added to the context now, which is what gives them the Added state checked
        // in the write loop below.
        ctx.MediaFiles.AddRange(added);

        // чтение контента — только для новых/изменённых файлов
        var scanned = toRead.Count > 0 ? await ReadContentAsync(toRead, ct) : [];

        // The guarded updates run immediately inside this transaction, and the final SaveChanges
        // joins it, so both commit or roll back together.
        await using var transaction = await ctx.Database.BeginTransactionAsync(ct);
        foreach (var (read, content) in scanned)
        {
            var entry = ctx.Entry(read.Row);
            // A row not yet inserted just takes the scanned values by property name; an existing
            // row goes through the guarded update so concurrent edits are not overwritten.
            if (entry.State == EntityState.Added)
            {
                entry.CurrentValues.SetValues(content);
            }
            else
            {
                await WriteScannedContentAsync(ctx, entry, content, ct);
            }
        }
        folder.LastScannedAt = DateTime.UtcNow;

        await ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        if (scannedNames.Count > 0)
        {
            // Only appeared or vanished file names are reported; existing files that were merely
            // re-read are not in this list.
            _events.Raise(new MediaMetadataChange(normalizedFolder, scannedNames, MediaMetadataChangeKind.Scanned));
        }
        _logger.LogInformation(
            "Synced folder {Folder}: {Total} on disk, {New} new/changed read, {Stale} stale removed",
            normalizedFolder, filesOnDisk.Count, toRead.Count, stale.Count);
        // Snapshots follow the order of the disk list and include only paths that have a row, so
        // missing files are left out.
        return BuildSnapshots(normalizedFolder, filesOnDisk, folder);
    }

    /// <summary>
    /// Returns an empty list for a folder that was never synced, and otherwise one snapshot per
    /// row, including rows whose file may no longer be on disk.
    /// </summary>
    public async Task<IReadOnlyList<MediaFileSnapshot>> GetSnapshotsAsync(string folderPath, CancellationToken ct = default)
    {
        var normalizedFolder = NormalizeFolder(folderPath);
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var folder = await ctx.Folders
            .Include(f => f.Files).ThenInclude(f => f.CurrentJob).ThenInclude(j => j.LocalRun)
            .FirstOrDefaultAsync(f => f.Path == normalizedFolder, ct);
        return folder == null ? [] : SnapshotsOf(normalizedFolder, folder.Files);
    }

    /// <summary>
    /// Names are matched against RelativePath within one folder; names with no row are simply
    /// absent from the result.
    /// </summary>
    public async Task<IReadOnlyList<MediaFileSnapshot>> GetSnapshotsAsync(
        string folderPath, IReadOnlyCollection<string> fileNames, CancellationToken ct = default)
    {
        var normalizedFolder = NormalizeFolder(folderPath);
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // A folder is scanned top-level only, so a file's relative path is its name.
        var rows = await ctx.MediaFiles
            .Include(f => f.CurrentJob).ThenInclude(j => j.LocalRun)
            .Where(f => f.Folder.Path == normalizedFolder && fileNames.Contains(f.RelativePath))
            .ToListAsync(ct);
        return SnapshotsOf(normalizedFolder, rows);
    }

    /// <summary>
    /// Searches every folder, so a name present in two folders yields two snapshots.
    /// </summary>
    public async Task<IReadOnlyList<MediaFileSnapshot>> FindByFileNamesAsync(
        IReadOnlyCollection<string> fileNames, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var rows = await ctx.MediaFiles
            .Include(f => f.Folder)
            .Include(f => f.CurrentJob).ThenInclude(j => j.LocalRun)
            .Where(f => fileNames.Contains(f.RelativePath))
            .ToListAsync(ct);
        // The full path is rebuilt from the stored folder path and relative path, not taken from
        // the disk.
        return [.. rows.Select(row => SnapshotOf(row, Path.GetFullPath(Path.Combine(row.Folder.Path, row.RelativePath))))];
    }

    public async Task RecordWrittenMetadataAsync(
        string folderPath, string filePath, MediaMetadata metadata,
        IReadOnlyDictionary<string, IReadOnlyList<string>> categories,
        bool? isEditorial, string? country = null, string? city = null, string? shootingDate = null,
        CancellationToken ct = default)
    {
        // The folder and file paths must normalize to the same form used during sync, or the row
        // lookup below finds nothing.
        var normalizedFolder = NormalizeFolder(folderPath);
        var rel = GetRelativePath(normalizedFolder, filePath);

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var row = await ctx.MediaFiles.Include(f => f.Folder)
            .FirstOrDefaultAsync(f => f.Folder.Path == normalizedFolder && f.RelativePath == rel, ct);
        // A file that was never synced is not created here; the call logs a warning and does
        // nothing.
        if (row == null)
        {
            _logger.LogWarning("RecordWrittenMetadata: row not found for {Folder} :: {Rel}", normalizedFolder, rel);
            return;
        }

        ApplyContentMetadata(row, metadata, filePath);
        row.CategoriesJson = CategorySerialization.Serialize(categories);
        row.IsEditorial = isEditorial;
        // Empty strings are stored as null, so "" and a missing value look the same in snapshots.
        row.Country = string.IsNullOrEmpty(country) ? null : country;
        row.City = string.IsNullOrEmpty(city) ? null : city;
        row.ShootingDate = string.IsNullOrEmpty(shootingDate) ? null : shootingDate;
        await ctx.SaveChangesAsync(ct);
    }

    public async Task UpdateEditedMetadataAsync(
        string folderPath, string filePath, MediaMetadata metadata, CancellationToken ct = default)
    {
        var normalizedFolder = NormalizeFolder(folderPath);
        var rel = GetRelativePath(normalizedFolder, filePath);

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // The transaction is opened before the row is read; an early return disposes it without a
        // commit.
        await using var transaction = await ctx.Database.BeginTransactionAsync(ct);
        var row = await ctx.MediaFiles.Include(f => f.Folder).Include(f => f.CurrentJob)
            .FirstOrDefaultAsync(f => f.Folder.Path == normalizedFolder && f.RelativePath == rel, ct);
        if (row == null)
        {
            _logger.LogWarning("UpdateEditedMetadata: row not found for {Folder} :: {Rel}", normalizedFolder, rel);
            return;
        }

        ApplyContentMetadata(row, metadata, filePath);

        // скомпилированный пакет больше не актуален — текущая job, ещё ожидающая применения, → superseded;
        // уже применённую не трогаем
        var job = row.CurrentJob;
        // Only a job that LocalApplyStatuses still counts as waiting to apply is superseded; a job
        // already applied, or no job, leaves superseded null.
        var superseded = job != null && LocalApplyStatuses.IsStillToApply(job.ApplyStatus) ? job : null;
        if (superseded != null)
        {
            superseded.ApplyStatus = LocalApplyStatus.Superseded;
            superseded.LastError = null;
            superseded.UpdatedAt = DateTime.UtcNow;
        }

        // Content and job status are saved in one transaction, so a reader never sees new content
        // next to a still-pending old job.
        await ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // уведомление — после commit'а
        if (superseded != null)
        {
            // Listeners are told only after the commit, so a reload they trigger sees the
            // superseded status.
            _runStatus.Notify(new RunStatusChange(row.Folder.Id, superseded.LocalRunId));
        }
    }

    /// <summary>Общее применение контента к строке: размер/mtime с диска, заголовок, описание и ключевые слова.</summary>
    private static void ApplyContentMetadata(MediaFile row, MediaMetadata metadata, string filePath)
    {
        // If the file is gone, the stored size and mtime stay as they were and only the text
        // fields change.
        var info = new FileInfo(filePath);
        if (info.Exists)
        {
            row.FileSize = info.Length;
            row.LastWriteTimeUtc = info.LastWriteTimeUtc;
        }
        row.Title = string.IsNullOrEmpty(metadata.Title) ? null : metadata.Title;
        row.Description = string.IsNullOrEmpty(metadata.Description) ? null : metadata.Description;
        // No keywords are stored as null rather than "[]", which NeedsRead counts as content never
        // written.
        row.KeywordsJson = metadata.Keywords.Count > 0 ? JsonSerializer.Serialize(metadata.Keywords, JsonOpts) : null;
    }

    /// <summary>
    /// Returns one pair per file the reader answered, in input order; files in a failed batch or
    /// with a null answer are left out.
    /// </summary>
    private async Task<List<(ContentRead Read, ScannedContent Content)>> ReadContentAsync(
        List<ContentRead> toRead, CancellationToken ct)
    {
        var scanned = new List<(ContentRead, ScannedContent)>(toRead.Count);
        for (var i = 0; i < toRead.Count; i += ExifBatchSize)
        {
            // The last chunk is shorter: with 120 paths, i = 100 gives Math.Min(50, 20) = 20.
            var chunk = toRead.GetRange(i, Math.Min(ExifBatchSize, toRead.Count - i));
            var paths = chunk.Select(c => c.FullPath).ToArray();
            IReadOnlyList<MediaContentInfo?> infos;
            try
            {
                infos = await _reader.ReadFullMetadataBatchAsync(paths, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "ExifTool batch read failed for {Count} files", paths.Length);
                continue;
            }

            for (var j = 0; j < chunk.Count; j++)
            {
                // Results are paired with paths by position, so infos[j] belongs to chunk[j].
                var info = infos[j];
                // A file with no result is skipped; a new row is still inserted, with only size
                // and mtime, and NeedsRead will ask for it again next sync.
                if (info == null)
                {
                    continue;
                }
                scanned.Add((chunk[j], new ScannedContent(
                    Title: string.IsNullOrEmpty(info.Title) ? null : info.Title,
                    Description: string.IsNullOrEmpty(info.Description) ? null : info.Description,
                    KeywordsJson: info.Keywords.Count > 0 ? JsonSerializer.Serialize(info.Keywords, JsonOpts) : null,
                    ExifJson: JsonSerializer.Serialize(info.Exif, JsonOpts),
                    ExifReadAt: DateTime.UtcNow,
                    // размер и mtime — те, что были при чтении
                    FileSize: chunk[j].Size,
                    LastWriteTimeUtc: chunk[j].LastWriteTimeUtc)));
            }
        }
        return scanned;
    }

    /// <summary>
    /// Carries the path, the tracked row and the size and mtime seen during the disk scan.
    /// </summary>
    private sealed record ContentRead(string FullPath, MediaFile Row, long Size, DateTime LastWriteTimeUtc);

    /// <summary>
    /// Property names match MediaFile, which lets SetValues copy this record onto the entity by
    /// name.
    /// </summary>
    private sealed record ScannedContent(
        string? Title, string? Description, string? KeywordsJson, string ExifJson, DateTime? ExifReadAt,
        long FileSize, DateTime LastWriteTimeUtc);

    /// <summary>
    /// Запись контента скана под гвардом «строка всё ещё та, что загрузили» (SET + WHERE в одном UPDATE): если
    /// строку за это время изменили, обновления нет и отслеживаемая сущность перечитывается из БД.
    /// </summary>
    private static async Task WriteScannedContentAsync(
        ValdazoDbContext ctx, Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<MediaFile> entry,
        ScannedContent content, CancellationToken ct)
    {
        // The values as loaded by this context are captured for the guard; the update applies only
        // if the database still holds exactly these.
        var current = entry.Entity;
        var id = current.Id;
        var loadedTitle = current.Title;
        var loadedDescription = current.Description;
        var loadedKeywords = current.KeywordsJson;
        var loadedSize = current.FileSize;
        var loadedTime = current.LastWriteTimeUtc;
        // Filter and SET run as one UPDATE statement, so a concurrent write between the load and
        // this point makes the filter match zero rows.
        var updated = await ctx.MediaFiles.Where(f => f.Id == id
            && f.Title == loadedTitle
            && f.Description == loadedDescription
            && f.KeywordsJson == loadedKeywords
            && f.FileSize == loadedSize
            && f.LastWriteTimeUtc == loadedTime)
            .ExecuteUpdateAsync(s => s
                .SetProperty(f => f.Title, content.Title)
                .SetProperty(f => f.Description, content.Description)
                .SetProperty(f => f.KeywordsJson, content.KeywordsJson)
                .SetProperty(f => f.ExifJson, content.ExifJson)
                .SetProperty(f => f.ExifReadAt, content.ExifReadAt)
                .SetProperty(f => f.FileSize, content.FileSize)
                .SetProperty(f => f.LastWriteTimeUtc, content.LastWriteTimeUtc), ct);
        // Zero rows means the title, description, keywords, size or mtime changed since the load;
        // the scanned content is dropped.
        if (updated == 0)
        {
            // строка сменилась — гвард не совпал; подтягиваем актуальные значения в контекст
            await entry.ReloadAsync(ct);
            return;
        }
        // ExecuteUpdateAsync не трогает отслеживаемую сущность — выравниваем её значения с записанными
        entry.CurrentValues.SetValues(content);
        entry.OriginalValues.SetValues(content);
    }

    private static IReadOnlyList<MediaFileSnapshot> BuildSnapshots(string folderPath, IReadOnlyList<string> filesOnDisk, Folder folder)
    {
        // Built after SaveChanges, so rows just added or updated by the sync are included and
        // removed rows are not.
        var byRel = folder.Files.ToDictionary(f => f.RelativePath, StringComparer.Ordinal);
        var result = new List<MediaFileSnapshot>(filesOnDisk.Count);
        foreach (var full in filesOnDisk)
        {
            var rel = GetRelativePath(folderPath, full);
            if (byRel.TryGetValue(rel, out var row))
            {
                result.Add(SnapshotOf(row, full));
            }
        }
        return result;
    }

    /// <summary>Снимки всех строк папки.</summary>
    private static List<MediaFileSnapshot> SnapshotsOf(string normalizedFolder, ICollection<MediaFile> files)
    {
        // Full paths are rebuilt as folder plus relative path and normalized with GetFullPath.
        return [.. files.Select(row => SnapshotOf(row, Path.GetFullPath(Path.Combine(normalizedFolder, row.RelativePath))))];
    }

    /// <summary>
    /// A row without a job gets ApplyAttempts 0 and null status fields; a job without a loaded run
    /// gets a null RunStatus.
    /// </summary>
    private static MediaFileSnapshot SnapshotOf(MediaFile row, string fullPath) => new(
        FilePath: fullPath,
        FileName: Path.GetFileName(row.RelativePath),
        IsVideo: row.IsVideo,
        FileSize: row.FileSize,
        LastWriteTimeUtc: row.LastWriteTimeUtc,
        Title: row.Title,
        Description: row.Description,
        Keywords: DeserializeKeywords(row.KeywordsJson),
        Exif: DeserializeExif(row.ExifJson),
        ApplyAttempts: row.CurrentJob?.ApplyAttempts ?? 0,
        Categories: CategorySerialization.Deserialize(row.CategoriesJson),
        IsEditorial: row.IsEditorial,
        Country: row.Country,
        City: row.City,
        ShootingDate: row.ShootingDate,
        CurrentJobId: row.CurrentJobId,
        UploadStatus: row.CurrentJob?.UploadStatus,
        ServerStatus: row.CurrentJob?.ServerStatus,
        ApplyStatus: row.CurrentJob?.ApplyStatus,
        JobError: row.CurrentJob?.LastError,
        RunStatus: row.CurrentJob?.LocalRun?.Status);

    /// <summary>
    /// Shared by serialization and deserialization, so stored keyword and EXIF JSON uses camelCase
    /// both ways.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static IReadOnlyList<string> DeserializeKeywords(string? json)
    {
        // Null, empty or malformed JSON all give an empty keyword list, so a snapshot never
        // carries null keywords.
        if (string.IsNullOrEmpty(json))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json, JsonOpts) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static MediaExifInfo? DeserializeExif(string? json)
    {
        // Null, empty or malformed EXIF JSON gives null rather than an exception.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<MediaExifInfo>(json, JsonOpts);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Корень скана — полный путь папки.</summary>
    private static string NormalizeFolder(string path) => Path.GetFullPath(path);

    /// <summary>
    /// Backslashes become forward slashes, so folder "C:\photos" and file "C:\photos\a\b.jpg" give
    /// "a/b.jpg" and match the stored key on any platform.
    /// </summary>
    private static string GetRelativePath(string folderPath, string filePath) =>
        Path.GetRelativePath(folderPath, filePath).Replace('\\', '/');

    /// <summary>
    /// A changed size or an mtime off by one second or more always triggers a read; for example,
    /// size 2048 and mtime 10:00:00.4 against a row holding 2048 and 10:00:00.0 counts as the same
    /// file.
    /// </summary>
    private static bool NeedsRead(MediaFile row, long size, DateTime mtime)
    {
        // Same file: a read happens only when no content was ever read or written, so a file whose
        // metadata was stored but never scanned is not re-read.
        if (row.FileSize == size && DateTimesEqual(row.LastWriteTimeUtc, mtime))
        {
            // тот же файл — читаем, только если контент ещё ни разу не читался и не записывался
            return row.ExifReadAt == null && row.Title == null && row.Description == null && row.KeywordsJson == null;
        }
        return true;
    }

    /// <summary>mtime сравнивается с допуском меньше секунды.</summary>
    private static bool DateTimesEqual(DateTime a, DateTime b) =>
        Math.Abs((a - b).TotalSeconds) < 1;
}
