namespace Valdazo.Services.Upload;

/// <summary>
/// Tests a saved connection step by step. Always completes — a failed step is a result,
/// not a throw.
/// </summary>
public interface IStockConnectionTester
{
    /// <summary>
    /// Always completes; a failing step is reported in the result, not thrown.
    /// </summary>
    Task<ConnectionTestResult> TestAsync(Guid connectionId, CancellationToken ct = default);
}
