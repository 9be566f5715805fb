/*
 * Resolves the app version once from the assembly's informational version and drops any build
 * metadata after '+'. If that value is missing, it falls back to the three-part assembly version,
 * or to 0.0.0.
 */
using System.Reflection;

namespace Valdazo.Services;

public static class AppVersion
{
    public static string Current { get; } = ResolveCurrent();
    public static string Display { get; } = "v" + Current;
    private static string ResolveCurrent()
    {
        var info = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrEmpty(info))
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        // For example, 1.4.2+abc123 becomes 1.4.2, and a value with no '+' is returned unchanged.
        var plusIndex = info.IndexOf('+');
        return plusIndex < 0 ? info : info[..plusIndex];
    }
}
