/*
 * Preview outcome: Success carries a bitmap, Failure flags an error with none, Empty is neither.
 */
using Avalonia.Media.Imaging;

namespace Valdazo.Models;

public readonly record struct PreviewResult(Bitmap? Bitmap, bool Failed)
{
    public static PreviewResult Success(Bitmap bitmap) => new(bitmap, false);
    public static PreviewResult Failure() => new(null, true);
    public static PreviewResult Empty => new(null, false);
}
