using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Queue;

/// <summary>
/// Everything the Queue page's Upload button can refuse to do. Keyed by destination in
/// <see cref="QueueViewModel"/> so the shown list is always computed from the same enable
/// state the button uses — the fields the listed controls edit are the only fields the
/// button needs, so the error row and the button can never disagree.
/// </summary>
public enum JobConfigError
{
    /// <summary>
    /// Each member names one check the Upload button makes, so adding a check needs a member here
    /// to keep the error row and the button in step.
    /// </summary>
    CountryRequired,
    CityRequired,
    DateRequired,
    KeywordsInvalid,
}
