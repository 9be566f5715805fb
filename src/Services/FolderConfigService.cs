/*
 * Stores each catalogued folder's JobConfig as camel-case JSON, with enums written as strings, in
 * the FolderConfig row linked to its Folder row. LoadAsync and SaveAsync both expand the path to
 * its full form first, so relative and absolute spellings of one folder reach the same row. Each
 * call opens its own short-lived context from the factory. Saving never creates a folder; it only
 * inserts or updates the config of a folder already in the catalog.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Valdazo.Data;
using Valdazo.Data.Entities;
using JobConfig = Valdazo.Models.JobConfig;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

public sealed class FolderConfigService : IFolderConfigService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IDbContextFactory<ValdazoDbContext> _contextFactory;
    private readonly ILogger<FolderConfigService> _logger;

    public FolderConfigService(
        IDbContextFactory<ValdazoDbContext> contextFactory,
        ILogger<FolderConfigService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public async Task<JobConfig?> LoadAsync(string folderPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) return null;
        var normalized = NormalizeFolder(folderPath);

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var json = await ctx.Folders
            .Where(f => f.Path == normalized)
            .Select(f => f.Config != null ? f.Config.ConfigJson : null)
            .FirstOrDefaultAsync(ct);

        // No folder, no config row, or empty JSON gives null; malformed JSON is logged below and
        // also gives null.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<JobConfig>(json, JsonOpts);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to deserialize FolderConfig for {Folder}", normalized);
            return null;
        }
    }

    public async Task SaveAsync(string folderPath, JobConfig config, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) return;
        var normalized = NormalizeFolder(folderPath);
        var json = JsonSerializer.Serialize(config, JsonOpts);

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var folder = await ctx.Folders
            .Include(f => f.Config)
            .FirstOrDefaultAsync(f => f.Path == normalized, ct);

        if (folder is null)
        {
            _logger.LogDebug("SaveAsync: folder {Folder} not in catalog yet, skipping", normalized);
            return;
        }

        // The first save for a folder inserts a config row; later saves overwrite the JSON and
        // refresh the UTC timestamp.
        if (folder.Config is null)
        {
            folder.Config = new FolderConfig
            {
                FolderId = folder.Id,
                ConfigJson = json,
                UpdatedAt = DateTime.UtcNow,
            };
            ctx.FolderConfigs.Add(folder.Config);
        }
        else
        {
            folder.Config.ConfigJson = json;
            folder.Config.UpdatedAt = DateTime.UtcNow;
        }

        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// GetFullPath makes the path absolute against the current directory but leaves letter case
    /// untouched, so paths differing only in case map to different rows.
    /// </summary>
    private static string NormalizeFolder(string path) => Path.GetFullPath(path);
}
