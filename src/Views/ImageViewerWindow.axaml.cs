/*
 * Shows one image file in a window that the user can zoom with the mouse wheel or touchpad and pan
 * by dragging. When the window opens, the file is loaded off the UI thread and the result is
 * handed to PreviewImage. SVG files are rasterized at 2048 by IVectorRasterizer; other files are
 * decoded and corrected with the orientation read by ImageOrientationHelper. Zoom and pan are kept
 * in _zoom, _tx and _ty. Every input handler changes these fields and then calls UpdateTransform,
 * which clamps the pan before it builds the matrix. Closing the window cancels any load still
 * running and disposes the bitmap.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Valdazo.Services;
using Valdazo.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;

namespace Valdazo.Views;

public partial class ImageViewerWindow : Window
{
    private readonly string _filePath;
    /// <summary>
    /// Cancelled and disposed in OnClosedHandler; the loader checks it so a bitmap that finishes
    /// decoding after close is thrown away.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Bitmap? _bitmap;

    private double _zoom = 1.0;
    private double _tx;
    private double _ty;

    private const double MinZoom = 0.1;
    private const double MaxZoom = 20.0;

    /// <summary>
    /// Non-null only while a left-button drag is under way, so the move and release handlers use it
    /// as the drag-in-progress flag.
    /// </summary>
    private Point? _panStart;
    private double _panStartTx;
    private double _panStartTy;

    public ImageViewerWindow() : this(string.Empty)
    {
    }

    public ImageViewerWindow(string filePath)
    {
        _filePath = filePath;
        InitializeComponent();
        Background = new ImmutableSolidColorBrush(Color.FromArgb(255, 24, 24, 24));

        // Size the window to fit the visible work area so the image shows in full
        SizeToScreen();

        Opened += OnOpenedAsync;
        Closed += OnClosedHandler;
        // A resize changes RootGrid's bounds, so the pan must be clamped again; this is skipped
        // until a bitmap exists.
        SizeChanged += (_, _) => { if (_bitmap is not null) UpdateTransform(); };
    }

    private void SizeToScreen()
    {
        var screen = Screens.Primary ?? (Screens.All.Count > 0 ? Screens.All[0] : null);
        if (screen is null) return;

        var area = screen.WorkingArea;
        // WorkingArea is divided by Scaling to get DIPs, and a non-positive scaling counts as 1.
        // For example, 1920x1040 at 1.5 gives 1280x693.3, and 85% of that is 1088x589.3.
        var scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
        // Use 85% of the work area (in DIPs) so it fits comfortably
        Width = area.Width / scale * 0.85;
        Height = area.Height / scale * 0.85;
    }

    private async void OnOpenedAsync(object? sender, EventArgs e)
    {
        // Nothing inside can take focus, so the window is activated and takes the focus itself;
        // otherwise Esc and 0 go to the owner's focused element, not to OnKeyDownHandler.
        Activate();
        Focus();
        try
        {
            var path = _filePath;
            var rasterizer = App.Services.GetRequiredService<IVectorRasterizer>();
            // The token only stops the task if it is cancelled before the task starts; a decode
            // already running finishes and is handled by the check below.
            var bmp = await Task.Run(() =>
            {
                if (MediaProcessor.IsSvg(path))
                {
                    return rasterizer.RenderSvgToBitmap(path, 2048);
                }

                var orientation = ImageOrientationHelper.ReadOrientation(path);
                return ImageOrientationHelper.Apply(new Bitmap(path), orientation);
            }, _cts.Token);

            // OnClosedHandler has already run by this point and cannot see this bitmap, so it is
            // disposed here.
            if (_cts.IsCancellationRequested)
            {
                bmp.Dispose();
                return;
            }

            _bitmap = bmp;
            PreviewImage.Source = bmp;
            LoadingPanel.IsVisible = false;

            // If layout has not yet sized PreviewImage, ClampPan returns early and the raw
            // transform is used until the next update.
            UpdateTransform();
        }
        catch (OperationCanceledException)
        {
            // Viewer closed while loading
        }
        catch (Exception ex)
        {
            // Failures are logged and shown as text, so the async void handler does not throw.
            App.Services.GetRequiredService<ILogger<ImageViewerWindow>>().LogWarning(ex, "Image viewer could not open {Path}", _filePath);
            LoadingPanel.IsVisible = false;
            ErrorText.Text = App.Services.GetRequiredService<IUiTextSource>().Text["ImageViewer_OpenFailed"];
            ErrorText.IsVisible = true;
        }
    }

    // ------------------------------------------------------------------ Transform

    private void UpdateTransform()
    {
        ClampPan();
        PreviewImage.RenderTransform = new MatrixTransform(new Matrix(
            _zoom, 0,
            0, _zoom,
            _tx, _ty));
    }

    /// <summary>Keeps the panned image inside the viewport.</summary>
    private void ClampPan()
    {
        if (_bitmap is null) return;

        // For example, take a viewport 800 wide and an image at X=100 that is 600 wide. At zoom 2,
        // scaledW is 1200, so tx is clamped to [-500,-100]. At zoom 1, scaledW is 600, so tx
        // becomes (800-600)/2-100=0.
        var imageBounds = PreviewImage.Bounds;      // un-transformed bounds in viewport coords
        var viewport = RootGrid.Bounds;

        if (imageBounds.Width <= 0 || imageBounds.Height <= 0 || viewport.Width <= 0 || viewport.Height <= 0)
            return;

        var scaledW = imageBounds.Width * _zoom;
        var scaledH = imageBounds.Height * _zoom;

        if (scaledW >= viewport.Width)
        {
            double maxTx = -imageBounds.X;   // left edge of image at viewport left+0
            double minTx = viewport.Width - imageBounds.X - scaledW;
            _tx = Math.Clamp(_tx, minTx, maxTx);
        }
        else
        {
            // Along an axis where the scaled image is smaller than the viewport, the image is
            // always centred, and any drag on that axis is overwritten.
            _tx = (viewport.Width - scaledW) / 2.0 - imageBounds.X;
        }

        if (scaledH >= viewport.Height)
        {
            double maxTy = -imageBounds.Y;
            double minTy = viewport.Height - imageBounds.Y - scaledH;
            _ty = Math.Clamp(_ty, minTy, maxTy);
        }
        else
        {
            _ty = (viewport.Height - scaledH) / 2.0 - imageBounds.Y;
        }
    }

    // ------------------------------------------------------------------ Input

    private void OnKeyDownHandler(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.D0 || e.Key == Key.NumPad0)
        {
            // Reset zoom and pan
            _zoom = 1.0;
            // ClampPan then re-centres or clamps these zeros for zoom 1.
            _tx = 0;
            _ty = 0;
            UpdateTransform();
            e.Handled = true;
        }
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_bitmap is null) return;

        // Only the sign of Delta.Y is used, so each notch changes the zoom by 10% whatever its
        // size.
        var factor = e.Delta.Y > 0 ? 1.1 : (1.0 / 1.1);
        var newZoom = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);
        // At MinZoom or MaxZoom nothing changes, but the event is still handled.
        if (Math.Abs(newZoom - _zoom) < 0.000001)
        {
            e.Handled = true;
            return;
        }

        // Zoom toward cursor position.
        var mouse = e.GetPosition(PreviewImage);

        // Adjust translation so the point under the cursor stays fixed
        _tx += mouse.X * (_zoom - newZoom);
        _ty += mouse.Y * (_zoom - newZoom);

        _zoom = newZoom;
        UpdateTransform();
        e.Handled = true;
    }

    private void OnTouchPadMagnify(object? sender, PointerDeltaEventArgs e)
    {
        if (_bitmap is null) return;

        // Delta.Y is preferred and Delta.X is the fallback; the delta is relative, so 0.05 gives
        // 5% more zoom.
        var dScale = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
        if (dScale == 0) return;

        var magnification = 1.0 + dScale;
        var newZoom = Math.Clamp(_zoom * magnification, MinZoom, MaxZoom);
        if (Math.Abs(newZoom - _zoom) < 0.000001)
        {
            e.Handled = true;
            return;
        }

        var mouse = e.GetPosition(PreviewImage);
        _tx += mouse.X * (_zoom - newZoom);
        _ty += mouse.Y * (_zoom - newZoom);

        _zoom = newZoom;
        UpdateTransform();
        e.Handled = true;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_bitmap is null) return;
        // Positions are taken relative to RootGrid because PreviewImage itself moves during the
        // pan.
        var pp = e.GetCurrentPoint(RootGrid);
        if (!pp.Properties.IsLeftButtonPressed) return;

        _panStart = pp.Position;
        _panStartTx = _tx;
        _panStartTy = _ty;
        // Capture keeps the move and release events arriving even when the pointer leaves the
        // grid.
        e.Pointer.Capture(RootGrid);
        Cursor = new Cursor(StandardCursorType.SizeAll);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_panStart.HasValue) return;

        var p = e.GetPosition(RootGrid);
        // The offset is rebuilt from the drag start each time rather than added step by step. A
        // pan cut short by ClampPan therefore does not build up, and dragging back moves the image
        // at once.
        _tx = _panStartTx + (p.X - _panStart.Value.X);
        _ty = _panStartTy + (p.Y - _panStart.Value.Y);
        UpdateTransform();
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_panStart.HasValue) return;
        _panStart = null;
        e.Pointer.Capture(null);
        Cursor = Cursor.Default;
        e.Handled = true;
    }

    private void OnClosedHandler(object? sender, EventArgs e)
    {
        // Cancel can throw if a registered callback throws; that is swallowed so Dispose and the
        // bitmap release still run.
        try { _cts.Cancel(); } catch { }
        _cts.Dispose();
        _bitmap?.Dispose();
        _bitmap = null;
    }
}
