namespace Valdazo.Services;

/// <summary>Client endpoints: the API under /api/ and the public site built from the same host.</summary>
public static class ApiConstants
{
    /// <summary>
    /// The trailing slash matters: relative request paths resolve under api/ only when the base
    /// ends in a slash. The environment variable VALDAZO_API_BASE_URL replaces it when set.
    /// </summary>
    public static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("VALDAZO_API_BASE_URL") ?? "https://api.photo-service.example/api/";
    /// <summary>
    /// Has no trailing slash, so paths added to it need a leading one. The environment variable
    /// VALDAZO_FRONTEND_BASE_URL replaces it when set.
    /// </summary>
    public static readonly string FrontendBaseUrl =
        Environment.GetEnvironmentVariable("VALDAZO_FRONTEND_BASE_URL") ?? "https://www.product-site.example";
}
