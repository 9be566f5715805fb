/*
 * Decodes each JPEG byte array into an RGBA image and re-encodes a lone frame as is. With several
 * frames, it lays them in one strip on a black canvas, with an 8-pixel black gap between
 * neighbours and each frame centred across the strip. It returns the result as a JPEG at quality
 * 85. Every decoded image and the composed sheet are disposed before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Valdazo.Services;

/// <summary>
/// Composes a contact sheet by stacking frames either vertically or horizontally based on
/// the aspect of the first frame: landscape or square frames stack vertically, portrait
/// frames stack side by side.
/// </summary>
public static class ContactSheetComposer
{
    private const int SeparatorThickness = 8;
    private const int JpegQuality = 85;

    public static byte[] Compose(IReadOnlyList<byte[]> frameJpegs)
    {
        if (frameJpegs == null || frameJpegs.Count == 0)
            throw new ArgumentException("At least one frame is required.", nameof(frameJpegs));

        var images = new List<Image<Rgba32>>(frameJpegs.Count);
        try
        {
            foreach (var bytes in frameJpegs)
                images.Add(Image.Load<Rgba32>(bytes));

            if (images.Count == 1)
                return Encode(images[0]);

            Image<Rgba32> sheet = images[0].Width >= images[0].Height ? StackVertical(images) : StackHorizontal(images);
            try { return Encode(sheet); }
            finally { sheet.Dispose(); }
        }
        finally
        {
            // This runs even if a later frame fails to decode, so frames already loaded are still
            // released.
            foreach (var img in images) img.Dispose();
        }
    }

    private static Image<Rgba32> StackVertical(List<Image<Rgba32>> frames)
    {
        // Gaps sit only between frames, so two frames of 800x600 and 640x480 give a height of 600
        // + 480 + 8 = 1088 and a width of 800.
        int totalHeight = SeparatorThickness * (frames.Count - 1);
        int maxWidth = 0;
        foreach (var f in frames)
        {
            maxWidth = Math.Max(maxWidth, f.Width);
            totalHeight += f.Height;
        }

        var sheet = new Image<Rgba32>(maxWidth, totalHeight, Color.Black);
        int y = 0;
        foreach (var frame in frames)
        {
            // Integer division centres the frame and puts an odd leftover pixel on the right. For
            // example, the 640-wide frame lands at x = 80 and y = 608.
            int x = (maxWidth - frame.Width) / 2;
            sheet.Mutate(ctx => ctx.DrawImage(frame, new Point(x, y), 1f));
            y += frame.Height + SeparatorThickness;
        }
        return sheet;
    }

    private static Image<Rgba32> StackHorizontal(List<Image<Rgba32>> frames)
    {
        int totalWidth = SeparatorThickness * (frames.Count - 1);
        int maxHeight = 0;
        foreach (var f in frames)
        {
            totalWidth += f.Width;
            maxHeight = Math.Max(maxHeight, f.Height);
        }

        var sheet = new Image<Rgba32>(totalWidth, maxHeight, Color.Black);
        int x = 0;
        foreach (var frame in frames)
        {
            // This centres the frame vertically, with any odd leftover pixel at the bottom.
            int y = (maxHeight - frame.Height) / 2;
            sheet.Mutate(ctx => ctx.DrawImage(frame, new Point(x, y), 1f));
            x += frame.Width + SeparatorThickness;
        }
        return sheet;
    }

    private static byte[] Encode(Image<Rgba32> image)
    {
        using var ms = new MemoryStream();
        image.SaveAsJpeg(ms, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = JpegQuality });
        return ms.ToArray();
    }
}
