using System;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Svg.Skia;

namespace Valdazo.Services;

/// <summary>
/// Rasterizes SVG files with Skia. Output keeps the source's aspect ratio: the fit box only
/// decides the limiting axis.
/// </summary>
public sealed class SvgRasterizer : IVectorRasterizer
{
    /// <summary>
    /// Hard ceiling on a rasterized edge.
    /// </summary>
    private const int MaxPixels = 4096;

    /// <summary>
    /// Render size for a source aspect ratio inside a fit box: the limiting axis of
    /// boxWidth × boxHeight, rounded then re-clamped to maxClamp.
    /// </summary>
    public static (int Width, int Height) ComputeRenderSize(double srcWidth, double srcHeight,
        int boxWidth, int boxHeight, int maxClamp)
    {
        // (0,0) marks an unusable source; both render methods turn it into an exception.
        if (srcWidth <= 0 || srcHeight <= 0)
            return (0, 0);

        // Example: a 200×100 source in an 800×800 box scales by 4, giving 800×400.
        double scale = Math.Min((double)boxWidth / srcWidth, (double)boxHeight / srcHeight);
        int width = Math.Max(1, (int)Math.Round(srcWidth * scale));
        int height = Math.Max(1, (int)Math.Round(srcHeight * scale));

        // Example: with a box of 10000×10000 a square source gives 10000×10000, and clamping to
        // 4096 brings it to 4096×4096; the final Min guards against rounding up past the limit.
        if (width > maxClamp || height > maxClamp)
        {
            double down = Math.Min(maxClamp / (double)width, maxClamp / (double)height);
            width = Math.Max(1, (int)Math.Round(width * down));
            height = Math.Max(1, (int)Math.Round(height * down));
            width = Math.Min(width, maxClamp);
            height = Math.Min(height, maxClamp);
        }

        return (width, height);
    }

    public byte[] RenderSvgToJpeg(string svgPath, int longEdge, int shortEdge, int quality)
    {
        using SKSvg svg = LoadSvg(svgPath, out SKRect rect);

        // The long edge of the box follows the source's orientation.
        bool sourceIsLandscape = rect.Width >= rect.Height;
        // Example: longEdge 1600 and shortEdge 900 give a 900×1600 box for a portrait source.
        int boxWidth = sourceIsLandscape ? longEdge : shortEdge;
        int boxHeight = sourceIsLandscape ? shortEdge : longEdge;

        (int width, int height) = ComputeRenderSize(rect.Width, rect.Height, boxWidth, boxHeight, MaxPixels);
        if (width == 0 || height == 0)
            throw new InvalidOperationException("SVG has no usable dimensions: " + svgPath);

        using SKBitmap bitmap = Render(svg, rect, width, height);
        using SKImage image = SKImage.FromBitmap(bitmap);
        using SKData data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }

    /// <summary>
    /// Height is bounded only by MaxPixels, so the width is the limiting axis unless the source is
    /// very tall.
    /// </summary>
    public Bitmap RenderSvgToBitmap(string svgPath, int targetWidth)
    {
        using SKSvg svg = LoadSvg(svgPath, out SKRect rect);

        // Natural aspect ratio, so a non-square source is never stretched by the canvas shape.
        (int width, int height) = ComputeRenderSize(rect.Width, rect.Height, targetWidth, MaxPixels, MaxPixels);
        if (width == 0 || height == 0)
            throw new InvalidOperationException("SVG has no usable dimensions: " + svgPath);

        using SKBitmap bitmap = Render(svg, rect, width, height);
        using SKImage image = SKImage.FromBitmap(bitmap);
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        return new Bitmap(stream);
    }

    private static SKSvg LoadSvg(string svgPath, out SKRect rect)
    {
        var svg = new SKSvg();
        // Disposed here because the caller's using never receives an instance when loading fails.
        if (svg.Load(svgPath) is null || svg.Picture is null)
        {
            svg.Dispose();
            throw new InvalidOperationException("Failed to load SVG: " + svgPath);
        }
        rect = svg.Picture.CullRect;
        return svg;
    }

    private static SKBitmap Render(SKSvg svg, SKRect rect, int width, int height)
    {
        // Non-opaque, but the white clear below means transparent SVG regions come out white in
        // both JPEG and PNG.
        var bitmap = new SKBitmap(width, height, isOpaque: false);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            if (rect.Width > 0 && rect.Height > 0)
            {
                // Map the picture's cull rect onto the full bitmap.
                canvas.Scale(width / rect.Width, height / rect.Height);
                // Translating after scaling moves the cull rect's origin to the bitmap corner, so
                // content offset in its viewbox is not cropped.
                canvas.Translate(-rect.Left, -rect.Top);
            }
            canvas.DrawPicture(svg.Picture);
            canvas.Flush();
            return bitmap;
        }
    }
}
