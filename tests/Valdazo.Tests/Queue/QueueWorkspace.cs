using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Valdazo.Tests.Data;
using Valdazo.ViewModels;

namespace Valdazo.Tests.Queue;

/// <summary>
/// The Queue page over the program's services (TestDb), with App.Services pointing at them for the
/// views; and a folder to fill with media made by ffmpeg.
/// </summary>
internal sealed class QueueWorkspace : IAsyncDisposable
{
    private readonly TestDb _db = new();
    private readonly List<Window> _windows = [];

    public IServiceProvider Services => _db.Services;
    public string Folder { get; }
    public QueueViewModel Queue => Services.GetRequiredService<QueueViewModel>();

    public QueueWorkspace()
    {
        Folder = Directory.CreateDirectory(Path.Combine(_db.Root, "shoot")).FullName;
        App.Services = Services;
    }

    /// <summary>Writes <paramref name="name"/> into the folder: a still (.jpg) or a one-second clip (.mp4).</summary>
    public async Task<string> MakeAsync(string name, string colour = "red")
    {
        var path = Path.Combine(Folder, name);
        string[] input = name.EndsWith(".mp4")
            ? ["-f", "lavfi", "-i", $"color=c={colour}:s=64x48:d=1", "-pix_fmt", "yuv420p"]
            : ["-f", "lavfi", "-i", $"color=c={colour}:s=64x48", "-frames:v", "1"];
        using var ffmpeg = Process.Start("ffmpeg", ["-v", "error", .. input, path])!;
        await ffmpeg.WaitForExitAsync();
        return path;
    }

    /// <summary>Shows <paramref name="content"/> in a window that closes with the workspace.</summary>
    public Window Show(Control content, double width = 1100, double height = 1600)
    {
        var window = new Window { Width = width, Height = height, Content = content };
        _windows.Add(window);
        window.Show();
        return window;
    }

    /// <summary>Lets the UI thread run until <paramref name="done"/> holds, for at most 20 seconds.</summary>
    public static async Task UntilAsync(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    /// <summary>A left click at the middle of <paramref name="control"/>, as the mouse gives it.</summary>
    public static void Click(Window window, Control control, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left, modifiers);
        window.MouseUp(at, MouseButton.Left, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    public async ValueTask DisposeAsync()
    {
        // Closed first: the services dispose the thumbnails the windows draw.
        foreach (var window in _windows)
            window.Close();
        App.Services = null;
        await _db.DisposeAsync();
    }
}
