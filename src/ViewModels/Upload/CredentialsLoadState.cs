namespace Valdazo.ViewModels.Upload;

/// <summary>
/// Where the upload-page credentials read stands. Independent of
/// <see cref="RemoteAccount.Loaded"/>: an unreadable session can still leave the
/// account holding last refresh's snapshot.
/// </summary>
public enum CredentialsLoadState
{
    /// <summary>
    /// Loading is the default, so a fresh page starts out reading credentials.
    /// </summary>
    Loading,
    Read,
    Unreadable,
}
