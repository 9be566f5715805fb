namespace Valdazo.Services.Upload;

/// <summary>Whether the server confirmed a transfer or it was only sent.</summary>
public enum UploadOutcome
{
    /// <summary>
    /// Confirmed is the first member, so it is the default value.
    /// </summary>
    Confirmed,
    SentWithoutConfirmation,
}
