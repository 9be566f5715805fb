/*
 * Runs the upload engine end to end against the local FTP, FTPS and SFTP servers whose host,
 * ports, folders and login UploadHost reads from its env file, and also drives the stocks page
 * view model and the connection tester. Each test builds its own UploadHost, adds connections with
 * their logins saved, seeds a folder of real JPEGs synced into the catalog, then starts the
 * orchestrator and the queue and polls the folder's plan until the slots reach the expected state.
 * Files that reach a server are checked and deleted by the test, and the tests that start the
 * orchestrator stop it before the host is disposed or restarted.
 */
using Avalonia.Headless.XUnit;
using Valdazo.Services.Upload;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Tests.Upload;

/// <summary>
/// The engine against the local FTP and SFTP servers. [AvaloniaFact]: the orchestrator posts its
/// finished toast to the UI thread.
/// </summary>
public sealed class UploadEngineTests
{
    [AvaloniaFact]
    public async Task A_folders_ready_files_arrive_on_the_ftp_and_sftp_servers_and_stay_uploaded_after_a_restart()
    {
        // Each run uses Guid-suffixed names, so files on the server folders shared between runs
        // never collide with this run's files.
        var names = new[] { $"a-{Guid.NewGuid():N}.jpg", $"b-{Guid.NewGuid():N}.jpg" };
        await using var host = new UploadHost();
        // One custom FTP server and the adobestock preset redirected to the SFTP server, so each
        // of the two files gets one slot per connection.
        await host.AddConnectionAsync(null, UploadProtocol.Ftp, UploadHost.Password);
        await host.AddConnectionAsync("adobestock", UploadProtocol.Sftp, UploadHost.Password);
        var folder = await host.FolderWithMetadataAsync(names);
        var ready = await host.Get<UploadPlanService>().GetPlanAsync(folder);
        // With metadata written and both logins saved, every slot is Ready before anything is
        // queued.
        Assert.All(ready.Files.SelectMany(f => f.Slots), s => Assert.Equal(SlotState.Ready, s.State));

        // The orchestrator is a hosted service that the test starts by hand; queued slots only
        // move once it runs.
        await host.Orchestrator.StartAsync(default);
        // StartAsync returns the number of slots it queued: 2 files times 2 destinations gives 4.
        Assert.Equal(4, await host.Get<UploadQueueService>().StartAsync(folder));
        await host.WaitForPlanAsync(folder, p => p.Files.All(f => f.Slots.All(s => s.State == SlotState.Uploaded)));
        // All slots being Uploaded is not treated as the end of the run: the test also waits until
        // the folder has no open session before stopping the orchestrator.
        await UploadHost.WaitUntilAsync(async () => await host.Get<UploadQueueService>().GetOpenSessionAsync(folder) is null);
        await host.Orchestrator.StopAsync(default);

        // The servers keep uploads in ftp and sftp subfolders of VALDAZO_UPLOAD_DIR; each arrival
        // must have the local file's length, and is deleted afterwards.
        foreach (var dir in new[] { "ftp", "sftp" })
            foreach (var name in names)
            {
                var arrived = new FileInfo(Path.Combine(UploadHost.Servers["VALDAZO_UPLOAD_DIR"], dir, name));
                Assert.Equal(new FileInfo(Path.Combine(folder, name)).Length, arrived.Length);
                arrived.Delete();
            }

        // The server copies are already gone here, so the Uploaded states read after the restart
        // come from what was stored locally, not from the servers.
        await host.RestartAsync();
        var afterRestart = await host.Get<UploadPlanService>().GetPlanAsync(folder);
        Assert.All(afterRestart.Files.SelectMany(f => f.Slots), s => Assert.Equal(SlotState.Uploaded, s.State));
    }

    [AvaloniaFact]
    public async Task The_stocks_page_adds_a_custom_server_and_an_overridden_preset_and_tests_their_logins()
    {
        await using var host = new UploadHost();
        var page = host.Get<StockConnectionsViewModel>();
        // Attach is paired with Detach at the end of the page's use, before the restart.
        page.Attach();
        page.AddCustomServerCommand.Execute(null);
        // The first attempt uses a wrong password, which must mark the custom row LoginFailed and
        // turn the form's hint into an error.
        var form = await FillAsync(page.Form!, UploadHost.Servers["VALDAZO_FTP_PORT"], UploadHost.Servers["VALDAZO_FTP_DIR"], "wrong-password");
        await form.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal(ConnectionStatus.LoginFailed, page.CustomItems.Single().Status);
        Assert.True(form.HintIsError);

        // Only the password changes; the other fields filled earlier stay, and the same test now
        // brings the row to Connected.
        form.Password = UploadHost.Password;
        await form.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal(ConnectionStatus.Connected, page.CustomItems.Single().Status);

        // Selecting the preset row and editing its settings replaces page.Form, so the variable is
        // reassigned to the form FillAsync fills.
        page.SelectRowCommand.Execute(page.PresetItems.Single(r => r.PresetId == "adobestock"));
        page.Form!.EditSettingsCommand.Execute(null);
        form = await FillAsync(page.Form, UploadHost.Servers["VALDAZO_SFTP_PORT"], UploadHost.Servers["VALDAZO_SFTP_DIR"], UploadHost.Password);
        await form.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal(ConnectionStatus.Connected, page.PresetItems.Single(r => r.PresetId == "adobestock").Status);
        page.Detach();

        // The logins were kept in the keyring: a fresh start reads them back.
        await host.RestartAsync();
        // After the restart both destinations are read back: the custom FTP server and the
        // SFTP-redirected preset, each with the saved password.
        var destinations = await host.Get<IEffectiveConnectionProvider>().GetDestinationsAsync();
        // The protocols are sorted, so the check does not depend on the order the provider returns
        // destinations.
        Assert.Equal([UploadProtocol.Ftp, UploadProtocol.Sftp], destinations.Select(d => d.Protocol).Order());
        Assert.All(destinations, d => Assert.Equal(UploadHost.Password, d.Credentials.Password));
    }

    /// <summary>
    /// Loads the form first, then points it at the local server with the given port and folder for
    /// both photos and videos, and returns the same form.
    /// </summary>
    private static async Task<StockConnectionFormViewModel> FillAsync(StockConnectionFormViewModel form, string port, string dir, string password)
    {
        await form.LoadAsync();
        form.Host = UploadHost.Servers["VALDAZO_SERVER_HOST"];
        form.PortText = port;
        form.PhotoDir = form.VideoDir = dir;
        form.Login = UploadHost.Login;
        form.Password = password;
        return form;
    }

    /// <summary>
    /// For FTPS and SFTP a wrong password must fail at the Login step with an Authentication error,
    /// not at an earlier step.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(UploadProtocol.Ftps)]
    [InlineData(UploadProtocol.Sftp)]
    public async Task A_wrong_password_fails_the_connection_test_at_the_login_step(UploadProtocol protocol)
    {
        await using var host = new UploadHost();
        var id = await host.AddConnectionAsync(null, protocol, "wrong-password");

        var failed = await host.Get<IStockConnectionTester>().TestAsync(id);

        Assert.Equal((ConnectionTestOutcome.Failed, ConnectionTestStep.Login, UploadErrorKind.Authentication),
            (failed.Outcome, failed.Step, failed.ErrorKind));
    }

    [AvaloniaTheory]
    [InlineData(UploadProtocol.Ftp)]
    [InlineData(UploadProtocol.Sftp)]
    public async Task The_connection_test_creates_a_missing_remote_folder(UploadProtocol protocol)
    {
        await using var host = new UploadHost();
        var id = await host.AddConnectionAsync(null, protocol, UploadHost.Password);
        // The protocol name upper-cased picks the env keys, e.g. Sftp gives "SFTP" and
        // VALDAZO_SFTP_PORT; lower-cased again it gives the "sftp" folder under the upload
        // directory.
        var key = protocol.ToString().ToUpperInvariant();
        var missing = $"new-{Guid.NewGuid():N}";
        // The photo and video folder sits two levels below the server's folder, and neither level
        // exists yet.
        var remoteDir = $"{UploadHost.Servers[$"VALDAZO_{key}_DIR"]}/{missing}/photos";
        host.Get<StockConnectionEditor>().SetOverrides(id, new StockConnectionOverrides(protocol, UploadHost.Servers["VALDAZO_SERVER_HOST"],
            int.Parse(UploadHost.Servers[$"VALDAZO_{key}_PORT"]), PhotoDir: remoteDir, VideoDir: remoteDir));

        var result = await host.Get<IStockConnectionTester>().TestAsync(id);

        var created = Path.Combine(UploadHost.Servers["VALDAZO_UPLOAD_DIR"], key.ToLowerInvariant(), missing);
        // The created folder is checked and removed before the outcome is asserted, so it is
        // cleaned up even if the outcome is wrong.
        Assert.True(Directory.Exists(Path.Combine(created, "photos")));
        Directory.Delete(created, recursive: true);
        Assert.Equal(ConnectionTestOutcome.Ok, result.Outcome);
    }

    [AvaloniaFact]
    public async Task A_wrong_password_stops_the_account_and_the_corrected_login_sends_the_files()
    {
        await using var host = new UploadHost();
        var id = await host.AddConnectionAsync(null, UploadProtocol.Ftp, "wrong-password");
        var name = $"c-{Guid.NewGuid():N}.jpg";
        var folder = await host.FolderWithMetadataAsync(name);
        await host.Orchestrator.StartAsync(default);
        await host.Get<UploadQueueService>().StartAsync(folder);

        var runtime = host.Get<UploadRuntime>();
        // The predicate ignores the plan: the helper is only used to poll until the runtime
        // records exactly one stopped account.
        await host.WaitForPlanAsync(folder, _ => runtime.AccountStops.Count == 1);
        Assert.Equal(UploadErrorKind.Authentication, runtime.AccountStops.Values.Single().Kind);
        // While the account is stopped, the file's single slot stays Queued rather than Failed.
        Assert.Equal(SlotState.Queued, (await host.Get<UploadPlanService>().GetPlanAsync(folder)).Files.Single().Slots.Single().State);

        // Saving the right login through the credential queue is enough for the queued slot to go
        // up, without restarting the orchestrator or the queue.
        await host.Get<StockCredentialQueue>().SaveCredentialsAsync(id, UploadHost.Login, UploadHost.Password);
        await host.WaitForPlanAsync(folder, p => p.Files.Single().Slots.Single().State == SlotState.Uploaded);
        await host.Orchestrator.StopAsync(default);
        File.Delete(Path.Combine(UploadHost.Servers["VALDAZO_UPLOAD_DIR"], "ftp", name));
    }

    [AvaloniaFact]
    public async Task Excluded_slots_stay_home_paused_sessions_wait_and_a_failed_slot_goes_up_on_retry()
    {
        await using var host = new UploadHost();
        var id = await host.AddConnectionAsync(null, UploadProtocol.Sftp, UploadHost.Password);
        var names = new[] { $"d-{Guid.NewGuid():N}.jpg", $"e-{Guid.NewGuid():N}.jpg", $"f-{Guid.NewGuid():N}.jpg" };
        var folder = await host.FolderWithMetadataAsync(names);
        var queue = host.Get<UploadQueueService>();
        // The third file's slot is excluded before the start, so only 2 slots are queued.
        await queue.ToggleExcludedAsync(folder, [new UploadSlotKey(id, names[2])]);
        Assert.Equal(2, await queue.StartAsync(folder));
        // The session is paused before the orchestrator runs, and the second file is moved to the
        // parent folder so its upload will fail.
        await queue.PauseAsync(folder);
        var moved = Path.Combine(folder, "..", names[1]);
        File.Move(Path.Combine(folder, names[1]), moved);

        await host.Orchestrator.StartAsync(default);
        // At least one orchestrator pass must finish, so the paused plan is read after the engine
        // has looked at it.
        await host.WaitForPlanAsync(folder, _ => host.Orchestrator.PassesCompleted > 0);
        var paused = await host.Get<UploadPlanService>().GetPlanAsync(folder);
        Assert.Equal([SlotState.Queued, SlotState.Queued, SlotState.Excluded], names.Select(n => Slot(paused, n)));
        await queue.ResumeAsync(folder);
        // After resuming, the first file uploads and the second, still missing, fails.
        await host.WaitForPlanAsync(folder, p => Slot(p, names[0]) == SlotState.Uploaded && Slot(p, names[1]) == SlotState.Failed);

        File.Move(moved, Path.Combine(folder, names[1]));
        // With the file back in place, retrying that one slot requeues exactly 1 slot, and it then
        // uploads.
        Assert.Equal(1, await queue.RetrySlotsAsync(folder, [new UploadSlotKey(id, names[1])]));
        await host.WaitForPlanAsync(folder, p => Slot(p, names[1]) == SlotState.Uploaded);
        await host.Orchestrator.StopAsync(default);
        foreach (var name in names.Take(2))
            File.Delete(Path.Combine(UploadHost.Servers["VALDAZO_UPLOAD_DIR"], "sftp", name));

        // With one connection, each file has exactly one slot.
        static SlotState Slot(UploadPlan plan, string name) => plan.Files.Single(f => f.FileName == name).Slots.Single().State;
    }
}
