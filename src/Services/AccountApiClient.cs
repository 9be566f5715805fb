/*
 * Fetches the current subscription as JSON from the relative path subscriptions/current on the
 * injected HttpClient, and throws InvalidOperationException instead of returning null when the
 * body deserializes to null.
 */
using Valdazo.Models;
using System.Net.Http.Json;

namespace Valdazo.Services;

public sealed class AccountApiClient(HttpClient httpClient) : IAccountApiClient
{
    public async Task<AccountSnapshotResponse> GetSubscriptionAsync(CancellationToken ct = default) =>
        await httpClient.GetFromJsonAsync<AccountSnapshotResponse>("subscriptions/current", ct)
        ?? throw new InvalidOperationException("Server returned an empty subscription response.");
}
