using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Upload;

/// <summary>The FTP and FTPS edge of the transport seam.</summary>
public sealed class FluentFtpTransport : IUploadTransport, IAsyncDisposable
{
    private readonly EffectiveConnectionSettings _settings;
    private readonly ILogger<FluentFtpTransport> _logger;

    /// <summary>The certificate decision, behind a seam a test can answer directly.</summary>
    /// <remarks>
    /// Left off, the decision goes through
    /// <see cref="FtpConnectionPolicy.AcceptServerCertificate"/>.
    /// </remarks>
    private readonly Func<System.Security.Cryptography.X509Certificates.X509Certificate2, SslPolicyErrors, bool>? _certificateOverride;
    private AsyncFtpClient? _client;

    public FluentFtpTransport(EffectiveConnectionSettings settings, ILogger<FluentFtpTransport> logger)
        : this(settings, logger, null)
    {
    }

    internal FluentFtpTransport(
        EffectiveConnectionSettings settings,
        ILogger<FluentFtpTransport> logger,
        Func<System.Security.Cryptography.X509Certificates.X509Certificate2, SslPolicyErrors, bool>? certificateOverride)
    {
        _settings = settings;
        _logger = logger;
        _certificateOverride = certificateOverride;
    }

    public bool IsConnected => _client?.IsConnected == true;

    public async Task ConnectAsync(CancellationToken ct)
    {
        // A connect while a client is still up leaks that control socket.
        await DisposeClientAsync();

        var address = await ResolveControlAddressAsync(ct);
        // FluentFTP takes timeouts in milliseconds, so 30 seconds in the settings becomes 30000
        // for each of the four timeouts below.
        var timeoutMilliseconds = _settings.TimeoutSeconds * 1000;

        var config = new FtpConfig
        {
            EncryptionMode = _settings.Protocol == UploadProtocol.Ftps
                ? FtpEncryptionMode.Explicit
                : FtpEncryptionMode.None,
            // EncryptionMode covers the control channel; the data channel is
            // secured as well.
            DataConnectionEncryption = true,
            DataConnectionType =
                FtpConnectionPolicy.ChooseDataConnectionType(_settings.ActiveMode, address.AddressFamily),
            // Certificates are judged in OnValidateCertificate.
            ValidateAnyCertificate = false,
            ConnectTimeout = timeoutMilliseconds,
            ReadTimeout = timeoutMilliseconds,
            DataConnectionConnectTimeout = timeoutMilliseconds,
            DataConnectionReadTimeout = timeoutMilliseconds,
            Noop = false,
        };

        var credentials = new System.Net.NetworkCredential(_settings.Credentials.Login, _settings.Credentials.Password);
        // The resolved address is passed instead of the host name, so the connection goes to the
        // same address the data connection type was chosen from.
        var client = new AsyncFtpClient(address.ToString(), credentials, _settings.Port, config);
        // Hooked before Connect, because the FTPS handshake inside Connect raises this event.
        client.ValidateCertificate += OnValidateCertificate;
        // Stored before connecting, so a failed Connect still leaves a client that the next
        // connect or dispose cleans up.
        _client = client;

        _logger.LogDebug("Connecting {Protocol} to {Host}:{Port}",
            _settings.Protocol, _settings.Host, _settings.Port);
        await client.Connect(ct);
    }

    public async Task EnsureDirectoryAsync(string remoteDir, CancellationToken ct)
    {
        await Client().CreateDirectory(remoteDir, ct);
        await Client().SetWorkingDirectory(remoteDir, ct);
    }

    /// <summary>
    /// Sends one file, with a positive signal of what the connection should
    /// do next.
    /// </summary>
    /// <remarks>
    /// A negative reply comes back while the connection still answers — the
    /// server refused this file and the connection is intact. A throw is
    /// judged by <see cref="FtpConnectionPolicy.EndingOfThrow"/> and rethrown.
    ///
    /// The stream opens with FileShare.Read | Write | Delete: a watched file
    /// is commonly still open in the program that produced it when the
    /// transport reaches it.
    /// </remarks>
    public async Task<UploadResult> UploadAsync(
        string localPath, string remotePath, IProgress<long> progress, CancellationToken ct)
    {
        // The stream is disposed on every exit from this method, including the throws in the
        // switch below.
        await using var source = new FileStream(
            localPath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 81920, useAsync: true);
        // The length is read once at open time. A file still growing afterwards keeps being
        // reported and returned against this length.
        var length = source.Length;
        var client = Client();

        // Progress is wrapped so the verdict can tell whether every byte left even when the call
        // throws.
        var reporter = new InlineProgress(progress, length);
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? thrown = null;
        UploadEnding ending;
        try
        {
            var status = await client.UploadStream(
                source, remotePath, FtpRemoteExists.NoCheck, createRemoteDir: false,
                progress: reporter, token: ct);
            // UploadStream reports a refusal as FtpStatus.Failed instead of throwing, so a refusal
            // becomes Declined here.
            ending = status == FtpStatus.Failed ? UploadEnding.Declined : UploadEnding.Completed;
        }
        catch (Exception e)
        {
            // The connected state is read right after the throw, before anything else can change
            // it.
            ending = FtpConnectionPolicy.EndingOfThrow(e, client.IsConnected);
            // Captured so the original stack trace survives a rethrow after the verdict.
            thrown = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e);
        }

        var verdict = FtpConnectionPolicy.JudgeUploadEnd(
            ending, reporter.AllBytesSent, client.LastReply.Code);
        switch (verdict)
        {
            case UploadEndVerdict.Confirmed:
                return new UploadResult(UploadOutcome.Confirmed, length);

            // Every byte left and the server gave no confirmation. The client
            // is dropped for freshness, without a QUIT.
            case UploadEndVerdict.SentWithoutConfirmation:
                _logger.LogWarning(
                    "{File} was sent in full, but the server did not confirm it ({Ending})",
                    Path.GetFileName(remotePath), ending);
                // Dropped without QUIT, so the next file starts on a new connection instead of one
                // whose pending reply state is unknown.
                await DropClientAsync();
                return new UploadResult(UploadOutcome.SentWithoutConfirmation, length);

            case UploadEndVerdict.NegativeReply:
                // The connection still answers, so the client is kept for the next file.
                throw new FtpCommandException(client.LastReply);

            case UploadEndVerdict.Failed:
                throw new FtpException("Upload failed");

            default:
                // Rethrow keeps the original exception and stack. The UnreachableException covers
                // a Rethrow verdict with nothing captured.
                thrown?.Throw();
                throw new UnreachableException($"Upload ended {ending} with nothing to rethrow.");
        }
    }

    /// <summary>
    /// Forwards the transferred byte count and notes when every byte has left.
    /// </summary>
    private sealed class InlineProgress : IProgress<FtpProgress>
    {
        private readonly IProgress<long> _target;
        private readonly long _length;

        public bool AllBytesSent { get; private set; }

        public InlineProgress(IProgress<long> target, long length)
        {
            _target = target;
            _length = length;
        }

        public void Report(FtpProgress value)
        {
            // At or past the length counts as complete, so a file that grew while sending still
            // sets the flag.
            if (value.TransferredBytes >= _length)
            {
                AllBytesSent = true;
            }

            _target.Report(value.TransferredBytes);
        }
    }

    public Task DeleteAsync(string remotePath, CancellationToken ct) =>
        Client().DeleteFile(remotePath, ct);

    /// <summary>
    /// The size of a completed remote file, or <c>null</c> when there is none.
    /// </summary>
    /// <remarks>
    /// SIZE is asked for under TYPE I, so the number is the binary length.
    /// A server without SIZE yields <c>null</c>.
    /// </remarks>
    public async Task<long?> GetRemoteSizeAsync(string remotePath, CancellationToken ct)
    {
        var client = Client();
        // Without the SIZE feature this returns null instead of sending a command the server may
        // reject.
        if (!client.HasFeature(FtpCapability.SIZE))
        {
            return null;
        }

        // SIZE under ASCII mode may count converted line endings, so binary mode is set first.
        var binary = await client.Execute("TYPE I", ct);
        if (!binary.Success)
        {
            throw new FtpCommandException(binary);
        }

        var reply = await client.Execute("SIZE " + remotePath, ct);
        // Only 213 and 550 are answered here; any other reply throws.
        return FtpConnectionPolicy.SizeFromReply(reply.Code, reply.Message);
    }

    public async ValueTask DisposeAsync() => await DisposeClientAsync();

    private AsyncFtpClient Client() =>
        _client ?? throw new InvalidOperationException("The transport is not connected.");

    /// <summary>Resolves the host once, so the literal and the family agree.</summary>
    /// <remarks>
    /// A literal passes through untouched.
    /// </remarks>
    private async Task<IPAddress> ResolveControlAddressAsync(CancellationToken ct)
    {
        // A literal address skips DNS and keeps the family it was written in.
        if (IPAddress.TryParse(_settings.Host, out var literal))
        {
            return literal;
        }

        return FtpConnectionPolicy.PickControlAddress(
            await Dns.GetHostAddressesAsync(_settings.Host, ct));
    }

    /// <summary>
    /// Routes the certificate decision through the tested policy.
    /// </summary>
    private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        // A missing certificate is always refused, and no policy is asked.
        if (e.Certificate is null)
        {
            e.Accept = false;
            return;
        }

        // A certificate copied here is owned by this method and disposed in the finally block. The
        // one FluentFTP passed in is left alone.
        var certificate = e.Certificate as System.Security.Cryptography.X509Certificates.X509Certificate2
            ?? new System.Security.Cryptography.X509Certificates.X509Certificate2(e.Certificate);

        try
        {
            e.Accept = _certificateOverride is not null
                ? _certificateOverride(certificate, e.PolicyErrors)
                : FtpConnectionPolicy.AcceptServerCertificate(
                    e.PolicyErrors, certificate, _settings.Host);
        }
        finally
        {
            if (!ReferenceEquals(certificate, e.Certificate))
            {
                certificate.Dispose();
            }
        }
    }

    /// <summary>
    /// Drops the client without signing the session off first — disposing
    /// with DisconnectWithQuit off is FluentFTP's own non-QUIT exit.
    /// </summary>
    private ValueTask DropClientAsync()
    {
        var dying = _client;
        if (dying is not null)
        {
            // Set before disposing, so Disconnect skips the QUIT exchange.
            dying.Config.DisconnectWithQuit = false;
        }

        return DisposeClientAsync();
    }

    private async ValueTask DisposeClientAsync()
    {
        var dying = _client;
        // Cleared first, so a failure while disconnecting never leaves a half-closed client in the
        // field.
        _client = null;
        if (dying is null)
        {
            return;
        }

        // Unhooked first, so a certificate exchange during the QUIT below
        // cannot reach a half-disposed session.
        dying.ValidateCertificate -= OnValidateCertificate;
        try
        {
            if (dying.IsConnected)
            {
                // A failed disconnect is only logged, so dispose still runs and connect can go on.
                await dying.Disconnect();
            }
        }
        catch (Exception e)
        {
            _logger.LogDebug("FTP disconnect failed: {ExceptionType}", e.GetType().Name);
        }
        finally
        {
            // Always disposed, even when Disconnect threw.
            dying.Dispose();
        }
    }
}
