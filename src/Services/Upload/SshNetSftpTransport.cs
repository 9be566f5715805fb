/*
 * Moves files to an SFTP server through one SSH.NET SftpClient held in _client, which ConnectAsync
 * replaces and DisposeClient tears down. ConnectAsync must run first, because every other
 * operation goes through Client(), which throws while no client is held. Both password and
 * keyboard-interactive challenges are answered from the configured credentials. Uploads report
 * progress through a MonotonicProgressReporter, and any failure that happens after cancellation
 * surfaces as OperationCanceledException.
 */
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace Valdazo.Services.Upload;

/// <summary>
/// The SFTP transport: one SftpClient per connection.
/// </summary>
public sealed class SshNetSftpTransport : IUploadTransport, IAsyncDisposable
{
    private readonly EffectiveConnectionSettings _settings;
    private readonly ILogger<SshNetSftpTransport> _logger;
    /// <summary>
    /// Null before the first connect and after DisposeClient; an upload's cancellation can dispose
    /// the instance while this field still refers to it.
    /// </summary>
    private SftpClient? _client;

    public SshNetSftpTransport(EffectiveConnectionSettings settings, ILogger<SshNetSftpTransport> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    public bool IsConnected
    {
        get
        {
            try
            {
                return _client?.IsConnected ?? false;
            }
            catch (ObjectDisposedException)
            {
                // A cancelled upload disposes the client underneath the transport.
                return false;
            }
        }
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        // Dropping any earlier client first means a reconnect never leaves two clients alive or a
        // previous session open.
        DisposeClient();

        string login = _settings.Credentials.Login;
        string password = _settings.Credentials.Password;
        // One value governs both the connection handshake and each SFTP operation; for example,
        // TimeoutSeconds 30 allows 30 seconds for each.
        TimeSpan timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds);

        // Neither method blocks for user input: password auth is answered from the
        // connection info; keyboard-interactive is answered here, from the same source.
        KeyboardInteractiveAuthenticationMethod kbMethod = new(login);
        kbMethod.AuthenticationPrompt += (_, e) =>
        {
            foreach (AuthenticationPrompt prompt in e.Prompts)
            {
                // Every prompt in the request gets the password, whatever it asks for.
                prompt.Response = password;
            }
        };

        ConnectionInfo info = new(_settings.Host, _settings.Port, login,
            new PasswordAuthenticationMethod(login, password),
            kbMethod)
        {
            Timeout = timeout,
        };

        SftpClient client = new(info)
        {
            OperationTimeout = timeout,
        };
        client.HostKeyReceived += OnHostKeyReceived;
        // Stored before connecting, so a ConnectAsync that throws still leaves the client for the
        // next ConnectAsync or DisposeAsync to dispose.
        _client = client;

        // The host, never the secret.
        _logger.LogDebug("Connecting SFTP to {Host}:{Port}", _settings.Host, _settings.Port);

        await client.ConnectAsync(ct);
    }

    public async Task EnsureDirectoryAsync(string remoteDir, CancellationToken ct)
    {
        SftpClient client = Client();
        // Each prefix of the path is built in turn: "/a/b" checks "/a" and then "/a/b", while
        // "a/b" checks "a" and then "a/b". Only the missing levels are created.
        string current = remoteDir.StartsWith('/') ? "/" : string.Empty;
        foreach (string part in remoteDir.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current.Length == 0 || current.EndsWith('/') ? current + part : current + "/" + part;
            if (!await client.ExistsAsync(current, ct))
            {
                await client.CreateDirectoryAsync(current, ct);
            }
        }

        // The server's working directory ends up at remoteDir, so later relative remote paths
        // resolve inside it.
        await client.ChangeDirectoryAsync(remoteDir, ct);
    }

    public async Task<UploadResult> UploadAsync(string localPath, string remotePath,
        IProgress<long> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        SftpClient client = Client();

        // Shared for reading, writing and deleting: another process may still hold the file open.
        try
        {
            await using FileStream stream = new(localPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 81920, useAsync: true);
            // The length is read before sending, and it is what Complete and the returned result
            // use as the total.
            long total = stream.Length;

            // UploadFile takes no token: cancellation disposes the client, which aborts
            // the in-flight transfer.
            using CancellationTokenRegistration registration = ct.Register(static state =>
            {
                SftpClient instance = (SftpClient)state!;

                // Off the cancelling thread.
                ThreadPool.UnsafeQueueUserWorkItem(DisposeQuietly, instance, preferLocal: false);
            }, client);

            MonotonicProgressReporter reporter = new(progress);
            try
            {
                await Task.Run(() => client.UploadFile(stream, remotePath,
                    canOverride: true, uploadCallback: n => reporter.Report((long)n)), CancellationToken.None);
                // Complete is reached only when UploadFile returns normally; Close in the finally
                // block runs on every path.
                reporter.Complete(total);
            }
            finally
            {
                reporter.Close();
            }

            return new UploadResult(UploadOutcome.Confirmed, total);
        }
        catch (Exception ex) when (ct.IsCancellationRequested && ex is not OperationCanceledException)
        {
            // Once cancellation has been requested, any failure, such as the error thrown by the
            // client that the registration disposed, is rethrown as a cancellation that carries
            // the original exception and the token.
            throw new OperationCanceledException("Upload cancelled", ex, ct);
        }
    }

    public Task DeleteAsync(string remotePath, CancellationToken ct)
    {
        SftpClient client = Client();
        return client.DeleteFileAsync(remotePath, ct);
    }

    public async Task<long?> GetRemoteSizeAsync(string remotePath, CancellationToken ct)
    {
        SftpClient client = Client();
        try
        {
            SftpFileAttributes attributes = await client.GetAttributesAsync(remotePath, ct);
            return attributes.Size;
        }
        catch (SftpPathNotFoundException)
        {
            // A missing remote file yields null instead of an exception, so callers can tell
            // absence apart from a zero-length file.
            return null;
        }
    }

    public ValueTask DisposeAsync()
    {
        DisposeClient();
        return ValueTask.CompletedTask;
    }

    private SftpClient Client()
    {
        return _client ?? throw new InvalidOperationException("The transport is not connected.");
    }

    /// <summary>
    /// The host key is accepted and its fingerprint lands in the log for anyone who reads it later.
    /// </summary>
    private void OnHostKeyReceived(object? sender, HostKeyEventArgs e)
    {
        e.CanTrust = true;
        _logger.LogInformation("SFTP host key for {Host}:{Port}: {Fingerprint}", _settings.Host, _settings.Port, e.FingerPrintSHA256);
    }

    private static void DisposeQuietly(SftpClient client)
    {
        try
        {
            client.Dispose();
        }
        catch (Exception)
        {
            // The connection is being discarded; there is nothing to report to.
        }
    }

    private void DisposeClient()
    {
        SftpClient? client = _client;
        _client = null;
        if (client is null)
        {
            return;
        }

        // The handler is detached before disposal, so the discarded client no longer holds a
        // delegate pointing at this transport.
        client.HostKeyReceived -= OnHostKeyReceived;
        try
        {
            if (client.IsConnected)
            {
                client.Disconnect();
            }
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message.
            _logger.LogDebug("SFTP disconnect failed: {ExceptionType}", ex.GetType().Name);
        }
        finally
        {
            // Dispose runs even when Disconnect threw.
            client.Dispose();
        }
    }
}
