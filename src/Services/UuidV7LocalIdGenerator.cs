/*
 * Issues new UUID version 7 identifiers as hyphenated lowercase strings, ordered by creation time.
 */
namespace Valdazo.Services;

public sealed class UuidV7LocalIdGenerator : ILocalIdGenerator
{
    public string NewId() => Guid.CreateVersion7().ToString();
}
