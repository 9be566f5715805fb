/*
 * Persists the sign-in AuthState as JSON through an MSAL cache helper. The helper stores a file
 * named auth.bin under the user's application data folder and uses the Linux keyring or macOS
 * keychain as configured. It is created lazily once and shared by all calls. LoadAsync treats an
 * empty or unreadable cache as signed out and wipes it, SaveAsync overwrites the cache, and
 * ClearAsync does nothing if the helper was never requested.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Valdazo.Services.Auth;

public sealed class MsalTokenStore(ILogger<MsalTokenStore> logger) : ITokenStore
{
    private const string CacheFileName = "auth.bin";

    /// <summary>
    /// ExecutionAndPublication makes concurrent first callers share one creation task; if that task
    /// faults, the faulted task stays cached.
    /// </summary>
    private readonly Lazy<Task<MsalCacheHelper>> _helper = new(
        CreateHelperAsync, LazyThreadSafetyMode.ExecutionAndPublication);

    private static async Task<MsalCacheHelper> CreateHelperAsync()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dir = Path.Combine(appData, "Valdazo");
        Directory.CreateDirectory(dir);

        var properties = new StorageCreationPropertiesBuilder(CacheFileName, dir)
            .WithLinuxKeyring(
                schemaName: "com.valdazo.secrets",
                collection: "default",
                secretLabel: "Valdazo auth",
                new KeyValuePair<string, string>("Version", "1"),
                new KeyValuePair<string, string>("Product", "Valdazo"))
            .WithMacKeyChain(
                serviceName: "com.valdazo.secrets",
                accountName: "default")
            .Build();

        return await MsalCacheHelper.CreateAsync(properties);
    }

    public async Task<AuthState?> LoadAsync()
    {
        try
        {
            var helper = await _helper.Value;
            var bytes = helper.LoadUnencryptedTokenCache();
            // When nothing is stored yet, the method returns null instead of passing empty input
            // to the deserializer.
            if (bytes is null || bytes.Length == 0) return null;
            return JsonSerializer.Deserialize<AuthState>(bytes);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to load auth state; clearing");
            await ClearAsync();
            return null;
        }
    }

    public async Task SaveAsync(AuthState state)
    {
        var helper = await _helper.Value;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        helper.SaveUnencryptedTokenCache(bytes);
    }

    public async Task ClearAsync()
    {
        // Avoids creating the helper only to clear it; a clear before any load or save is a no-op.
        if (!_helper.IsValueCreated) return;
        try
        {
            var helper = await _helper.Value;
            helper.Clear();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to clear auth cache");
        }
    }
}
