/*
 * Loads the preview for one file row; the load can be cancelled.
 */
using Valdazo.Models;

namespace Valdazo.Services;

public interface IPreviewService
{
    Task<PreviewResult> LoadAsync(FileRowItem file, CancellationToken ct);
}
