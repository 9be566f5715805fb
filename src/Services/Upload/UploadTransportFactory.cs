/*
 * Picks the upload transport for a connection's protocol: FTP and FTPS share FluentFtpTransport,
 * SFTP gets SshNetSftpTransport, each with its own typed logger from the injected factory, and any
 * other protocol value throws ArgumentOutOfRangeException.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Upload;

public sealed class UploadTransportFactory : IUploadTransportFactory
{
    readonly ILoggerFactory _loggerFactory;

    public UploadTransportFactory(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public IUploadTransport Create(EffectiveConnectionSettings settings) => settings.Protocol switch
    {
        UploadProtocol.Ftps or UploadProtocol.Ftp =>
            new FluentFtpTransport(settings, _loggerFactory.CreateLogger<FluentFtpTransport>()),
        UploadProtocol.Sftp =>
            new SshNetSftpTransport(settings, _loggerFactory.CreateLogger<SshNetSftpTransport>()),
        _ => throw new ArgumentOutOfRangeException(nameof(settings), settings.Protocol,
            "Unknown upload protocol."),
    };
}
