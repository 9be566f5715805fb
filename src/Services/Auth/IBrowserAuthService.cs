namespace Valdazo.Services.Auth;

/// <summary>Seam for the browser sign-in so tokens can be faked in unit tests.</summary>
public interface IBrowserAuthService
{
    /// <summary>
    /// Runs the browser sign-in and can be faked in tests.
    /// </summary>
    Task<LoginResponse> SignInAsync(CancellationToken ct);
}
