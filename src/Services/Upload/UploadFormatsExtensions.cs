/*
 * Maps file names to format flags by extension, and format flags to media kinds. Callers can use
 * this to check a file against an allowed format set or a media kind.
 */
using System;
using System.IO;

namespace Valdazo.Services.Upload;

public static class UploadFormatsExtensions
{
    public static UploadFormats FormatsOf(MediaKind kind) =>
        kind switch
        {
            MediaKind.Photo => UploadFormats.Jpg | UploadFormats.Png | UploadFormats.Svg,
            MediaKind.Video => UploadFormats.Mp4 | UploadFormats.Mov,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };

    /// <summary>
    /// This returns the first kind, in enum declaration order, whose format set contains the file's
    /// format. An unknown extension gives null.
    /// </summary>
    public static MediaKind? KindOf(string fileName)
    {
        UploadFormats formats = FromFileName(fileName);

        if (formats == UploadFormats.None)
            return null;

        foreach (MediaKind kind in Enum.GetValues<MediaKind>())
        {
            if (FormatsOf(kind).HasFlag(formats))
                return kind;
        }

        return null;
    }

    extension(UploadFormats formats)
    {
        // True when the two sets share at least one format.
        public bool HasKind(MediaKind kind) =>
            (formats & FormatsOf(kind)) != 0;
    }

    /// <summary>
    /// Matching ignores case. ".jpeg" counts as Jpg, and a name with no extension gives None.
    /// </summary>
    public static UploadFormats FromFileName(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => UploadFormats.Jpg,
            ".png" => UploadFormats.Png,
            ".svg" => UploadFormats.Svg,
            ".mp4" => UploadFormats.Mp4,
            ".mov" => UploadFormats.Mov,
            _ => UploadFormats.None
        };

    public static bool Accepts(this UploadFormats formats, string fileName)
    {
        UploadFormats file = FromFileName(fileName);
        // The None check is needed because HasFlag(None) is always true.
        return file != UploadFormats.None && formats.HasFlag(file);
    }
}
