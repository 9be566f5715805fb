namespace Valdazo.Services.Upload;

/// <summary>
/// One configured destination, with its preset defaults and per-connection overrides already
/// applied and its password attached. A plain value; changing it never touches storage.
/// </summary>
/// <param name="ConnectionId">The stored connection this came from.</param>
/// <param name="DisplayName">What "Upload to:" and the Destinations screen call it.</param>
/// <param name="Initials">Two letters for the coloured chip; never a vendor logo.</param>
/// <param name="AccountName">The user's own label, if any.</param>
/// <param name="Protocol">How the file is carried.</param>
/// <param name="Host">Normalised: no scheme, no trailing path, lower case.</param>
/// <param name="Port">The connection's port.</param>
/// <param name="ActiveMode">The data channel direction. Passive is the default because it works through NAT.</param>
/// <param name="PhotoDir">Where photos are written. Empty means the login directory.</param>
/// <param name="VideoDir">Where videos are written. Empty means the login directory.</param>
/// <param name="Formats">Which kinds of file this connection accepts.</param>
/// <param name="EditorialPhotos">How editorial photos are accepted.</param>
/// <param name="EditorialVideos">How editorial videos are accepted.</param>
/// <param name="TimeoutSeconds">The connect and data timeout.</param>
/// <param name="AccountKey">
/// SHA-256 of <see cref="ConnectionSettingsResolver.ServerIdentity"/> and the login, so the two
/// fields stay separated. Connections that differ only by login key apart; the protocol is not in
/// the key, since switching it must not force the local archive to be walked again.
/// </param>
/// <param name="Credentials">The login and password.</param>
/// <param name="RequiresWriteCheck">
/// Whether the configured directories must be checked writable. False for a catalogue preset
/// with no directory override, because the root is what those services name in their instructions.
/// </param>
public sealed record EffectiveConnectionSettings(
    System.Guid ConnectionId,
    string? DisplayName,
    string Initials,
    string? AccountName,
    UploadProtocol Protocol,
    string Host,
    int Port,
    bool ActiveMode,
    string PhotoDir,
    string VideoDir,
    UploadFormats Formats,
    EditorialAcceptance EditorialPhotos,
    EditorialAcceptance EditorialVideos,
    int TimeoutSeconds,
    string AccountKey,
    StockCredentials Credentials,
    bool RequiresWriteCheck)
{
    /// <summary>
    /// Whether two destinations open the same session, so one can reuse the other's connection.
    /// Leaves out what does not touch the wire: who they are and their formats.
    /// </summary>
    public bool ConnectsLike(EffectiveConnectionSettings other) =>
        Protocol == other.Protocol &&
        string.Equals(Host, other.Host, StringComparison.Ordinal) &&
        Port == other.Port &&
        ActiveMode == other.ActiveMode &&
        TimeoutSeconds == other.TimeoutSeconds &&
        string.Equals(PhotoDir, other.PhotoDir, StringComparison.Ordinal) &&
        string.Equals(VideoDir, other.VideoDir, StringComparison.Ordinal) &&
        Credentials == other.Credentials;

    /// <summary>The directory a file goes into: the video one for videos, else the photo one.</summary>
    public string RemoteDirFor(string fileName) =>
        MediaProcessor.IsVideo(fileName) ? VideoDir : PhotoDir;

    /// <summary>Where a file is stored. An empty directory means straight into the login directory.</summary>
    public string RemotePathFor(string fileName) => JoinRemotePath(RemoteDirFor(fileName), fileName);

    /// <summary>Joins a directory and a name with <c>/</c>, which both FTP and SFTP take regardless of OS.</summary>
    public static string JoinRemotePath(string dir, string fileName) =>
        dir.Length == 0 ? fileName : $"{dir.TrimEnd('/')}/{fileName}";
}
