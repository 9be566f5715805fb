/*
 * Tests one stock connection end to end and stores the outcome on it. TestAsync reads a store
 * revision, runs the test, then hands the result and that revision to the store. The run resolves
 * settings, connects, ensures each distinct remote folder exists and, when the settings ask for
 * it, uploads and deletes a small file in each folder. Every transport failure is classified and
 * reported with the step it happened at. The caller's cancellation is rethrown rather than turned
 * into a result. The transport is disposed on every exit.
 */
using Valdazo.Models;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Upload;

/// <summary>
/// The outcome of a stock connection test.
/// </summary>
public sealed record ConnectionTestResult(
    ConnectionTestOutcome Outcome,
    ConnectionTestStep? Step,
    UploadErrorKind? ErrorKind,
    string? Detail);

/// <summary> Runs a throwaway transport from <see cref="EffectiveConnectionSettings"/>. </summary>
public sealed class StockConnectionTester : IStockConnectionTester
{
    /// <summary>
    /// The same remote file name is used in every tested folder, and each copy is deleted right
    /// after its upload.
    /// </summary>
    private const string WriteTestFileName = ".valdazo-write-test";
    private const string WriteTestContent = "Valdazo write test";

    public StockConnectionTester(
        IEffectiveConnectionProvider provider,
        StockConnectionStore store,
        IUploadTransportFactory transportFactory,
        ILogger<StockConnectionTester> logger)
    {
        _provider = provider;
        _store = store;
        _transportFactory = transportFactory;
        _logger = logger;
    }

    private readonly IEffectiveConnectionProvider _provider;
    private readonly StockConnectionStore _store;
    private readonly IUploadTransportFactory _transportFactory;
    private readonly ILogger<StockConnectionTester> _logger;

    /// <summary>
    /// The revision is read before the run so the store can judge the result against the connection
    /// as it was when the test began. If the caller cancels, the exception leaves RunAsync before
    /// Persist, so no result is stored.
    /// </summary>
    public async Task<ConnectionTestResult> TestAsync(Guid connectionId, CancellationToken ct = default)
    {
        var revision = _store.TestRevision(connectionId);
        var result = await RunAsync(connectionId, ct);
        Persist(connectionId, result, revision);
        return result;
    }

    private async Task<ConnectionTestResult> RunAsync(Guid connectionId, CancellationToken ct)
    {
        // Unresolvable settings fail at the Configuration step with no error kind or detail.
        var settings = await _provider.ResolveAsync(connectionId, ct);
        if (settings is null)
        {
            LogOutcome(ConnectionTestOutcome.Failed, ConnectionTestStep.Configuration, null, null);
            return new ConnectionTestResult(
                ConnectionTestOutcome.Failed, ConnectionTestStep.Configuration, null, null);
        }

        // The login and password go to every UploadErrorClassifier.Classify call in this class.
        var secrets = new[] { settings.Credentials.Login, settings.Credentials.Password };
        // Identical photo and video folders are tested once; the comparison is ordinal, so
        // "/Stock" and "/stock" are both kept.
        var dirs = new[] { settings.PhotoDir, settings.VideoDir }.Distinct(StringComparer.Ordinal).ToArray();
        var transport = _transportFactory.Create(settings);
        try
        {
            try
            {
                await transport.ConnectAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                var error = UploadErrorClassifier.Classify(ex, secrets);
                // An authentication failure is reported as the Login step. Any other connect
                // failure is reported as the Connect step.
                var step = error.Kind == UploadErrorKind.Authentication
                    ? ConnectionTestStep.Login
                    : ConnectionTestStep.Connect;
                return Fail(step, ex, error);
            }

            try
            {
                foreach (var dir in dirs)
                    await transport.EnsureDirectoryAsync(dir, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                return Fail(ConnectionTestStep.RemoteFolder, ex, UploadErrorClassifier.Classify(ex, secrets));
            }

            // The write check is optional. When it returns null, every folder accepted the file
            // and the run goes on to report Ok.
            if (settings.RequiresWriteCheck)
            {
                var writeFailure = await CheckWriteAsync(transport, dirs, secrets, ct);
                if (writeFailure is not null) return writeFailure;
            }

            LogOutcome(ConnectionTestOutcome.Ok, null, null, null);
            return new ConnectionTestResult(ConnectionTestOutcome.Ok, null, null, null);
        }
        finally
        {
            // This runs for every return and exception path, so a transport is disposed even after
            // a failed connect.
            if (transport is not null)
                await transport.DisposeAsync();
        }
    }

    /// <summary>
    /// Writes and deletes a small file in each folder. A write failure fails the test; a delete
    /// failure is only a warning.
    /// </summary>
    private async Task<ConnectionTestResult?> CheckWriteAsync(
        IUploadTransport transport, IReadOnlyList<string> dirs, string[] secrets, CancellationToken ct)
    {
        // A new Guid per run keeps concurrent tests from sharing one local temp file.
        var localPath = Path.Combine(Path.GetTempPath(), $"valdazo-write-test-{Guid.NewGuid():N}.tmp");
        // Only the first delete failure is kept; later ones are logged by Warn but not returned.
        ConnectionTestResult? deleteWarning = null;
        try
        {
            try
            {
                // Failing to write the local file counts as a failure of the Write step, the same
                // as a failed upload.
                await File.WriteAllTextAsync(localPath, WriteTestContent, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                return Fail(ConnectionTestStep.Write, ex, UploadErrorClassifier.Classify(ex, secrets));
            }

            foreach (var dir in dirs)
            {
                var remotePath = EffectiveConnectionSettings.JoinRemotePath(dir, WriteTestFileName);
                UploadOutcome outcome;
                try
                {
                    // The progress reporter is never read; it only satisfies UploadAsync's
                    // signature.
                    var upload = await transport
                        .UploadAsync(localPath, remotePath, new Progress<long>(), ct);
                    outcome = upload.Outcome;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return Fail(ConnectionTestStep.Write, ex, UploadErrorClassifier.Classify(ex, secrets));
                }

                if (outcome == UploadOutcome.SentWithoutConfirmation)
                {
                    // The transport could not confirm the file landed: that is a failure, not a
                    // pass and not a warning.
                    LogOutcome(ConnectionTestOutcome.Failed, ConnectionTestStep.Write, null, null);
                    return new ConnectionTestResult(ConnectionTestOutcome.Failed, ConnectionTestStep.Write, null, null);
                }

                // A folder whose delete fails still lets the loop continue with the next folder.
                try
                {
                    await transport.DeleteAsync(remotePath, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    deleteWarning ??= Warn(ex, UploadErrorClassifier.Classify(ex, secrets));
                }
            }

            // Returns null when all uploads and deletes succeeded, or a Delete warning when an
            // upload passed but its cleanup did not.
            return deleteWarning;
        }
        finally
        {
            // Runs on every exit, including early failures and cancellation.
            TryDeleteLocal(localPath);
        }
    }

    /// <summary>
    /// Both the error kind and the message in the result come from the classified error, not from
    /// the raw exception.
    /// </summary>
    private ConnectionTestResult Fail(ConnectionTestStep step, Exception ex, UploadError error)
    {
        LogOutcome(ConnectionTestOutcome.Failed, step, ex, error.Message);
        return new ConnectionTestResult(ConnectionTestOutcome.Failed, step, error.Kind, error.Message);
    }

    private ConnectionTestResult Warn(Exception ex, UploadError error)
    {
        LogOutcome(ConnectionTestOutcome.Warning, ConnectionTestStep.Delete, ex, error.Message);
        return new ConnectionTestResult(ConnectionTestOutcome.Warning, ConnectionTestStep.Delete, error.Kind, error.Message);
    }

    /// <summary>
    /// Stores the result on its connection. A test that finishes after its connection was
    /// removed has nothing to report, so a result the store drops is only noted.
    /// </summary>
    private void Persist(Guid connectionId, ConnectionTestResult result, long revision)
    {
        // The timestamp is taken when the result is stored, after the run, and ErrorKind is not
        // copied into the stored test.
        var test = new StockConnectionTest(DateTimeOffset.UtcNow, result.Outcome, result.Step, result.Detail);
        if (!_store.TrySetLastTest(connectionId, test, revision))
            _logger.LogInformation("Connection test result not stored: the connection changed or went away while it ran.");
    }

    // Logs the exception type and the classified message only, never the exception itself.
    private void LogOutcome(ConnectionTestOutcome outcome, ConnectionTestStep? step, Exception? ex, string? detail)
        => _logger.LogInformation(
            "Connection test {Outcome} at step {Step} ({ErrorType}): {Detail}",
            outcome, step, ex?.GetType().Name, detail);

    /// <summary>
    /// Removes the local throwaway file. A file that cannot be deleted is left behind.
    /// </summary>
    private static void TryDeleteLocal(string path)
    {
        // Only I/O and access errors are swallowed; any other exception from File.Delete
        // propagates out of CheckWriteAsync's finally.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
