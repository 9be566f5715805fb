/*
 * Reads an image file's EXIF orientation with ImageSharp and redraws an Avalonia bitmap so it
 * appears upright. ReadOrientation yields the value that callers pass to Apply. Apply renders the
 * source through GetMatrix's transform into a new bitmap, swapping width and height for values 5
 * to 8.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace Valdazo.Helpers;

internal static class ImageOrientationHelper
{
    public static int ReadOrientation(string filePath)
    {
        try
        {
            var exif = Image.Identify(filePath)?.Metadata?.ExifProfile;
            var val = exif?.GetValue(ExifTag.Orientation);
            if (val is not null)
                return Convert.ToInt32(val.Value);
        }
        catch { }
        // A failure to read the file or a missing tag counts as 1, which Apply returns unchanged.
        return 1;
    }

    public static Bitmap Apply(Bitmap source, int orientation)
    {
        if (orientation <= 1 || orientation > 8) return source;

        var w = source.PixelSize.Width;
        var h = source.PixelSize.Height;
        var swap = orientation is 5 or 6 or 7 or 8;
        var rt = new RenderTargetBitmap(new PixelSize(swap ? h : w, swap ? w : h), source.Dpi);

        try
        {
            using var ctx = rt.CreateDrawingContext();
            using var pop = ctx.PushTransform(GetMatrix(orientation, w, h));
            ctx.DrawImage(source, new Rect(0, 0, w, h));
        }
        catch
        {
            rt.Dispose();
            throw;
        }

        // On success the source is disposed and the caller owns only the returned bitmap; on
        // failure the source is kept and the new bitmap is disposed.
        source.Dispose();
        return rt;
    }

    private static Matrix GetMatrix(int orientation, int w, int h) => orientation switch
    {
        2 => new Matrix(-1, 0, 0, 1, w, 0),
        3 => new Matrix(-1, 0, 0, -1, w, h),
        4 => new Matrix(1, 0, 0, -1, 0, h),
        5 => new Matrix(0, 1, 1, 0, 0, 0),
        6 => new Matrix(0, 1, -1, 0, h, 0),
        7 => new Matrix(0, -1, -1, 0, h, w),
        8 => new Matrix(0, -1, 1, 0, 0, w),
        _ => Matrix.Identity,
    };
}
