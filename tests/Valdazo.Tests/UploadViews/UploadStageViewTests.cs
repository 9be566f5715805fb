/*
 * Headless view tests for a folder's upload stage (UploadStageView, its file table and
 * destinations card) and the slot panel (UploadFilePanel), both bound to a FolderUploadViewModel
 * taken from UploadJournal's services. OpenAsync binds a one-row list for a.jpg, opens the folder,
 * shows both views in one window and waits for the plan to load; SelectTheRow then fills the panel
 * for that row. The journal's two destinations give the file two dots, whose expected looks are
 * checked in the first test. Actions go through commands or simulated mouse clicks, and
 * UploadJournal.SettleAsync pumps the UI thread until the expected look appears.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.ViewModels;
using Valdazo.ViewModels.Upload;
using Valdazo.Views.Controls;
using Valdazo.Views.Upload;

namespace Valdazo.Tests.UploadViews;

public class UploadStageViewTests
{
    [AvaloniaFact]
    public async Task A_written_photo_shows_ready_on_the_photo_stock_and_refused_on_the_video_stock()
    {
        using var journal = new UploadJournal();
        var (vm, stage, panel) = await OpenAsync(journal, await journal.AddFolderAsync("shoot", "a.jpg"));
        // The view model is disposed when the test ends.
        using var _ = vm;

        SelectTheRow(vm, panel);

        // A written JPEG is NotYet on the photo stock (ready but not sent) and NotForStock on the
        // video-only stock.
        Assert.Equal([DotLook.NotYet, DotLook.NotForStock], Dots(stage).Select(d => d.Look));
        // Reason lines are found by their "reason" class and come out in the same order as the
        // dots.
        var reasons = panel.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Classes.Contains("reason")).Select(t => t.Text);
        var text = LocalizationService.Instance.Text;
        Assert.Equal([text["Upload_Reason_Ready"], text["Upload_Reason_Format"]], reasons);
    }

    [AvaloniaFact]
    public async Task Clicking_a_ready_dot_skips_the_stock_and_clicking_again_includes_it()
    {
        using var journal = new UploadJournal();
        var (vm, stage, _) = await OpenAsync(journal, await journal.AddFolderAsync("shoot", "a.jpg"));
        using var __ = vm;

        // Two clicks on the same dot: the first skips the stock, the second brings it back to
        // NotYet.
        foreach (var look in new[] { DotLook.Skipped, DotLook.NotYet })
        {
            var dot = Dots(stage)[0];
            var window = (Window)TopLevel.GetTopLevel(dot)!;
            // A point 9 px into the dot, converted to window coordinates because the headless
            // mouse events take window positions.
            var at = dot.TranslatePoint(new Point(9, 9), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            // The click's effect lands later, so the test settles until the look changes or the
            // retries run out.
            await UploadJournal.SettleAsync(() => Dots(stage)[0].Look == look);
            Assert.Equal(look, Dots(stage)[0].Look);
        }
    }

    [AvaloniaFact]
    public async Task The_destinations_card_starts_pauses_and_resumes_the_upload()
    {
        using var journal = new UploadJournal();
        var (vm, stage, _) = await OpenAsync(journal, await journal.AddFolderAsync("shoot", "a.jpg"));
        using var __ = vm;
        // The card's action button is the one with both the primary and md classes.
        var action = stage.GetVisualDescendants().OfType<UploadDestinationsCard>().Single()
            .GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("primary") && b.Classes.Contains("md"));
        var text = LocalizationService.Instance.Text;
        // Before any start the label is the plural upload text with count 1, for the folder's
        // single file.
        Assert.Equal(text.Plural("Upload_UploadFiles", ("count", 1)), action.Content);

        // Each execution flips the label: start shows Pause, pause shows Resume, resume shows
        // Pause again.
        foreach (var next in new[] { "Upload_Pause", "Upload_Resume", "Upload_Pause" })
        {
            action.Command!.Execute(action.CommandParameter);
            await UploadJournal.SettleAsync(() => Equals(action.Content, text[next]));
            Assert.Equal(text[next], action.Content);
        }
    }

    [AvaloniaFact]
    public async Task A_failed_slot_shows_the_server_reply_and_retries_from_the_panel()
    {
        using var journal = new UploadJournal();
        var folder = await journal.AddFolderAsync("shoot", "a.jpg");
        // The run is started and then ended in the database with a failed record carrying "550
        // Rejected", before the view opens.
        await journal.Queue.StartAsync(folder);
        await journal.FinishAsync(folder, UploadRecordState.Failed);
        var (vm, stage, panel) = await OpenAsync(journal, folder);
        using var _ = vm;
        SelectTheRow(vm, panel);
        var text = LocalizationService.Instance.Text;
        // Single with the visibility filter requires exactly one visible Retry button in the
        // panel.
        var retry = panel.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && Equals(b.Content, text["Upload_Retry"]));
        Assert.Equal(DotLook.Failed, Dots(stage)[0].Look);
        Assert.Contains("550 Rejected", panel.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

        retry.Command!.Execute(retry.CommandParameter);
        await UploadJournal.SettleAsync(() => Dots(stage)[0].Look == DotLook.NotYet);
        Assert.Equal(DotLook.NotYet, Dots(stage)[0].Look);
        // Once retried, the slot is no longer failed and the Retry button is hidden.
        Assert.False(retry.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task A_photo_edited_after_its_upload_is_flagged_in_the_table_and_the_panel()
    {
        using var journal = new UploadJournal();
        var folder = await journal.AddFolderAsync("shoot", "a.jpg");
        await journal.Queue.StartAsync(folder);
        await journal.FinishAsync(folder, UploadRecordState.Uploaded);
        // The file grows after its upload from the 4 bytes recorded as its uploaded size to 16
        // bytes.
        File.AppendAllText(Path.Combine(folder, "a.jpg"), "new keywords");
        var (vm, stage, panel) = await OpenAsync(journal, folder);
        using var _ = vm;

        SelectTheRow(vm, panel);

        var text = LocalizationService.Instance.Text;
        // The text may be a TextBlock's Text or a Run among its Inlines, so both are checked, and
        // only visible blocks count.
        bool Shows(Visual view, string key) => view.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.IsEffectivelyVisible && (t.Text == text[key] || t.Inlines?.OfType<Run>().Any(r => r.Text == text[key]) == true));
        Assert.True(Shows(stage, "Upload_ChangedTag"));
        Assert.True(Shows(panel, "Upload_ChangedNoticeLead"));
    }

    /// <summary>The stage and the slot panel over the folder (its one photo is a.jpg).</summary>
    private static async Task<(FolderUploadViewModel, UploadStageView, UploadFilePanel)> OpenAsync(UploadJournal journal, string folder)
    {
        var vm = journal.Get<FolderUploadViewModel>();
        var file = new FileRowItem { FileName = "a.jpg", FilePath = Path.Combine(folder, "a.jpg") };
        // The one-row list stands in for the folder's file table, and the row's selection calls
        // back into SetSelectedFile.
        vm.Bind(new ObservableCollection<FileRowItem> { file }, vm.SetSelectedFile);
        vm.SetActive(true);
        vm.SetFolder(folder);
        var stage = new UploadStageView();
        var panel = new UploadFilePanel();
        // The views only build their visual trees and layout once shown in a window.
        new Window { DataContext = vm, Content = new StackPanel { Children = { stage, panel } } }.Show();
        // After the plan loads, a layout pass makes the table's dots exist before tests look for
        // them.
        await UploadJournal.SettleAsync(() => vm.IsPlanLoaded);
        stage.UpdateLayout();
        return (vm, stage, panel);
    }

    private static void SelectTheRow(FolderUploadViewModel vm, UploadFilePanel panel)
    {
        vm.SelectRow(vm.VisibleRows.Single());
        // Running posted UI jobs lets the panel take the selected row before its layout is
        // updated.
        Dispatcher.UIThread.RunJobs();
        panel.UpdateLayout();
    }

    /// <summary>The dots of the file table (the legend's are left out).</summary>
    private static List<StockDot> Dots(UploadStageView stage) =>
        stage.GetVisualDescendants().OfType<UploadFileTable>().Single().GetVisualDescendants().OfType<StockDot>().ToList();
}
