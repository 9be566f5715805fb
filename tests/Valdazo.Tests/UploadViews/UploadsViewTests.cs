/*
 * Tests the uploads overview page (UploadsView over UploadsViewModel) with UploadJournal folders
 * whose runs were started and then ended straight in the database. Each test seeds finished
 * folders, builds the view model by hand from the journal's services and an optional folder
 * picker, shows the view in a headless window and waits until months are loaded. Assertions read
 * only visible text blocks and buttons; a "click" executes the button's command, and SettleAsync
 * then pumps the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging.Abstractions;
using Valdazo.Data.Entities;
using Valdazo.Services;
using Valdazo.ViewModels.Upload;
using Valdazo.Views.Upload;

namespace Valdazo.Tests.UploadViews;

public class UploadsViewTests
{
    [AvaloniaFact]
    public async Task A_failed_run_asks_for_attention_until_dismissed_and_a_clean_one_goes_to_the_archive_month()
    {
        using var journal = new UploadJournal();
        // One folder ends with a failed record and the other with every record uploaded.
        await FinishedFolderAsync(journal, "beach", UploadRecordState.Failed);
        await FinishedFolderAsync(journal, "harbour", UploadRecordState.Uploaded);
        var (vm, view) = await OpenAsync(journal, picker: null);
        using var _ = vm;

        // Both folders are listed, beach first, by their folder-name text.
        Assert.Equal(["beach", "harbour"], Shown(view).Where(t => t.Classes.Contains("folder-name")).Select(t => t.Text));
        var month = Shown(view).SelectMany(t => t.Inlines ?? []).OfType<Run>().Select(r => r.Text);
        // Both runs finish now, so there is a single month, and its name appears in a Run inside a
        // visible text block.
        Assert.Contains(vm.Months.Single().Name, month);
        Assert.Contains("✓", Shown(view).Select(t => t.Text));
        // Each stock's bar stays inside its cell of the row.
        Assert.All(view.GetVisualDescendants().OfType<ProgressBar>(), bar => Assert.InRange(bar.Bounds.Width, 1, ((Control)bar.Parent!).Bounds.Width));
        var text = LocalizationService.Instance.Text;
        // The retry button's text is formatted with 1, the one failed file.
        Assert.NotNull(Button(view, text.Format("Uploads_RetryFormat", 1)));

        // Dismissing ends the attention state, and the month still holds both rows.
        Click(Button(view, text["Uploads_Dismiss"]));
        await UploadJournal.SettleAsync(() => !vm.HasAttention);
        Assert.Equal(2, vm.Months.Single().Rows.Count);
    }

    [AvaloniaFact]
    public async Task A_moved_folder_is_relinked_from_its_archive_row()
    {
        using var journal = new UploadJournal();
        var folder = await FinishedFolderAsync(journal, "harbour", UploadRecordState.Uploaded);
        // The folder is moved on disk after its run; the picker will answer with the new path.
        Directory.Move(folder, folder + "-moved");
        var (vm, view) = await OpenAsync(journal, new Picker(folder + "-moved"));
        using var _ = vm;
        var text = LocalizationService.Instance.Text;

        // Opening a row whose folder is missing shows the moved notice with the old path and a
        // Choose folder button.
        Click(Button(view, text["Uploads_Open"]));
        await UploadJournal.SettleAsync(() => Button(view, text["Uploads_ChooseFolder"]) != null);
        Assert.Contains(text.Format("Uploads_MovedFormat", "harbour", folder), Shown(view).Select(t => t.Text));

        // Choosing the new folder relinks the row, which is then listed under the new folder's
        // name.
        Click(Button(view, text["Uploads_ChooseFolder"]));
        await UploadJournal.SettleAsync(() => Shown(view).Any(t => t.Text == "harbour-moved"));
        Assert.Equal(["harbour-moved"], Shown(view).Where(t => t.Classes.Contains("folder-name")).Select(t => t.Text));
    }

    private static async Task<string> FinishedFolderAsync(UploadJournal journal, string name, UploadRecordState end)
    {
        var folder = await journal.AddFolderAsync(name, name + ".jpg");
        await journal.Queue.StartAsync(folder);
        await journal.FinishAsync(folder, end);
        return folder;
    }

    private static async Task<(UploadsViewModel, UploadsView)> OpenAsync(UploadJournal journal, IFolderPicker? picker)
    {
        // Services the page does not use here are passed as null, and UI work is posted through
        // UiThread.Run.
        var vm = new UploadsViewModel(journal.Overview, journal.Queue, journal.Runtime, journal.Store, null!, picker,
            null, TimeProvider.System, LocalizationService.Instance, NullLogger<UploadsViewModel>.Instance,
            UiThread.Run, TimeSpan.Zero);
        var view = new UploadsView { DataContext = vm };
        new Window { Content = view }.Show();
        // The view is laid out only after the first months arrive, so their rows are in the visual
        // tree.
        await UploadJournal.SettleAsync(() => vm.Months.Count > 0);
        view.UpdateLayout();
        return (vm, view);
    }

    private static List<TextBlock> Shown(UploadsView view) =>
        view.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).ToList();

    private static Button? Button(UploadsView view, string content)
    {
        // A layout pass first, so buttons shown by the last change are in the visual tree and
        // their visibility is current.
        view.UpdateLayout();
        return view.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && Equals(b.Content, content));
    }

    /// <summary>
    /// The command runs directly with the button's parameter; a missing button throws here.
    /// </summary>
    private static void Click(Button? button) => button!.Command!.Execute(button.CommandParameter);

    /// <summary>The folder dialog's place: the user picks where the folder went.</summary>
    private sealed class Picker(string chosen) : IFolderPicker
    {
        /// <summary>
        /// Always returns the path given at construction, whatever the title or preferred path.
        /// </summary>
        public Task<string?> PickFolderAsync(string title, string? preferredPath) => Task.FromResult<string?>(chosen);
    }
}
