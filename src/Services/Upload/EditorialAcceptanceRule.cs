namespace Valdazo.Services.Upload;

/// <summary>
/// The single reading of editorial acceptance, so the screen, the status card and the upload agree.
/// </summary>
public static class EditorialAcceptanceRule
{
    /// <summary>Which of the four a switch shows, given what the service takes by default.</summary>
    public static EditorialAcceptance Of(bool stockAccepts, bool accepts) =>
        (stockAccepts, accepts) switch
        {
            (true, true) => EditorialAcceptance.Accepted,
            (true, false) => EditorialAcceptance.TurnedOffByUser,
            (false, true) => EditorialAcceptance.AcceptedAgainstStock,
            (false, false) => EditorialAcceptance.NotAcceptedByStock,
        };

    /// <summary>Whether an item of this kind is offered to the service at all.</summary>
    public static bool LetsThrough(this EditorialAcceptance acceptance) =>
        acceptance is EditorialAcceptance.Accepted or EditorialAcceptance.AcceptedAgainstStock;
}
