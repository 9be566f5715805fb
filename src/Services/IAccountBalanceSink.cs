namespace Valdazo.Services;

/// <summary>
/// Where a reading of the account balance goes.
/// </summary>
public interface IAccountBalanceSink
{
    /// <summary>
    /// Takes the latest balance reading; each call replaces the value shown before.
    /// </summary>
    void UpdateBalance(int balance);
}
