/*
 * Runs the export dialog and the job card's export button on a headless window over a
 * QueueWorkspace with one photo whose metadata was saved through the edit service. The first test
 * selects sites in the dialog, exports the folder, and checks each site file's header and single
 * data row. The second checks that Escape closes the dialog while a card field has the focus.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Export;
using Valdazo.ViewModels;
using Valdazo.Views;
using Valdazo.Views.Controls;

namespace Valdazo.Tests.Queue;

public class ExportTests
{
    [AvaloniaFact]
    public async Task Exporting_every_site_chosen_in_the_dialog_writes_each_sites_csv_with_its_header_and_the_row()
    {
        await using var ws = new QueueWorkspace();
        var photo = await ws.MakeAsync("beach.jpg", "blue");
        await ws.Queue.SetImageDirectoryAsync(ws.Folder);
        await ws.Services.GetRequiredService<IMetadataEditService>().SaveEditAsync(ws.Folder, photo, false,
            new MediaMetadata { Title = "Blue beach", Description = "An empty blue beach", Keywords = ["sea", "sky"] });
        var dialog = new ExportDialog(ws.Queue);
        dialog.Show();
        // After clicking the single three-state check box, the output below holds a file for every
        // listed site.
        QueueWorkspace.Click(dialog, dialog.GetVisualDescendants().OfType<CheckBox>().Single(c => c.IsThreeState));
        // Dreamstime's option is checked so its row shows the free licence flag.
        QueueWorkspace.Click(dialog, dialog.GetVisualDescendants().OfType<CheckBox>().Single(c => "Free + SR price".Equals(c.Content) && c.IsEffectivelyVisible));
        var output = Path.Combine(ws.Folder, "csv");

        await ws.Services.GetRequiredService<IMediaExportService>().ExportFolderAsync(
            ws.Folder, output, ((ExportDialogViewModel)dialog.DataContext!).BuildSelectedFormats());
        dialog.Close();

        // Each file is keyed by its name up to the first "_20", the part before the suffix the
        // exporter appends.
        var files = Directory.GetFiles(output).ToDictionary(f => Path.GetFileName(f)[..Path.GetFileName(f).IndexOf("_20")], File.ReadAllLines);
        Assert.Equal(new Dictionary<string, string>
        {
            ["123rf"] = "oldfilename,123rf_filename,description,keywords,country",
            ["adobe-stock"] = "Filename,Title,Keywords,Category",
            ["depositphotos"] = "Filename,Description,Keywords,Nudity,Editorial",
            ["dreamstime_photo"] = "Filename,Image Name,Description,Category 1,Category 2,Category 3,keywords,Free,W-EL,P-EL,SR-EL,SR-Price,Editorial,MR doc Ids,Pr Docs",
            ["freepik"] = "filename,title,tags,is_ai,ai_prompt,ai_model,people_count",
            ["gettyimages"] = "file name,created date,description,country,brief code,title,keywords",
            ["istock"] = "file name,created date,description,country,brief code,title,keywords",
            ["microstock"] = "filename,title,description,keywords",
            ["pond5_photo"] = "OriginalFilename,Title,Description,Keywords,City,Region,Country,SpecifySource,ModelReleased,PropertyReleased,Release,Copyright,Price,Pricelarge,Editorial",
            ["shutterstock"] = "Filename,Description,Keywords,Categories,Editorial,Mature content,illustration",
            ["vecteezy"] = "Filename,Title,Description,Keywords",
        }, files.ToDictionary(f => f.Key, f => f.Value[0]));
        // Each file has exactly one data row, and it starts with the file name unquoted because
        // the name has no comma.
        Assert.All(files.Values, lines => Assert.StartsWith("beach.jpg,", Assert.Single(lines[1..])));
        Assert.All(files.Values, lines => Assert.Contains("sea", lines[1]));
        // In the Dreamstime row, Free is 1 and the other licence flags are 0.
        Assert.Contains(",1,0,0,0,", files["dreamstime_photo"][1]);
    }

    [AvaloniaFact]
    public async Task Escape_closes_the_dialog_opened_from_the_job_card_while_a_field_of_the_card_has_the_focus()
    {
        await using var ws = new QueueWorkspace();
        var photo = await ws.MakeAsync("beach.jpg", "blue");
        await ws.Queue.SetImageDirectoryAsync(ws.Folder);
        await ws.Services.GetRequiredService<IMetadataEditService>().SaveEditAsync(ws.Folder, photo, false,
            new MediaMetadata { Title = "Blue beach", Description = "An empty blue beach", Keywords = ["sea"] });
        var card = new JobConfigCard { DataContext = ws.Queue };
        var window = ws.Show(card);
        // A text box in the card is focused first, so Escape is sent while focus is on a card
        // field.
        Assert.True(card.GetVisualDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible).Focus());

        QueueWorkspace.Click(window, card.FindControl<Button>("ExportButton")!);
        // The dialog opens as the only window owned by the test window.
        var dialog = Assert.IsType<ExportDialog>(Assert.Single(window.OwnedWindows));
        dialog.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);

        // Closing the dialog leaves the owner with no owned windows.
        Assert.Empty(window.OwnedWindows);
    }
}
