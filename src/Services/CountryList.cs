using System.IO;
using Avalonia.Platform;

namespace Valdazo.Services;

/// <summary>
/// The country names the editorial country field offers: Assets/countries.txt, one name a line.
/// </summary>
public static class CountryList
{
    public static IReadOnlyList<string> Names { get; } = Load();

    private static IReadOnlyList<string> Load()
    {
        using var reader = new StreamReader(AssetLoader.Open(new Uri("avares://Valdazo/Assets/countries.txt")));
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
