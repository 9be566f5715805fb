/*
 * Keeps an observable list of the most recently opened folders, each showing progress counts for
 * its latest run. Rows come from a fresh database context on every load, then are built or merged
 * into Items on the UI thread. MarkOpenedAsync stamps a folder and refreshes the list. Run status
 * events start refreshes that are not awaited, and the gate runs refreshes one at a time.
 * WaitForIdleAsync hands back the latest event-driven refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Valdazo.Data;
using Valdazo.Data.Entities;
using Valdazo.ViewModels.Queue;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Services;

/// <summary>
///     Последние <see cref="MaxItems"/> папок по <c>Folder.LastOpenedAt</c>, строка ≡ путь + число записанных
///     и всех заданий самого свежего <see cref="LocalRun"/>. Подписка на <see cref="IRunStatusBroadcaster.Changed"/>
///     обновляет список без опроса — refresh запускается на каждое событие, ошибка одного refresh не глушит подписку.
/// </summary>
public sealed class RecentFoldersService : IRecentFoldersService, IDisposable
{
    private const int MaxItems = 5;

    private readonly IDbContextFactory<ValdazoDbContext> _contextFactory;
    private readonly IRunStatusBroadcaster _broadcaster;
    private readonly ILogger<RecentFoldersService> _logger;
    /// <summary>
    /// Allows a single holder, so RefreshAsync calls wait their turn instead of loading and merging
    /// side by side.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Starts as a completed task, so WaitForIdleAsync returns at once before any status event has
    /// arrived.
    /// </summary>
    private Task _lastRefresh = Task.CompletedTask;

    public RecentFoldersService(
        IDbContextFactory<ValdazoDbContext> contextFactory,
        IRunStatusBroadcaster broadcaster,
        ILogger<RecentFoldersService> logger)
    {
        _contextFactory = contextFactory;
        _broadcaster = broadcaster;
        _logger = logger;
        // The subscription is made here and removed only in Dispose, so the broadcaster keeps this
        // instance reachable until then.
        _broadcaster.Changed += OnRunStatusChanged;
    }

    public ObservableCollection<RecentFolderItemViewModel> Items { get; } = new();

    public async Task InitializeAsync()
    {
        // Unlike RefreshAsync, this does not take the gate, and it rebuilds Items with new view
        // models instead of merging.
        var rows = await LoadRowsAsync();

        UiThread.Run(() =>
        {
            Items.Clear();
            foreach (var row in rows)
            {
                var item = new RecentFolderItemViewModel(row.FolderId, row.Path);
                item.Apply(row.LastRun, row.WrittenCount, row.TotalCount);
                Items.Add(item);
            }
        });
    }

    public async Task MarkOpenedAsync(string folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        // Lookup at the next step uses exact string equality, so every caller must reach it
        // through this same normalization.
        var normalized = DirectoryPathValidator.Normalize(folderPath);

        await using (var ctx = await _contextFactory.CreateDbContextAsync())
        {
            var folder = await ctx.Folders.FirstOrDefaultAsync(f => f.Path == normalized);
            if (folder is null)
            {
                // A new folder gets LastOpenedAt set at once, so it passes the non-null filter in
                // LoadRowsAsync and appears in the list.
                folder = new Folder
                {
                    Path = normalized,
                    LastScannedAt = DateTime.UtcNow,
                    LastOpenedAt = DateTime.UtcNow
                };
                ctx.Folders.Add(folder);
            }
            else
            {
                folder.LastOpenedAt = DateTime.UtcNow;
            }

            // Saving before RefreshAsync lets the reload see the new LastOpenedAt and move this
            // folder to the top.
            await ctx.SaveChangesAsync();
        }

        await RefreshAsync();
    }

    // Вызывать после действия (создан воркспейс, открыт из «Последних»), чтобы запись не рисовалась
    // устаревшей, если refresh от свежего Changed ещё в полёте.
    public Task WaitForIdleAsync() => _lastRefresh;

    private void OnRunStatusChanged(object? sender, RunStatusChange change)
    {
        // Not awaited, because an event handler cannot await. A fault is only logged by the
        // continuation and never rethrown here.
        var refresh = RefreshAsync();
        refresh.ContinueWith(
            t => _logger.LogError(t.Exception, "Recent folders refresh failed"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // Each event replaces the stored task. Refreshes started by MarkOpenedAsync are never
        // stored here.
        _lastRefresh = refresh;
    }

    // Один DbContext на refresh — ChangeTracker одной папки не течёт на соседние. SemaphoreSlim, потому что
    // несколько Changed и MarkOpenedAsync могут прийти одновременно.
    private async Task RefreshAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var rows = await LoadRowsAsync();
            // The gate is still held while the merge runs on the UI thread, so two merges never
            // interleave.
            UiThread.Run(() => MergeInto(rows));
        }
        finally
        {
            _gate.Release();
        }
    }

    private void MergeInto(IReadOnlyList<RecentFolderRow> rows)
    {
        // Rows arrive newest first. An existing row keeps the same view model instance, so
        // bindings survive a reorder.
        var items = rows.Select(row =>
        {
            // A linear search is enough, since Items holds at most MaxItems entries.
            var item = Items.FirstOrDefault(it => it.FolderId == row.FolderId)
                ?? new RecentFolderItemViewModel(row.FolderId, row.Path);
            item.Apply(row.LastRun, row.WrittenCount, row.TotalCount);
            return item;
        }).ToList();
        CollectionSync.Apply(Items, items);
    }

    private async Task<List<RecentFolderRow>> LoadRowsAsync()
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync();

        // Take runs before the includes load, so jobs are fetched only for the five chosen
        // folders.
        var folders = await ctx.Folders
            .Where(f => f.LastOpenedAt != null)
            .OrderByDescending(f => f.LastOpenedAt)
            .Take(MaxItems)
            .Include(f => f.LastRun)
            .ThenInclude(r => r!.Jobs)
            .ToListAsync();

        return folders.Select(f =>
        {
            var lastRun = f.LastRun;
            // Example: a last run with 4 jobs, 3 of them in a Done status, gives written 3 and
            // total 4. A folder with no run gives 0 and 0.
            var totalCount = lastRun?.Jobs.Count ?? 0;
            var writtenCount = lastRun?.Jobs.Count(j => LocalApplyStatuses.Done.Contains(j.ApplyStatus)) ?? 0;
            return new RecentFolderRow(f.Id, f.Path, lastRun, writtenCount, totalCount);
        }).ToList();
    }

    public void Dispose()
    {
        _broadcaster.Changed -= OnRunStatusChanged;
    }

    private sealed record RecentFolderRow(
        int FolderId,
        string Path,
        LocalRun? LastRun,
        int WrittenCount,
        int TotalCount);
}
