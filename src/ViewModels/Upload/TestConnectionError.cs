namespace Valdazo.ViewModels.Upload;

/// <summary>
/// Why a test connection did not run, rather than what a run reported.
/// </summary>
public enum TestConnectionError
{
    /// <summary>No error to show; <c>UploadViewModel.TestResult</c> names the upload outcome instead.</summary>
    None,

    /// <summary>The secure store refused the read for this account.</summary>
    CredentialsUnreadable,

    /// <summary><c>UploadViewModel.HasCredentials</c> was false when the test started.</summary>
    LoginRequired,
}
