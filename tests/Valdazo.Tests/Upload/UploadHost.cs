using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Upload;
using Valdazo.Tests.Data;

namespace Valdazo.Tests.Upload;

/// <summary>
/// The upload engine as the program's services wire it (TestDb), with the real ExifTool catalog
/// and the keyring. The local servers are the ones .ci/servers.sh starts (values from /tmp/valdazo-servers.env).
/// </summary>
internal sealed class UploadHost : IAsyncDisposable
{
    private readonly TestDb _db = new();

    public static IReadOnlyDictionary<string, string> Servers { get; } = File
        .ReadAllLines(Environment.GetEnvironmentVariable("VALDAZO_SERVERS_ENV") ?? "/tmp/valdazo-servers.env")
        .Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);

    public static string Login => Servers["VALDAZO_UPLOAD_LOGIN"];
    public static string Password => Servers["VALDAZO_UPLOAD_PASSWORD"];

    /// <summary>Builds the services again over the same database, settings file and keyring: the next start.</summary>
    public async Task RestartAsync()
    {
        await Get<StockConnectionStore>().FlushAsync();
        await _db.RestartAsync();
    }

    public T Get<T>() where T : notnull => _db.Get<T>();

    public UploadOrchestrator Orchestrator =>
        _db.Services.GetServices<IHostedService>().OfType<UploadOrchestrator>().Single();

    /// <summary>A custom server or a preset pointed at a local server, with its login in the keyring.</summary>
    public async Task<Guid> AddConnectionAsync(string? presetId, UploadProtocol protocol, string password)
    {
        var editor = Get<StockConnectionEditor>();
        var (port, dir) = protocol switch
        {
            UploadProtocol.Ftp => (Servers["VALDAZO_FTP_PORT"], Servers["VALDAZO_FTP_DIR"]),
            UploadProtocol.Ftps => (Servers["VALDAZO_FTPS_PORT"], Servers["VALDAZO_FTPS_DIR"]),
            _ => (Servers["VALDAZO_SFTP_PORT"], Servers["VALDAZO_SFTP_DIR"]),
        };
        var overrides = new StockConnectionOverrides(protocol, Servers["VALDAZO_SERVER_HOST"], int.Parse(port),
            PhotoDir: dir, VideoDir: dir);
        var id = presetId is null ? editor.AddCustomServer() : editor.SavePresetDraft(presetId, new PresetDraft("", true, overrides, HasLogin: true))!.Value;
        if (presetId is null) editor.SetOverrides(id, overrides);
        Assert.Equal(CredentialSaveOutcome.Saved, await Get<StockCredentialQueue>().SaveCredentialsAsync(id, Login, password));
        return id;
    }

    /// <summary>A folder of small JPEGs with a title, description and keywords written into them, synced into the catalog.</summary>
    public async Task<string> FolderWithMetadataAsync(params string[] names)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_db.Root, "photos-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        var exifTool = Get<ExifToolService>();
        foreach (var (name, i) in names.Select((n, i) => (n, i)))
        {
            var path = Path.Combine(folder, name);
            using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", $"color=c=red:s={64 + 16 * i}x48", "-frames:v", "1", path]))
                await ffmpeg.WaitForExitAsync();
            await exifTool.WriteMetadataAsync(path, new MediaMetadata { Title = "Red " + i, Description = "A red square", Keywords = ["red", "square"] }, isVideo: false);
        }
        await Get<IMediaCatalogService>().SyncFolderAsync(folder, MediaProcessor.ScanMediaFiles(folder));
        return folder;
    }

    /// <summary>Waits until the folder's plan satisfies the condition (the engine works in the background).</summary>
    public async Task<UploadPlan> WaitForPlanAsync(string folder, Func<UploadPlan, bool> done)
    {
        UploadPlan? plan = null;
        await WaitUntilAsync(async () => done(plan = await Get<UploadPlanService>().GetPlanAsync(folder)));
        return plan!;
    }

    public static async Task WaitUntilAsync(Func<Task<bool>> done)
    {
        for (var stopwatch = Stopwatch.StartNew(); stopwatch.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(100))
            if (await done())
                return;
        throw new TimeoutException("The upload engine did not reach the expected state.");
    }

    public async ValueTask DisposeAsync()
    {
        var credentials = Get<StockCredentialQueue>();
        foreach (var connection in Get<StockConnectionStore>().Current.Connections)
            await credentials.RemoveAsync(connection.Id);
        await _db.DisposeAsync();
    }
}
