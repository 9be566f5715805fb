using System;

namespace Valdazo.Services.Upload;

/// <summary>The file formats a destination accepts.</summary>
[Flags]
public enum UploadFormats
{
    /// <summary>
    /// Zero means no format is accepted; each other value is one bit so formats can be combined.
    /// </summary>
    None = 0,
    Jpg = 1,
    Png = 2,
    Svg = 4,
    Mp4 = 8,
    Mov = 16,
}
