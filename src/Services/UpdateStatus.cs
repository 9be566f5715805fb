/*
 * The states an update shows, from idle through checking and downloading to ready.
 */
namespace Valdazo.Services;

public enum UpdateStatus
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    ReadyToApply,
    Failed,
    NotInstalled,
}
