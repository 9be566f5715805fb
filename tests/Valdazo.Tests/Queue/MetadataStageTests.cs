/*
 * Exercises the metadata stage's file list over a folder with two ffmpeg stills, one clip and a
 * hand-written SVG. It covers listing, thumbnails, counts and statuses, name sorting with its
 * arrow, header fit in five languages, shift-click range selection and the over-length title
 * tooltip. Each test gets its workspace from OpenShootAsync and disposes it through an await using
 * discard, which closes the windows before the services.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Views;

namespace Valdazo.Tests.Queue;

public class MetadataStageTests
{
    /// <summary>
    /// Shows the view before opening the folder, then waits until all four row containers are
    /// realized, so later lookups of row checkboxes and borders find every row; the caller owns the
    /// returned workspace and must dispose it.
    /// </summary>
    private static async Task<(QueueWorkspace, Window, ListBox)> OpenShootAsync()
    {
        var ws = new QueueWorkspace();
        await ws.MakeAsync("beach.jpg", "blue");
        await ws.MakeAsync("alps.jpg", "white");
        await ws.MakeAsync("waves.mp4");
        await File.WriteAllTextAsync(Path.Combine(ws.Folder, "logo.svg"),
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"40\" height=\"30\"><rect width=\"40\" height=\"30\" fill=\"green\"/></svg>");
        var window = ws.Show(new MetadataStageView { DataContext = ws.Queue });
        await ws.Queue.SetImageDirectoryAsync(ws.Folder);
        var list = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "FileListBox");
        await QueueWorkspace.UntilAsync(() => list.GetRealizedContainers().Count() == 4);
        return (ws, window, list);
    }

    /// <summary>
    /// Only effectively visible text blocks are collected, so hidden labels cannot satisfy a
    /// Contains assertion.
    /// </summary>
    private static List<string?> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    [AvaloniaFact]
    public async Task Opening_a_folder_lists_its_photos_videos_and_svg_with_thumbnails_counts_and_statuses()
    {
        var (ws, window, list) = await OpenShootAsync();
        await using var _ = ws;
        var rows = list.Items.Cast<FileRowItem>().ToList();

        // Order() makes this check independent of the list's initial sort.
        Assert.Equal(["alps.jpg", "beach.jpg", "logo.svg", "waves.mp4"], rows.Select(r => r.FileName).Order());
        // The clip is skipped, so only the three non-video rows are awaited for a thumbnail.
        await QueueWorkspace.UntilAsync(() => rows.Where(r => !r.IsVideo).All(r => r.Thumbnail != null));
        var shown = Texts(window);
        Assert.Contains("4 of 4 selected", shown);
        Assert.Contains("3 images · 1 video", shown);
        Assert.Equal(4, Texts(list).Count(t => t == "Queued"));
    }

    [AvaloniaFact]
    public async Task The_name_header_sorts_by_name_one_way_then_the_other_and_shows_the_arrow()
    {
        var (ws, window, list) = await OpenShootAsync();
        await using var _ = ws;
        var header = window.GetVisualDescendants().OfType<Button>().Single(b => "Name".Equals(b.CommandParameter));
        var arrow = header.GetVisualDescendants().OfType<PathIcon>().Single();

        // The first click sorts ascending with the up chevron and the second reverses to
        // descending with the down chevron; Assert.Same requires the arrow to use the very
        // resource instance.
        QueueWorkspace.Click(window, header);
        Assert.Equal(["alps.jpg", "beach.jpg", "logo.svg", "waves.mp4"], list.Items.Cast<FileRowItem>().Select(r => r.FileName));
        Assert.Same(Application.Current!.FindResource("IconChevronUp"), arrow.Data);

        QueueWorkspace.Click(window, header);
        Assert.Equal(["waves.mp4", "logo.svg", "beach.jpg", "alps.jpg"], list.Items.Cast<FileRowItem>().Select(r => r.FileName));
        Assert.Same(Application.Current!.FindResource("IconChevronDown"), arrow.Data);
    }

    [AvaloniaFact]
    public async Task Every_sort_header_fits_its_column_with_its_arrow_in_every_language()
    {
        var (ws, window, _) = await OpenShootAsync();
        await using var _ = ws;
        // Headers are found by their command parameters, which stay fixed in every language while
        // their captions change.
        var headers = window.GetVisualDescendants().OfType<Button>()
            .Where(b => b.CommandParameter is "Name" or "Title" or "Description" or "Keywords" or "Status").ToList();

        try
        {
            foreach (var language in new[] { "en", "de", "pl", "ru", "uk" })
            {
                LocalizationService.Instance.SetLanguage(language);
                window.UpdateLayout();
                foreach (var header in headers)
                {
                    var label = (Control)header.Content!;
                    // Measuring with unlimited space gives the label's natural width, which must
                    // fit within the header's laid-out width; the finally block restores English
                    // for the tests that follow.
                    label.Measure(Size.Infinity);
                    Assert.True(label.DesiredSize.Width <= header.Bounds.Width, $"{language}: {header.CommandParameter}");
                }
            }
        }
        finally
        {
            LocalizationService.Instance.SetLanguage("en");
        }
    }

    [AvaloniaFact]
    public async Task A_shift_click_on_a_row_box_marks_every_row_from_the_last_clicked_one()
    {
        var (ws, window, list) = await OpenShootAsync();
        await using var _ = ws;
        // Clearing the all-selected flag unticks every row first, so only the two clicks decide
        // the result.
        ws.Queue.AreAllFilesSelected = false;
        var boxes = list.GetVisualDescendants().OfType<CheckBox>().ToList();

        QueueWorkspace.Click(window, boxes[0]);
        // Ticking the first box and then shift-clicking the third is expected to mark files 0 to 2
        // and leave the fourth unticked.
        QueueWorkspace.Click(window, boxes[2], RawInputModifiers.Shift);

        Assert.Equal([true, true, true, false], ws.Queue.Files.Select(f => f.IsSelected));
    }

    [AvaloniaFact]
    public async Task A_title_past_its_limit_shows_by_how_many_characters_in_the_rows_tooltip()
    {
        var (ws, _, list) = await OpenShootAsync();
        await using var _ = ws;
        var row = ws.Queue.Files[0];

        // With a title three characters longer than TitleLength and a Saved status, the row's
        // tooltip is expected to report an overflow of 3.
        row.GeneratedTitle = new string('a', ws.Queue.JobConfig.TitleLength + 3);
        row.Status = FileRowStatus.Saved;

        var tips = list.GetVisualDescendants().OfType<Border>().Select(ToolTip.GetTip).OfType<string>();
        Assert.Contains("3 characters over the limit, still within the allowed margin", tips);
    }
}
