namespace Valdazo.Services.Upload;

/// <summary>
/// The panel's values, plus whether the port and timeout inputs held text that could not
/// be read as a number.
/// </summary>
public sealed record OverridesInput(StockConnectionOverrides Values, bool PortUnreadable, bool TimeoutUnreadable);

public static class OverridesValidator
{
    public const int MinPort = 1;

    public const int MaxPort = 65535;

    public const int MinTimeoutSeconds = 5;

    public const int MaxTimeoutSeconds = 600;

    /// <summary>
    /// The convenience form, for callers that have no unreadable inputs.
    /// </summary>
    public static OverridesField? FindInvalid(StockConnectionOverrides overrides)
    {
        return FindInvalidInput(new OverridesInput(overrides, PortUnreadable: false, TimeoutUnreadable: false));
    }

    /// <summary>
    /// The checks run in panel order, so the first problem in the panel wins.
    /// </summary>
    public static OverridesField? FindInvalidInput(OverridesInput input)
    {
        (StockConnectionOverrides overrides, bool portUnreadable, bool timeoutUnreadable) = input;

        // A null port or timeout passes, because relational patterns never match null, and null
        // means following the preset. Only a set value outside its range fails.
        if (portUnreadable || overrides.Port is < MinPort or > MaxPort)
        {
            return OverridesField.Port;
        }

        if (timeoutUnreadable || overrides.TimeoutSeconds is < MinTimeoutSeconds or > MaxTimeoutSeconds)
        {
            return OverridesField.Timeout;
        }

        // Only an explicit empty set fails. Null Formats follows the preset and passes.
        if (overrides.Formats == UploadFormats.None)
        {
            return OverridesField.Formats;
        }

        return null;
    }
}
