/*
 * Checks that the job configuration card keeps its settings per folder. Values set while one
 * folder is open must come back when that folder is reopened after another, and the editorial
 * switch must reach the folder config that the upload plan reads. Each test fills the workspace
 * folder with ffmpeg media and opens it in the queue view model before showing the card. It then
 * sets the card's controls directly and awaits the view model's own folder and stage calls.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Valdazo.Controls;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Views.Controls;

namespace Valdazo.Tests.Queue;

public class JobConfigCardTests
{
    [AvaloniaFact]
    public async Task Options_set_on_the_card_come_back_when_the_folder_is_opened_again()
    {
        await using var ws = new QueueWorkspace();
        var photo = await ws.MakeAsync("beach.jpg");
        // A sibling folder named after the workspace folder plus "-other", given a copy of the
        // same photo so that switching to it opens a folder with media too.
        var other = Directory.CreateDirectory(ws.Folder + "-other").FullName;
        File.Copy(photo, Path.Combine(other, "alps.jpg"));
        await ws.Queue.SetImageDirectoryAsync(ws.Folder);
        var window = ws.Show(new JobConfigCard { DataContext = ws.Queue });
        var titleSlider = window.GetVisualDescendants().OfType<LabeledSlider>().First();
        var country = window.GetVisualDescendants().OfType<AutoCompleteBox>().Single();

        var slider = titleSlider.GetVisualDescendants().OfType<Slider>().Single();
        window.GetVisualDescendants().OfType<ToggleSwitch>().Single().IsChecked = true;
        slider.Value = 180;
        country.Text = "Italy";
        // The 120 and Spain values are set while the other folder is open, so they belong to that
        // folder and must not replace the first folder's 180 and Italy.
        await ws.Queue.SetImageDirectoryAsync(other);
        slider.Value = 120;
        country.Text = "Spain";
        await ws.Queue.SetImageDirectoryAsync(ws.Folder);

        Assert.Contains("~180", titleSlider.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.Equal("Italy", country.Text);
        Assert.Contains("Italy", country.ItemsSource!.Cast<string>());
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)] // the Uploads page's Open on the folder that is already open
    public async Task Switching_to_the_upload_stage_hands_the_cards_editorial_switch_to_the_upload_plan(bool reopen)
    {
        await using var ws = new QueueWorkspace();
        await ws.MakeAsync("beach.jpg");
        await ws.Queue.SetImageDirectoryAsync(ws.Folder);
        var window = ws.Show(new JobConfigCard { DataContext = ws.Queue });

        window.GetVisualDescendants().OfType<ToggleSwitch>().Single().IsChecked = true;
        // Both paths move to the upload stage: reopen goes through OpenAsync on the already open
        // folder, the other case through the stage selection command.
        await (reopen ? ws.Queue.OpenAsync(ws.Folder, WorkspaceStage.Upload) : ws.Queue.SelectStageCommand.ExecuteAsync(WorkspaceStage.Upload));

        // The plan reads the folder's saved config.
        Assert.True((await ws.Services.GetRequiredService<IFolderConfigService>().LoadAsync(ws.Folder))!.IsEditorial);
    }
}
