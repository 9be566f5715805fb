/*
 * Turns an upload exception into an UploadError holding a kind, an optional FTP reply code and a
 * short message. Classify first unwraps single-item aggregates and bare FtpException wrappers.
 * Match then chooses the kind from the exception's type and, for FTP command failures, from the
 * reply code. BuildMessage takes the first non-empty line of the message, scrubs the caller's
 * secrets from it and caps it at 200 characters.
 */
using FluentFTP.Exceptions;
using Renci.SshNet.Common;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Valdazo.Services.Upload;

public static class UploadErrorClassifier
{
    private const int MaxMessageLength = 200;

    /// <summary>
    /// Secrets can be omitted. Kind, code and message all come from the unwrapped exception, not
    /// from the outer wrapper.
    /// </summary>
    public static UploadError Classify(
        Exception exception,
        params string[] secrets)
    {
        Exception inner = Unwrap(exception);

        (UploadErrorKind kind, string? code) = Match(inner);

        return new UploadError(
            kind,
            code,
            BuildMessage(inner, secrets));
    }

    private static Exception Unwrap(Exception exception)
    {
        while (true)
        {
            // An aggregate with exactly one inner exception is replaced by that inner one.
            // Aggregates with several inner exceptions stay whole, so Match can judge all of them.
            if (exception is AggregateException aggregate &&
                aggregate.InnerExceptions is { Count: 1 })
            {
                exception = aggregate.InnerExceptions[0];
                continue;
            }

            // FTP实际抛出FtpException包着FtpCommandException
            if (exception.GetType() == typeof(FtpException) &&
                exception.InnerException is { } inner)
            {
                // The type check is exact, so subclasses of FtpException are not unwrapped and
                // keep their reply codes.
                exception = inner;
                continue;
            }

            break;
        }

        return exception;
    }

    /// <summary>
    ///   分类规则——用异常类型,不用Message
    /// </summary>
    private static (UploadErrorKind kind, string? code) Match(
        Exception e)
    {
        // The first matching case wins, so the broad FtpException and IOException case has to stay
        // below the specific ones.
        switch (e)
        {
            case FtpAuthenticationException:
                return (UploadErrorKind.Authentication, "530");

            case FtpCommandException command:
                string? code = command.CompletionCode;

                // FTP 530鉴权失败
                if (code == "530")
                    return (UploadErrorKind.Authentication, "530");

                if (code is null)
                    return (UploadErrorKind.Transient, null);

                // For example, "421" gives Transient with "421", while "550" falls through to
                // PermanentFile with "550". Codes starting with any other digit become Transient
                // and lose their code.
                if (code.StartsWith('4'))
                    return (UploadErrorKind.Transient, code);

                if (code.StartsWith('5'))
                    return (UploadErrorKind.PermanentFile, code);

                return (UploadErrorKind.Transient, null);

            case SshAuthenticationException:
                return (UploadErrorKind.Authentication, null);

            case SftpPathNotFoundException or SftpPermissionDeniedException:
                return (UploadErrorKind.PermanentFile, null);

            // These socket errors mean the host could not be reached at all. Any other socket
            // error falls to the next case as Transient.
            case SocketException socket
                when socket.SocketErrorCode is
                    SocketError.HostNotFound or
                    SocketError.NoData or
                    SocketError.HostUnreachable or
                    SocketError.NetworkUnreachable or
                    SocketError.ConnectionRefused:
                return (UploadErrorKind.Unreachable, null);

            case SocketException:
                return (UploadErrorKind.Transient, null);

            // A TLS authentication failure counts as Unreachable, not as a login failure.
            case AuthenticationException:
                return (UploadErrorKind.Unreachable, null);

            case FileNotFoundException
                or DirectoryNotFoundException
                or UnauthorizedAccessException:
                return (UploadErrorKind.PermanentFile, null);

            case FtpException
                or SshException
                or System.IO.IOException
                or TimeoutException
                or OperationCanceledException:
                return (UploadErrorKind.Transient, null);

            // AggregateException:兜底含Unexpected保持Unexpected
            case AggregateException aggregate
                when aggregate.InnerExceptions.All(
                    i => Match(Unwrap(i)).kind != UploadErrorKind.Unexpected):
                return (UploadErrorKind.Transient, null);

            // This is reached by unlisted types and by aggregates holding any Unexpected inner
            // exception. An aggregate with no inner exceptions passes the All check and is
            // Transient.
            default:
                return (UploadErrorKind.Unexpected, null);
        }
    }

    private static string BuildMessage(
        Exception e,
        string[] secrets)
    {
        // If the message is empty or only whitespace, the exception's type name is used instead.
        string message = RawMessage(e)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault()
            ?? e.GetType().Name;

        message = SecretScrubber.Scrub(message, secrets);

        // Scrubbing runs on the whole first line, before the 200-character cut.
        return message.Length > MaxMessageLength
            ? message[..MaxMessageLength]
            : message;
    }

    private static string RawMessage(Exception e)
    {
        if (e is FtpCommandException command)
        {
            // FluentFTP复合格式,剥掉前缀,取服务器原话
            const string prefix = "Code: {0} Message: ";

            // For example, with code "550", "Code: 550 Message: File not found" becomes "File not
            // found". A message without the exact prefix is returned unchanged.
            string expandedPrefix = prefix
                .Replace("{0}", command.CompletionCode);

            if (e.Message.StartsWith(expandedPrefix, StringComparison.Ordinal))
                return e.Message[expandedPrefix.Length..];
        }

        return e.Message;
    }
}
