/*
 * Message value pairing a folder id with a run id, compared by value.
 */
namespace Valdazo.Messages;

public readonly record struct RunStatusChange(int FolderId, string RunId);
