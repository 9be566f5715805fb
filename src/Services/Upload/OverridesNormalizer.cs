namespace Valdazo.Services.Upload;

/// <summary>
/// What is saved is not what is edited. Leaving a field the same as the preset's default is
/// a decision to <b>follow the preset</b>, not to copy it: a value that merely restates
/// the default would keep overriding after the preset changes. So it is recorded as null.
///
/// The one narrowing is the protocol, because it also moves the port: the port is compared
/// with the default of the protocol that will actually be used.
/// </summary>
public static class OverridesNormalizer
{
    public static StockConnectionOverrides Normalize(StockPreset preset, StockConnectionOverrides overrides)
    {
        string? host = BlankToNull(overrides.Host);
        // A host that normalizes to empty counts as blank, so no override is recorded.
        string? normalizedHost = host is null ? null : ConnectionSettingsResolver.NormalizeHost(host);
        if (normalizedHost is { Length: 0 })
        {
            normalizedHost = null;
        }

        // Blank and whitespace-only folders become null before trimming, so "  " is never saved as
        // an empty string.
        string? photoDir = BlankToNull(overrides.PhotoDir)?.Trim();
        string? videoDir = BlankToNull(overrides.VideoDir)?.Trim();

        ConnectionDefaults defaults = ConnectionSettingsResolver.DefaultsOf(preset);

        // An explicit protocol equal to the preset's is dropped. The port below is then judged
        // against the preset protocol's default. Only a protocol that really differs brings its
        // own default port.
        UploadProtocol? protocol = overrides.Protocol == defaults.Protocol ? null : overrides.Protocol;
        // Example: with protocol null, a preset default port that equals the entered port makes
        // the port null too. Both fields then follow the preset.
        int effectivePort = ConnectionSettingsResolver.DefaultPort(defaults, protocol ?? defaults.Protocol);

        return new StockConnectionOverrides(
            Protocol: protocol,
            Host: normalizedHost == defaults.Host ? null : normalizedHost,
            // The port is recorded only as something that differs from what the protocol
            // brings with it: a stored port that merely restates the default would keep
            // overriding after a built-in port correction or a protocol change.
            Port: overrides.Port == effectivePort ? null : overrides.Port,
            ActiveMode: overrides.ActiveMode == defaults.ActiveMode ? null : overrides.ActiveMode,
            PhotoDir: photoDir == defaults.PhotoDir ? null : photoDir,
            VideoDir: videoDir == defaults.VideoDir ? null : videoDir,
            Formats: overrides.Formats == defaults.Formats ? null : overrides.Formats,
            AcceptsEditorialPhotos: overrides.AcceptsEditorialPhotos == defaults.AcceptsEditorialPhotos ? null : overrides.AcceptsEditorialPhotos,
            AcceptsEditorialVideos: overrides.AcceptsEditorialVideos == defaults.AcceptsEditorialVideos ? null : overrides.AcceptsEditorialVideos,
            TimeoutSeconds: overrides.TimeoutSeconds == defaults.TimeoutSeconds ? null : overrides.TimeoutSeconds);
    }

    /// <summary>
    /// Non-blank values come back untrimmed. Callers trim or normalize them themselves.
    /// </summary>
    private static string? BlankToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
