namespace Valdazo.ViewModels.Upload;

/// <summary>
/// The tri-state checkbox shared by Show, All destinations, Media types and
/// Stock services. "Mixed" only means something for an aggregate that has more
/// than one value underneath it; single checkboxes never show it.
/// </summary>
public enum ChipState
{
    /// <summary>Not offered here at all, e.g. a destination that has no HTML file.</summary>
    Disabled,
    /// <summary>
    /// Disabled is the first member and so the default; an unset chip shows as not offered rather
    /// than Off.
    /// </summary>
    On,
    Off,
    Mixed,
}
