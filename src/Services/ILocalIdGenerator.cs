namespace Valdazo.Services;

/// <summary>
/// Local opaque ids, generated without a server round trip.
/// </summary>
public interface ILocalIdGenerator
{
    /// <summary>
    /// Each call returns a fresh id, with no server call involved.
    /// </summary>
    string NewId();
}
