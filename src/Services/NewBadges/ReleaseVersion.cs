/*
 * Compares version strings of the form major.minor.patch with an optional -prerelease and +build
 * suffix. IsBelow reports whether the running version is strictly lower than the hideFrom version
 * and returns false when either string fails to parse. Build metadata is dropped before parsing,
 * and a prerelease ranks below the same release without one.
 */
using System.Globalization;

namespace Valdazo.Services.NewBadges;

public static class ReleaseVersion
{
    public static bool IsBelow(string running, string hideFrom)
    {
        if (!TryParse(running, out var left) || !TryParse(hideFrom, out var right))
            return false;

        return Compare(left, right) < 0;
    }

    private static int Compare(Parsed left, Parsed right)
    {
        var core = (left.Major, left.Minor, left.Patch).CompareTo(
            (right.Major, right.Minor, right.Patch));

        if (core != 0)
            return core;

        // Prerelease labels compare ordinally as whole strings, so "1.2.0-beta.10" sorts below
        // "1.2.0-beta.9", and "1.2.0-rc" sorts below "1.2.0".
        return (left.Prerelease, right.Prerelease) switch
        {
            (null, null) => 0,
            (null, not null) => 1,
            (not null, null) => -1,
            var (a, b) => string.CompareOrdinal(a, b!),
        };
    }

    private static bool TryParse(string text, out Parsed version)
    {
        version = default;

        var plus = text.IndexOf('+');
        var withoutBuild = plus >= 0 ? text[..plus] : text;

        // Only the first dash splits, so "1.0.0-rc-1" has the prerelease "rc-1", while "1.0.0-"
        // fails to parse.
        var dash = withoutBuild.IndexOf('-');
        var core = dash >= 0 ? withoutBuild[..dash] : withoutBuild;
        var prerelease = dash >= 0 ? withoutBuild[(dash + 1)..] : null;

        if (prerelease == "")
            return false;

        var parts = core.Split('.');

        if (parts.Length != 3
            || !TryParsePart(parts[0], out var major)
            || !TryParsePart(parts[1], out var minor)
            || !TryParsePart(parts[2], out var patch))
        {
            return false;
        }

        version = new Parsed(major, minor, patch, prerelease);
        return true;
    }

    private static bool TryParsePart(string text, out int value)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    private readonly record struct Parsed(
        int Major, int Minor, int Patch, string? Prerelease);
}
