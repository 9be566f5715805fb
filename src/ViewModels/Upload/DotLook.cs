namespace Valdazo.ViewModels.Upload;

/// <summary>
/// How one dot in the File history dialog is drawn. Colour is what carries the
/// meaning; the orbiting-comet shape of an in-flight upload is separate.
/// </summary>
public enum DotLook
{
    /// <summary>
    /// NotForStock is the first member and so the default look of a dot.
    /// </summary>
    NotForStock,

    Uploaded,

    Uploading,

    /// <summary>Switched on and waiting to be issued. Hollow.</summary>
    NotYet,
    Failed,

    /// <summary>Editorial content the Stock service does not accept.</summary>
    Skipped,
}
