using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>The Valdazo account surface. Signed calls only — Services.Auth.IValdazoAuthApiClient owns the sign-in exchange.</summary>
public interface IAccountApiClient
{
    /// <summary>
    /// Needs a signed-in session, since the call is signed with the access token.
    /// </summary>
    Task<AccountSnapshotResponse> GetSubscriptionAsync(CancellationToken ct = default);
}
