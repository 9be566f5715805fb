/*
 * Immutable display data for one archive chip with an optional tooltip.
 */
namespace Valdazo.ViewModels.Upload;

public sealed record ArchiveChipItem(string Label, string Value, bool IsComplete, string? Tooltip);
