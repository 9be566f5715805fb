namespace Valdazo.ViewModels.Upload;

/// <summary>
/// Completion of an upload run, used both for the Done chip and for the date below
/// the video preview. Deliberately not <see cref="Valdazo.ViewModels.StatusTone"/>:
/// a run that finished clean but with some things still to do is not an error.
/// </summary>
public enum DoneTone
{
    /// <summary>
    /// Neutral is the default, meaning the run has not finished yet.
    /// </summary>
    Neutral,
    Complete,
    HasErrors,
}
