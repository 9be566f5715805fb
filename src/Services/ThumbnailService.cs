using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Valdazo.Data;
using Valdazo.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Valdazo.Services;

public sealed class ThumbnailService : IThumbnailService, IDisposable
{
    /// <summary>
    /// Images decode to this width in pixels; vector drawings are rendered at this size.
    /// </summary>
    private const int ThumbSize = 72;
    private const int WorkerCount = 3;
    /// <summary>
    /// Past 512 entries, the least recently used bitmap is evicted.
    /// </summary>
    private const int MemoryCacheCapacity = 512;

    private readonly Channel<ThumbRequest> _queue = Channel.CreateUnbounded<ThumbRequest>(
        new UnboundedChannelOptions { SingleReader = false });

    private readonly Task[] _workers = new Task[WorkerCount];

    // Cancellati in Dispose per interrompere le read infinite dei worker.
    private readonly CancellationTokenSource _shutdownCts = new();

    // Generazione corrente. La coda non viene svuotata: ogni ThumbRequest entra
    // con la generazione sotto cui è nata e il worker la scarta prima del decode
    // se nel frattempo la generazione è cambiata.
    private int _generation;

    private readonly string _cacheDir;
    private readonly IVectorRasterizer _rasterizer;

    // LRU hot:filePath -> node, LinkedList tiene l'ordine dal più recente al più vecchio
    private readonly Dictionary<string, LinkedListNode<(string Key, Bitmap Bmp)>>
        _lruIndex = new();
    private readonly LinkedList<(string Key, Bitmap Bmp)> _lruList = new();
    private readonly object _lruLock = new();

    public ThumbnailService(IVectorRasterizer rasterizer)
    {
        _rasterizer = rasterizer;
        _cacheDir = ValdazoPaths.ThumbnailCacheDirectory;
        Directory.CreateDirectory(_cacheDir);

        for (int i = 0; i < WorkerCount; i++)
            _workers[i] = Task.Run(() => WorkerLoopAsync(_shutdownCts.Token));
    }

    public void Request(string filePath, bool isVideo, CancellationToken ct, Action<Bitmap> onReady)
    {
        // A memory hit calls onReady synchronously on the caller's thread, not through the UI
        // dispatcher.
        if (TryGetFromMemoryCache(filePath, out var cached))
        {
            onReady(cached);
            return;
        }
        int gen = Volatile.Read(ref _generation);
        // The channel is unbounded, so TryWrite only fails after Dispose has completed the writer.
        _queue.Writer.TryWrite(new ThumbRequest(filePath, isVideo, ct, onReady, gen));
    }

    public void ClearQueue()
    {
        // Niente svuotamento, niente lock: incrementiamo la generazione e i worker
        // scartano ogni ThumbRequest emessa sotto una generazione diversa.
        // Un decode già in corso viene portato a termine, mentre i worker
        // liberi saltano direttamente alle request nuove.
        Interlocked.Increment(ref _generation);
    }

    public long GetDiskCacheSizeBytes() => DiskCacheMaintenance.GetDirectorySize(_cacheDir);

    public void ClearDiskCache()
    {
        // Bumping the generation first stops queued requests from refilling the directory as it is
        // cleared, though a decode already running may still write one file.
        ClearQueue();
        DiskCacheMaintenance.ClearDirectory(_cacheDir);
    }

    private async Task WorkerLoopAsync(CancellationToken shutdownCt)
    {
        await foreach (var req in _queue.Reader.ReadAllAsync(shutdownCt))
        {
            if (req.Ct.IsCancellationRequested)
                continue;
            // A request queued before the latest ClearQueue is dropped here, before any decode, so
            // clearing never has to drain the channel.
            if (req.Generation != Volatile.Read(ref _generation))
                continue;

            Bitmap? bmp = null;
            // Cancellation ends only this request; any other failure leaves bmp null, and OnReady
            // is then not called.
            try { bmp = await LoadOrGenerateAsync(req.FilePath, req.IsVideo, req.Ct); }
            catch (OperationCanceledException) { continue; }
            catch { /* file illeggibile, ignoriamo */ }

            // Teniamo in cache anche se la request è stata cancellata prima che il consumer
            // veda il bitmap: le requests future lo trovano subito in hot.
            if (bmp is not null)
                PutInMemoryCache(req.FilePath, bmp);

            if (bmp is null || req.Ct.IsCancellationRequested)
                continue;

            // Callbacks run on the UI thread; cancellation is checked again there because the
            // token can fire while the dispatch is pending.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!req.Ct.IsCancellationRequested)
                    req.OnReady(bmp!);
                // Se cancellato: bmp resta in memory cache per il prossimo request.
            });
        }
    }

    private async Task<Bitmap?> LoadOrGenerateAsync(string filePath, bool isVideo, CancellationToken ct)
    {
        // Videos get no thumbnail here; the result is null and is never cached.
        if (isVideo) return null;

        string cacheKey = ComputeCacheKey(filePath);
        string cachePath = Path.Combine(_cacheDir, cacheKey + ".jpg");

        if (File.Exists(cachePath))
        {
            try
            {
                return await Task.Run(() =>
                {
                    using var fs = File.OpenRead(cachePath);
                    return new Bitmap(fs);
                }, ct);
            }
            catch { }
        }

        // Checked before the expensive decode so a request cancelled during the cache probe costs
        // nothing more.
        ct.ThrowIfCancellationRequested();

        var bmp = await Task.Run(() => GenerateImageThumbnail(filePath, ct), ct);
        if (bmp is not null)
            await SaveToDiskCacheAsync(bmp, cachePath, ct);
        return bmp;
    }

    private Bitmap? GenerateImageThumbnail(string filePath, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            return DecodeImage(filePath, ThumbSize, _rasterizer);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Decodes an image to the given width with its EXIF orientation applied; a vector drawing is
    /// rendered at that width. The preview service decodes the same way.
    /// </summary>
    internal static Bitmap DecodeImage(string filePath, int width, IVectorRasterizer rasterizer)
    {
        if (MediaProcessor.IsSvg(filePath))
        {
            return rasterizer.RenderSvgToBitmap(filePath, width);
        }

        int orientation = ImageOrientationHelper.ReadOrientation(filePath);
        using var fs = File.OpenRead(filePath);
        return ImageOrientationHelper.Apply(
            Bitmap.DecodeToWidth(fs, width, BitmapInterpolationMode.HighQuality), orientation);
    }

    internal static async Task SaveToDiskCacheAsync(Bitmap bmp, string cachePath, CancellationToken ct)
    {
        string tmpPath = cachePath + ".tmp";
        try
        {
            await Task.Run(() =>
            {
                // Writing to a temp file and then moving it means a reader never opens a
                // half-written cache file.
                bmp.Save(tmpPath);
                File.Move(tmpPath, cachePath, overwrite: true);
            }, ct);
        }
        catch
        {
            try { File.Delete(tmpPath); } catch { }
        }
    }

    internal static string ComputeCacheKey(string filePath)
    {
        var fi = new FileInfo(filePath);
        // Path, write time and length together form the key, so an edited file gets a new disk
        // entry and the stale one is simply never read again.
        var raw = $"{filePath}|{fi.LastWriteTimeUtc.Ticks}|{fi.Length}";
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    private bool TryGetFromMemoryCache(string key, out Bitmap? bmp)
    {
        lock (_lruLock)
        {
            if (_lruIndex.TryGetValue(key, out var node))
            {
                // Moving the hit to the front keeps the tail as the eviction candidate.
                _lruList.Remove(node);
                _lruList.AddFirst(node);
                bmp = node.Value.Bmp;
                return true;
            }
        }
        bmp = null;
        return false;
    }

    private void PutInMemoryCache(string key, Bitmap bmp)
    {
        lock (_lruLock)
        {
            // Two workers can finish the same file; the older node is unlinked so index and list
            // stay one-to-one.
            if (_lruIndex.TryGetValue(key, out var existing))
            {
                _lruList.Remove(existing);
                _lruIndex.Remove(key);
            }

            var node = _lruList.AddFirst((key, bmp));
            _lruIndex[key] = node;

            while (_lruList.Count > MemoryCacheCapacity)
            {
                var oldest = _lruList.Last!;
                _lruIndex.Remove(oldest.Value.Key);
                // The evicted bitmap is not disposed: a row that got it from an earlier callback
                // may still show it, so it is left to the garbage collector.
                _lruList.RemoveLast();
            }
        }
    }

    public void Dispose()
    {
        // Cancelling ends the workers' ReadAllAsync; completing the writer makes later Request
        // calls drop silently.
        _shutdownCts.Cancel();
        _queue.Writer.TryComplete();
        _shutdownCts.Dispose();

        lock (_lruLock)
        {
            foreach (var entry in _lruIndex.Values)
                entry.Value.Bmp.Dispose();
            _lruIndex.Clear();
            _lruList.Clear();
        }
    }

    private readonly record struct ThumbRequest(
        string FilePath,
        bool IsVideo,
        CancellationToken Ct,
        Action<Bitmap> OnReady,
        int Generation);
}
