using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;
using FluentFTP.Exceptions;

namespace Valdazo.Services.Upload;

/// <summary>How one upload ended, reduced to what its reply and its exception say.</summary>
internal enum UploadEnding
{
    /// <summary>The stream finished without a failure status.</summary>
    Completed,

    /// <summary>The stream finished on a failure status for this file.</summary>
    Declined,

    /// <summary>The stream threw while the connection still answers — this file only.</summary>
    Threw,

    /// <summary>The connection itself is gone.</summary>
    Faulted,
}

/// <summary>What an ending expects of the connection.</summary>
internal enum UploadEndVerdict
{
    /// <summary>Return an uploaded result to the driver.</summary>
    Confirmed,

    /// <summary>
    /// Every byte left but the server gave no confirmation, so the outcome is
    /// unknowable. The caller drops the client for freshness.
    /// </summary>
    SentWithoutConfirmation,

    /// <summary>A negative reply; the connection still answers.</summary>
    NegativeReply,

    /// <summary>The captured exception is rethrown.</summary>
    Rethrow,

    /// <summary>Neither a confirmation nor a refusal.</summary>
    Failed,
}

/// <summary>
/// The FTP and FTPS edge's decisions, kept free of the sockets so they can be
/// tested on their own.
/// </summary>
/// <remarks>
/// None of it opens a socket.
/// </remarks>
internal static class FtpConnectionPolicy
{
    /// <summary>The address the control channel connects to.</summary>
    /// <remarks>
    /// An IPv4 address is preferred; the data connection is typed from
    /// exactly this address, so the control endpoint and the data connection
    /// stay on the same family.
    /// </remarks>
    public static IPAddress PickControlAddress(IReadOnlyList<IPAddress> addresses)
    {
        if (addresses.Count == 0)
        {
            // An empty DNS answer raises the same error as an unknown host.
            throw new SocketException((int)SocketError.HostNotFound);
        }

        // With no IPv4 address, the first one returned is used, for example a lone IPv6 address.
        return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses[0];
    }

    /// <summary>Passive mode (the default) uses PASV, or EPSV over IPv6; active mode uses EPRT or PORT.</summary>
    public static FtpDataConnectionType ChooseDataConnectionType(bool activeMode, AddressFamily family)
    {
        if (activeMode)
        {
            return FtpDataConnectionType.AutoActive;
        }

        return family == AddressFamily.InterNetworkV6
            ? FtpDataConnectionType.EPSV
            : FtpDataConnectionType.PASV;
    }

    /// <summary>
    /// The one decision for a server certificate.
    /// </summary>
    /// <remarks>
    /// A certificate without errors is accepted. A name mismatch alone is
    /// accepted only when the certificate matches the host the user entered,
    /// since the session itself connects to a resolved address.
    /// </remarks>
    public static bool AcceptServerCertificate(
        SslPolicyErrors errors, X509Certificate2 certificate, string expectedHost)
    {
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        // Any error besides a name mismatch, or a mismatch mixed with another error, is refused.
        return errors == SslPolicyErrors.RemoteCertificateNameMismatch &&
               certificate.MatchesHostname(expectedHost, allowWildcards: true, allowCommonName: true);
    }

    /// <summary>
    /// Turns what an upload's ending plus its reply say into one signal.
    /// </summary>
    internal static UploadEndVerdict JudgeUploadEnd(
        UploadEnding ending, bool allBytesSent, string lastReplyCode)
    {
        if (ending == UploadEnding.Completed)
        {
            return UploadEndVerdict.Confirmed;
        }

        if (ending == UploadEnding.Faulted)
        {
            return UploadEndVerdict.Rethrow;
        }

        // An empty reply code is treated as a preliminary 1xx reply, which counts neither as a
        // confirmation nor as a refusal.
        var first = string.IsNullOrEmpty(lastReplyCode) ? '1' : lastReplyCode[0];
        var refused = first == '4' || first == '5';

        // When every byte left, a 2xx reply confirms the file even after a throw or a Failed
        // status. Example: a timeout that follows a 226 reply still yields Confirmed.
        if (allBytesSent)
        {
            if (first == '2')
            {
                return UploadEndVerdict.Confirmed;
            }

            if (!refused)
            {
                return UploadEndVerdict.SentWithoutConfirmation;
            }
        }

        // Partial sends that threw keep their exception; only a Declined ending is turned into a
        // negative reply or a failure.
        if (ending == UploadEnding.Threw)
        {
            return UploadEndVerdict.Rethrow;
        }

        return refused ? UploadEndVerdict.NegativeReply : UploadEndVerdict.Failed;
    }

    /// <summary>
    /// Turns a SIZE reply into the file's remote size, or <c>null</c> when there is none.
    /// </summary>
    /// <remarks>
    /// 213 is RFC 3659's file-status reply, and its message is the size. 550 is
    /// the reply for a file that does not exist or is not a regular file.
    /// Every other reply raises. The culture is pinned so the host's culture
    /// cannot change what the wire means.
    /// </remarks>
    internal static long? SizeFromReply(string code, string message)
    {
        if (code == "213")
        {
            // NumberStyles.None rejects signs, separators and spaces, so "1,024" or "-5" yields
            // null instead of a size.
            return long.TryParse(message.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var size)
                ? size
                : null;
        }

        if (code == "550")
        {
            return null;
        }

        throw new FtpCommandException(code, message);
    }

    /// <summary>
    /// Says how the upload broke, from the exception a throw carried.
    /// </summary>
    /// <remarks>
    /// A wait or data-path fault leaves the connection answering; control-channel
    /// disposal does not.
    /// </remarks>
    internal static UploadEnding EndingOfThrow(Exception thrown, bool controlConnected)
    {
        // FluentFTP wraps this exchange's exceptions in FtpException.
        var inner = thrown.GetType() == typeof(FtpException) && thrown.InnerException is { } cause
            ? cause
            : thrown;

        // These exceptions keep the file-only Threw ending. Anything else counts as the connection
        // being lost.
        if (inner is OperationCanceledException or TimeoutException or
            IOException or SocketException ||
            inner.GetType() == typeof(InvalidOperationException) && controlConnected)
        {
            return UploadEnding.Threw;
        }

        return UploadEnding.Faulted;
    }
}
