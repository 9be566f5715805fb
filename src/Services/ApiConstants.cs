namespace Valdazo.Services;

/// <summary>Client endpoints: the API under /api/ and the public site built from the same host.</summary>
public static class ApiConstants
{
    /// <summary>
    /// The trailing slash matters: relative request paths resolve under api/ only when the base
    /// ends in a slash.
    /// </summary>
    public const string BaseUrl = "https://api.contributor-tools.example/api/";
    /// <summary>
    /// Has no trailing slash, so paths added to it need a leading one.
    /// </summary>
    public const string FrontendBaseUrl = "https://contributor-tools.example";
}
