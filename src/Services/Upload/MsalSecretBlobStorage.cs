using Valdazo.Data;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Valdazo.Services.Upload;

/// <summary>
/// Keeps the credential blob through MSAL's cache storage, in a file under the application's
/// own data directory, protected by the platform's keychain where one is configured.
/// </summary>
internal sealed class MsalSecretBlobStorage : ISecretBlobStorage
{
    /// <summary>
    /// The blob's file name inside the application data directory.
    /// </summary>
    private const string CacheFileName = "stock-credentials.bin";

    /// <summary>
    /// The application's identity in the OS keychain; changing it orphans every entry
    /// written before.
    /// </summary>
    private const string KeychainName = "com.valdazo.stock-credentials";

    /// <summary>
    /// The cache helper, with the result cached; creating it is lock-guarded. A failed
    /// creation is not cached, so the call after can retry.
    /// </summary>
    private readonly object _gate = new object();
    private Task<MsalCacheHelper>? _helper;

    public async Task<byte[]?> LoadAsync()
    {
        MsalCacheHelper helper = await GetHelperAsync().ConfigureAwait(false);
        // Loading and saving touch the file and keychain synchronously, so they run on the thread
        // pool and keep the caller's thread free.
        return await Task.Run(helper.LoadUnencryptedTokenCache).ConfigureAwait(false);
    }

    public async Task SaveAsync(byte[] data)
    {
        MsalCacheHelper helper = await GetHelperAsync().ConfigureAwait(false);
        await Task.Run(() => helper.SaveUnencryptedTokenCache(data)).ConfigureAwait(false);
    }

    /// <summary>
    /// A failed creation leaves a faulted task that GetHelperAsync replaces on the next call. The
    /// directory is created first; if it already exists, CreateDirectory does nothing.
    /// </summary>
    private static async Task<MsalCacheHelper> CreateHelperAsync()
    {
        string directory = ValdazoPaths.AppDataDirectory;
        Directory.CreateDirectory(directory);

        StorageCreationPropertiesBuilder builder = new StorageCreationPropertiesBuilder(CacheFileName, directory);
        builder.WithLinuxKeyring(KeychainName, "default", "Valdazo stock credentials",
            new KeyValuePair<string, string>("Version", "1"), new KeyValuePair<string, string>("Product", "Valdazo stock credentials"))
        .WithMacKeyChain(KeychainName, "default");
        StorageCreationProperties properties = builder.Build();

        return await MsalCacheHelper.CreateAsync(properties).ConfigureAwait(false);
    }

    private Task<MsalCacheHelper> GetHelperAsync()
    {
        lock (_gate)
        {
            // A task that is still running is handed out as it is, so concurrent first callers
            // share one creation. Only a faulted or cancelled task is replaced, which makes the
            // next call retry.
            if (_helper is { IsFaulted: false, IsCanceled: false })
            {
                return _helper;
            }

            return _helper = CreateHelperAsync();
        }
    }
}
