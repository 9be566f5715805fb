namespace Valdazo.ViewModels.Upload;

/// <summary>
/// Folders and downloads can hold most or all of their content that is editorial,
/// skipped by the only Stock service. <see cref="None"/> has no sentence — the
/// counters already say what there is to see.
/// </summary>
public enum EditorialSummary
{
    /// <summary>
    /// None is the default value, so a summary shows no editorial sentence until one is set.
    /// </summary>
    None,
    PhotosOnly,
    VideosOnly,
    PhotosAndVideos,
}
