namespace Valdazo.Services.Upload;

/// <summary>
/// The state a connection shows.
/// </summary>
public enum ConnectionStatus
{
    /// <summary>
    /// AddLogin means the connection has no login yet, so it cannot be tested.
    /// </summary>
    AddLogin,
    NotTested,
    Connected,

    /// <summary>
    /// The server was reached but sign-in failed: the credentials are the problem.
    /// </summary>
    LoginFailed,
    /// <summary>
    /// Unlike LoginFailed, the server itself may not have been reached.
    /// </summary>
    Failed,

    /// <summary>
    /// No longer in use, but kept for its history.
    /// </summary>
    Retired,
}
