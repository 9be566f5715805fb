/*
 * Drives the file preview of the queue selection on a headless window. One test edits title,
 * description and keywords, removes a keyword and drags another into place, saves, reads the
 * written metadata back with ExifToolService, and copies the title to the clipboard. The other
 * opens the image viewer with a tap and checks wheel zoom, drag pan, reset on the 0 key and close
 * on Escape.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Valdazo.Services;
using Valdazo.Views;
using Valdazo.Views.Controls;

namespace Valdazo.Tests.Queue;

public class FilePreviewTests
{
    [AvaloniaFact]
    public async Task An_edit_of_title_description_and_keywords_saved_from_the_preview_lands_in_the_file_and_its_title_copies()
    {
        await using var ws = new QueueWorkspace();
        var photo = await ws.MakeAsync("beach.jpg", "blue");
        await ws.Queue.SetImageDirectoryAsync(ws.Folder);
        var selection = ws.Queue.Selection;
        // The tall window keeps every part of the preview laid out, so the visible controls below
        // can be found.
        var window = ws.Show(new FilePreview { DataContext = selection }, 400, 1000);
        // ButtonFor finds the one visible button bound to a command. Chip finds a keyword chip's
        // border by its keyword data context.
        Button ButtonFor(object command) => window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == command && b.IsEffectivelyVisible);
        Border Chip(string keyword) => window.GetVisualDescendants().OfType<Border>().First(b => keyword.Equals(b.DataContext) && b.Child is StackPanel);

        QueueWorkspace.Click(window, ButtonFor(selection.BeginEditCommand));
        // The boxes are used in order: title, description, then the keyword input.
        var boxes = window.GetVisualDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "Blue beach";
        boxes[1].Text = "An empty blue beach at noon";
        foreach (var keyword in new[] { "sea", "boat", "sky" })
        {
            boxes[2].Text = keyword;
            QueueWorkspace.Click(window, ButtonFor(selection.AddKeywordCommand));
        }
        // Removing "boat" leaves sea and sky, so the drag that follows reorders those two.
        QueueWorkspace.Click(window, window.GetVisualDescendants().OfType<Button>().Single(b => "boat".Equals(b.CommandParameter)));
        // Drag "sky" to the left of "sea".
        var from = Chip("sky").TranslatePoint(new Point(10, 8), window)!.Value;
        var to = Chip("sea").TranslatePoint(new Point(2, 8), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        QueueWorkspace.Click(window, ButtonFor(selection.SaveEditCommand));
        // Saving ends editing, so the test waits for that before reading the file.
        await QueueWorkspace.UntilAsync(() => !selection.IsEditing);

        // The file is read back from disk with the metadata tool, not from the catalog, so the
        // edit must have been written into the photo.
        var written = (await ws.Services.GetRequiredService<ExifToolService>().ReadFullMetadataBatchAsync([photo]))[0]!;
        Assert.Equal(("Blue beach", "An empty blue beach at noon"), (written.Title, written.Description));
        Assert.Equal(["sky", "sea"], written.Keywords);
        ((ClipboardService)ws.Services.GetRequiredService<IClipboardService>()).Attach(window);
        QueueWorkspace.Click(window, ButtonFor(selection.CopyTitleCommand));
        // The click starts the command asynchronously, so its task is awaited before the clipboard
        // is read.
        await selection.CopyTitleCommand.ExecutionTask!;
        Assert.Equal("Blue beach", await window.Clipboard!.GetTextAsync());
    }

    [AvaloniaFact]
    public async Task A_tap_on_the_preview_opens_the_image_viewer_which_zooms_pans_and_closes_on_escape()
    {
        await using var ws = new QueueWorkspace();
        await ws.MakeAsync("beach.jpg", "blue");
        await ws.Queue.SetImageDirectoryAsync(ws.Folder);
        var window = ws.Show(new FilePreview { DataContext = ws.Queue.Selection }, 400, 1000);
        // The owner keeps a focused control, as after any click on the main window.
        Assert.True(window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible).Focus());

        // The tap on the hotspot opens the viewer as a window owned by the preview window.
        QueueWorkspace.Click(window, window.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "PreviewHotspot"));
        var viewer = Assert.IsType<ImageViewerWindow>(Assert.Single(window.OwnedWindows));
        var image = viewer.GetVisualDescendants().OfType<Image>().Single();
        // The image source is set asynchronously, so the transform is only read once it is there.
        await QueueWorkspace.UntilAsync(() => image.Source != null);
        Matrix Shown() => image.RenderTransform!.Value;
        var middle = new Point(viewer.Bounds.Width / 2, viewer.Bounds.Height / 2);
        // Two wheel notches give a scale of 1.21, which is 1.1 × 1.1, checked below as M11.
        viewer.MouseWheel(middle, new Vector(0, 1));
        viewer.MouseWheel(middle, new Vector(0, 1));
        var zoomed = Shown();
        viewer.MouseDown(middle, MouseButton.Left);
        // A 30 by 20 drag shifts the translation by exactly that amount and leaves the scale
        // unchanged.
        viewer.MouseMove(middle + new Point(30, 20));
        viewer.MouseUp(middle + new Point(30, 20), MouseButton.Left);

        Assert.Equal(1.21, zoomed.M11, 3);
        Assert.Equal((zoomed.M31 + 30, zoomed.M32 + 20), (Shown().M31, Shown().M32));
        // The 0 key resets the scale to 1.
        viewer.KeyPress(Key.D0, RawInputModifiers.None, PhysicalKey.Digit0, "0");
        Assert.Equal(1, Shown().M11);
        // Escape closes the viewer even though a control in the owner window kept the focus.
        viewer.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Empty(window.OwnedWindows);
    }
}
