using System.Text.Json;
using Valdazo.Data;
using Valdazo.Models;
using Microsoft.EntityFrameworkCore;

namespace Valdazo.Services.Upload;

/// <summary>
/// Gathers everything <see cref="UploadPlanner"/> needs for a folder and runs the pure plan.
/// The split keeps the planner testable without a database or a catalog, and keeps it free of
/// disk reads.
///
/// All these sources (catalog rows, filesystem sizes, job config, the per-folder disabled set)
/// are bound into <em>one</em> <see cref="UploadPlanInput"/> / one <see cref="UploadPlan"/>.
/// </summary>
public sealed class UploadPlanService
{
    private readonly IDbContextFactory<ValdazoDbContext> _db;
    private readonly IMediaCatalogService _catalog;
    private readonly IFolderConfigService _folderConfig;
    private readonly IEffectiveConnectionProvider _connections;

    /// <summary>
    /// <paramref name="connections"/> supplies the per-connection destinations of the plan.
    /// </summary>
    public UploadPlanService(
        IDbContextFactory<ValdazoDbContext> db,
        IMediaCatalogService catalog,
        IFolderConfigService folderConfig,
        IEffectiveConnectionProvider connections)
    {
        _db = db;
        _catalog = catalog;
        _folderConfig = folderConfig;
        _connections = connections;
    }

    /// <summary>
    /// The plan for <paramref name="folderPath"/>, with each file's size on disk read.
    /// </summary>
    public Task<UploadPlan> GetPlanAsync(string folderPath, CancellationToken ct = default)
        => BuildPlanAsync(folderPath, readDiskSizes: true, ct);

    /// <summary>
    /// The plan with <see cref="PlannerFile.SizeOnDisk"/> left unset. Meant for callers that
    /// match rows by path alone, where the disk read would be pure waste.
    /// </summary>
    public Task<UploadPlan> GetPlanWithoutDiskSizesAsync(
        string folderPath, CancellationToken ct = default)
        => BuildPlanAsync(folderPath, readDiskSizes: false, ct);

    private async Task<UploadPlan> BuildPlanAsync(
        string folderPath, bool readDiskSizes, CancellationToken ct)
    {
        // Every lookup below matches on this normalized form, so the catalog, config, folder row
        // and size reads all see the same path.
        var path = UploadPaths.Normalize(folderPath);

        var snapshots = await _catalog.GetSnapshotsAsync(path, ct);
        var config = await _folderConfig.LoadAsync(path, ct);
        var destinations = await _connections.GetDestinationsAsync(ct);

        // The context lives only for these three reads; the rows are untracked because the plan
        // never writes them back.
        await using var db = await _db.CreateDbContextAsync(ct);
        // Only the id and the disabled set are needed from the folder row.
        var folder = await db.UploadFolders.AsNoTracking()
            .Where(f => f.Path == path)
            .Select(f => new { f.Id, f.DisabledConnectionIdsJson })
            .FirstOrDefaultAsync(ct);
        // A folder with no row yet has no history; the planner then sees no records, no exclusions
        // and nothing disabled, rather than failing.
        var records = folder is null
            ? []
            : await db.UploadRecords.AsNoTracking()
                .Where(r => r.UploadFolderId == folder.Id).ToListAsync(ct);
        var exclusions = folder is null
            ? []
            : await db.UploadExclusions.AsNoTracking()
                .Where(e => e.UploadFolderId == folder.Id).ToListAsync(ct);
        var disabled = folder is null
            ? new HashSet<Guid>()
            : ParseDisabled(folder.DisabledConnectionIdsJson);

        // Computed once outside the loop because every file in the folder shares it.
        var folderName = UploadPaths.FolderName(path);
        var plannerFiles = snapshots
            .Select(s =>
            {
                // The projection runs eagerly under ToList, so cancellation is checked once per
                // file, between disk reads, rather than only before the loop.
                ct.ThrowIfCancellationRequested();
                return PlannerFile.From(s, config, folderName,
                    readDiskSizes ? SizeOnDisk(path, s.FileName) : null);
            })
            .ToList();

        return UploadPlanner.Plan(new UploadPlanInput(
            path,
            plannerFiles,
            destinations.Select(UploadTarget.From).ToList(),
            records,
            exclusions,
            disabled));
    }

    /// <summary>
    /// A corrupt set reads as "none disabled" rather than throwing — the worst that costs is one
    /// upload to a connection the user had asked to skip.
    /// </summary>
    internal static IReadOnlySet<Guid> ParseDisabled(string json)
    {
        try
        {
            // A JSON null literal deserializes to null and falls back to an empty set, the same as
            // a corrupt value.
            return JsonSerializer.Deserialize<List<Guid>>(json)?.ToHashSet()
                   ?? [];
        }
        catch (JsonException)
        {
            return new HashSet<Guid>();
        }
    }

    // The one place that must still tolerate a catalog row whose file has since vanished
    // (the cataloger deletes after uploading).
    private static long? SizeOnDisk(string folderPath, string fileName)
    {
        var info = new FileInfo(Path.Combine(folderPath, fileName));
        // A missing file yields null, the same value as when sizes are skipped, so the planner
        // cannot tell a vanished file from an unread one.
        return info.Exists ? info.Length : null;
    }
}
