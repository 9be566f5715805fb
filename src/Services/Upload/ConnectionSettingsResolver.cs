using System.Security.Cryptography;
using System.Text;

namespace Valdazo.Services.Upload;

/// <summary>
/// Combines a connection with its preset into what the uploader actually uses. Pure functions, so
/// it is tested without a database.
/// </summary>
public static class ConnectionSettingsResolver
{
    /// <summary>The defaults a preset decides, or <see cref="ConnectionDefaults.CustomServer"/> when there is no catalogue entry.</summary>
    public static ConnectionDefaults DefaultsOf(StockPreset? preset) =>
        preset?.Defaults ?? ConnectionDefaults.CustomServer;

    /// <summary>A retired service no longer takes new material.</summary>
    public static bool AcceptsUploads(StockPreset? preset) => preset is not { Retired: true };

    /// <summary>
    /// The settings to use, or <see langword="null"/> when this combination cannot deliver a file.
    /// The entry is skipped rather than uploaded with a missing host or password.
    /// </summary>
    public static EffectiveConnectionSettings? Resolve(
        StockConnection connection, StockPreset? preset, StockCredentials? credentials)
    {
        // Checked before the credentials so a retired service yields nothing even when a login is
        // stored.
        if (!AcceptsUploads(preset))
        {
            return null;
        }

        if (credentials is null)
        {
            return null;
        }

        // The trimmed login is what goes into the returned credentials and the account key, so "
        // bob " and "bob" resolve alike. A blank login counts as no login.
        var login = credentials.Login?.Trim() ?? "";
        if (login.Length == 0)
        {
            return null;
        }

        var overrides = connection.Overrides;
        var custom = preset is null;
        var defaults = DefaultsOf(preset);

        // Normalised after the fallback, so a host override written as a URL still compares equal
        // to the preset's plain host. A host that normalises to empty makes the entry unusable.
        var host = NormalizeHost(overrides.Host ?? defaults.Host);
        if (host.Length == 0)
        {
            return null;
        }

        var name = Name(connection, preset);

        // Protocol is settled first because the port fallback below depends on it.
        var protocol = overrides.Protocol ?? defaults.Protocol;

        return new EffectiveConnectionSettings(
            ConnectionId: connection.Id,
            DisplayName: name,
            Initials: preset?.Initials ?? StockInitials.FromName(name),
            AccountName: connection.AccountName,
            Protocol: protocol,
            Host: host,
            Port: overrides.Port ?? DefaultPort(defaults, protocol),
            ActiveMode: overrides.ActiveMode ?? defaults.ActiveMode,
            PhotoDir: overrides.PhotoDir ?? defaults.PhotoDir,
            VideoDir: overrides.VideoDir ?? defaults.VideoDir,
            Formats: overrides.Formats ?? defaults.Formats,
            EditorialPhotos: EditorialAcceptanceRule.Of(
                stockAccepts: defaults.AcceptsEditorialPhotos,
                accepts: overrides.AcceptsEditorialPhotos ?? defaults.AcceptsEditorialPhotos),
            EditorialVideos: EditorialAcceptanceRule.Of(
                stockAccepts: defaults.AcceptsEditorialVideos,
                accepts: overrides.AcceptsEditorialVideos ?? defaults.AcceptsEditorialVideos),
            TimeoutSeconds: overrides.TimeoutSeconds ?? defaults.TimeoutSeconds,
            AccountKey: ComputeAccountKey(ServerIdentity(connection), login),
            Credentials: credentials with { Login = login },
            RequiresWriteCheck: custom ||
                                overrides.PhotoDir is not null ||
                                overrides.VideoDir is not null);
    }

    /// <summary>What identifies the server shared within a vendor, so accounts share a pooled session.</summary>
    public static string ServerIdentity(StockConnection connection) =>
        connection.PresetId is { } presetId
            ? $"preset:{presetId}"
            : NormalizeHost(connection.Overrides.Host ?? "");

    /// <summary>Lower case, without scheme or path, so ftp://X/ and X share one identifier.</summary>
    public static string NormalizeHost(string host)
    {
        var result = host.Trim();

        var scheme = result.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            result = result[(scheme + 3)..];
        }

        var slash = result.IndexOf('/');
        if (slash >= 0)
        {
            result = result[..slash];
        }

        return result.ToLowerInvariant();
    }

    /// <summary>A stable identifier for a login on a server. It is the pool key for sessions.</summary>
    public static string ComputeAccountKey(string serverIdentity, string login) =>
        Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes($"{serverIdentity}\n{login.Trim()}")));

    /// <summary>The conventional port for a protocol, used when an empty field is cleared by hand.</summary>
    public static int DefaultPort(UploadProtocol protocol) =>
        protocol == UploadProtocol.Sftp ? 22 : 21;

    /// <summary>
    /// The port a field falls back to. Once the user picks another protocol the fallback is that
    /// protocol's own port, not the preset's.
    /// </summary>
    public static int DefaultPort(ConnectionDefaults defaults, UploadProtocol protocol) =>
        protocol == defaults.Protocol ? defaults.Port : DefaultPort(protocol);

    /// <summary>What the Destinations screen calls this connection: the preset's name, else its own, else the host.</summary>
    public static string? Name(StockConnection connection, StockPreset? preset)
    {
        // A preset's name wins even over a name the user typed on the connection.
        if (preset is not null)
        {
            return preset.Name;
        }

        if (!string.IsNullOrWhiteSpace(connection?.Name))
        {
            return connection.Name;
        }

        // Returns null rather than an empty string when there is neither a name nor a host.
        var host = NormalizeHost(connection?.Overrides.Host ?? "");
        return host.Length > 0 ? host : null;
    }
}

/// <summary>Which of the four states a connection card shows.</summary>
public static class ConnectionStatusRules
{
    /// <summary>
    /// <paramref name="preset"/> is <see langword="null"/> and the connection is custom. For a
    /// preset connection, pass the catalogue entry for <see cref="StockConnection.PresetId"/>.
    /// </summary>
    public static ConnectionStatus For(StockConnection connection, StockPreset? preset)
    {
        // Retired is checked first, so a retired preset shows Retired even with a login and a
        // passing test.
        if (preset is { Retired: true })
        {
            return ConnectionStatus.Retired;
        }

        if (connection is null || !connection.HasCredentials)
        {
            return ConnectionStatus.AddLogin;
        }

        var last = connection.LastTest;
        if (last is null)
        {
            return ConnectionStatus.NotTested;
        }

        // A warning still counts as connected. Any failure at the login step reads as a login
        // problem; failures at every other step share one state.
        return last.Outcome is ConnectionTestOutcome.Ok or ConnectionTestOutcome.Warning
            ? ConnectionStatus.Connected
            : last.Step == ConnectionTestStep.Login
                ? ConnectionStatus.LoginFailed
                : ConnectionStatus.Failed;
    }
}
