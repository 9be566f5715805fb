namespace Valdazo.ViewModels;

/// <summary>
/// The colour of a piece of status text or of one chip in a status bar.
/// Shared by Queue and Upload; Done is a shell concern and is not here.
/// </summary>
public enum StatusTone
{
    /// <summary>
    /// Normal is the first member, so a default tone draws as normal text.
    /// </summary>
    Normal,
    Warn,
    Danger,
}
