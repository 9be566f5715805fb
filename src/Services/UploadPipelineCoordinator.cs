using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Valdazo.Services;

/// <summary>
/// An item already prepared by the caller: the <see cref="Source"/> it was prepared from and its prepared bytes.
/// </summary>
public sealed record PreparedJob<T>(T Source, byte[] Bytes);

/// <summary>
/// Generic bounded produce-queue-consume pipeline: a producer half mapping <typeparamref name="T" /> to a
/// <see cref="PreparedJob{T}"/> through <c>prepareAsync</c> (at most <c>prepareConcurrency</c> at once, gated by a
/// semaphore), handing them to a bounded <see cref="Channel{T}"/> (capacity <c>channelCapacity</c>), which
/// <c>uploadConcurrency</c> consumer tasks drain through <c>uploadAsync</c>.
/// Bounds memory between a slower upload and a faster preparation - the pipeline holds at most
/// <c>prepareConcurrency + channelCapacity</c> prepared items plus up to <c>uploadConcurrency</c> more in active
/// upload slots, independent of how many items the batch has.
///
/// The coordinator is generic over the payload type and has no notion of order beyond the order its producer
/// enqueues in.
///
/// Cancellation: once <paramref name="ct"/> cancels, the producer stops enqueueing new work and the token is passed
/// on to preparation, the channel writes and the upload readers. Production is isolated per item: a preparation
/// that throws anything but a cancellation never stops the rest of the batch, and a throw out of
/// <c>uploadAsync</c> is swallowed so one misbehaving upload can't take down the batch.
/// </summary>
public sealed class UploadPipelineCoordinator(int prepareConcurrency, int uploadConcurrency, int channelCapacity)
{
    private readonly int _prepareConcurrency = prepareConcurrency is >= 1 ? prepareConcurrency : throw new ArgumentOutOfRangeException(nameof(prepareConcurrency));
    private readonly int _uploadConcurrency = uploadConcurrency is >= 1 ? uploadConcurrency : throw new ArgumentOutOfRangeException(nameof(uploadConcurrency));
    private readonly int _channelCapacity = channelCapacity is >= 1 ? channelCapacity : throw new ArgumentOutOfRangeException(nameof(channelCapacity));

    public async Task RunAsync<T>(
        IEnumerable<T> sources,
        Func<T, CancellationToken, Task<PreparedJob<T>>> prepareAsync,
        Func<PreparedJob<T>, CancellationToken, Task> uploadAsync,
        CancellationToken ct)
    {
        // Each slot is held from the start of a preparation until its job is in the channel, so
        // preparations blocked on a full channel keep their slots.
        var prepareConcurrencySlots = new SemaphoreSlim(_prepareConcurrency, _prepareConcurrency);
        // SingleReader/SingleWriter are false on purpose: _uploadConcurrency reader tasks all call ReadAllAsync on
        // the same reader, and the concurrent preparations all write to the same writer.
        var channel = Channel.CreateBounded<PreparedJob<T>>(new BoundedChannelOptions(_channelCapacity)
        {
            SingleReader = false,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
        });

        // Set only by the producer; RunAsync rethrows it after the consumers have drained.
        Exception? producerError = null;

        // Consume with bounded concurrency, not one-by-one: _uploadConcurrency reader tasks all drain the same
        // channel concurrently (each item is handed to exactly one reader), so up to _channelCapacity preparations
        // wait in the channel while up to _uploadConcurrency uploads run in parallel.
        var producerTask = Task.Run(ProduceAsync, ct);
        var consumerTask = Task.Run(ConsumeAsync, ct);
        // Waits for both sides even if the producer fails, so no upload is still running when the
        // exception surfaces.
        await Task.WhenAll(producerTask, consumerTask);

        if (producerError is not null)
        {
            // Rethrowing the caught object resets its stack trace.
            throw producerError;
        }

        async Task ProduceAsync()
        {
            try
            {
                var prepareTasks = new List<Task>();
                foreach (T source in sources)
                {
                    // Checked before each item is taken, so a cancelled batch stops reading the
                    // enumerable early.
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    // Gated before the preparation starts (canceled by ct): capped concurrent in-flight
                    // preparations and the bounded channel together bound the number of prepared items held at once.
                    await prepareConcurrencySlots.WaitAsync(ct);
                    prepareTasks.Add(PrepareOneAsync(source));
                }

                // Without this wait, the writer could complete while preparations are still
                // writing, and their jobs would be lost.
                await Task.WhenAll(prepareTasks);
            }
            catch (Exception ex)
            {
                producerError = ex;
                throw;
            }
            finally
            {
                // Always completes the writer, passing any error on, so reader loops end instead
                // of waiting forever.
                channel.Writer.TryComplete(producerError);
            }
        }

        async Task PrepareOneAsync(T source)
        {
            try
            {
                PreparedJob<T> job;
                try
                {
                    job = await prepareAsync(source, ct);
                }
                catch (OperationCanceledException)
                {
                    // The slot must be freed on every path, or later WaitAsync calls would hang
                    // once all the slots are used.
                    prepareConcurrencySlots.Release();
                    throw;
                }
                catch
                {
                    prepareConcurrencySlots.Release();
                    // A failed preparation produces no job, so nothing is uploaded for that
                    // source.
                    return; // isolated per item: one preparation throwing never stops the remaining preparations.
                }

                try
                {
                    await channel.Writer.WriteAsync(job, ct);
                }
                finally
                {
                    prepareConcurrencySlots.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the producer's WhenAll faults and the batch stops.
                throw; // cancellation propagates to the caller.
            }
            catch
            {
                // A failure writing to a channel that's already completed isn't reported separately; this task
                // just stops so it can't fail the producer's remaining prepareTasks.
            }
        }

        async Task ConsumeAsync()
        {
            // _uploadConcurrency reader tasks, each draining ReadAllAsync until the channel completes (writer
            // TryComplete from the producer's finally) and drains - Task.WhenAll below joins all of them, so
            // RunAsync returns only once every enqueued preparation has actually finished uploading, not just
            // been written to the channel.
            var readerTasks = new List<Task>();
            for (int i = 0; i < _uploadConcurrency; i++)
            {
                readerTasks.Add(Task.Run(async () =>
                {
                    // Each job goes to exactly one reader; the loop ends when the writer is
                    // completed and the channel is empty.
                    await foreach (PreparedJob<T> job in channel.Reader.ReadAllAsync(ct))
                    {
                        // Isolated per item: one upload throwing must not stop this reader task from draining the
                        // rest of the channel or surface through Task.WhenAll as the whole batch's result.
                        try
                        {
                            // A failing upload is dropped without a retry here; callers that want
                            // retries must handle them inside uploadAsync.
                            await uploadAsync(job, ct);
                        }
                        catch
                        {
                        }
                    }
                }, ct));
            }

            await Task.WhenAll(readerTasks);
        }
    }
}
