/*
 * Immutable record naming a folder, the affected file names, and the change kind.
 */
namespace Valdazo.Services;

public sealed record MediaMetadataChange(
    string FolderPath,
    IReadOnlyList<string> FileNames,
    MediaMetadataChangeKind Kind)
{
}
