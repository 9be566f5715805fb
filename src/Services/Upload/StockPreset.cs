/*
 * Keeps stock-site presets in the order given and finds them by id through a dictionary of
 * positions into that list. Find gives null for an unknown id, while PresetOf and Position throw
 * for one, so callers pick by whether a missing preset is expected. Shipped is the built-in
 * catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdazo.Services.Upload;

/// <summary>A stock site that can be added with one click — its <see cref="Defaults"/>
/// filled in, the login asked for next.</summary>
/// <remarks><paramref name="Retired"/> marks a service that closed.</remarks>
public sealed record StockPreset(
    string Id,
    string Name,
    string Initials,
    ConnectionDefaults Defaults,
    bool Retired);

/// <summary>The stock presets shipped with the program, looked up by id.</summary>
public sealed class StockPresetCatalog
{
    /// <summary>
    /// The shared format set used by most shipped presets; several add Png to it.
    /// </summary>
    private const UploadFormats Common = UploadFormats.Jpg | UploadFormats.Mp4 | UploadFormats.Mov;
    /// <summary>
    /// Maps each preset id to its index in All. The comparison is ordinal, so ids are
    /// case-sensitive.
    /// </summary>
    private readonly Dictionary<string, int> _positions;

    public StockPresetCatalog(IReadOnlyList<StockPreset> presets)
    {
        // ToDictionary throws on a repeated id, so a list with two presets of the same id cannot
        // become a catalog.
        _positions = presets.Select((preset, index) => (preset.Id, index))
            .ToDictionary(p => p.Id, p => p.index, StringComparer.Ordinal);
        // Copied from the same list the positions were numbered from, so each stored index points
        // at its preset.
        All = presets.ToArray();
    }

    public IReadOnlyList<StockPreset> All { get; }
    /// <summary>
    /// For example, Find("Alamy") gives null because the shipped id is "alamy".
    /// </summary>
    public StockPreset? Find(string id) => _positions.TryGetValue(id, out var i) ? All[i] : null;
    /// <summary>
    /// Matches by id, not by reference, and throws KeyNotFoundException when the id is not in this
    /// catalog.
    /// </summary>
    public int Position(StockPreset preset) => _positions[preset.Id];

    /// <summary>The preset a saved connection was added from, null when the connection
    /// was configured by hand.</summary>
    public StockPreset? PresetOf(StockConnection connection)
        => connection.PresetId is { } id
            ? Find(id) ?? throw new KeyNotFoundException($"Stock preset '{id}' is not in the catalog.")
            : null;

    /// <summary>
    /// Positions follow this listing, so "alamy" is at 6. None of the ten shipped presets is marked
    /// retired.
    /// </summary>
    public static StockPresetCatalog Shipped { get; } = new(new StockPreset[]
    {
        new("shutterstock", "Shutterstock", "SS", new(UploadProtocol.Ftps, "ftps.shutterstock.com", 21, false,
            "/", "/", Common, true, true, 60), false),
        new("adobestock", "Adobe Stock", "AS", new(UploadProtocol.Sftp, "sftp.contributor.adobestock.com", 22, false,
            "/", "/", UploadFormats.Jpg | UploadFormats.Png | UploadFormats.Svg | UploadFormats.Mp4 | UploadFormats.Mov, true, false, 60), false),
        new("depositphotos", "Depositphotos", "DP", new(UploadProtocol.Ftp, "ftp.depositphotos.com", 21, false,
            "/", "/", Common | UploadFormats.Png, true, true, 60), false),
        new("pond5", "Pond5", "P5", new(UploadProtocol.Ftp, "ftp.pond5.com", 21, true,
            "/", "/", Common | UploadFormats.Png, true, true, 60), false),
        new("dreamstime", "Dreamstime", "DT", new(UploadProtocol.Ftp, "upload.dreamstime.com", 21, false,
            "/", "/video", Common, true, true, 60), false),
        new("vecteezy", "Vecteezy", "VZ", new(UploadProtocol.Sftp, "content-ftp.eezy.com", 22, false,
            "/", "/", Common | UploadFormats.Png, true, true, 60), false),
        new("alamy", "Alamy", "AL", new(UploadProtocol.Ftp, "upload.alamy.com", 21, false,
            "/Stock", "/Stock", UploadFormats.Jpg, true, false, 60), false),
        new("magnific", "Magnific", "MG", new(UploadProtocol.Sftp, "uploads.magnific.com", 60022, false,
            "/", "/", Common, false, false, 60), false),
        new("123rf", "123RF", "RF", new(UploadProtocol.Ftp, "ftp.123rf.com", 21, false,
            "/", "/", UploadFormats.Jpg, true, true, 60), false),
        new("123rf-video", "123RF Video", "RV", new(UploadProtocol.Sftp, "footage.ftp.123rf.com", 2022, false,
            "/", "/", UploadFormats.Mp4 | UploadFormats.Mov, true, true, 60), false),
    });
}
