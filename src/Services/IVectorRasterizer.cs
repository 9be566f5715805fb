using Avalonia.Media.Imaging;

namespace Valdazo.Services;

/// <summary>
/// SVG rasterizer seam.
/// </summary>
public interface IVectorRasterizer
{
    /// <summary>Rasterize from the vector source to JPEG at the given size and quality.</summary>
    byte[] RenderSvgToJpeg(string svgPath, int longEdge, int shortEdge, int quality);

    /// <summary>Rasterize into a fresh bitmap; caller owns the lifetime.</summary>
    Bitmap RenderSvgToBitmap(string svgPath, int targetWidth);
}
