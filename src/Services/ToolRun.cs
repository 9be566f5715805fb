/*
 * Bundles an exit code, raw output bytes and trailing error text into one result value.
 */
namespace Valdazo.Services;

/// <summary>
/// Record equality compares Output by array reference, not by its bytes.
/// </summary>
internal sealed record ToolRun(int ExitCode, byte[] Output, string ErrorTail);
